/*
 * Lists the fourteen license states: not activated, trial and validation, activated and offline,
 * and the failure reasons.
 */
namespace DraleNor.Infrastructure;

public enum LicenseStatus
{
    NotActivated,
    Trial,
    ValidationRequired,
    Validating,
    Activated,
    Offline,
    Expired,
    Disabled,
    Revoked,
    Invalid,
    WrongProduct,
    EmailMismatch,
    DeviceMismatch,
    DeviceLimitReached
}
