namespace DraleNor.Core.Models;

/// <summary>
/// Result of checking for a newer DraleNor application release.
/// </summary>
/// <param name="Succeeded">True when the update check succeeded.</param>
/// <param name="Message">Outcome message.</param>
/// <param name="Metadata">Release metadata, when available.</param>
public sealed record ApplicationUpdateResult(
    bool Succeeded,
    string Message,
    ApplicationReleaseMetadata? Metadata,
    DateTimeOffset? CheckedAt,
    bool InstallerLaunched = false
);
