/*
 * Immutable record carrying a license status, summary text, optional payload and validation flags.
 */
namespace Schedulr;

/// <summary>
/// The trailing parameters default to false or null, so callers may supply only status, summary and
/// payload.
/// </summary>
public sealed record LicenseVerificationResult(
    LicenseStatusKind Status,
    string Summary,
    LicensePayload? Payload,
    bool CanGoLive = false,
    DateTime? LastOnlineValidationUtc = null,
    bool ValidationDue = false,
    string? ConflictPeerName = null);
