namespace DraleNor.Core.Models;

/// <summary>
/// Status and version information for one updatable component.
/// </summary>
/// <param name="Status">Update status of the component.</param>
/// <param name="InstalledVersion">Installed version.</param>
/// <param name="LatestVersion">Latest available version, when known.</param>
/// <param name="InstalledEntryCount">Installed entry count.</param>
/// <param name="LatestEntryCount">Entry count of the latest version, when known.</param>
/// <param name="LastSuccessfulCheck">Timestamp of last successful check, or null.</param>
/// <param name="ReleaseNotes">Release notes, when available.</param>
public sealed record UpdateComponentSnapshot(
    UpdateStatus Status,
    string InstalledVersion,
    string LatestVersion,
    int InstalledEntryCount = 0,
    int? LatestEntryCount = null,
    DateTimeOffset? LastSuccessfulCheck = null,
    string? ReleaseNotes = null
);
