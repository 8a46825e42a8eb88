/*
 * Tests that check the Update History and Drivers tabs lay out their reports in titled sections.
 * Each expected entry must fall inside the right section, which the Section helper cuts out of the
 * text box. The driver test also clicks "Windows Update" and waits until the window-request log
 * shows the expected request.
 */
using Xunit;
using static CyveBex.Tests.FormDriver;

namespace CyveBex.Tests;

public class WindowsUpdateTests
{
    /// <summary>
    /// The lines between a section's heading and the next blank-line-separated heading.
    /// </summary>
    private static string Section(string report, string title)
    {
        // A heading counts only when the next line is an underline of '=' exactly as long as the
        // title.
        var start = report.IndexOf(title + Environment.NewLine + new string('=', title.Length), StringComparison.Ordinal);
        Assert.True(start >= 0, $"No {title} section in:{Environment.NewLine}{report}");
        // The search starts past the heading, its underline and three newlines. For "INSTALLED"
        // with CRLF that is start + 18 + 6 = start + 24, just beyond the blank line after the
        // underline, so the next blank line ends the section.
        var end = report.IndexOf(Environment.NewLine + Environment.NewLine, start + (2 * title.Length) + (3 * Environment.NewLine.Length), StringComparison.Ordinal);
        // When no blank line follows, the section runs to the end of the report.
        return end < 0 ? report.Substring(start) : report.Substring(start, end - start);
    }

    [Fact]
    public void Update_history_shows_installed_failed_and_pending_updates()
    {
        Run(form =>
        {
            var page = OpenTab(form, "Update History");
            Click(page, "Refresh");
            WaitFor(() => Log(form).Contains("Update history finished."), "the update history");
            var report = Box(page);
            // Installed entries are expected in the form "date | title".
            Assert.Contains("2026-11-12 | 2026-11 Cumulative Update for Windows 11 Version 24H2 for x64-based Systems (KB5070773)", Section(report, "INSTALLED"));
            // Failed entries carry the error code after the date and title.
            Assert.Contains("2026-11-04 | Contoso - Net - 2.1.4.3 | Error: 0x80240017", Section(report, "FAILED"));
            Assert.Contains("Pending: Contoso - Display - 31.0.101.5333", Section(report, "PENDING"));
        });
    }

    [Fact]
    public void Driver_hub_shows_a_driver_in_every_section_and_opens_windows_update()
    {
        Run(form =>
        {
            var page = OpenTab(form, "Drivers");
            Click(page, "Refresh");
            WaitFor(() => Log(form).Contains("Driver report finished."), "the driver report");
            var report = Box(page);
            Assert.Contains("Device: Contoso Graphics 770 | Version: 31.0.101.5186 | Date: 2025-01-20 | Provider: Contoso", Section(report, "GRAPHICS"));
            Assert.Contains("Device: Contoso Chipset SMBus Controller", Section(report, "CHIPSET"));
            Assert.Contains("Device: Contoso High Definition Audio", Section(report, "AUDIO"));
            Assert.Contains("Device: Contoso Ethernet Controller I225-V", Section(report, "LAN"));
            // The LAN section must leave out WAN Miniport adapters.
            Assert.DoesNotContain("WAN Miniport", Section(report, "LAN"));
            Assert.Contains("Device: Contoso Wi-Fi 6E AX211", Section(report, "WI-FI"));

            File.Delete(WindowsRequestLog);
            Click(page, "Windows Update");
            // Trim removes the trailing newline, and the exact match requires explorer.exe to be
            // asked for the ms-settings Windows Update page.
            WaitFor(() => File.Exists(WindowsRequestLog) && File.ReadAllText(WindowsRequestLog).Trim() == "explorer.exe ms-settings:windowsupdate", "explorer.exe");
        });
    }
}
