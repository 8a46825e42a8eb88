/*
 * Tests for the main window and the Home tab. Each test runs on the shared UI thread through Run,
 * clicks a button by its caption, and then polls the log or the output box until that action's
 * "finished" line appears. Only after that does it assert on the text. The expected figures, such
 * as 2 pending software updates and 1 pending driver update, are fixed values that the environment
 * must supply. The update-check theory writes a manifest file before each case and deletes it
 * again, so no case sees another case's manifest.
 */
using System.Diagnostics;
using CyveBex;
using Xunit;
using static CyveBex.Tests.FormDriver;

namespace CyveBex.Tests;

public class HomeTests
{
    [Fact]
    public void Window_opens_with_every_tab_and_its_version_in_the_title()
    {
        Run(form =>
        {
            var tabs = All(form).OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(page => page.Text);
            // Assert.Equal compares the captions in order, so reordering the tabs fails this test
            // as well as dropping one.
            Assert.Equal(new[] { "Home", "Processes", "Startup", "Services", "Update History", "Drivers" }, tabs);
            // StartsWith lets the title carry more text after the name and version.
            Assert.StartsWith($"CyveBex {AppIdentity.DisplayVersion}", form.Text);
            // The pattern is anchored with ^, so the bracketed hh:mm:ss stamp and the start
            // message must be the first text in the log.
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\] CyveBex .* started\.", Log(form));
        });
    }

    [Fact]
    public void Health_report_shows_the_pending_update_counts()
    {
        Run(form =>
        {
            var home = OpenTab(form, "Home");
            Click(home, "Health report");
            // The handler is asynchronous, so WaitFor pumps messages until the log's finished line
            // appears; only then is the box read.
            WaitFor(() => Log(form).Contains("Health report finished."), "the health report");
            Assert.Contains("Pending software updates: 2", Box(home));
            Assert.Contains("Pending driver updates: 1", Box(home));
        });
    }

    [Fact]
    public void System_information_shows_the_general_system_section()
    {
        Run(form =>
        {
            var home = OpenTab(form, "Home");
            Click(home, "System information");
            WaitFor(() => Log(form).Contains("System information finished."), "system information");
            // Replace turns the literal's CRLFs into the platform newline. The heading "GENERAL
            // SYSTEM" has 14 characters, so it is matched with a 14-character underline of '='.
            Assert.Contains("GENERAL SYSTEM\r\n==============\r\n\r\nManufacturer: Contoso Systems".Replace("\r\n", Environment.NewLine), Box(home));
        });
    }

    [Fact]
    public void Quick_test_reports_every_section()
    {
        Run(form =>
        {
            var home = OpenTab(form, "Home");
            Click(home, "Quick test");
            WaitFor(() => Log(form).Contains("Quick test finished."), "the quick test");
            foreach (var section in new[] { "CPU", "MEMORY", "DISK", "QUICK TAKE" })
            {
                // Wrapping each name in newlines makes it match only as a heading on its own line,
                // not as a word inside other text.
                Assert.Contains(Environment.NewLine + section + Environment.NewLine, Box(home));
            }
        });
    }

    [Fact]
    public void Client_report_lists_the_health_findings_and_the_logged_repair_action()
    {
        // A real process that lives for 300 seconds, so the Processes tab has a row the test is
        // allowed to end.
        using var process = Process.Start("sleep", "300");
        Run(form =>
        {
            var home = OpenTab(form, "Home");
            Click(home, "Client report");
            WaitFor(() => Log(form).Contains("Client report finished."), "the first client report");
            // This first report runs before any action has been taken, so it must show the
            // empty-session note.
            Assert.Contains("No repair actions were logged in this session yet.", Box(home));

            // The health report runs first because its pending counts are expected to reappear as
            // findings in the second client report.
            Click(home, "Health report");
            WaitFor(() => Log(form).Contains("Health report finished."), "the health report");
            var processes = OpenTab(form, "Processes");
            Click(processes, "Refresh");
            WaitFor(() => Rows<RunningProcessEntry>(processes).Any(entry => entry.ProcessId == process.Id), "the started process");
            Select<RunningProcessEntry>(processes, entry => entry.ProcessId == process.Id);
            Click(processes, "End task");
            // The "[Processes]" log line marks the end-task action as recorded for the session.
            WaitFor(() => Log(form).Contains("[Processes] Ended task"), "the logged action");

            home = OpenTab(form, "Home");
            Click(home, "Client report");
            // The wait needs both the heading and the action, so the text of the earlier report
            // cannot satisfy it.
            WaitFor(() => Box(home).Contains("WHAT WAS DONE") && Box(home).Contains("Ended task"), "the client report");
            var report = Box(home);
            var done = report.IndexOf("WHAT WAS DONE", StringComparison.Ordinal);
            // InRange from 0 to the heading's index requires the finding both to be present
            // (IndexOf returns -1 when absent) and to come before WHAT WAS DONE.
            Assert.InRange(report.IndexOf("Windows still reports 2 pending software update(s).", StringComparison.Ordinal), 0, done);
            Assert.InRange(report.IndexOf("Windows still reports 1 pending driver update(s).", StringComparison.Ordinal), 0, done);
            // The action line must appear after the heading and carry the PID of the process
            // started above.
            Assert.Contains($"- Ended task sleep (PID {process.Id}).", report.Substring(done));
        });
    }

    /// <summary>
    /// The five cases cover these inputs: a newer version with notes, the same version, a minimum
    /// supported version raised to 1.5.0, truncated JSON that fails with the manifest's file name,
    /// and no manifest at all.
    /// </summary>
    [Theory]
    [InlineData("""{"version":"9.1.0","downloadUrl":"http://127.0.0.1/cyvebex.zip","releaseNotes":"Faster scans.","publishedAt":"2026-12-01","minimumSupportedVersion":"1.0.0"}""", "CyveBex 9.1.0 is available.", "Faster scans.")]
    [InlineData("""{"version":"1.0.0","downloadUrl":"","releaseNotes":"","publishedAt":"2026-01-01","minimumSupportedVersion":"1.0.0"}""", "CyveBex is up to date.", "latest version 1.0.0")]
    [InlineData("""{"version":"2.0.0","downloadUrl":"","releaseNotes":"","publishedAt":"2026-12-01","minimumSupportedVersion":"1.5.0"}""", "Update to 2.0.0 is required", "latest version 2.0.0")]
    [InlineData("""{"version": """, "The update check failed.", "app-update.json")]
    [InlineData(null, "No update source is configured.", "Source: None")]
    public void Check_for_updates_reads_the_local_manifest(string? manifest, string headline, string detail)
    {
        // The null case writes nothing, so the check finds no local manifest.
        if (manifest is not null)
        {
            File.WriteAllText(AppIdentity.LocalUpdateManifestPath, manifest);
        }

        try
        {
            Run(form =>
            {
                var home = OpenTab(form, "Home");
                Click(home, "Check for updates");
                WaitFor(() => Log(form).Contains("Update check finished."), "the update check");
                Assert.StartsWith(headline, Box(home));
                Assert.Contains(detail, Box(home));
                Assert.Contains(headline, Log(form));
            });
        }
        finally
        {
            // File.Delete does not throw when the file is missing, so the null case cleans up
            // without error too.
            File.Delete(AppIdentity.LocalUpdateManifestPath);
        }
    }
}
