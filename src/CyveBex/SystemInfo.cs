using Microsoft.Win32;

namespace CyveBex;

internal static class SystemInfo
{
    /// <summary>
    /// Windows' own product name, display version and build, such as "Windows 10 Pro 22H2 (build
    /// 19045)". Without the CurrentVersion key the runtime's OS version string is used.
    /// </summary>
    public static string GetFriendlyWindowsName()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var productName = key?.GetValue("ProductName")?.ToString();
        if (string.IsNullOrWhiteSpace(productName))
        {
            return Environment.OSVersion.VersionString;
        }

        var displayVersion = key!.GetValue("DisplayVersion")?.ToString();
        var build = key.GetValue("CurrentBuild")?.ToString();
        var name = string.IsNullOrWhiteSpace(displayVersion) ? productName : $"{productName} {displayVersion}";
        return string.IsNullOrWhiteSpace(build) ? name! : $"{name} (build {build})";
    }
}
