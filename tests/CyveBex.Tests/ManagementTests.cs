/*
 * Tests for the Startup, Services and Processes tabs. They act on real machine state: a value
 * under the per-user Run key, the W32Time and Fax services, and processes the tests start
 * themselves. Each test drives the grid through FormDriver's Select, Click and Rows helpers,
 * checks which buttons are enabled for the selected row, and reads the outcome from the summary
 * label, the log and the registry. Anything a test creates is removed in a finally block, so a
 * failed assertion does not leave a Run value, an environment variable or a copied executable
 * behind.
 */
using System.Diagnostics;
using CyveBex;
using Microsoft.Win32;
using Xunit;
using static CyveBex.Tests.FormDriver;

namespace CyveBex.Tests;

public class ManagementTests
{
    /// <summary>
    /// The path is relative to HKEY_CURRENT_USER, so no machine-wide key is touched.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public void Startup_run_value_lists_turns_off_back_on_and_opens_in_registry_editor()
    {
        // The GUID's "N" format gives 32 hex digits without hyphens, so the value name matches no
        // real entry and the filter leaves exactly one row.
        var name = "CyveBexTest" + Guid.NewGuid().ToString("N");
        // The quoted path with a space and a trailing argument checks that the command is read
        // back and restored verbatim.
        const string command = "\"C:\\Program Files\\Tray\\tray.exe\" --minimized";
        // Disposing the key closes it before the form reads the Run key.
        using (var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath))
        {
            runKey.SetValue(name, command);
        }

        try
        {
            Run(form =>
            {
                var startup = OpenTab(form, "Startup");
                Click(startup, "Refresh");
                // The value name has uppercase letters, so expecting one row for the lowercased
                // filter text means the filter must ignore case.
                All(startup).OfType<TextBox>().Single().Text = name.ToLowerInvariant();
                var item = Assert.Single(Rows<StartupItemEntry>(startup));
                Assert.Equal((name, command, true), (item.DisplayName, item.Command, item.IsEnabled));
                Assert.Equal("Showing 1 startup items: 1 on, 0 off.", Summary(startup));
                // The item is already on, so Enable must be greyed out.
                Assert.False(Button(startup, "Enable").Enabled);

                Click(startup, "Disable");
                // Disabling removes the value from the Run key, so GetValue returns null, yet the
                // row stays listed as off.
                Assert.Null(Registry.CurrentUser.OpenSubKey(RunKeyPath)!.GetValue(name));
                Assert.False(Assert.Single(Rows<StartupItemEntry>(startup)).IsEnabled);
                Assert.Contains($"[Startup] Disabled startup item {name}", Log(form));

                // Enable acts on the selected row, so the only row is selected first.
                Select<StartupItemEntry>(startup, _ => true);
                Click(startup, "Enable");
                // The value must come back with the exact original command string.
                Assert.Equal(command, Registry.CurrentUser.OpenSubKey(RunKeyPath)!.GetValue(name));
                Assert.True(Assert.Single(Rows<StartupItemEntry>(startup)).IsEnabled);

                // The request log is deleted first, so the wait below can only be satisfied by
                // this click.
                File.Delete(WindowsRequestLog);
                Click(startup, "Open location");
                // LastKey under the Regedit applet key is where Registry Editor opens, written in
                // its "Computer\HKEY_..." path form.
                Assert.Equal(
                    @"Computer\HKEY_CURRENT_USER\" + RunKeyPath,
                    Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit")!.GetValue("LastKey"));
                WaitFor(() => File.Exists(WindowsRequestLog) && File.ReadAllText(WindowsRequestLog).StartsWith("regedit.exe"), "Registry Editor");
            });
        }
        finally
        {
            // CreateSubKey opens the key or creates it. With throwOnMissingValue false, cleanup
            // also succeeds if the test stopped while the item was disabled.
            Registry.CurrentUser.CreateSubKey(RunKeyPath).DeleteValue(name, throwOnMissingValue: false);
        }
    }

    [Fact]
    public void Services_list_from_powershell_and_start_and_stop_a_service()
    {
        Run(form =>
        {
            var services = OpenTab(form, "Services");
            Click(services, "Refresh");
            WaitFor(() => Rows<ServiceEntry>(services).Any(), "the services");
            // The list must include the Windows Update service under both its service name and its
            // display name.
            Assert.Contains(Rows<ServiceEntry>(services), service => service.ServiceName == "wuauserv" && service.DisplayName == "Windows Update");

            // The filter "TIME" is expected to leave exactly one row, W32Time.
            All(services).OfType<TextBox>().Single().Text = "TIME";
            Assert.Equal("W32Time", Assert.Single(Rows<ServiceEntry>(services)).ServiceName);

            // Each step clicks only when its button is enabled. The sequence therefore passes
            // whether W32Time starts out running or stopped, and it always leaves the service
            // stopped.
            foreach (var (button, done, state) in new[] { ("Stop", "Stopped", "Stopped"), ("Start", "Started", "Running"), ("Stop", "Stopped", "Stopped") })
            {
                Select<ServiceEntry>(services, _ => true);
                if (Button(services, button).Enabled)
                {
                    Click(services, button);
                    WaitFor(() => Log(form).Contains($"[Services] {done} service Windows Time (W32Time)."), $"W32Time {done}");
                }

                // SingleOrDefault yields null while the grid is empty, so the wait keeps polling
                // instead of throwing.
                WaitFor(() => Rows<ServiceEntry>(services).SingleOrDefault()?.State == state, $"W32Time listed {state}");
            }
        });
    }

