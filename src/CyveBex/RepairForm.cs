/*
 * Adds startup-item toggling, a quick hardware test, a client report built from earlier text
 * output, and four management tab pages to the repair form. Disabling a startup item moves its
 * registry value into a backup key under the current user, or renames its startup-folder file.
 * Enabling reads that same saved data back. The client report reads counts and free-space figures
 * from the latest health report and the session log by matching fixed phrases, so it only finds
 * what is written in that exact wording. The quick test times CPU, memory-copy and disk work and
 * compares the rates with fixed thresholds. Each page builder subscribes its handlers and stacks
 * its controls into a new tab page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyveBex;

internal sealed partial class RepairForm
{
    /// <summary>
    /// Turning an item off moves it out of Windows' view and keeps what is needed to undo it. A
    /// registry entry's command is copied into a backup key under the current user and then
    /// deleted. A startup-folder file gets the ".raltatecdisabled" suffix. Turning it on reverses
    /// whichever of the two applies.
    /// </summary>
    private void SetStartupItemEnabled(StartupItemEntry item, bool enable)
    {
        // A saved backup key name takes priority over a file path; if the item has neither a key
        // name nor a disabled file name, enabling does nothing.
        if (enable)
        {
            if (!string.IsNullOrWhiteSpace(item.BackupKeyName))
            {
                // The root is opened writable because the backup key is deleted once it has been
                // restored; a missing root makes backupKey null, which leads to the exception
                // below.
                using var disabledRoot = Registry.CurrentUser.OpenSubKey(DisabledStartupRegistryRoot, writable: true);
                using var backupKey = disabledRoot?.OpenSubKey(item.BackupKeyName);

                if (backupKey is null)
                {
                    throw new InvalidOperationException("The saved startup backup entry could not be found.");
                }

                // These value names are the ones the disable branch below writes into each backup
                // key.
                var hiveName = backupKey.GetValue("RegistryHiveName")?.ToString();
                var viewName = backupKey.GetValue("RegistryViewName")?.ToString();
                var keyPath = backupKey.GetValue("RegistryKeyPath")?.ToString() ?? string.Empty;
                var valueName = backupKey.GetValue("RegistryValueName")?.ToString() ?? string.Empty;
                // DoNotExpandEnvironmentNames keeps tokens such as %ProgramFiles% literal, so an
                // expandable command is written back exactly as it was saved.
                var command = backupKey.GetValue("Command", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? string.Empty;

                // A hive name that cannot be parsed falls back to CurrentUser, and
                // ParseRegistryView falls back to the 64-bit view.
                var hive = Enum.TryParse<RegistryHive>(hiveName, out var parsedHive) ? parsedHive : RegistryHive.CurrentUser;
                var view = ParseRegistryView(viewName);

                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                // CreateSubKey recreates the key path if it no longer exists, and the value is
                // written back with the same kind that was stored in the backup.
                using var key = baseKey.CreateSubKey(keyPath);
                key?.SetValue(valueName, command, backupKey.GetValueKind("Command"));

                // The backup is removed only after the value has been written back, so an
                // exception above leaves it in place for another attempt.
                if (disabledRoot is not null)
                {
                    disabledRoot.DeleteSubKeyTree(item.BackupKeyName, throwOnMissingSubKey: false);
                }

                return;
            }

            // Only a path that ends in the disabled suffix is renamed; any other path is left
            // untouched.
            if (!string.IsNullOrWhiteSpace(item.FilePath) &&
                item.FilePath.EndsWith(".raltatecdisabled", StringComparison.OrdinalIgnoreCase))
            {
                // This strips exactly the suffix, e.g. "app.lnk.raltatecdisabled" becomes
                // "app.lnk".
                var restoredPath = item.FilePath[..^".raltatecdisabled".Length];
                // overwrite: true replaces any file that already sits at the restored name.
                File.Move(item.FilePath, restoredPath, overwrite: true);
            }

            return;
        }

        // When disabling, a registry location takes priority over a file path, which mirrors the
        // order used when enabling.
        if (!string.IsNullOrWhiteSpace(item.RegistryKeyPath))
        {
            var hive = Enum.TryParse<RegistryHive>(item.RegistryHiveName, out var parsedHive) ? parsedHive : RegistryHive.CurrentUser;
            var view = ParseRegistryView(item.RegistryViewName);

            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(item.RegistryKeyPath, writable: true);
            if (key is null)
            {
                throw new InvalidOperationException("The original startup registry key could not be opened.");
            }

            // The raw text is read without expansion, and a missing or blank value stops the
            // operation before any backup is written.
            var command = key.GetValue(item.RegistryValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new InvalidOperationException("Windows no longer reports a startup command for this item.");
            }

            using var backupRoot = Registry.CurrentUser.CreateSubKey(DisabledStartupRegistryRoot);
            // Each disable gets its own backup key, named by a GUID in "N" format (32 hex digits
            // with no hyphens), so two disabled items never share a key.
            var backupKeyName = Guid.NewGuid().ToString("N");
            using var backupKey = backupRoot?.CreateSubKey(backupKeyName);
            backupKey?.SetValue("DisplayName", item.DisplayName);
            // Only ExpandString is kept as it is; any other value kind is saved as a plain String.
            backupKey?.SetValue("Command", command, key.GetValueKind(item.RegistryValueName) == RegistryValueKind.ExpandString ? RegistryValueKind.ExpandString : RegistryValueKind.String);
            backupKey?.SetValue("Scope", item.Scope);
            backupKey?.SetValue("EntryKind", item.EntryKind);
            backupKey?.SetValue("RegistryHiveName", item.RegistryHiveName);
            backupKey?.SetValue("RegistryViewName", item.RegistryViewName);
            backupKey?.SetValue("RegistryKeyPath", item.RegistryKeyPath);
            backupKey?.SetValue("RegistryValueName", item.RegistryValueName);

            // The original value is deleted only after the backup values have been set.
            key.DeleteValue(item.RegistryValueName, throwOnMissingValue: false);
            return;
        }

        if (!string.IsNullOrWhiteSpace(item.FilePath))
        {
            // A path that already carries the suffix is moved onto itself instead of gaining the
            // suffix twice.
            var disabledPath = item.FilePath.EndsWith(".raltatecdisabled", StringComparison.OrdinalIgnoreCase)
                ? item.FilePath
                : item.FilePath + ".raltatecdisabled";
            File.Move(item.FilePath, disabledPath, overwrite: true);
        }
    }

    /// <summary>
    /// Runs the CPU, memory and disk checks one after another on the calling thread. The run takes
    /// at least two seconds, allocates two 128 MB buffers plus a 64 MB one, and writes a temporary
    /// file, then returns the formatted report.
    /// </summary>
    private string BuildQuickTestReport()
    {
        // The temporary disk-test file is created in this directory, so the directory has to exist
        // first.
        Directory.CreateDirectory(AppIdentity.LogsDirectory);

        var builder = new StringBuilder();
        builder.AppendLine("CYVEBEX - QUICK TEST");
        builder.AppendLine($"Generated: {DateTime.Now:F}");
        builder.AppendLine($"Machine: {Environment.MachineName}");
        builder.AppendLine();

        var cpuWindow = TimeSpan.FromSeconds(2);
        var cpuStopwatch = Stopwatch.StartNew();
        long totalOps = 0;

        // One worker runs per logical processor, with at least one. Each worker spins until the
        // two-second window ends and counts every loop in a shared total; Interlocked makes sure
        // no concurrent increment is lost.
        Parallel.For(0, Math.Max(1, Environment.ProcessorCount), workerIndex =>
        {
            while (cpuStopwatch.Elapsed < cpuWindow)
            {
                // The square-root result is discarded; the measurement is the loop count.
                Math.Sqrt((totalOps % 1000L) + workerIndex + 1);
                Interlocked.Increment(ref totalOps);
            }
        });
        cpuStopwatch.Stop();
        // The 0.1-second floor prevents a division by a tiny elapsed time. For example, 40,000,000
        // operations in 2.0 s give 20,000,000 per second, which is shown as a score of 20.00.
        var cpuOpsPerSecond = totalOps / Math.Max(0.1, cpuStopwatch.Elapsed.TotalSeconds);

        const int memoryBlockSize = 128 * 1024 * 1024;
        const int memoryIterations = 6;
        // The buffers are left uninitialised because their contents do not affect how long a copy
        // takes.
        var source = GC.AllocateUninitializedArray<byte>(memoryBlockSize);
        var destination = GC.AllocateUninitializedArray<byte>(memoryBlockSize);
        var memoryStopwatch = Stopwatch.StartNew();
        for (var i = 0; i < memoryIterations; i++)
        {
            Buffer.BlockCopy(source, 0, destination, 0, memoryBlockSize);
            Buffer.BlockCopy(destination, 0, source, 0, memoryBlockSize);
        }
        memoryStopwatch.Stop();
        // Each iteration copies the block in both directions, so 128 × 6 × 2 = 1536 MB are
        // counted; if that takes 0.5 s, the rate is 3072 MB/s.
        var megabytesCopied = (memoryBlockSize / (1024.0 * 1024.0)) * memoryIterations * 2;
        var memoryMbPerSecond = megabytesCopied / Math.Max(0.1, memoryStopwatch.Elapsed.TotalSeconds);

        var tempDiskFile = Path.Combine(AppIdentity.LogsDirectory, $"quick-test-{Guid.NewGuid():N}.bin");
        const int diskBlockSize = 64 * 1024 * 1024;
        var writeBuffer = GC.AllocateUninitializedArray<byte>(diskBlockSize);
        // The fixed seed fills the buffer with the same pseudo-random bytes on every run.
        new Random(42).NextBytes(writeBuffer);

        var diskWriteStopwatch = Stopwatch.StartNew();
        File.WriteAllBytes(tempDiskFile, writeBuffer);
        diskWriteStopwatch.Stop();

        var diskReadStopwatch = Stopwatch.StartNew();
        _ = File.ReadAllBytes(tempDiskFile);
        diskReadStopwatch.Stop();

        File.Delete(tempDiskFile);

        // Both disk rates are 64 MB divided by the seconds taken; 0.25 s gives 256 MB/s. Because
        // of the 0.1 s floor, the highest rate that can be reported is 640 MB/s.
        var diskWriteMbPerSecond = diskBlockSize / (1024.0 * 1024.0) / Math.Max(0.1, diskWriteStopwatch.Elapsed.TotalSeconds);
        var diskReadMbPerSecond = diskBlockSize / (1024.0 * 1024.0) / Math.Max(0.1, diskReadStopwatch.Elapsed.TotalSeconds);
        // The score is expressed in millions of loop iterations per second, which is the unit that
        // GetQuickTestVerdict's CPU threshold of 8.0 uses.
        var cpuScore = cpuOpsPerSecond / 1_000_000.0;

        builder.AppendLine("CPU");
        builder.AppendLine("===");
        builder.AppendLine($"Estimated compute score: {cpuScore:F2} million lightweight ops per second");
        builder.AppendLine();
        builder.AppendLine("MEMORY");
        builder.AppendLine("======");
        builder.AppendLine($"Copy throughput estimate: {memoryMbPerSecond:F1} MB/s");
        builder.AppendLine();
        builder.AppendLine("DISK");
        builder.AppendLine("====");
        builder.AppendLine($"Sequential write estimate: {diskWriteMbPerSecond:F1} MB/s");
        builder.AppendLine($"Sequential read estimate: {diskReadMbPerSecond:F1} MB/s");
        builder.AppendLine();
        builder.AppendLine("QUICK TAKE");
        builder.AppendLine("==========");
        builder.AppendLine(GetQuickTestVerdict(cpuScore, memoryMbPerSecond, diskWriteMbPerSecond, diskReadMbPerSecond));

        // Trim removes the trailing newline left by the final AppendLine.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Builds the three-section report. Every finding taken from _latestHealthReport adds a
    /// matching recommended action, and the "what was done" list comes from the session log.
    /// </summary>
    private string BuildClientReport()
    {
        var wrongFindings = new List<string>();
        var recommendedActions = new List<string>();

        // This matches the exact phrase "Pending reboot detected: True", ignoring case; any other
        // wording is not detected.
        if (_latestHealthReport.Contains("Pending reboot detected: True", StringComparison.OrdinalIgnoreCase))
        {
            wrongFindings.Add("Windows currently reports a pending reboot.");
            recommendedActions.Add("Restart the PC so Windows can finish applying queued changes.");
        }

        // A missing line or a line with no digits gives 0, which adds no finding.
        var pendingSoftwareUpdates = ExtractCountFromText(_latestHealthReport, "Pending software updates:");
        if (pendingSoftwareUpdates > 0)
        {
            wrongFindings.Add($"Windows still reports {pendingSoftwareUpdates} pending software update(s).");
            recommendedActions.Add("Install the remaining Windows software updates.");
        }

        var pendingDriverUpdates = ExtractCountFromText(_latestHealthReport, "Pending driver updates:");
        if (pendingDriverUpdates > 0)
        {
            wrongFindings.Add($"Windows still reports {pendingDriverUpdates} pending driver update(s).");
            recommendedActions.Add("Review the Driver Hub or Windows optional updates page for those driver packages.");
        }

        // Lines that start with "- " are treated as volume lines. Each one with less than 20 GB
        // free adds its own finding and the same action text, so that action can appear more than
        // once.
        foreach (var volumeLine in _latestHealthReport
                     .Split(Environment.NewLine)
                     .Where(line => line.StartsWith("- ", StringComparison.Ordinal)))
        {
            if (TryExtractFreeGb(volumeLine, out var freeGb) && freeGb < 20)
            {
                // TrimStart removes the leading dash and spaces, so "- C: Free 12 GB" is reported
                // as "C: Free 12 GB is running low…".
                wrongFindings.Add($"{volumeLine.TrimStart('-', ' ')} is running low on free space.");
                recommendedActions.Add("Free up more disk space on the low-space drive before it impacts updates or installs.");
            }
        }

        // At most 12 distinct actions come back, and a placeholder is added when the log holds
        // none.
        var actionsDone = ExtractActionSummaryFromLog();
        if (actionsDone.Count == 0)
        {
            actionsDone.Add("No repair actions were logged in this session yet.");
        }

        if (recommendedActions.Count == 0)
        {
            recommendedActions.Add("No urgent follow-up actions were detected from the latest health report.");
        }

        var builder = new StringBuilder();
        builder.AppendLine("CYVEBEX - CLIENT REPORT");
        builder.AppendLine($"Generated: {DateTime.Now:F}");
        builder.AppendLine($"Machine: {Environment.MachineName}");
        builder.AppendLine($"Operating system: {SystemInfo.GetFriendlyWindowsName()}");
        builder.AppendLine();

        builder.AppendLine("WHAT WAS WRONG");
        builder.AppendLine("==============");
        // DefaultIfEmpty puts in a single placeholder line when nothing was found.
        foreach (var line in wrongFindings.DefaultIfEmpty("No major Windows issues were automatically identified from the current health report."))
        {
            builder.AppendLine($"- {line}");
        }

        builder.AppendLine();
        builder.AppendLine("WHAT WAS DONE");
        builder.AppendLine("=============");
        foreach (var line in actionsDone)
        {
            builder.AppendLine($"- {line}");
        }

        builder.AppendLine();
        builder.AppendLine("WHAT STILL NEEDS ATTENTION");
        builder.AppendLine("==========================");
        foreach (var line in recommendedActions)
        {
            builder.AppendLine($"- {line}");
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Finds the first line that contains the prefix, ignoring case, and reads the first run of
    /// digits anywhere on that line. For example, "Pending driver updates: 3" gives 3. Digits that
    /// appear before the prefix would be taken instead.
    /// </summary>
    private static int ExtractCountFromText(string text, string prefix)
    {
        var line = text
            .Split(Environment.NewLine)
            .FirstOrDefault(current => current.Contains(prefix, StringComparison.OrdinalIgnoreCase));

        if (line is null)
        {
            return 0;
        }

        var digits = new string(line
            .SkipWhile(ch => !char.IsDigit(ch))
            .TakeWhile(char.IsDigit)
            .ToArray());

        // An empty digit string, or one too large for an int, fails TryParse and gives 0.
        return int.TryParse(digits, out var value) ? value : 0;
    }

    /// <summary>
    /// Reads the number between "Free " and the next " GB"; for example, "- D: 200 GB total, Free
    /// 15.5 GB" gives 15.5. Parsing uses the current culture's decimal separator.
    /// </summary>
    private static bool TryExtractFreeGb(string line, out double freeGb)
    {
        freeGb = 0;
        const string marker = "Free ";
        var markerIndex = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return false;
        }

        markerIndex += marker.Length;
        var endIndex = line.IndexOf(" GB", markerIndex, StringComparison.OrdinalIgnoreCase);
        if (endIndex < 0)
        {
            return false;
        }

        return double.TryParse(line[markerIndex..endIndex], out freeGb);
    }

    /// <summary>
    /// Collects action texts from log lines shaped like "[stamp] [tag] text", keeping what follows
    /// the second bracketed tag. For example, "[10:02] [Repair] Flushed DNS cache" gives "Flushed
    /// DNS cache".
    /// </summary>
    private List<string> ExtractActionSummaryFromLog()
    {
        var actions = new List<string>();
        // Empty lines are dropped here, so blank entries never reach the parsing below.
        var logLines = _logArchive.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in logLines)
        {
            var bracketMessageIndex = line.IndexOf("] ", StringComparison.Ordinal);
            if (bracketMessageIndex < 0)
            {
                continue;
            }

            // Lines whose message does not start with a bracketed tag are skipped.
            var message = line[(bracketMessageIndex + 2)..];
            if (!message.StartsWith("[", StringComparison.Ordinal))
            {
                continue;
            }

            // If there is no closing bracket, IndexOf returns -1 and the slice starts at 0, so the
            // whole message, opening bracket included, is kept.
            var closingBracket = message.IndexOf(']');
            var action = message[(closingBracket + 1)..].Trim();
            // Duplicates are compared without regard to case, so the first spelling seen is the
            // one kept.
            if (string.IsNullOrWhiteSpace(action) || actions.Contains(action, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            actions.Add(action);
        }

        // Only the first 12 distinct actions are kept, in the order they appear in the log.
        return actions.Take(12).ToList();
    }

    /// <summary>
    /// Compares each rate with its own fixed threshold and joins the four resulting sentences with
    /// spaces. The thresholds are CPU 8.0 million/s, memory 6000 MB/s, write 250 MB/s and read 350
    /// MB/s.
    /// </summary>
    private static string GetQuickTestVerdict(double cpuScore, double memoryRate, double writeRate, double readRate)
    {
        var notes = new List<string>();
        notes.Add(cpuScore >= 8.0 ? "CPU looks healthy for a quick lightweight check." : "CPU score looks on the low side for this quick check.");
        notes.Add(memoryRate >= 6000 ? "Memory throughput looks healthy." : "Memory throughput looks a bit lower than expected.");
        notes.Add(writeRate >= 250 ? "Disk write speed looks solid." : "Disk write speed looks on the slower side.");
        notes.Add(readRate >= 350 ? "Disk read speed looks solid." : "Disk read speed looks on the slower side.");
        return string.Join(" ", notes);
    }

    /// <summary>
    /// Null or unrecognised text falls back to the 64-bit view; for example, "Registry32" parses,
    /// while "x86" falls back.
    /// </summary>
    private static RegistryView ParseRegistryView(string? value)
    {
        return Enum.TryParse<RegistryView>(value, out var parsedView)
            ? parsedView
            : RegistryView.Registry64;
    }

    /// <summary>
    /// Accepts both shapes ConvertTo-Json can produce: an array for several items or a bare object
    /// for a single one. Blank input and any other root kind give an empty list, and malformed JSON
    /// makes JsonDocument.Parse throw.
    /// </summary>
    private static List<T> DeserializePowerShellList<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<T>();
        }

        // The document is parsed once only to inspect its root kind; the text is then deserialised
        // again with the default, case-sensitive property matching.
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind == JsonValueKind.Array)
        {
            return JsonSerializer.Deserialize<List<T>>(json) ?? new List<T>();
        }

        if (document.RootElement.ValueKind == JsonValueKind.Object)
        {
            var single = JsonSerializer.Deserialize<T>(json);
            return single is null ? new List<T>() : new List<T> { single };
        }

        return new List<T>();
    }

    /// <summary>
    /// Missing text fields become "Unknown" or empty. Start is offered for any state other than
    /// "Running", including stopped and paused services, and Stop only for "Running". A protected
    /// service gets every control flag false and a reason text.
    /// </summary>
    private static ServiceEntry CreateServiceEntry(ServiceInventoryDto dto)
    {
        // A null or blank name counts as protected, so a nameless entry can never be controlled.
        var isProtected = IsProtectedService(dto.Name);
        var state = dto.State ?? "Unknown";
        return new ServiceEntry(
            dto.Name ?? "Unknown",
            string.IsNullOrWhiteSpace(dto.DisplayName) ? dto.Name ?? "Unknown" : dto.DisplayName,
            state,
            dto.StartMode ?? "Unknown",
            dto.Description ?? string.Empty,
            dto.PathName ?? string.Empty,
            CanControl: !isProtected,
            CanStart: !isProtected && !state.Equals("Running", StringComparison.OrdinalIgnoreCase),
            CanStop: !isProtected && state.Equals("Running", StringComparison.OrdinalIgnoreCase),
            ProtectionReason: isProtected ? "This service is treated as Windows-critical or security-sensitive, so control buttons are disabled here for safety." : string.Empty);
    }

    /// <summary>
    /// Ten specific service names, compared without regard to case, plus any blank name, count as
    /// protected; every other service can be controlled.
    /// </summary>
    private static bool IsProtectedService(string serviceName)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            return true;
        }

        return serviceName.Equals("RpcSs", StringComparison.OrdinalIgnoreCase) ||
               serviceName.Equals("DcomLaunch", StringComparison.OrdinalIgnoreCase) ||
               serviceName.Equals("PlugPlay", StringComparison.OrdinalIgnoreCase) ||
               serviceName.Equals("EventLog", StringComparison.OrdinalIgnoreCase) ||
               serviceName.Equals("WinDefend", StringComparison.OrdinalIgnoreCase) ||
               serviceName.Equals("WdNisSvc", StringComparison.OrdinalIgnoreCase) ||
               serviceName.Equals("Wecsvc", StringComparison.OrdinalIgnoreCase) ||
               serviceName.Equals("Power", StringComparison.OrdinalIgnoreCase) ||
               serviceName.Equals("BFE", StringComparison.OrdinalIgnoreCase) ||
               serviceName.Equals("MpsSvc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Configures the grid first, then styles the search box and wires the buttons before
    /// assembling the page.
    /// </summary>
    private TabPage CreateStartupManagerPage()
    {
        ConfigureStartupGrid();

        _startupSearchBox.BackColor = AppTheme.PanelBlackAlt;
        _startupSearchBox.ForeColor = AppTheme.SoftRed;
        _startupSearchBox.BorderStyle = BorderStyle.FixedSingle;
        _startupSearchBox.Font = new Font("Segoe UI", 10F);
        _startupSearchBox.PlaceholderText = "Type a startup item, command, location, or scope to search";
        // Removing each handler before adding it keeps exactly one subscription, even if this page
        // is built more than once.
        _startupSearchBox.TextChanged -= StartupSearchBoxOnTextChanged;
        _startupSearchBox.TextChanged += StartupSearchBoxOnTextChanged;
        _refreshStartupButton.Click -= RefreshStartupButtonOnClick;
        _refreshStartupButton.Click += RefreshStartupButtonOnClick;
        _enableStartupButton.Click -= EnableStartupButtonOnClick;
        _enableStartupButton.Click += EnableStartupButtonOnClick;
        _disableStartupButton.Click -= DisableStartupButtonOnClick;
        _disableStartupButton.Click += DisableStartupButtonOnClick;
        _openStartupLocationButton.Click -= OpenStartupLocationButtonOnClick;
        _openStartupLocationButton.Click += OpenStartupLocationButtonOnClick;

        var page = AppTheme.CreateTabPage("Startup");
        var root = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = AppTheme.AppBlack,
            Padding = new Padding(8)
        };

        var title = CreatePageTitle("Startup Manager");
        var subtitle = CreatePageSubtitle("Shows startup apps from the registry and startup folders so you can disable clutter and re-enable trusted items cleanly.");
        var searchHost = AppTheme.CreateBorderHost(_startupSearchBox, 1, AppTheme.PanelBlackAlt);
        searchHost.Dock = DockStyle.Top;
        searchHost.Height = 34;
        var buttons = CreateManagementButtonRow(_refreshStartupButton, _disableStartupButton, _enableStartupButton, _openStartupLocationButton);

        // With docked controls, WinForms lays out the last-added control first, so adding them in
        // reverse order puts the title on top and the grid below the other controls.
        root.Controls.Add(AppTheme.CreateBorderHost(_startupGrid, 1));
        root.Controls.Add(_startupSummaryLabel);
        root.Controls.Add(buttons);
        root.Controls.Add(searchHost);
        root.Controls.Add(subtitle);
        root.Controls.Add(title);

        page.Controls.Add(root);
        return page;
    }

    private TabPage CreateServicesManagerPage()
    {
        // Built the same way as the startup page; the start and stop handlers work with the
        // CanStart and CanStop flags set by CreateServiceEntry.
        ConfigureServicesGrid();

        _servicesSearchBox.BackColor = AppTheme.PanelBlackAlt;
        _servicesSearchBox.ForeColor = AppTheme.SoftRed;
        _servicesSearchBox.BorderStyle = BorderStyle.FixedSingle;
        _servicesSearchBox.Font = new Font("Segoe UI", 10F);
        _servicesSearchBox.PlaceholderText = "Type a service name, display name, state, or path to search";
        // Unsubscribing before subscribing keeps one handler per event if this page is rebuilt.
        _servicesSearchBox.TextChanged -= ServicesSearchBoxOnTextChanged;
        _servicesSearchBox.TextChanged += ServicesSearchBoxOnTextChanged;
        _refreshServicesButton.Click -= RefreshServicesButtonOnClick;
        _refreshServicesButton.Click += RefreshServicesButtonOnClick;
        _startServiceButton.Click -= StartServiceButtonOnClick;
        _startServiceButton.Click += StartServiceButtonOnClick;
        _stopServiceButton.Click -= StopServiceButtonOnClick;
        _stopServiceButton.Click += StopServiceButtonOnClick;
        _restartServiceButton.Click -= RestartServiceButtonOnClick;
        _restartServiceButton.Click += RestartServiceButtonOnClick;

        var page = AppTheme.CreateTabPage("Services");
        var root = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = AppTheme.AppBlack,
            Padding = new Padding(8)
        };

        var title = CreatePageTitle("Services");
        var subtitle = CreatePageSubtitle("Gives a safer plain-English services view with start, stop, and restart controls for non-critical services.");
        var searchHost = AppTheme.CreateBorderHost(_servicesSearchBox, 1, AppTheme.PanelBlackAlt);
        searchHost.Dock = DockStyle.Top;
        searchHost.Height = 34;
        var buttons = CreateManagementButtonRow(_refreshServicesButton, _startServiceButton, _stopServiceButton, _restartServiceButton);

        // Added in reverse order so that, once docked, the title sits on top and the grid sits
        // under the summary, buttons and search box.
        root.Controls.Add(AppTheme.CreateBorderHost(_servicesGrid, 1));
        root.Controls.Add(_servicesSummaryLabel);
        root.Controls.Add(buttons);
        root.Controls.Add(searchHost);
        root.Controls.Add(subtitle);
        root.Controls.Add(title);

        page.Controls.Add(root);
        return page;
    }

    private TabPage CreateUpdateHistoryPage()
    {
        // Only the refresh button has a handler; the text box is filled elsewhere.
        _refreshUpdateHistoryButton.Click -= RefreshUpdateHistoryButtonOnClick;
        _refreshUpdateHistoryButton.Click += RefreshUpdateHistoryButtonOnClick;

        var page = AppTheme.CreateTabPage("Update History");
        var root = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = AppTheme.AppBlack,
            Padding = new Padding(8)
        };

        var title = CreatePageTitle("Windows Update History");
        var subtitle = CreatePageSubtitle("Shows recent installed, failed, and pending Windows updates so users can see what actually happened.");
        var buttons = CreateManagementButtonRow(_refreshUpdateHistoryButton);
        // The placeholder stays until a refresh replaces it.
        _updateHistoryBox.Text = "No update history loaded yet.";

        // Added in reverse of their on-screen order, as on the other pages.
        root.Controls.Add(AppTheme.CreateBorderHost(_updateHistoryBox, 1));
        root.Controls.Add(buttons);
        root.Controls.Add(subtitle);
        root.Controls.Add(title);

        page.Controls.Add(root);
        return page;
    }

    private TabPage CreateDriverHubPage()
    {
        // Each handler is removed before it is added, so rebuilding the page does not subscribe it
        // twice.
        _refreshDriverHubButton.Click -= RefreshDriverHubButtonOnClick;
        _refreshDriverHubButton.Click += RefreshDriverHubButtonOnClick;
        _openWindowsUpdateHubButton.Click -= OpenWindowsUpdateHubButtonOnClick;
        _openWindowsUpdateHubButton.Click += OpenWindowsUpdateHubButtonOnClick;
        _openOptionalUpdatesHubButton.Click -= OpenOptionalUpdatesHubButtonOnClick;
        _openOptionalUpdatesHubButton.Click += OpenOptionalUpdatesHubButtonOnClick;

        var page = AppTheme.CreateTabPage("Drivers");
        var root = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = AppTheme.AppBlack,
            Padding = new Padding(8)
        };

        var title = CreatePageTitle("Driver Hub");
        var subtitle = CreatePageSubtitle("Breaks graphics, chipset, audio, LAN, and Wi-Fi drivers into clearer sections and pairs them with update shortcuts.");
        var buttons = CreateManagementButtonRow(_refreshDriverHubButton, _openWindowsUpdateHubButton, _openOptionalUpdatesHubButton);
        // The placeholder text is shown until the refresh handler loads a driver report.
        _driverHubBox.Text = "No driver report loaded yet.";

        // Same reverse order as the other pages, so the title ends up above the buttons and the
        // text box.
        root.Controls.Add(AppTheme.CreateBorderHost(_driverHubBox, 1));
        root.Controls.Add(buttons);
        root.Controls.Add(subtitle);
        root.Controls.Add(title);

        page.Controls.Add(root);
        return page;
    }
}
