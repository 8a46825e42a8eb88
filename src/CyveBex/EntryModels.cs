/*
 * Sealed positional records, each holding one row of data for a running process, a startup item or
 * a service. Being records, two instances compare equal when every property matches.
 */
namespace CyveBex;

/// <summary>
/// Equality covers every field, so two snapshots of the same ProcessId with different CpuPercent or
/// MemoryMb values compare unequal.
/// </summary>
internal sealed record RunningProcessEntry(string DisplayName, int ProcessId, double CpuPercent, double MemoryMb, string Status, string WindowTitle, string ExecutablePath, bool CanEndTask, string ProtectionReason);
internal sealed record StartupItemEntry(string DisplayName, string Command, string Scope, string EntryKind, bool IsEnabled, string Location, bool SupportsToggle, string ToggleReason, string RegistryHiveName, string RegistryViewName, string RegistryKeyPath, string RegistryValueName, string BackupKeyName, string FilePath);
internal sealed record ServiceEntry(string ServiceName, string DisplayName, string State, string StartMode, string Description, string PathName, bool CanControl, bool CanStart, bool CanStop, string ProtectionReason);
