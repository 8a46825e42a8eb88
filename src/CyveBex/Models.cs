namespace CyveBex;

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
