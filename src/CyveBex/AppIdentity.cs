/*
 * Works out where the app's files live and which version it reports. Bundled docs and update
 * settings sit beside the installed executable, while logs go to a per-user data folder. Version
 * strings come from assembly metadata, with fixed fallbacks. Every property is recomputed on each
 * access; nothing is cached.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace CyveBex;

internal static class AppIdentity
{
    public const string PublisherName = "Raltatec Studios";
    public const string ProductName = "CyveBex";
    public const string DocsFolderName = "Docs";
    public const string EulaFileName = "EULA.txt";
    public const string SupportGuideFileName = "Support Guide.txt";
    public const string ReleaseNotesFileName = "Release Notes.txt";
    public const string UpdateManifestFileName = "app-update.json";
    public const string UpdateFeedUrlFileName = "update-feed.url";

    /// <summary>
    /// The folder holding the running app's assemblies, so bundled files resolve against the
    /// install and not the working directory.
    /// </summary>
    public static string InstallDirectory => AppContext.BaseDirectory;
    public static string ExecutablePath => Application.ExecutablePath;
    public static string DocsDirectory => Path.Combine(InstallDirectory, DocsFolderName);
    public static string EulaPath => Path.Combine(DocsDirectory, EulaFileName);
    public static string SupportGuidePath => Path.Combine(DocsDirectory, SupportGuideFileName);
    public static string ReleaseNotesPath => Path.Combine(DocsDirectory, ReleaseNotesFileName);
    public static string LocalUpdateManifestPath => Path.Combine(InstallDirectory, UpdateManifestFileName);
    public static string UpdateFeedUrlConfigPath => Path.Combine(InstallDirectory, UpdateFeedUrlFileName);
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductName);
    public static string LogsDirectory => Path.Combine(DataDirectory, "Logs");

    public static string DisplayVersion
    {
        get
        {
            var version = GetInformationalVersion();
            // A missing or blank informational version yields 1.0.0, so callers always get a
            // printable string.
            return string.IsNullOrWhiteSpace(version) ? "1.0.0" : version;
        }
    }

    public static Version CurrentVersion
    {
        get
        {
            return Version.TryParse(NormalizeVersion(DisplayVersion), out var parsed)
                ? parsed
                : Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
        }
    }

    /// <summary>
    /// FileVersion is null when the executable has no version resource, so the chain falls through
    /// to the assembly version and then a fixed string.
    /// </summary>
    public static string FileVersion =>
        FileVersionInfo.GetVersionInfo(ExecutablePath).FileVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "1.0.0.0";

    /// <summary>
    /// Returns null when the file is absent or its trimmed text is not an absolute URI. Read errors
    /// are not caught and reach the caller.
    /// </summary>
    public static string? GetConfiguredUpdateFeedUrl()
    {
        if (!File.Exists(UpdateFeedUrlConfigPath))
        {
            return null;
        }

        var value = File.ReadAllText(UpdateFeedUrlConfigPath).Trim();
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            ? uri.ToString()
            : null;
    }

    private static string GetInformationalVersion()
    {
        var attribute = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>();

        return attribute?.InformationalVersion ?? string.Empty;
    }

    private static string NormalizeVersion(string version)
    {
        // Trims whitespace and every leading v or V, so " v1.2.3" becomes "1.2.3" and "vV2.0"
        // becomes "2.0".
        return version.Trim().TrimStart('v', 'V');
    }
}
