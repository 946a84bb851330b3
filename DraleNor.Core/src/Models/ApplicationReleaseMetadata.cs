namespace DraleNor.Core.Models;

/// <summary>
/// Published application release details consumed by the updater.
/// </summary>
/// <param name="CurrentVersion">Currently running DraleNor version.</param>
/// <param name="LatestVersion">Latest published version.</param>
/// <param name="UpdateAvailable">True when the latest version is newer than the current version.</param>
/// <param name="DownloadUrl">Installer download URL.</param>
/// <param name="Sha256">Expected installer SHA-256 checksum.</param>
/// <param name="ReleaseNotes">Release notes.</param>
/// <param name="PublishedAt">Release publication timestamp.</param>
/// <param name="InstallerSize">Installer size in bytes, when published.</param>
public sealed record ApplicationReleaseMetadata(
    string CurrentVersion,
    string LatestVersion,
    bool UpdateAvailable,
    string DownloadUrl,
    string Sha256,
    string ReleaseNotes,
    DateTimeOffset? PublishedAt,
    long? InstallerSize
);
