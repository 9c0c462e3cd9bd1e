/*
 * Outcomes a license check can report, including network failure and no activation.
 */
namespace Nortadex.Core.Licensing;

public enum LicenseStatus
{
    Valid,
    Expired,
    Invalid,
    NetworkError,
    NotActivated
}
