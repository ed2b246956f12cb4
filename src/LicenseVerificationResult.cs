namespace Schedulr;

/// <summary>
/// Record compares by value; ConflictPeerName stays null unless a caller supplies it.
/// </summary>
public sealed record LicenseVerificationResult(
    LicenseStatusKind Status,
    string Summary,
    LicensePayload? Payload,
    bool CanGoLive,
    DateTime? LastOnlineValidationUtc,
    bool ValidationDue,
    string? ConflictPeerName = null);