    [Fact]
    public void Services_keep_protected_ones_out_of_reach_and_log_a_failed_start()
    {
        Run(form =>
        {
            var services = OpenTab(form, "Services");
            Click(services, "Refresh");
            WaitFor(() => Rows<ServiceEntry>(services).Any(), "the services");

            Select<ServiceEntry>(services, service => service.ServiceName == "WinDefend");
            // All three service actions must be disabled for the protected service, and the
            // summary must give the reason.
            Assert.False(Button(services, "Start").Enabled || Button(services, "Stop").Enabled || Button(services, "Restart").Enabled);
            Assert.Contains("Windows-critical or security-sensitive", Summary(services));

            Select<ServiceEntry>(services, service => service.ServiceName == "Fax");
            Click(services, "Start");
            WaitFor(() => Summary(services).StartsWith("Starting Fax failed"), "the failed start");
            // The service's own error must reach the log, but no "[Services]" action line may
            // appear, so a failed start is not recorded as done.
            Assert.Contains("cannot be started because it is disabled", Log(form));
            Assert.DoesNotContain("[Services]", Log(form));
        });
    }

    [Fact]
    public void Services_read_a_single_service_as_powershell_gives_it()
    {
        var description = Path.GetTempFileName();
        // The file describes one service in the Win32_Service array.
        File.WriteAllText(description, """{ "Win32_Service": [ { "Name": "Spooler", "DisplayName": "Print Spooler", "State": "Running", "StartMode": "Auto" } ] }""");
        // The environment variable is process-wide and points at that file for this test only.
        Environment.SetEnvironmentVariable("CYVEBEX_WINDOWS_HOST", description);
        try
        {
            Run(form =>
            {
                var services = OpenTab(form, "Services");
                Click(services, "Refresh");
                WaitFor(() => Summary(services).StartsWith("Showing"), "the services");
                var service = Assert.Single(Rows<ServiceEntry>(services));
                // A running service must offer Stop but not Start.
                Assert.Equal(("Spooler", "Running", true, false), (service.ServiceName, service.State, service.CanStop, service.CanStart));
            });
        }
        finally
        {
            // The variable is cleared before the file is deleted, so later tests in this process
            // do not read it.
            Environment.SetEnvironmentVariable("CYVEBEX_WINDOWS_HOST", null);
            File.Delete(description);
        }
    }

    [Fact]
    public void Processes_list_a_started_process_and_end_it()
    {
        using var process = Process.Start("sleep", "300");
        Run(form =>
        {
            var processes = OpenTab(form, "Processes");
            Click(processes, "Refresh");
            WaitFor(() => Rows<RunningProcessEntry>(processes).Any(entry => entry.ProcessId == process.Id), "the started process");
            var entry = Rows<RunningProcessEntry>(processes).Single(row => row.ProcessId == process.Id);
            // An ordinary process the test owns must be listed under its name and be open to End
            // task.
            Assert.Equal(("sleep", true), (entry.DisplayName, entry.CanEndTask));
            Assert.True(entry.MemoryMb > 0);

            Select<RunningProcessEntry>(processes, row => row.ProcessId == process.Id);
            Click(processes, "End task");
            // WaitForExit allows up to 10,000 ms for the process to actually exit after the click.
            Assert.True(process.WaitForExit(10000));
            // The process must drop out of the list once it has ended.
            WaitFor(() => Rows<RunningProcessEntry>(processes).All(row => row.ProcessId != process.Id), "the refreshed list");
        });
    }

    [Fact]
    public void Processes_keep_cyvebex_and_core_windows_names_from_end_task()
    {
        // A process named like the Desktop Window Manager, which IsProtectedProcessName guards.
        var dwm = Path.Combine(Path.GetTempPath(), "dwm");
        // overwrite: true lets a copy left behind by an earlier run be replaced instead of making
        // the copy throw.
        File.Copy("/bin/sleep", dwm, overwrite: true);
        using var process = Process.Start(dwm, "300");
        try
        {
            Run(form =>
            {
                var processes = OpenTab(form, "Processes");
                Click(processes, "Refresh");
                WaitFor(() => Rows<RunningProcessEntry>(processes).Any(entry => entry.ProcessId == process.Id), "the process list");

                // The form runs inside the test's own process, so this row is CyveBex itself.
                using var self = Process.GetCurrentProcess();
                foreach (var id in new[] { self.Id, process.Id })
                {
                    Select<RunningProcessEntry>(processes, entry => entry.ProcessId == id);
                    Assert.False(Button(processes, "End task").Enabled);
                    // Each blocked row must also carry a non-empty ProtectionReason.
                    Assert.NotEmpty(Rows<RunningProcessEntry>(processes).Single(entry => entry.ProcessId == id).ProtectionReason);
                }
            });
        }
        finally
        {
            // End task was never allowed, so the test kills the copied process itself before
            // deleting its executable.
            process.Kill();
            File.Delete(dwm);
        }
    }
}
