/*
 * Immutable records that carry a log file's listing details, an update manifest, and the result of
 * an update check, each compared by value.
 */
using System;

namespace CyveBex;

internal sealed record LogArtifactEntry(string DisplayName, string FullPath, DateTime LastWriteTime, long SizeBytes);

internal sealed record UpdateManifest(string Version, string DownloadUrl, string ReleaseNotes, string PublishedAt, string MinimumSupportedVersion);

/// <summary>
/// Success and UpdateAvailable are independent flags, and nothing in this record ties one to the
/// other.
/// </summary>
internal sealed record UpdateCheckResult(
    bool Success,
    bool UpdateAvailable,
    string Headline,
    string Detail,
    string Source,
    string LatestVersion,
    string DownloadUrl,
    string ReleaseNotes);
