/*
 * Lists the outcomes a license check can report, from unlicensed through valid to rejected.
 */
namespace Schedulr;

public enum LicenseStatusKind
{
    Unlicensed,
    Valid,
    ValidOfflineGrace,
    WrongHardware,
    WrongMajorVersion,
    AlreadyTransferred,
    InvalidSignature,
    Revoked,
    ConcurrentLiveConflict
}
