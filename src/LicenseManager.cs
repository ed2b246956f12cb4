/*
 * Decides whether the app may enter live mode by checking a signed license token stored on disk,
 * and blocks live mode when another machine on the LAN broadcasts the same license. VerifyToken is
 * the core check: it tests format, ECDSA signature, payload, the local transfer list, the hardware
 * fingerprint, the major version, recorded revocation, recent peer beacons and the age of the last
 * online check, in that order, and returns the first status that fails. Activation, deactivation,
 * online refresh and the live gate all go through VerifyToken or EvaluateCurrentLicense and share
 * one JSON state file guarded by _stateLock. With the network guard enabled, a UDP socket
 * broadcasts beacons while live and listens for peers, setting the peer timestamp that VerifyToken
 * reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Schedulr {
    /// <summary>
    /// Offline-first licensing evaluator.
    /// Validates signed .lic tokens (ECDSA), enforces hardware binding and major-version windows,
    /// maintains local offline-grace state, drives hardware deactivation/transfer receipts,
    /// and participates in LAN peer concurrency guard handshakes.
    /// </summary>
    public sealed class LicenseManager : IDisposable {
        /// <summary>Current product major channel (v1.x).</summary>
        public const int CurrentMajorVersion = 1;

        /// <summary>UDP discovery port for LAN concurrency handshakes.</summary>
        public const int ConcurrencyBeaconPort = 48921;

        /// <summary>Canonical network licensing activation endpoint.</summary>
        public const string LicensingBaseUrl = "https://licensing.example";

        // Embedded issuer public key (ECDSA NIST P-256, SPKI base64).
        private const string IssuerPublicKeySpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOKg4i4hWlqZaQ1akqZFw28ZCcb2IRHJwbpZXV1gJlAXroyiKXl8CDXUmgHKjw79vlYWpO761tR20EgRZP2p9Aw==";

        /// <summary>
        /// An empty override means the real machine fingerprint or the default data folder is used;
        /// the constructor turns null into empty so both cases behave the same.
        /// </summary>
        private readonly string _hwidOverride;
        private readonly string _dataFolderOverride;
        private readonly bool _enableNetworkGuard;

        /// <summary>
        /// Held open with FileShare.None for as long as this instance is live, so a second process
        /// on the same PC cannot open the same lock file; _localLiveLockPath records which license
        /// file it covers.
        /// </summary>
        private FileStream _localLiveLockStream;
        private string _localLiveLockPath;
        private UdpClient _udpSocket;
        private CancellationTokenSource _guardCts;
        /// <summary>
        /// Volatile because the background broadcast and receive loops read it while UI calls write
        /// it.
        /// </summary>
        private volatile bool _isLiveBroadcastActive;
        /// <summary>
        /// Beacons are only sent, and peer beacons only matched, while this holds a license ID; it
        /// is set by evaluation, activation and the live gate, and cleared on deactivation.
        /// </summary>
        private string _activeLicenseId;
        private bool _disposed;

        /// <summary>
        /// Default locations under AppSettings.DataFolder; the Effective* properties use these
        /// unless a data folder override was given.
        /// </summary>
        public static string LicenseFilePath => Path.Combine(AppSettings.DataFolder, "license.key");
        public static string LicenseStatePath => Path.Combine(AppSettings.DataFolder, "license-state.json");

        /// <summary>
        /// Production path: real hardware ID, default data folder, and the UDP guard starts
        /// immediately.
        /// </summary>
        public LicenseManager() : this(null, null, true) { }

        /// <summary>
        /// Serialises state file reads and writes, the peer fields and the live lock stream;
        /// VerifyToken locks it again around LoadState, which is allowed because Monitor locks are
        /// reentrant.
        /// </summary>
        private readonly object _stateLock = new object();

        // Peer tracking under lock
        private DateTime _lastPeerLiveUtc = DateTime.MinValue;
        /// <summary>
        /// Holds "machine (hwid)" of the last conflicting peer, for messages and the
        /// ConcurrentLiveDetected event.
        /// </summary>
        private string _lastPeerDescription = "";

        /// <param name="hardwareIdOverride">Unit-test seam: deterministic HWID instead of machine fingerprint.</param>
        /// <param name="dataFolderOverride">Unit-test seam: isolate state/license files from the data folder.</param>
        /// <param name="enableNetworkGuard">Unit-test seam: disable UDP binding for pure core logic tests.</param>
        public LicenseManager(string hardwareIdOverride, string dataFolderOverride, bool enableNetworkGuard) {
            _hwidOverride = hardwareIdOverride ?? "";
            _dataFolderOverride = dataFolderOverride ?? "";
            _enableNetworkGuard = enableNetworkGuard;
            // The socket is bound during construction; failures inside StartConcurrencyGuard are
            // swallowed, so the constructor does not throw because of networking.
            if (_enableNetworkGuard) StartConcurrencyGuard();
        }

        /// <summary>
        /// Evaluated on every access, but the real fingerprint comes from the per-process Lazy
        /// cache, so the registry is read only once.
        /// </summary>
        private string EffectiveHardwareId => string.IsNullOrEmpty(_hwidOverride) ? GetHardwareId() : _hwidOverride;

        private string EffectiveLicenseFilePath => !string.IsNullOrEmpty(_dataFolderOverride)
            ? Path.Combine(_dataFolderOverride, "license.key")
            : LicenseFilePath;

        private string EffectiveLicenseStatePath => !string.IsNullOrEmpty(_dataFolderOverride)
            ? Path.Combine(_dataFolderOverride, "license-state.json")
            : LicenseStatePath;

        /// <summary>
        /// Reports only that the file exists, not that it holds a valid token.
        /// </summary>
        public bool HasInstalledLicenseFile => File.Exists(EffectiveLicenseFilePath);

        // Cached per-process hardware fingerprint.
        private static readonly Lazy<string> _cachedHwid = new Lazy<string>(ComputeHardwareFingerprint);

        /// <summary>
        /// Deterministic per-machine hardware fingerprint: MachineGuid + Volume Serial + CPU + Motherboard.
        /// Computed once per process and cached.
        /// </summary>
        public static string GetHardwareId() => _cachedHwid.Value;

        /// <summary>
        /// Builds a pipe-separated string of machine GUID, system volume serial, CPU name, board
        /// and product names, and processor count, then hashes it. Each source sits in its own try,
        /// so a failing source leaves an empty slot (or "noguid") instead of aborting. Changing any
        /// field or its order changes every computed ID, and keys bound to the old ID then fail the
        /// hardware check.
        /// </summary>
        private static string ComputeHardwareFingerprint() {
            var sb = new StringBuilder();
            sb.Append("SCHEDULR-HW-V1|");
            try {
                // The 64-bit registry view gives a 32-bit process the same MachineGuid a 64-bit
                // process sees.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var crypto = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                sb.Append(crypto?.GetValue("MachineGuid")?.ToString() ?? "noguid");
            } catch { sb.Append("noguid"); }
            sb.Append('|');
            try {
                // Uses the root of the drive that holds the system directory, falling back to C:\
                // if no root is found.
                string root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
                if (GetVolumeInformation(root, null, 0, out uint serial, out _, out _, null, 0)) {
                    // Eight uppercase hex digits; if the call fails, this slot stays empty.
                    sb.Append(serial.ToString("X8"));
                }
            } catch { }
            sb.Append('|');
            try {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using (var cpu = baseKey.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", false)) {
                    sb.Append(cpu?.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? "");
                    sb.Append('|');
                }
                using (var bio = baseKey.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false)) {
                    sb.Append(bio?.GetValue("BaseBoardProduct")?.ToString()?.Trim() ?? "");
                    sb.Append('|');
                    sb.Append(bio?.GetValue("SystemProductName")?.ToString()?.Trim() ?? "");
                }
            } catch { }
            // The logical processor count is part of the fingerprint, so changing the number of
            // cores changes the hardware ID.
            sb.Append('|').Append(Environment.ProcessorCount);

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
            // Only the first 8 bytes of the SHA-256 hash are kept, giving 16 hex characters.
            string hex = Convert.ToHexString(hash.AsSpan(0, 8));
            // Splits the 16 hex characters into four groups, for example 0123456789ABCDEF becomes
            // SCHW-0123-4567-89AB-CDEF.
            return $"SCHW-{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
        }

        /// <summary>
        /// Only the volume serial is needed, so the name buffers are passed as null with size 0.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool GetVolumeInformation(
            string lpRootPathName, System.Text.StringBuilder lpVolumeNameBuffer, int nVolumeNameSize,
            out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags, System.Text.StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

        /// <summary>
        /// A missing, unreadable or corrupt state file yields a fresh default state, which has an
        /// empty transfer list and no online history.
        /// </summary>
        private LicenseLocalState LoadState() {
            lock (_stateLock) {
                try {
                    if (File.Exists(EffectiveLicenseStatePath))
                        return JsonSerializer.Deserialize<LicenseLocalState>(File.ReadAllText(EffectiveLicenseStatePath)) ?? new LicenseLocalState();
                } catch { }
                return new LicenseLocalState();
            }
        }

        /// <summary>
        /// All errors are swallowed, so callers cannot tell whether the state was saved.
        /// </summary>
        private void SaveState(LicenseLocalState state) {
            lock (_stateLock) {
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(EffectiveLicenseStatePath)!);
                    // Atomic write: tmp + move prevents torn reads
                    string tmp = EffectiveLicenseStatePath + ".tmp";
                    // The full JSON goes to a sibling .tmp file first; the move then replaces the
                    // real file in one step.
                    File.WriteAllText(tmp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
                    File.Move(tmp, EffectiveLicenseStatePath, overwrite: true);
                } catch { }
            }
        }

        /// <summary>
        /// Hashes the trimmed token as uppercase hex, so surrounding whitespace does not change the
        /// transfer-list key.
        /// </summary>
        private static string ComputeTokenHash(string token)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim())));

        /// <summary>
        /// Checks run from cheapest and least trusted to most specific. Nothing touches local state
        /// until the signature and payload pass, so an unsigned token can never read or write the
        /// transfer list.
        /// </summary>
        public LicenseVerificationResult VerifyToken(string? token) {
            if (string.IsNullOrWhiteSpace(token))
                return new LicenseVerificationResult(LicenseStatusKind.Unlicensed, "No license key installed. Running in Demo Mode.", null);

            // A token is three dot-separated segments: a fixed version tag, a base64url payload
            // and a base64url signature.
            string normalized = token.Trim();
            string[] parts = normalized.Split('.');
            if (parts.Length != 3 || !parts[0].Equals("SCH1", StringComparison.Ordinal))
                return new LicenseVerificationResult(LicenseStatusKind.InvalidSignature, "Invalid license key format.", null);

            byte[] payloadBytes;
            byte[] signature;
            // Invalid base64 throws a FormatException, which is reported as a malformed key rather
            // than a signature failure.
            try { payloadBytes = Base64UrlDecode(parts[1]); signature = Base64UrlDecode(parts[2]); }
            catch { return new LicenseVerificationResult(LicenseStatusKind.InvalidSignature, "Malformed license key encoding.", null); }

            // ECDSA-P256 signature verification against embedded issuer public key
            try {
                using var ecdsa = ECDsa.Create();
                // The embedded SPKI public key is imported again on every verification.
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(IssuerPublicKeySpkiBase64), out _);
                // The signature covers the decoded payload bytes, not the base64 text. .NET's
                // VerifyData expects the IEEE P1363 r||s format by default, which is 64 bytes for
                // P-256.
                if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
                    return new LicenseVerificationResult(LicenseStatusKind.InvalidSignature, "License signature verification failed.", null);
            } catch {
                return new LicenseVerificationResult(LicenseStatusKind.InvalidSignature, "Unable to verify license cryptographic signature.", null);
            }

            LicensePayload? payload;
            // The payload is deserialized straight from the signed UTF-8 bytes; any JSON error is
            // treated like a missing payload.
            try { payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes); } catch { payload = null; }
            if (payload == null || string.IsNullOrWhiteSpace(payload.LicenseId) || string.IsNullOrWhiteSpace(payload.HardwareId))
                return new LicenseVerificationResult(LicenseStatusKind.InvalidSignature, "Corrupted license payload.", null);

            LicenseLocalState state = LoadState();
            string tokenHash = ComputeTokenHash(normalized);
            // This runs before the hardware check, so a token deactivated here reports
            // AlreadyTransferred even though its hardware ID still matches this PC.
            if (state.TransferredTokenHashes.Contains(tokenHash))
                return new LicenseVerificationResult(LicenseStatusKind.AlreadyTransferred, $"License '{payload.LicenseId}' was deactivated for hardware transfer on this workstation.", payload, false, state.LastOnlineSuccessUtc);

            // Hardware binding match
            string currentHwid = EffectiveHardwareId;
            // Hardware IDs are compared ignoring case.
            if (!payload.HardwareId.Equals(currentHwid, StringComparison.OrdinalIgnoreCase))
                return new LicenseVerificationResult(LicenseStatusKind.WrongHardware, $"Key is bound to hardware ID {payload.HardwareId}, but this PC is {currentHwid}. Use Hardware Transfer to re-issue.", payload, false, state.LastOnlineSuccessUtc);

            // Major version architecture guard (v1.x key cannot silently license v2+ installation)
            if (payload.MajorVersion != CurrentMajorVersion)
                return new LicenseVerificationResult(LicenseStatusKind.WrongMajorVersion, $"Key covers v{payload.MajorVersion}.x; this installation requires a v{CurrentMajorVersion}.x license or major upgrade.", payload, false, state.LastOnlineSuccessUtc);

            // Revocation comes only from the last online response saved by
            // RefreshOnlineValidationAsync; TryActivate clears it.
            if (string.Equals(state.LastOnlineResult, "revoked", StringComparison.OrdinalIgnoreCase))
                return new LicenseVerificationResult(LicenseStatusKind.Revoked, $"License '{payload.LicenseId}' has been revoked or superseded.", payload, false, state.LastOnlineSuccessUtc);

            // Concurrent Live peer conflict (another node currently broadcasting same license ID on LAN)
            lock (_stateLock) {
                // Peers broadcast every 2.5 seconds, so a peer stays flagged for 11 seconds after
                // its last beacon, about four missed broadcasts.
                if (_lastPeerLiveUtc > DateTime.UtcNow.AddSeconds(-11d))
                    return new LicenseVerificationResult(LicenseStatusKind.ConcurrentLiveConflict, $"Another device ({_lastPeerDescription}) on this studio network is already running Live Playout under license {payload.LicenseId}. Demo Mode remains available.", payload, false, state.LastOnlineSuccessUtc, false, _lastPeerDescription);
            }

            // Online validation window (payload interval, clamped to 1..365 days)
            bool needsOnline = !string.IsNullOrWhiteSpace(payload.ValidationUrl);
            // Out-of-range intervals are clamped; for example 0 becomes 1 and 500 becomes 365.
            int interval = Math.Clamp(payload.ValidationIntervalDays, 1, 365);
            // Without any recorded online success, the window is counted from the token's issue
            // date.
            DateTime lastOk = state.LastOnlineSuccessUtc ?? payload.IssuedUtc;
            // Example: with interval 30 and a last success 31 days ago, the result is
            // ValidOfflineGrace, which still allows live mode (the fourth argument is true).
            // Tokens without a validation URL never enter grace.
            if (needsOnline && (DateTime.UtcNow - lastOk).TotalDays >= interval)
                return new LicenseVerificationResult(LicenseStatusKind.ValidOfflineGrace, $"Active ({payload.DeviceRole}) — Offline Resilient Mode (30-day check pending internet connectivity).", payload, true, state.LastOnlineSuccessUtc, true);

            // All checks passed and the online check is recent or not required.
            return new LicenseVerificationResult(LicenseStatusKind.Valid, $"Activated ({payload.DeviceRole} Workstation • {payload.CustomerName})", payload, true, state.LastOnlineSuccessUtc);
        }

        /// <summary>
        /// Also updates _activeLicenseId from the payload, which is set for any result past payload
        /// parsing, including hardware or version failures.
        /// </summary>
        public LicenseVerificationResult EvaluateCurrentLicense() {
            try {
                // A missing file goes through the empty-token path, so the result is the same
                // Unlicensed status VerifyToken gives.
                if (!File.Exists(EffectiveLicenseFilePath)) { _activeLicenseId = null; return VerifyToken(""); }
                string text = File.ReadAllText(EffectiveLicenseFilePath, Encoding.UTF8);
                var result = VerifyToken(text);
                _activeLicenseId = result.Payload?.LicenseId;
                return result;
            } catch {
                // Read errors, such as a locked or unreadable file, are reported as Unlicensed.
                return new LicenseVerificationResult(LicenseStatusKind.Unlicensed, "Unable to read local license key.", null);
            }
        }

        /// <summary>
        /// A token is installed if it can go live or is blocked only by a LAN peer conflict, so a
        /// conflict does not stop activation.
        /// </summary>
        public bool TryActivate(string? tokenText, out LicenseVerificationResult result) {
            result = VerifyToken(tokenText);
            if (!result.CanGoLive && result.Status != LicenseStatusKind.ConcurrentLiveConflict) return false;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(EffectiveLicenseFilePath)!);
                string tmp = EffectiveLicenseFilePath + ".tmp";
                // The trimmed token is written to a temp file and then moved over the key file, so
                // a failed write never leaves a half-written key.
                File.WriteAllText(tmp, tokenText!.Trim(), Encoding.UTF8);
                File.Move(tmp, EffectiveLicenseFilePath, overwrite: true);

                LicenseLocalState state = LoadState();
                // Clears any earlier result such as revoked, and counts activation as an online
                // success, which restarts the validation interval.
                state.LastOnlineResult = "";
                state.LastOnlineSuccessUtc = DateTime.UtcNow;
                SaveState(state);
                _activeLicenseId = result.Payload?.LicenseId;
                return true;
            } catch (Exception ex) { result = new LicenseVerificationResult(LicenseStatusKind.Unlicensed, "Failed to write license file: " + ex.Message, null); return false; }
        }

        /// <summary>
        /// Re-verifies the installed key, adds its hash to the local transfer list, builds a
        /// receipt, leaves live mode and deletes the key file. The key is refused only when it
        /// could not go live for reasons other than a peer conflict.
        /// </summary>
        public bool DeactivateForTransfer(out string transferReceipt, out string statusMessage) {
            transferReceipt = "";
            try {
                if (!File.Exists(EffectiveLicenseFilePath)) { statusMessage = "No activated license key was found on this workstation."; return false; }
                string tokenText = File.ReadAllText(EffectiveLicenseFilePath, Encoding.UTF8).Trim();
                LicenseVerificationResult current = VerifyToken(tokenText);
                if (current.Payload == null || (!current.CanGoLive && current.Status != LicenseStatusKind.ConcurrentLiveConflict)) {
                    statusMessage = "Cannot deactivate key for transfer: " + current.Summary; return false;
                }
                string hash = ComputeTokenHash(tokenText);
                LicenseLocalState state = LoadState();
                // The hash is added only if absent, so deactivating twice does not duplicate it.
                if (!state.TransferredTokenHashes.Contains(hash)) state.TransferredTokenHashes.Add(hash);
                // The state is saved before the key file is deleted, so if the delete fails, the
                // token still verifies as AlreadyTransferred here.
                SaveState(state);

                // Transfer receipt: 'SCHT.' prefix + base64url-encoded JSON
                var receiptObj = new { LicenseId = current.Payload.LicenseId, CustomerName = current.Payload.CustomerName ?? "", DeviceRole = current.Payload.DeviceRole ?? "", DeactivatedHardwareId = EffectiveHardwareId, DeactivatedUtc = DateTime.UtcNow, TokenDigest = hash.Substring(0, 16), TokenSha256 = hash };
                byte[] receiptBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(receiptObj));
                // The receipt is the prefix, a dot, then unpadded base64url JSON, matching the
                // encoding used for tokens.
                transferReceipt = "SCHT." + Base64UrlEncode(receiptBytes);
                // Releases the live file lock and stops the periodic beacons.
                SetLiveBroadcastActive(false);

                try { File.Delete(EffectiveLicenseFilePath); } catch { }
                _activeLicenseId = null;
                statusMessage = $"License {receiptObj.LicenseId} deactivated from hardware {EffectiveHardwareId}. Provide the transfer receipt to issue your replacement key.";
                return true;
            } catch (Exception ex) { statusMessage = "Deactivation error: " + ex.Message; return false; }
        }

        // Online validation ping; failures are recorded and evaluation continues offline.
        private static readonly HttpClient _validationHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Evaluates the installed key, posts its ID and this hardware ID to the payload's
        /// validation URL, saves the outcome in state, and then evaluates again so the result
        /// reflects the new state.
        /// </summary>
        public async System.Threading.Tasks.Task<LicenseVerificationResult> RefreshOnlineValidationAsync() {
            LicenseVerificationResult current = EvaluateCurrentLicense();
            // Keys without a validation URL are returned as they are, with no network call.
            if (current.Payload == null || string.IsNullOrWhiteSpace(current.Payload.ValidationUrl)) return current;
            LicenseLocalState state = LoadState();
            // The check time is saved even when the request fails; only a success updates
            // LastOnlineSuccessUtc.
            state.LastOnlineCheckUtc = DateTime.UtcNow;
            try {
                using var req = new HttpRequestMessage(HttpMethod.Post, current.Payload.ValidationUrl);
                string body = JsonSerializer.Serialize(new { licenseId = current.Payload.LicenseId, hardwareId = EffectiveHardwareId, deviceRole = current.Payload.DeviceRole, majorVersion = CurrentMajorVersion });
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await _validationHttp.SendAsync(req).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode) {
                    string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Any successful body containing the quoted word revoked, in any case, marks
                    // revocation; every other successful body counts as ok and resets the
                    // validation window.
                    if (json.Contains("\"revoked\"", StringComparison.OrdinalIgnoreCase)) state.LastOnlineResult = "revoked";
                    else { state.LastOnlineResult = "ok"; state.LastOnlineSuccessUtc = DateTime.UtcNow; }
                } else state.LastOnlineResult = $"http_{(int)resp.StatusCode}";
            } catch { state.LastOnlineResult = "offline_resilient"; }
            // Failure results such as http_503 or offline_resilient are saved, but they neither
            // revoke the key nor move LastOnlineSuccessUtc.
            SaveState(state);
            // Evaluating again reads the state just saved, so a revoked response shows up at once
            // as Revoked.
            return EvaluateCurrentLicense();
        }

        // ---------- ONLINE DEVICE ACTIVATION (binds HWID to the license on the licensing server) ----------
        /// <summary>
        /// In-app network activation: sends License ID + registered purchase email to the bind-device endpoint,
        /// receives a signed token with the HWID bound and installs it locally.
        /// </summary>
        public async System.Threading.Tasks.Task<(bool ok, LicenseVerificationResult? result, string message)> ActivateOnlineAsync(string licenseId, string purchaseEmail, string? bindUrlOverride = null) {
            // IDs are uppercased and emails lowercased before sending, so differences in case or
            // surrounding spaces do not matter.
            licenseId = (licenseId ?? "").Trim().ToUpperInvariant();
            purchaseEmail = (purchaseEmail ?? "").Trim().ToLowerInvariant();
            // The only email check is that it contains an @.
            if (string.IsNullOrWhiteSpace(licenseId) || string.IsNullOrWhiteSpace(purchaseEmail) || !purchaseEmail.Contains('@'))
                return (false, null, "Enter both your License ID (SCH-...) and purchase email address.");

            try {
                // The built-in bind endpoint is used unless an override is given.
                string url = string.IsNullOrWhiteSpace(bindUrlOverride) ? "https://licensing.example/api/licenses/bind-device" : bindUrlOverride.Trim();
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                string body = JsonSerializer.Serialize(new { licenseId = licenseId, email = purchaseEmail, hardwareId = EffectiveHardwareId });
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await _validationHttp.SendAsync(req).ConfigureAwait(false);
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // An empty body is parsed as an empty object so the property lookups below work; a
                // body that is not JSON throws and is reported as a connection failure.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
                var root = doc.RootElement;
                if (!resp.IsSuccessStatusCode) {
                    // The server's error property is shown when present; otherwise the message
                    // gives the HTTP status code.
                    string err = root.TryGetProperty("error", out var e) ? (e.GetString() ?? $"Server returned {(int)resp.StatusCode}") : $"Activation server returned HTTP {(int)resp.StatusCode}.";
                    return (false, null, err);
                }
                string? token = null;
                // The token may arrive nested under device or at the top level; the nested form is
                // checked first.
                if (root.TryGetProperty("device", out var dev) && dev.TryGetProperty("token", out var tok)) token = tok.GetString();
                else if (root.TryGetProperty("token", out var tok2)) token = tok2.GetString();
                if (string.IsNullOrWhiteSpace(token)) return (false, null, "Server did not return a signed license key.");

                // The returned token goes through the same verification as a pasted key, so a
                // token bound to other hardware is rejected and not installed.
                if (TryActivate(token, out var result)) {
                    return (true, result, $"Workstation activated online ({result.Payload?.DeviceRole} • {result.Payload?.CustomerName}).");
                }
                return (false, result, "Key verification failed: " + result.Summary);
            } catch (Exception ex) {
                return (false, null, "Could not reach licensing server (" + ex.Message + "). You can still paste or load a .key file offline.");
            }
        }

        /// <summary>
        /// Gate for Live Broadcast transition; never blocks Demo Mode (liveActive=false).
        /// </summary>
        public bool SetLiveBroadcastActive(bool liveActive, out string blockReason) {
            blockReason = "";
            // Leaving live mode always succeeds and needs no license.
            if (!liveActive) {
                _isLiveBroadcastActive = false;
                ReleaseLocalLiveLock();
                return true;
            }

            // The license is evaluated again on every attempt, so revocation, transfer or a peer
            // beacon since the last check blocks going live.
            LicenseVerificationResult res = EvaluateCurrentLicense();
            if (!res.CanGoLive || res.Payload == null) {
                blockReason = res.Summary; return false;
            }

            // Acquire local exclusive Live broadcast lock (license-scoped file lease for same-PC parallel EXE instances)
            try {
                // Characters other than letters, digits, - and _ become underscores in the lock
                // file name, for example A/01 B becomes A_01_B.
                string safe = new string(res.Payload.LicenseId.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
                string lockPath = Path.Combine(Path.GetTempPath(), $"Schedulr_Live_{safe}.lock");
                lock (_stateLock) {
                    // The lock already held is kept if it covers the same license; a different
                    // license releases it and takes a new one.
                    if (_localLiveLockStream == null || !string.Equals(_localLiveLockPath, lockPath, StringComparison.OrdinalIgnoreCase)) {
                        try { _localLiveLockStream?.Dispose(); } catch { }
                        _localLiveLockStream = null; _localLiveLockPath = null;
                        try {
                            // FileShare.None makes a second process's open fail with IOException
                            // while this one holds the file; DeleteOnClose removes the file when
                            // the stream is disposed.
                            _localLiveLockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
                            _localLiveLockPath = lockPath;
                        } catch (IOException) {
                            blockReason = $"Another Schedulr instance on this PC is already running Live Broadcast for license {res.Payload.LicenseId}.";
                            return false;
                        }
                    }
                }
            } catch { }

            // Recorded before the flag is set, so the broadcast loop never sees live mode without
            // a license ID.
            _activeLicenseId = res.Payload.LicenseId;
            _isLiveBroadcastActive = true;
            // Sends one beacon at once, so peers do not wait up to 2.5 seconds for the loop.
            SendBeaconOnce();
            return true;
        }

        /// <summary>
        /// Disposing the stream also deletes the lock file, because it was opened with
        /// DeleteOnClose.
        /// </summary>
        private void ReleaseLocalLiveLock() {
            lock (_stateLock) {
                try { _localLiveLockStream?.Dispose(); } catch { }
                _localLiveLockStream = null; _localLiveLockPath = null;
            }
        }

        // Overload for call sites that ignore the block reason
        public void SetLiveBroadcastActive(bool liveActive) { SetLiveBroadcastActive(liveActive, out _); }

        // ---------------- LAN / intranet peer concurrency UDP beacon guard ----------------
        private void StartConcurrencyGuard() {
            // Creates one socket shared by the send and receive loops, both stopped through
            // _guardCts.
            try {
                _guardCts = new CancellationTokenSource();
                _udpSocket = new UdpClient();
                // ReuseAddress lets several instances on one PC bind the same beacon port.
                _udpSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udpSocket.EnableBroadcast = true;
                _udpSocket.Client.Bind(new IPEndPoint(IPAddress.Any, ConcurrencyBeaconPort));
                var ct = _guardCts.Token;
                // Both loops run on the thread pool and handle their own errors, so the returned
                // tasks are discarded.
                _ = System.Threading.Tasks.Task.Run(() => ReceiveBeaconsLoopAsync(ct), ct);
                _ = System.Threading.Tasks.Task.Run(() => BroadcastBeaconsLoopAsync(ct), ct);
            } catch { }
        }

        /// <summary>
        /// Sends a beacon every 2.5 seconds, but only while live with a license ID.
        /// </summary>
        private async System.Threading.Tasks.Task BroadcastBeaconsLoopAsync(CancellationToken ct) {
            while (!ct.IsCancellationRequested && !_disposed) {
                try {
                    // On cancellation the delay throws OperationCanceledException, which ends the
                    // loop.
                    await System.Threading.Tasks.Task.Delay(2500, ct).ConfigureAwait(false);
                    if (_isLiveBroadcastActive && !string.IsNullOrEmpty(_activeLicenseId))
                        SendBeaconOnce();
                } catch (OperationCanceledException) { break; } catch { }
            }
        }

        private void SendBeaconOnce() {
            try {
                if (_udpSocket == null || string.IsNullOrEmpty(_activeLicenseId)) return;
                // The beacon has four pipe-separated fields: marker, license ID, hardware ID and
                // machine name.
                string payload = $"SCHB|{_activeLicenseId}|{EffectiveHardwareId}|{Environment.MachineName}";
                byte[] bytes = Encoding.UTF8.GetBytes(payload);
                // The limited broadcast address reaches only the local subnet.
                _udpSocket.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Broadcast, ConcurrencyBeaconPort));
            } catch { }
        }

        /// <summary>
        /// Waits for beacons until cancellation, disposal or a null socket; bad datagrams are
        /// ignored.
        /// </summary>
        private async System.Threading.Tasks.Task ReceiveBeaconsLoopAsync(CancellationToken ct) {
            while (!ct.IsCancellationRequested && !_disposed && _udpSocket != null) {
                try {
                    UdpReceiveResult result = await _udpSocket.ReceiveAsync(ct).ConfigureAwait(false);
                    string[] parts = Encoding.UTF8.GetString(result.Buffer).Split('|');
                    // Datagrams with fewer than four fields or a different marker are ignored.
                    if (parts.Length >= 4 && parts[0] == "SCHB") {
                        string licId = parts[1], hwid = parts[2], machine = parts[3];
                        // Only the same license ID with a different hardware ID counts as a peer.
                        // This instance's own looped-back beacons, and other instances on the same
                        // PC, share the hardware ID and are ignored here; same-PC instances are
                        // handled by the file lock.
                        if (!string.IsNullOrEmpty(_activeLicenseId) && licId.Equals(_activeLicenseId, StringComparison.OrdinalIgnoreCase) && !hwid.Equals(EffectiveHardwareId, StringComparison.OrdinalIgnoreCase)) {
                            lock (_stateLock) {
                                _lastPeerLiveUtc = DateTime.UtcNow;
                                _lastPeerDescription = $"{machine} ({hwid})";
                            }
                            // The event fires on the receive loop's thread-pool thread, not the UI
                            // thread, and only while this instance is live.
                            if (_isLiveBroadcastActive) ConcurrentLiveDetected?.Invoke(_lastPeerDescription);
                        }
                    }
                } catch (OperationCanceledException) { break; } catch { }
            }
        }

        /// <summary>
        /// Receives the peer description in the form "machine (hwid)".
        /// </summary>
        public event Action<string>? ConcurrentLiveDetected;

        // ---------------- Helpers ----------------
        private static byte[] Base64UrlDecode(string input) {
            // Restores standard base64 characters and padding; for example a 10-character input
            // has remainder 2 and gets "==".
            string s = input.Replace('-', '+').Replace('_', '/');
            int mod = s.Length % 4;
            if (mod > 0) s += new string('=', 4 - mod);
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Standard base64 with padding removed and + and / replaced by - and _, the inverse of
        /// Base64UrlDecode.
        /// </summary>
        private static string Base64UrlEncode(byte[] data) =>
            Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Safe to call more than once. It clears the live flag, cancels both loops, disposes the
        /// socket so a pending receive ends, and then releases the file lock.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            _isLiveBroadcastActive = false;
            try { _guardCts?.Cancel(); } catch { }
            try { _udpSocket?.Dispose(); } catch { }
            ReleaseLocalLiveLock();
            try { _guardCts?.Dispose(); } catch { }
        }
    }
}
