namespace Schedulr;

/// <summary>
/// The signed JSON inside a license key. LicenseId and HardwareId must be present for the key to count.
/// </summary>
public sealed class LicensePayload
{
    public string LicenseId { get; set; } = "";
    public string? CustomerName { get; set; }
    public string? DeviceRole { get; set; }
    public string HardwareId { get; set; } = "";
    public int MajorVersion { get; set; }
    public DateTime IssuedUtc { get; set; }
    // Empty means the key never asks for online re-validation.
    public string? ValidationUrl { get; set; }
    public int ValidationIntervalDays { get; set; }
}
