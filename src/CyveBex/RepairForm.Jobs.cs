using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyveBex;

internal sealed partial class RepairForm
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AdministratorToggleReason = "Changing an all-users startup item needs CyveBex to run as administrator.";

    private async void HealthReportButtonOnClick(object? sender, EventArgs e)
    {
        await ShowReportAsync(_homeReportBox, "Health report", async () => _latestHealthReport = await RunPowerShellReportAsync(GetHealthReportScript()));
    }

    private async void SystemInformationButtonOnClick(object? sender, EventArgs e)
    {
        await ShowReportAsync(_homeReportBox, "System information", () => RunPowerShellReportAsync(GetSystemInformationScript()));
    }

    private async void QuickTestButtonOnClick(object? sender, EventArgs e)
    {
        await ShowReportAsync(_homeReportBox, "Quick test", () => Task.Run(BuildQuickTestReport));
    }

    private async void ClientReportButtonOnClick(object? sender, EventArgs e)
    {
        await ShowReportAsync(_homeReportBox, "Client report", () => Task.FromResult(BuildClientReport()));
    }

    private async void CheckForUpdatesButtonOnClick(object? sender, EventArgs e)
    {
        await ShowReportAsync(_homeReportBox, "Update check", async () =>
        {
            var result = await CheckForAppUpdateAsync();
            AppendLog(result.Headline);
            return FormatUpdateCheckResult(result);
        });
    }

    private async void RefreshUpdateHistoryButtonOnClick(object? sender, EventArgs e)
    {
        await ShowReportAsync(_updateHistoryBox, "Update history", () => RunPowerShellReportAsync(GetUpdateHistoryScript()));
    }

    private async void RefreshDriverHubButtonOnClick(object? sender, EventArgs e)
    {
        await ShowReportAsync(_driverHubBox, "Driver report", () => RunPowerShellReportAsync(GetDriverHubScript()));
    }

    private void OpenWindowsUpdateHubButtonOnClick(object? sender, EventArgs e)
    {
        OpenSettingsPage("ms-settings:windowsupdate");
    }

    private void OpenOptionalUpdatesHubButtonOnClick(object? sender, EventArgs e)
    {
        OpenSettingsPage("ms-settings:windowsupdate-optionalupdates");
    }

    private void OpenSettingsPage(string page)
    {
        try
        {
            StartWindowsProgram("explorer.exe", page);
            AppendLog($"Opened {page}.");
        }
        catch (Exception ex)
        {
            ReportError(_driverHubBox, $"Opening {page}", ex.Message);
        }
    }

    private async void RefreshProcessesButtonOnClick(object? sender, EventArgs e)
    {
        await LoadProcessesAsync();
    }

    private async Task LoadProcessesAsync()
    {
        _processesSummaryLabel.Text = "Measuring processes...";
        try
        {
            var processes = await Task.Run(ReadRunningProcesses);
            _processesGrid.DataSource = processes;
            _processesSummaryLabel.Text = $"{processes.Count} processes running, {processes.Count(process => process.Status != "Responding")} not responding.";
            UpdateProcessButtons();
        }
        catch (Exception ex)
        {
            ReportError(_processesSummaryLabel, "Listing processes", ex.Message);
        }
    }

    /// <summary>
    /// CPU % is the processor time each process used over half a second, shared out over all
    /// logical processors.
    /// </summary>
    private static List<RunningProcessEntry> ReadRunningProcesses()
    {
        var processes = Process.GetProcesses();
        var firstSample = processes.Select(process => SafeGet(() => process.TotalProcessorTime, TimeSpan.Zero)).ToArray();
        var stopwatch = Stopwatch.StartNew();
        Thread.Sleep(500);
        using var currentProcess = Process.GetCurrentProcess();

        var entries = new List<RunningProcessEntry>();
        for (var i = 0; i < processes.Length; i++)
        {
            using var process = processes[i];
            var cpuTime = SafeGet(() => process.TotalProcessorTime, TimeSpan.Zero) - firstSample[i];
            var cpuPercent = Math.Max(0, cpuTime.TotalMilliseconds * 100 / stopwatch.Elapsed.TotalMilliseconds / Environment.ProcessorCount);
            var name = SafeGet(() => process.ProcessName, "Unknown");
            var protectionReason = IsProtectedProcessName(name)
                ? "Core Windows process: ending it would crash or lock up the PC."
                : process.Id == currentProcess.Id ? "This is CyveBex itself." : string.Empty;

            entries.Add(new RunningProcessEntry(
                name,
                process.Id,
                Math.Round(cpuPercent, 1),
                Math.Round(SafeGet(() => process.WorkingSet64, 0L) / (1024.0 * 1024.0), 1),
                // A process without a main window has no message loop to hang, so it counts as
                // responding, as Windows itself reports it.
                SafeGet(() => process.MainWindowHandle == IntPtr.Zero || process.Responding, true) ? "Responding" : "Not responding",
                SafeGet(() => process.MainWindowTitle, string.Empty),
                TryGetProcessPath(process),
                CanEndTask: protectionReason.Length == 0,
                protectionReason));
        }

        return entries.OrderByDescending(entry => entry.CpuPercent).ThenBy(entry => entry.DisplayName).ToList();
    }

    private void UpdateProcessButtons()
    {
        _endTaskButton.Enabled = GetSelected<RunningProcessEntry>(_processesGrid)?.CanEndTask == true;
    }

    private async void EndTaskButtonOnClick(object? sender, EventArgs e)
    {
        var entry = GetSelected<RunningProcessEntry>(_processesGrid);
        if (entry is null || !entry.CanEndTask)
        {
            return;
        }

        try
        {
            using var process = Process.GetProcessById(entry.ProcessId);
            process.Kill();
            process.WaitForExit(5000);
            AppendLog($"[Processes] Ended task {entry.DisplayName} (PID {entry.ProcessId}).");
        }
        catch (Exception ex)
        {
            ReportError(_processesSummaryLabel, $"Ending {entry.DisplayName}", ex.Message);
            return;
        }

        await LoadProcessesAsync();
    }

    private void RefreshStartupButtonOnClick(object? sender, EventArgs e)
    {
        LoadStartupItems();
    }

    private void LoadStartupItems()
    {
        try
        {
            var isAdministrator = IsAdministrator();
            var items = new List<StartupItemEntry>();
            AddRunKeyItems(items, RegistryHive.CurrentUser, RegistryView.Default, isAdministrator);
            AddRunKeyItems(items, RegistryHive.LocalMachine, RegistryView.Registry64, isAdministrator);
            AddRunKeyItems(items, RegistryHive.LocalMachine, RegistryView.Registry32, isAdministrator);
            AddStartupFolderItems(items, Environment.SpecialFolder.Startup, "Current user", true);
            AddStartupFolderItems(items, Environment.SpecialFolder.CommonStartup, "All users", isAdministrator);

            using (var disabledRoot = Registry.CurrentUser.OpenSubKey(DisabledStartupRegistryRoot))
            {
                foreach (var backupKeyName in disabledRoot?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var backupKey = disabledRoot!.OpenSubKey(backupKeyName);
                    string Read(string name) => backupKey?.GetValue(name)?.ToString() ?? string.Empty;
                    items.Add(CreateRegistryStartupItem(Read("DisplayName"), Read("Command"), Read("RegistryHiveName"), Read("RegistryViewName"), Read("RegistryKeyPath"), Read("RegistryValueName"), backupKeyName, isAdministrator));
                }
            }

            _startupItems = items;
            ApplyStartupFilter();
        }
        catch (Exception ex)
        {
            ReportError(_startupSummaryLabel, "Listing startup items", ex.Message);
        }
    }

    private static void AddRunKeyItems(List<StartupItemEntry> items, RegistryHive hive, RegistryView view, bool isAdministrator)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var runKey = baseKey.OpenSubKey(RunKeyPath);
        foreach (var valueName in runKey?.GetValueNames() ?? Array.Empty<string>())
        {
            var command = runKey!.GetValue(valueName)?.ToString() ?? string.Empty;
            items.Add(CreateRegistryStartupItem(valueName, command, hive.ToString(), view.ToString(), RunKeyPath, valueName, string.Empty, isAdministrator));
        }
    }

    /// <summary>
    /// A Run value, or its backup when BackupKeyName is given. Location is the key as Registry
    /// Editor shows it, with the 32-bit view under WOW6432Node.
    /// </summary>
    private static StartupItemEntry CreateRegistryStartupItem(string displayName, string command, string hiveName, string viewName, string keyPath, string valueName, string backupKeyName, bool isAdministrator)
    {
        var allUsers = hiveName == nameof(RegistryHive.LocalMachine);
        var editorPath = allUsers && viewName == nameof(RegistryView.Registry32)
            ? keyPath.Replace(@"Software\", @"Software\WOW6432Node\")
            : keyPath;
        var supportsToggle = !allUsers || isAdministrator;

        return new StartupItemEntry(
            displayName,
            command,
            allUsers ? "All users" : "Current user",
            "Registry Run value",
            IsEnabled: backupKeyName.Length == 0,
            (allUsers ? @"HKEY_LOCAL_MACHINE\" : @"HKEY_CURRENT_USER\") + editorPath,
            supportsToggle,
            supportsToggle ? string.Empty : AdministratorToggleReason,
            hiveName,
            viewName,
            keyPath,
            valueName,
            backupKeyName,
            FilePath: string.Empty);
    }

    private static void AddStartupFolderItems(List<StartupItemEntry> items, Environment.SpecialFolder folder, string scope, bool supportsToggle)
    {
        // The runtime gives an empty path where the system has no such folder.
        var folderPath = Environment.GetFolderPath(folder);
        if (!Directory.Exists(folderPath))
        {
            return;
        }

        foreach (var filePath in Directory.GetFiles(folderPath).Where(path => !Path.GetFileName(path).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
        {
            var isEnabled = !filePath.EndsWith(".raltatecdisabled", StringComparison.OrdinalIgnoreCase);
            items.Add(new StartupItemEntry(
                Path.GetFileNameWithoutExtension(isEnabled ? filePath : filePath[..^".raltatecdisabled".Length]),
                filePath,
                scope,
                "Startup folder file",
                isEnabled,
                folderPath,
                supportsToggle,
                supportsToggle ? string.Empty : AdministratorToggleReason,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                filePath));
        }
    }

    private void StartupSearchBoxOnTextChanged(object? sender, EventArgs e)
    {
        ApplyStartupFilter();
    }

    private void ApplyStartupFilter()
    {
        var query = _startupSearchBox.Text.Trim();
        var shown = _startupItems.Where(item => MatchesSearch(query, item.DisplayName, item.Command, item.Location, item.Scope)).ToList();
        _startupGrid.DataSource = shown;
        _startupSummaryLabel.Text = $"Showing {shown.Count} startup items: {shown.Count(item => item.IsEnabled)} on, {shown.Count(item => !item.IsEnabled)} off.";
        StartupGridOnSelectionChanged(_startupGrid, EventArgs.Empty);
    }

    private void StartupGridOnSelectionChanged(object? sender, EventArgs e)
    {
        var item = GetSelected<StartupItemEntry>(_startupGrid);
        _disableStartupButton.Enabled = item is { IsEnabled: true, SupportsToggle: true };
        _enableStartupButton.Enabled = item is { IsEnabled: false, SupportsToggle: true };
        _openStartupLocationButton.Enabled = item is not null;
    }

    private void DisableStartupButtonOnClick(object? sender, EventArgs e)
    {
        ToggleSelectedStartupItem(enable: false);
    }

    private void EnableStartupButtonOnClick(object? sender, EventArgs e)
    {
        ToggleSelectedStartupItem(enable: true);
    }

    private void ToggleSelectedStartupItem(bool enable)
    {
        var item = GetSelected<StartupItemEntry>(_startupGrid);
        if (item is null || !item.SupportsToggle || item.IsEnabled == enable)
        {
            return;
        }

        try
        {
            SetStartupItemEnabled(item, enable);
            AppendLog($"[Startup] {(enable ? "Enabled" : "Disabled")} startup item {item.DisplayName} ({item.Scope}).");
            LoadStartupItems();
        }
        catch (Exception ex)
        {
            ReportError(_startupSummaryLabel, $"{(enable ? "Enabling" : "Disabling")} {item.DisplayName}", ex.Message);
        }
    }

    /// <summary>
    /// A registry item opens Registry Editor at its key, which Registry Editor reads from its
    /// LastKey value at start; a file item opens Explorer with the file selected.
    /// </summary>
    private void OpenStartupLocationButtonOnClick(object? sender, EventArgs e)
    {
        var item = GetSelected<StartupItemEntry>(_startupGrid);
        if (item is null)
        {
            return;
        }

        try
        {
            if (item.RegistryKeyPath.Length > 0)
            {
                using var regeditKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit");
                regeditKey.SetValue("LastKey", @"Computer\" + item.Location);
                StartWindowsProgram("regedit.exe", string.Empty);
            }
            else
            {
                StartWindowsProgram("explorer.exe", $"/select,\"{item.FilePath}\"");
            }

            AppendLog($"Opened the location of startup item {item.DisplayName}.");
        }
        catch (Exception ex)
        {
            ReportError(_startupSummaryLabel, $"Opening the location of {item.DisplayName}", ex.Message);
        }
    }

    private async void RefreshServicesButtonOnClick(object? sender, EventArgs e)
    {
        await LoadServicesAsync();
    }

    private async Task LoadServicesAsync()
    {
        _servicesSummaryLabel.Text = "Loading services...";
        try
        {
            var json = await RunPowerShellReportAsync("Get-CimInstance Win32_Service | Select-Object Name, DisplayName, State, StartMode, Description, PathName | ConvertTo-Json -Compress");
            _services = DeserializePowerShellList<ServiceInventoryDto>(json)
                .Select(CreateServiceEntry)
                .OrderBy(service => service.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            ApplyServicesFilter();
        }
        catch (Exception ex)
        {
            ReportError(_servicesSummaryLabel, "Listing services", ex.Message);
        }
    }

    private void ServicesSearchBoxOnTextChanged(object? sender, EventArgs e)
    {
        ApplyServicesFilter();
    }

    private void ApplyServicesFilter()
    {
        var query = _servicesSearchBox.Text.Trim();
        _servicesGrid.DataSource = _services.Where(service => MatchesSearch(query, service.ServiceName, service.DisplayName, service.State, service.PathName)).ToList();
        ServicesGridOnSelectionChanged(_servicesGrid, EventArgs.Empty);
    }

    private void ServicesGridOnSelectionChanged(object? sender, EventArgs e)
    {
        var service = GetSelected<ServiceEntry>(_servicesGrid);
        _startServiceButton.Enabled = service?.CanStart == true;
        _stopServiceButton.Enabled = service?.CanStop == true;
        _restartServiceButton.Enabled = service?.CanControl == true;

        var shown = (List<ServiceEntry>)_servicesGrid.DataSource;
        _servicesSummaryLabel.Text = service is { ProtectionReason.Length: > 0 }
            ? $"{service.DisplayName}: {service.ProtectionReason}"
            : $"Showing {shown.Count} of {_services.Count} services, {shown.Count(item => item.State == "Running")} running.";
    }

    private async void StartServiceButtonOnClick(object? sender, EventArgs e)
    {
        await ControlSelectedServiceAsync("Start-Service", "Started", "Starting");
    }

    private async void StopServiceButtonOnClick(object? sender, EventArgs e)
    {
        await ControlSelectedServiceAsync("Stop-Service -Force", "Stopped", "Stopping");
    }

    private async void RestartServiceButtonOnClick(object? sender, EventArgs e)
    {
        await ControlSelectedServiceAsync("Restart-Service -Force", "Restarted", "Restarting");
    }

    private async Task ControlSelectedServiceAsync(string command, string done, string doing)
    {
        var service = GetSelected<ServiceEntry>(_servicesGrid);
        if (service is null || !service.CanControl)
        {
            return;
        }

        CommandResult result;
        try
        {
            result = await RunPowerShellAsync($"{command} -Name '{service.ServiceName.Replace("'", "''")}' -ErrorAction Stop");
        }
        catch (Exception ex)
        {
            result = new CommandResult(-1, ex.Message);
        }

        if (result.ExitCode == 0)
        {
            AppendLog($"[Services] {done} service {service.DisplayName} ({service.ServiceName}).");
        }

        await LoadServicesAsync();
        if (result.ExitCode != 0)
        {
            ReportError(_servicesSummaryLabel, $"{doing} {service.ServiceName}", result.Output);
        }
    }
}
