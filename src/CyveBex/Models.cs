/*
 * Immutable records carry step definitions, cleanup counts, command output and installed-app
 * details between parts of the app. The service class instead has settable, all-nullable
 * properties, so JSON binding tolerates absent fields.
 */
namespace CyveBex;

/// <summary>
/// Building a step does not run it; the work starts only when Action is invoked and awaited.
/// </summary>
internal sealed record MaintenanceStep(
    string Title,
    string Detail,
    Func<Task> Action);

internal sealed record CleanupResult(
    long DeletedFiles,
    long DeletedBytes,
    long SkippedItems);

internal sealed record CommandResult(
    int ExitCode,
    string Output);

internal sealed record InstalledAppEntry(
    string DisplayName,
    string DisplayVersion,
    string Publisher,
    string InstallLocation,
    string UninstallCommand,
    bool QuietCommandAvailable);

/// <summary>
/// One Win32_Service row as PowerShell's ConvertTo-Json gives it; any field may be missing.
/// </summary>
internal sealed class ServiceInventoryDto
{
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public string? State { get; set; }
    public string? StartMode { get; set; }
    public string? Description { get; set; }
    public string? PathName { get; set; }
}
