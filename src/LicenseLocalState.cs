namespace Schedulr;

/// <summary>
/// license-state.json: keys deactivated for transfer on this workstation and the last online check.
/// </summary>
public sealed class LicenseLocalState
{
    // SHA-256 hex of each key deactivated here; such a key is refused if it is installed again.
    public List<string> TransferredTokenHashes { get; set; } = new();
    // "ok", "revoked", "offline_resilient" or "http_NNN"; "revoked" blocks the key.
    public string LastOnlineResult { get; set; } = "";
    public DateTime? LastOnlineSuccessUtc { get; set; }
    public DateTime? LastOnlineCheckUtc { get; set; }
}
