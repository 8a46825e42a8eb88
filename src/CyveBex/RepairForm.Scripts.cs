/*
 * Provides the repair form's helpers for running diagnostics, plus the text those diagnostics
 * produce. Embedded PowerShell scripts write plain-text reports on hardware, devices, storage,
 * Windows Update history and drivers. Each script defines its own Write-Section helper, which
 * underlines a heading with "=" and puts a blank line before every heading except the first. Each
 * script wraps its body in one try/catch, so the first uncaught error ends the report with a
 * single error line. Small static helpers drop PowerShell serialization noise from output, protect
 * core Windows process names, and read process data without throwing. A separate async check reads
 * an update manifest from a feed or a local file and turns it into an UpdateCheckResult, which
 * FormatUpdateCheckResult renders as text.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Security.Principal;

namespace CyveBex;

internal sealed partial class RepairForm : Form
{
    /// <summary>
    /// Returns true only for output of a program whose file name ends in "powershell.exe", so the
    /// same line from any other executable, including "pwsh.exe", is never filtered. Matching lines
    /// are CLIXML serialization headers, "&lt;Objs Version=" elements, progress records, and the
    /// module-preparation banner. For example, "  #&lt; CLIXML" from powershell.exe is dropped
    /// after trimming, but an ordinary line such as "CPU: ..." is kept.
    /// </summary>
    private static bool IsIgnorablePowerShellNoise(string fileName, string line)
    {
        if (!fileName.EndsWith("powershell.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Trimming first lets StartsWith match headers that arrive with leading whitespace or a
        // trailing carriage return.
        var trimmed = line.Trim();
        return trimmed.StartsWith("#< CLIXML", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("<Objs Version=", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("<Obj S=\"progress\"", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("Preparing modules for first use.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares the name exactly and case-insensitively against eleven core Windows process names.
    /// The names carry no ".exe", so a value such as "lsass.exe" would not match. Substrings do not
    /// match either, so "dwmhelper" is not treated as protected.
    /// </summary>
    private static bool IsProtectedProcessName(string processName)
    {
        return processName.Equals("System", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("Registry", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("Idle", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("csrss", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("smss", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("wininit", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("services", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("lsass", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("winlogon", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("dwm", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("fontdrvhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reading MainModule can throw for processes that have exited or that the caller may not open.
    /// Every failure, and a null module, becomes an empty string, so callers test for empty rather
    /// than null or exceptions.
    /// </summary>
    private static string TryGetProcessPath(Process process)
    {
        try
        {
            return process.MainModule?.FileName ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Runs the getter exactly once and returns its value. Any exception of any type is swallowed
    /// and replaced by the fallback, so a property that throws on an exited process yields the
    /// fallback instead of ending the caller's loop.
    /// </summary>
    private static T SafeGet<T>(Func<T> getter, T fallback)
    {
        try
        {
            return getter();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Checks the current process token against the built-in Administrators role. Under UAC this is
    /// true only when the process runs elevated, not merely when the user belongs to the group.
    /// </summary>
    private static bool IsAdministrator()
    {
        // The identity is disposed at the end of the method, so the principal is used only within
        // this scope.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The first block has no heading: Write-Section is called only once, before the device list,
    /// so CPU, RAM, GPU, service, disk and pending-update lines appear first without a title. RAM
    /// is total bytes divided by 1GB and rounded to two places; for example, 17179869184 bytes
    /// prints "16". Only the physical-disk query has its own try/catch. A failure in the Windows
    /// Update COM search therefore ends the report with the error line before the device section
    /// appears.
    /// </summary>
    private static string GetHealthReportScript()
    {
        // In the device section, keyboards, pointing devices, audio, USB and network adapters are
        // deduplicated by name and capped at 8, 8, 10, 20 and 12 entries. Adapters are kept only
        // if they are physical and their names avoid the virtual patterns. Names are tested for
        // Wi-Fi words before LAN words, so "Intel(R) Wi-Fi 6" is a Wi-Fi adapter and "Realtek PCIe
        // GbE" is a LAN adapter. NetConnectionStatus 2 prints Connected, 7 prints Media
        // disconnected, and any other value prints Detected.
        return """
try {
    function Write-Section($title) {
        if ($script:sectionCount -gt 0) {
            Write-Output ""
        }
        $script:sectionCount++
        Write-Output $title
        Write-Output ("".PadLeft($title.Length, "="))
        Write-Output ""
    }

    $script:sectionCount = 0

    $cpu = Get-CimInstance Win32_Processor | Select-Object -First 1 Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed
    if ($cpu) {
        Write-Output ("CPU: {0}" -f $cpu.Name)
        Write-Output ("CPU cores: {0} | logical processors: {1} | max clock: {2} MHz" -f $cpu.NumberOfCores, $cpu.NumberOfLogicalProcessors, $cpu.MaxClockSpeed)
    }

    $computer = Get-CimInstance Win32_ComputerSystem
    if ($computer) {
        $ramGb = [math]::Round($computer.TotalPhysicalMemory / 1GB, 2)
        Write-Output ("Installed RAM: {0} GB" -f $ramGb)
        Write-Output ("System manufacturer: {0} | model: {1}" -f $computer.Manufacturer, $computer.Model)
    }

    $gpus = Get-CimInstance Win32_VideoController | Select-Object Name, DriverVersion, DriverDate
    foreach ($gpu in $gpus) {
        Write-Output ("GPU: {0} | Driver: {1} | Date: {2}" -f $gpu.Name, $gpu.DriverVersion, $gpu.DriverDate)
    }

    $services = "wuauserv", "bits", "WinDefend"
    foreach ($serviceName in $services) {
        $service = Get-Service -Name $serviceName -ErrorAction SilentlyContinue
        if ($service) { Write-Output ("Service: {0} | Status: {1}" -f $service.DisplayName, $service.Status) }
    }

    try {
        $disks = Get-PhysicalDisk -ErrorAction Stop
        foreach ($disk in $disks) {
            $sizeGb = [math]::Round($disk.Size / 1GB, 1)
            Write-Output ("Disk: {0} | Media: {1} | Health: {2} | Status: {3} | Size: {4} GB" -f $disk.FriendlyName, $disk.MediaType, $disk.HealthStatus, $disk.OperationalStatus, $sizeGb)
        }
    }
    catch {
        Write-Output "Physical disk health information is not available on this machine."
    }

    $session = New-Object -ComObject Microsoft.Update.Session
    $searcher = $session.CreateUpdateSearcher()
    $software = $searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Software'")
    $drivers = $searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'")
    Write-Output ("Pending software updates: {0}" -f $software.Updates.Count)
    Write-Output ("Pending driver updates: {0}" -f $drivers.Updates.Count)

    Write-Section "CONNECTED DEVICES, USB, WIFI, AND LAN"

    $keyboards = Get-CimInstance Win32_Keyboard | Sort-Object Name -Unique
    if ($keyboards) {
        foreach ($keyboard in $keyboards | Select-Object -First 8 Name) {
            if (-not [string]::IsNullOrWhiteSpace($keyboard.Name)) {
                Write-Output ("Keyboard: {0}" -f $keyboard.Name)
            }
        }
    }

    $pointingDevices = Get-CimInstance Win32_PointingDevice | Sort-Object Name -Unique
    if ($pointingDevices) {
        foreach ($device in $pointingDevices | Select-Object -First 8 Name) {
            if (-not [string]::IsNullOrWhiteSpace($device.Name)) {
                Write-Output ("Mouse / pointing device: {0}" -f $device.Name)
            }
        }
    }

    $audioDevices = Get-CimInstance Win32_SoundDevice | Sort-Object Name -Unique
    if ($audioDevices) {
        foreach ($audio in $audioDevices | Select-Object -First 10 Name) {
            if (-not [string]::IsNullOrWhiteSpace($audio.Name)) {
                Write-Output ("Audio / headset device: {0}" -f $audio.Name)
            }
        }
    }

    $usbDevices = Get-CimInstance Win32_PnPEntity |
        Where-Object {
            $_.PNPDeviceID -like "USB\*" -or
            $_.Name -match "USB|USB-C|Type-C|Thunderbolt|Dock"
        } |
        Sort-Object Name -Unique

    if ($usbDevices) {
        foreach ($usb in $usbDevices | Select-Object -First 20 Name) {
            if (-not [string]::IsNullOrWhiteSpace($usb.Name)) {
                Write-Output ("USB / USB-C device: {0}" -f $usb.Name)
            }
        }
    }

    $networkAdapters = Get-CimInstance Win32_NetworkAdapter |
        Where-Object {
            $_.PhysicalAdapter -eq $true -and
            $_.Name -and
            $_.Name -notmatch "Bluetooth|Virtual|WAN Miniport|VPN|Hyper-V|TAP"
        } |
        Sort-Object Name -Unique

    if ($networkAdapters) {
        foreach ($adapter in $networkAdapters | Select-Object -First 12 Name, NetConnectionStatus, AdapterType) {
            $adapterName = $adapter.Name
            $connectionType = if ($adapterName -match "Wi-?Fi|Wireless|802\.11|WLAN") {
                "Wi-Fi adapter"
            }
            elseif ($adapterName -match "Ethernet|LAN|GbE|Realtek PCIe|Intel\(R\) Ethernet|Killer E[0-9]") {
                "LAN adapter"
            }
            else {
                "Network adapter"
            }

            $status = switch ($adapter.NetConnectionStatus) {
                2 { "Connected" }
                7 { "Media disconnected" }
                default { "Detected" }
            }

            Write-Output ("{0}: {1} | Status: {2}" -f $connectionType, $adapterName, $status)
        }
    }
}
catch {
    Write-Output ("Health report PowerShell error: {0}" -f $_.Exception.Message)
}
""";
    }

    /// <summary>
    /// Produces the full system report, with titled sections for general system, BIOS, CPU and
    /// mainboard, graphics, memory, storage, network, keyboards, pointing devices, audio and USB.
    /// The memory section counts every module but lists at most four. Other caps are 5 IP-enabled
    /// network adapters, 10 keyboards, 10 pointing devices, 20 audio devices and 30 USB devices.
    /// Empty device classes print a "not reported" line instead of nothing.
    /// </summary>
    private static string GetSystemInformationScript()
    {
        // Storage lines are joined through three lookups built before the drive loop: drive letter
        // to disk number from Get-Partition, physical disk by FriendlyName, and a per-disk summary
        // by disk number. A drive "C:" becomes key "C", which reaches its disk summary only if
        // both lookups hit; otherwise the drive line has no health text. Reliability counters come
        // first from the CIM association and then from Get-StorageReliabilityCounter. Read and
        // write totals fall back to the "Processed" properties when the first property is missing
        // or zero.
        return """
try {
    function Write-Section($title) {
        if ($script:sectionCount -gt 0) {
            Write-Output ""
        }
        $script:sectionCount++
        Write-Output $title
        Write-Output ("".PadLeft($title.Length, "="))
        Write-Output ""
    }

    $script:sectionCount = 0

    Write-Section "GENERAL SYSTEM"
    $cs = Get-CimInstance Win32_ComputerSystem
    if ($cs) {
        Write-Output ("Manufacturer: {0}" -f $cs.Manufacturer)
        Write-Output ("Model: {0}" -f $cs.Model)
        Write-Output ("System type: {0}" -f $cs.SystemType)
        Write-Output ("Total RAM: {0} GB" -f [math]::Round($cs.TotalPhysicalMemory / 1GB, 2))
    }

    Write-Section "BIOS AND FIRMWARE"
    $bios = Get-CimInstance Win32_BIOS | Select-Object -First 1 Manufacturer, SMBIOSBIOSVersion, ReleaseDate, SerialNumber
    if ($bios) {
        Write-Output ("BIOS maker: {0}" -f $bios.Manufacturer)
        Write-Output ("BIOS version: {0}" -f $bios.SMBIOSBIOSVersion)
        Write-Output ("BIOS release date: {0}" -f $bios.ReleaseDate)
        Write-Output ("System serial: {0}" -f $bios.SerialNumber)
    }

    Write-Section "CPU PROCESSOR AND MAINBOARD"
    $cpu = Get-CimInstance Win32_Processor | Select-Object -First 1 Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed
    if ($cpu) {
        Write-Output ("CPU: {0}" -f $cpu.Name)
        Write-Output ("CPU cores: {0}" -f $cpu.NumberOfCores)
        Write-Output ("CPU logical processors: {0}" -f $cpu.NumberOfLogicalProcessors)
        Write-Output ("CPU max clock: {0} MHz" -f $cpu.MaxClockSpeed)
    }

    $baseboard = Get-CimInstance Win32_BaseBoard | Select-Object -First 1 Manufacturer, Product
    if ($baseboard) {
        Write-Output ("Motherboard: {0} {1}" -f $baseboard.Manufacturer, $baseboard.Product)
    }

    Write-Section "GRAPHICS"
    $gpus = Get-CimInstance Win32_VideoController | Select-Object Name, DriverVersion
    foreach ($gpu in $gpus) {
        Write-Output ("GPU: {0} | Driver: {1}" -f $gpu.Name, $gpu.DriverVersion)
    }

    Write-Section "MEMORY MODULES"
    $memory = Get-CimInstance Win32_PhysicalMemory
    if ($memory) {
        Write-Output ("Memory sticks detected: {0}" -f $memory.Count)
        foreach ($stick in $memory | Select-Object -First 4 BankLabel, Capacity, Speed, Manufacturer) {
            $sizeGb = [math]::Round($stick.Capacity / 1GB, 2)
            Write-Output ("RAM module: {0} | {1} GB | {2} MHz | {3}" -f $stick.BankLabel, $sizeGb, $stick.Speed, $stick.Manufacturer)
        }
    }

    Write-Section "STORAGE AND DRIVE DEVICES"
    function Format-StorageBytes($value) {
        if ($null -eq $value) { return $null }
        try {
            $bytes = [double]$value
        }
        catch {
            return $null
        }

        if ($bytes -lt 1KB) { return ("{0:N0} B" -f $bytes) }
        if ($bytes -lt 1MB) { return ("{0:N2} KB" -f ($bytes / 1KB)) }
        if ($bytes -lt 1GB) { return ("{0:N2} MB" -f ($bytes / 1MB)) }
        if ($bytes -lt 1TB) { return ("{0:N2} GB" -f ($bytes / 1GB)) }
        return ("{0:N2} TB" -f ($bytes / 1TB))
    }

    $driveTypes = @{
        2 = "Removable storage"
        3 = "Local drive"
        4 = "Network drive"
        5 = "CD/DVD drive"
        6 = "RAM drive"
    }

    $partitionDiskMap = @{}
    Get-Partition -ErrorAction SilentlyContinue |
        Where-Object DriveLetter |
        ForEach-Object {
            $partitionDiskMap[$_.DriveLetter.ToString().ToUpperInvariant()] = [int]$_.DiskNumber
        }

    $physicalDisksByName = @{}
    Get-PhysicalDisk -ErrorAction SilentlyContinue |
        ForEach-Object {
            if (-not [string]::IsNullOrWhiteSpace($_.FriendlyName)) {
                $physicalDisksByName[$_.FriendlyName] = $_
            }
        }

    $diskInfoByNumber = @{}
    Get-Disk -ErrorAction SilentlyContinue |
        ForEach-Object {
            $disk = $_
            $busType = if ($disk.BusType) { $disk.BusType.ToString() } else { "Unknown" }
            $physicalDisk = $null
            if (-not [string]::IsNullOrWhiteSpace($disk.FriendlyName) -and $physicalDisksByName.ContainsKey($disk.FriendlyName)) {
                $physicalDisk = $physicalDisksByName[$disk.FriendlyName]
            }

            $healthStatus = if ($physicalDisk -and $physicalDisk.HealthStatus) {
                $physicalDisk.HealthStatus
            }
            elseif ($disk.HealthStatus) {
                $disk.HealthStatus
            }
            else {
                "Unknown"
            }

            $healthPercent = $null
            $powerOnHours = $null
            $lifetimeRead = $null
            $lifetimeWrite = $null
            $reliability = $null

            try {
                $reliability = Get-CimAssociatedInstance -InputObject $disk -Association MSFT_DiskToStorageReliabilityCounter -Namespace root/Microsoft/Windows/Storage -ErrorAction SilentlyContinue |
                    Select-Object -First 1
            }
            catch {
            }

            if ($null -eq $reliability -and $physicalDisk) {
                try {
                    $reliability = $physicalDisk | Get-StorageReliabilityCounter -ErrorAction Stop
                }
                catch {
                }
            }

            if ($null -ne $reliability) {
                if ($null -ne $reliability.PowerOnHours -and [double]$reliability.PowerOnHours -gt 0) {
                    $powerOnHours = [int][double]$reliability.PowerOnHours
                }

                $rawReadBytes = $null
                if ($reliability.PSObject.Properties.Name -contains 'ReadTotalBytes') {
                    $rawReadBytes = $reliability.ReadTotalBytes
                }
                if (($null -eq $rawReadBytes -or [double]$rawReadBytes -le 0) -and ($reliability.PSObject.Properties.Name -contains 'ReadTotalBytesProcessed')) {
                    $rawReadBytes = $reliability.ReadTotalBytesProcessed
                }

                $rawWriteBytes = $null
                if ($reliability.PSObject.Properties.Name -contains 'WriteTotalBytes') {
                    $rawWriteBytes = $reliability.WriteTotalBytes
                }
                if (($null -eq $rawWriteBytes -or [double]$rawWriteBytes -le 0) -and ($reliability.PSObject.Properties.Name -contains 'WriteTotalBytesProcessed')) {
                    $rawWriteBytes = $reliability.WriteTotalBytesProcessed
                }

                $lifetimeRead = Format-StorageBytes $rawReadBytes
                $lifetimeWrite = Format-StorageBytes $rawWriteBytes

                $hasLifetimeCounters = $powerOnHours -or $lifetimeRead -or $lifetimeWrite
                if ($null -ne $reliability.Wear -and [int]$reliability.Wear -gt 0) {
                    $healthPercent = [math]::Max(0, [math]::Min(100, 100 - [int]$reliability.Wear))
                }
                elseif ($null -ne $reliability.Wear -and [int]$reliability.Wear -eq 0 -and ($busType -eq 'NVMe' -or $hasLifetimeCounters)) {
                    $healthPercent = 100
                }
            }

            $diskInfoByNumber[[int]$disk.Number] = [pscustomobject]@{
                FriendlyName = $disk.FriendlyName
                BusType = $busType
                HealthStatus = $healthStatus
                HealthPercent = $healthPercent
                PowerOnHours = $powerOnHours
                LifetimeRead = $lifetimeRead
                LifetimeWrite = $lifetimeWrite
            }
        }

    $drives = Get-CimInstance Win32_LogicalDisk | Sort-Object DeviceID
    foreach ($drive in $drives) {
        $driveType = $driveTypes[[int]$drive.DriveType]
        if (-not $driveType) { $driveType = "Other drive" }

        $volumeLabel = if ([string]::IsNullOrWhiteSpace($drive.VolumeName)) { "No label" } else { $drive.VolumeName }
        $fileSystem = if ([string]::IsNullOrWhiteSpace($drive.FileSystem)) { "Unknown" } else { $drive.FileSystem }
        $driveLetterKey = ($drive.DeviceID -replace ":", "").ToUpperInvariant()
        $diskInfo = $null
        if ($partitionDiskMap.ContainsKey($driveLetterKey)) {
            $diskNumber = $partitionDiskMap[$driveLetterKey]
            if ($diskInfoByNumber.ContainsKey($diskNumber)) {
                $diskInfo = $diskInfoByNumber[$diskNumber]
            }
        }

        $healthSummary = ""
        if ($diskInfo) {
            if ($null -ne $diskInfo.HealthPercent) {
                $healthSummary = (" | Health: {0} | Estimated remaining life: {1}%" -f $diskInfo.HealthStatus, $diskInfo.HealthPercent)
            }
            else {
                $healthSummary = (" | Health: {0} | Estimated remaining life: Not exposed by Windows" -f $diskInfo.HealthStatus)
            }

            if ($diskInfo.BusType) {
                $healthSummary += (" | Bus: {0}" -f $diskInfo.BusType)
            }

            if ($diskInfo.PowerOnHours) {
                $healthSummary += (" | Power-on hours: {0}" -f $diskInfo.PowerOnHours)
            }

            if ($diskInfo.LifetimeRead) {
                $healthSummary += (" | Lifetime reads: {0}" -f $diskInfo.LifetimeRead)
            }

            if ($diskInfo.LifetimeWrite) {
                $healthSummary += (" | Lifetime writes: {0}" -f $diskInfo.LifetimeWrite)
            }
        }

        if ($drive.Size -and $drive.FreeSpace -ne $null) {
            $freeGb = [math]::Round($drive.FreeSpace / 1GB, 2)
            $sizeGb = [math]::Round($drive.Size / 1GB, 2)
            Write-Output ("Drive: {0} | Type: {1} | Label: {2} | File system: {3} | Free: {4} GB / {5} GB{6}" -f $drive.DeviceID, $driveType, $volumeLabel, $fileSystem, $freeGb, $sizeGb, $healthSummary)
        }
        else {
            Write-Output ("Drive: {0} | Type: {1} | Label: {2} | Status: Media not inserted or capacity not reported" -f $drive.DeviceID, $driveType, $volumeLabel)
        }
    }

    Write-Section "NETWORK DEVICES"
    $nics = Get-CimInstance Win32_NetworkAdapterConfiguration -Filter "IPEnabled=TRUE" | Select-Object -First 5 Description, MACAddress
    foreach ($nic in $nics) {
        Write-Output ("Network adapter: {0} | MAC: {1}" -f $nic.Description, $nic.MACAddress)
    }

    Write-Section "KEYBOARDS"
    $keyboards = Get-CimInstance Win32_Keyboard | Sort-Object Name -Unique
    if ($keyboards) {
        foreach ($keyboard in $keyboards | Select-Object -First 10 Name, Description, Status) {
            $description = if ([string]::IsNullOrWhiteSpace($keyboard.Description)) { "No extra details" } else { $keyboard.Description }
            $status = if ([string]::IsNullOrWhiteSpace($keyboard.Status)) { "Unknown" } else { $keyboard.Status }
            Write-Output ("Keyboard: {0} | {1} | Status: {2}" -f $keyboard.Name, $description, $status)
        }
    }
    else {
        Write-Output "No keyboard devices were reported by Windows."
    }

    Write-Section "MICE AND POINTING DEVICES"
    $pointingDevices = Get-CimInstance Win32_PointingDevice | Sort-Object Name -Unique
    if ($pointingDevices) {
        foreach ($device in $pointingDevices | Select-Object -First 10 Name, Description, Status) {
            $description = if ([string]::IsNullOrWhiteSpace($device.Description)) { "No extra details" } else { $device.Description }
            $status = if ([string]::IsNullOrWhiteSpace($device.Status)) { "Unknown" } else { $device.Status }
            Write-Output ("Pointing device: {0} | {1} | Status: {2}" -f $device.Name, $description, $status)
        }
    }
    else {
        Write-Output "No mouse or pointing devices were reported by Windows."
    }

    Write-Section "AUDIO, HEADSETS, AND SOUND DEVICES"
    $audioDevices = Get-CimInstance Win32_SoundDevice | Sort-Object Name -Unique
    if ($audioDevices) {
        foreach ($audio in $audioDevices | Select-Object -First 20 Name, Manufacturer, Status) {
            $maker = if ([string]::IsNullOrWhiteSpace($audio.Manufacturer)) { "Unknown maker" } else { $audio.Manufacturer }
            $status = if ([string]::IsNullOrWhiteSpace($audio.Status)) { "Unknown" } else { $audio.Status }
            Write-Output ("Audio device: {0} | {1} | Status: {2}" -f $audio.Name, $maker, $status)
        }
    }
    else {
        Write-Output "No audio devices were reported by Windows."
    }

    Write-Section "USB AND USB-C CONNECTED DEVICES"
    $usbDevices = Get-CimInstance Win32_PnPEntity |
        Where-Object {
            $_.PNPDeviceID -like "USB\*" -or
            $_.Name -match "USB|USB-C|Type-C|Thunderbolt|Dock"
        } |
        Sort-Object Name -Unique

    if ($usbDevices) {
        foreach ($usb in $usbDevices | Select-Object -First 30 Name, Manufacturer, Status, PNPDeviceID) {
            $maker = if ([string]::IsNullOrWhiteSpace($usb.Manufacturer)) { "Unknown maker" } else { $usb.Manufacturer }
            $status = if ([string]::IsNullOrWhiteSpace($usb.Status)) { "Unknown" } else { $usb.Status }
            Write-Output ("USB device: {0} | {1} | Status: {2}" -f $usb.Name, $maker, $status)
        }
    }
    else {
        Write-Output "No USB-connected devices were reported by Windows."
    }
}
catch {
    Write-Output ("System information PowerShell error: {0}" -f $_.Exception.Message)
}
""";
    }

    /// <summary>
    /// History is read from index 0, at most 50 entries. Entries whose result code is neither
    /// success nor failure appear in no section. A failure's HResult is cast to int and printed as
    /// eight hex digits in two's complement, so -1 prints 0xFFFFFFFF. The pending search has no
    /// Type filter, so it lists both software and driver updates.
    /// </summary>
    private static string GetUpdateHistoryScript()
    {
        // Lists the latest Windows Update history entries by outcome, then what is still pending.
        // Result codes 2 and 3 are successes, 4 and 5 failures.
        return """
try {
    function Write-Section($title) {
        if ($script:sectionCount -gt 0) {
            Write-Output ""
        }
        $script:sectionCount++
        Write-Output $title
        Write-Output ("".PadLeft($title.Length, "="))
        Write-Output ""
    }

    $script:sectionCount = 0

    $session = New-Object -ComObject Microsoft.Update.Session
    $searcher = $session.CreateUpdateSearcher()
    $historyCount = $searcher.GetTotalHistoryCount()
    $history = @()
    if ($historyCount -gt 0) {
        $history = @($searcher.QueryHistory(0, [math]::Min($historyCount, 50)))
    }

    Write-Section "INSTALLED"
    $installed = @($history | Where-Object { $_.ResultCode -eq 2 -or $_.ResultCode -eq 3 })
    foreach ($entry in $installed) {
        Write-Output ("{0:yyyy-MM-dd} | {1}" -f $entry.Date, $entry.Title)
    }
    if ($installed.Count -eq 0) { Write-Output "No installed updates in the recent history." }

    Write-Section "FAILED"
    $failed = @($history | Where-Object { $_.ResultCode -eq 4 -or $_.ResultCode -eq 5 })
    foreach ($entry in $failed) {
        Write-Output ("{0:yyyy-MM-dd} | {1} | Error: 0x{2:X8}" -f $entry.Date, $entry.Title, [int]$entry.HResult)
    }
    if ($failed.Count -eq 0) { Write-Output "No failed updates in the recent history." }

    Write-Section "PENDING"
    $pending = $searcher.Search("IsInstalled=0 and IsHidden=0")
    foreach ($update in $pending.Updates) {
        Write-Output ("Pending: {0}" -f $update.Title)
    }
    if ($pending.Updates.Count -eq 0) { Write-Output "No pending updates were found." }
}
catch {
    Write-Output ("Update history PowerShell error: {0}" -f $_.Exception.Message)
}
""";
    }

    /// <summary>
    /// Sections come from an ordered hashtable, so they always print in the order graphics,
    /// chipset, audio, LAN, Wi-Fi. Each section's filter runs over the whole driver list. The class
    /// tests and the wireless pattern keep the sections disjoint, so a driver appears at most once,
    /// and drivers of other classes are not listed. Sort-Object -Unique collapses drivers that
    /// share a device name into one line. An empty section prints a placeholder line so that its
    /// heading is never bare.
    /// </summary>
    private static string GetDriverHubScript()
    {
        // Sorts the signed drivers into sections by device class and name. Virtual network
        // adapters are left out, as in the health report.
        return """
try {
    function Write-Section($title) {
        if ($script:sectionCount -gt 0) {
            Write-Output ""
        }
        $script:sectionCount++
        Write-Output $title
        Write-Output ("".PadLeft($title.Length, "="))
        Write-Output ""
    }

    $script:sectionCount = 0

    $wireless = "Wi-?Fi|Wireless|802\.11|WLAN"
    $virtual = "Bluetooth|Virtual|WAN Miniport|VPN|Hyper-V|TAP"
    $drivers = Get-CimInstance Win32_PnPSignedDriver | Where-Object { $_.DeviceName }
    $sections = [ordered]@{
        "GRAPHICS" = { $_.DeviceClass -eq "DISPLAY" }
        "CHIPSET" = { $_.DeviceClass -eq "SYSTEM" -and $_.DeviceName -match "Chipset|PCI|SMBus|LPC|Host Bridge|Management Engine|Serial IO" }
        "AUDIO" = { $_.DeviceClass -eq "MEDIA" }
        "LAN" = { $_.DeviceClass -eq "NET" -and $_.DeviceName -notmatch $wireless -and $_.DeviceName -notmatch $virtual }
        "WI-FI" = { $_.DeviceClass -eq "NET" -and $_.DeviceName -match $wireless -and $_.DeviceName -notmatch $virtual }
    }

    foreach ($section in $sections.GetEnumerator()) {
        Write-Section $section.Key
        $found = @($drivers | Where-Object -FilterScript $section.Value | Sort-Object DeviceName -Unique)
        foreach ($driver in $found) {
            Write-Output ("Device: {0} | Version: {1} | Date: {2:yyyy-MM-dd} | Provider: {3}" -f $driver.DeviceName, $driver.DriverVersion, $driver.DriverDate, $driver.DriverProviderName)
        }
        if ($found.Count -eq 0) { Write-Output "No drivers were reported in this section." }
    }
}
catch {
    Write-Output ("Driver Hub PowerShell error: {0}" -f $_.Exception.Message)
}
""";
    }

    /// <summary>
    /// Reads the update manifest from the configured feed, else from the manifest file beside the
    /// program. Nothing is downloaded but the manifest.
    /// </summary>
    private static async Task<UpdateCheckResult> CheckForAppUpdateAsync()
    {
        // A configured feed address takes priority over the local manifest file. A null value
        // means no feed is set.
        var feedUrl = AppIdentity.GetConfiguredUpdateFeedUrl();
        // The same value is both what gets read and what is reported as the Source in every result
        // after this point.
        var source = feedUrl ?? AppIdentity.LocalUpdateManifestPath;
        // Only a missing local file stops the check early. With a feed configured, network
        // failures surface through the catch below instead.
        if (feedUrl is null && !File.Exists(source))
        {
            // Both flags are false and Source reads "None". The detail tells the user both places
            // an update source can be supplied.
            return new UpdateCheckResult(false, false, "No update source is configured.",
                $"Put a feed address in {AppIdentity.UpdateFeedUrlConfigPath} or a manifest at {AppIdentity.LocalUpdateManifestPath}.",
                "None", string.Empty, string.Empty, string.Empty);
        }

        try
        {
            string json;
            if (feedUrl is not null)
            {
                // A client is created per check and disposed when this block ends. It sends the
                // product name and display version as its User-Agent.
                using var client = new HttpClient();
                client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(AppIdentity.ProductName, AppIdentity.DisplayVersion));
                // A non-success HTTP status or a network failure throws here. The catch below
                // turns that into a failed result carrying the exception message.
                json = await client.GetStringAsync(feedUrl);
            }
            else
            {
                json = File.ReadAllText(source);
            }

            // Case-insensitive binding lets the manifest use "version" or "Version". A JSON
            // literal null yields a null manifest, which the version test below reports. Malformed
            // JSON throws, and the catch reports it.
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (!Version.TryParse(manifest?.Version, out var latestVersion))
            {
                // The raw manifest text goes into the detail so the unreadable content can be seen
                // in the output.
                return new UpdateCheckResult(false, false, "The update manifest has no readable version.", json, source, string.Empty, string.Empty, string.Empty);
            }

            // System.Version compares component by component, and an absent component ranks below
            // zero. For example, 2.1 is newer than 2.0.5, and 1.2 counts as older than 1.2.0.
            var updateAvailable = latestVersion > AppIdentity.CurrentVersion;
            // An update is required only when MinimumSupportedVersion parses and the running
            // version is below it. A missing or unparsable minimum never forces an update. This
            // flag does not depend on updateAvailable.
            var required = Version.TryParse(manifest!.MinimumSupportedVersion, out var minimumVersion) && AppIdentity.CurrentVersion < minimumVersion;
            // Precedence is required first, then available, then up to date. A required update
            // therefore keeps its wording even if the latest version is not newer than the
            // installed one.
            var headline = required
                ? $"Update to {latestVersion} is required: version {AppIdentity.DisplayVersion} is no longer supported."
                : updateAvailable ? $"{AppIdentity.ProductName} {latestVersion} is available." : $"{AppIdentity.ProductName} is up to date.";

            // This is the only path that reports success. A null download address or null release
            // notes become empty strings, so formatting never meets null.
            return new UpdateCheckResult(true, updateAvailable, headline,
                $"Installed version {AppIdentity.DisplayVersion}; latest version {latestVersion}, published {manifest.PublishedAt}.",
                source, latestVersion.ToString(), manifest.DownloadUrl ?? string.Empty, manifest.ReleaseNotes ?? string.Empty);
        }
        catch (Exception ex)
        {
            // Any failure, whether file read, HTTP, JSON or header construction, yields a failed
            // result. The source stays set so the user can see where the check looked.
            return new UpdateCheckResult(false, false, "The update check failed.", ex.Message, source, string.Empty, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Emits the same nine-line layout for every result, with blank lines setting off the source
    /// block and the release notes. On a failed check the version, download and notes lines are
    /// printed with empty values rather than left out.
    /// </summary>
    private static string FormatUpdateCheckResult(UpdateCheckResult result)
    {
        return string.Join(Environment.NewLine,
            result.Headline,
            result.Detail,
            string.Empty,
            $"Source: {result.Source}",
            $"Latest version: {result.LatestVersion}",
            $"Download: {result.DownloadUrl}",
            string.Empty,
            "Release notes:",
            result.ReleaseNotes);
    }
}
