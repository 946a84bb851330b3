/*
 * Explicitly numbered update states, running from Unknown (0) through UpdateFailed (8).
 */
namespace DraleNor.Core.Models;

public enum UpdateStatus
{
    Unknown = 0,
    UpToDate = 1,
    UpdateAvailable = 2,
    Checking = 3,
    Downloading = 4,
    ReadyToInstall = 5,
    Installing = 6,
    UnableToCheck = 7,
    UpdateFailed = 8
}
