/*
 * Checks that LicenseManager refuses every key it cannot verify: bad or unsigned keys are
 * rejected, nothing is written to disk, transfer needs a verified key, and online activation
 * reports the server's answer. The unsigned token below is built to decode cleanly and name this
 * test's hardware id, so only the missing signature can make it fail. Each test gets its own temp
 * folder, which the constructor hands to the manager and Dispose deletes. The last test shows that
 * PlayoutEngine keeps safe mode on when the licence check fails.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Schedulr;

namespace Schedulr.Tests;

public class LicenseTests : IDisposable
{
    /// <summary>
    /// The same id goes to the manager and into the token payload, so the payload matches this
    /// workstation and the signature is the only thing left to fail.
    /// </summary>
    private const string TestHardwareId = "SCHW-TEST-0000-0000-0001";

    // Well-formed but carries no issuer signature, so it must never verify.
    private static readonly string UnsignedToken = "SCH1." +
        Base64Url("{\"LicenseId\":\"SCH-TEST-1\",\"CustomerName\":\"Test\",\"DeviceRole\":\"Primary\",\"HardwareId\":\"" + TestHardwareId + "\",\"MajorVersion\":1,\"IssuedUtc\":\"2024-01-01T00:00:00Z\"}") +
        "." + Base64Url(new string('x', 64));

    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets a fresh, empty folder and
    /// key files never leak between tests.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "schedulr-license-" + Guid.NewGuid().ToString("N"));
    private readonly LicenseManager _license;

    public LicenseTests()
    {
        _license = new LicenseManager(TestHardwareId, _folder, false);
    }

    public void Dispose()
    {
        // The manager is disposed before its folder is deleted, and the recursive delete also
        // removes any key file a test wrote.
        _license.Dispose();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The file the manager reads its key from, and the file a refused activation must not create.
    /// </summary>
    private string KeyPath => Path.Combine(_folder, "license.key");

    /// <summary>
    /// Standard Base64 with the padding removed and '+' and '/' swapped for '-' and '_'; for
    /// example, "ab" gives "YWI=", which becomes "YWI".
    /// </summary>
    private static string Base64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Theory]
    [InlineData("", LicenseStatusKind.Unlicensed, "No license key installed")]
    [InlineData("SCH2.abc.def", LicenseStatusKind.InvalidSignature, "Invalid license key format")]
    [InlineData("SCH1.a%b.c*d", LicenseStatusKind.InvalidSignature, "Malformed license key encoding")]
    [InlineData("UNSIGNED", LicenseStatusKind.InvalidSignature, "signature")]
    public void VerifyTokenRefusesEveryKeyItCannotVerify(string token, LicenseStatusKind status, string summaryPart)
    {
        // InlineData only takes constants, so "UNSIGNED" marks the case that uses the static token
        // built above.
        var result = _license.VerifyToken(token == "UNSIGNED" ? UnsignedToken : token);

        Assert.Equal(status, result.Status);
        Assert.Contains(summaryPart, result.Summary);
        // A refused key never allows going live and never exposes a payload, even when the payload
        // itself decoded.
        Assert.False(result.CanGoLive);
        Assert.Null(result.Payload);
    }

    [Fact]
    public void TryActivateRefusesAndWritesNoKey()
    {
        Assert.False(_license.TryActivate(UnsignedToken, out var result));

        Assert.Equal(LicenseStatusKind.InvalidSignature, result.Status);
        // The refused key is not saved, so evaluating the installed licence still finds none.
        Assert.False(File.Exists(KeyPath));
        Assert.Equal(LicenseStatusKind.Unlicensed, _license.EvaluateCurrentLicense().Status);
    }

    [Fact]
    public void DeactivateForTransferNeedsAVerifiedKey()
    {
        Assert.False(_license.DeactivateForTransfer(out var receipt, out var message));
        Assert.Equal(("", "No activated license key was found on this workstation."), (receipt, message));

        // A key file that doesn't verify is refused and left in place.
        Directory.CreateDirectory(_folder);
        // Writing the token directly skips activation, so the manager meets an unverifiable key
        // file on disk.
        File.WriteAllText(KeyPath, UnsignedToken);
        Assert.False(_license.DeactivateForTransfer(out receipt, out message));
        Assert.Equal("", receipt);
        Assert.StartsWith("Cannot deactivate key for transfer: ", message);
        // A refused transfer leaves the key file where it was.
        Assert.True(File.Exists(KeyPath));
    }

    [Theory]
    [InlineData(403, "{\"error\":\"No licence matches this email.\"}", "No licence matches this email.")]
    [InlineData(200, "{\"device\":{\"token\":\"TOKEN\"}}", "Key verification failed: ")]
    public async Task ActivateOnlineReportsTheServerAndVerifiesItsKey(int status, string reply, string messageStart)
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string requestBody = "";
        // The server answers exactly one request, records its body, and puts the unsigned token
        // wherever the reply says TOKEN.
        var server = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            using (var reader = new StreamReader(ctx.Request.InputStream)) requestBody = reader.ReadToEnd();
            byte[] bytes = Encoding.UTF8.GetBytes(reply.Replace("TOKEN", UnsignedToken));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        });

        // A padded lower-case licence id and a mixed-case email check how the request is
        // normalised.
        var (ok, _, message) = await _license.ActivateOnlineAsync(" sch-test-1 ", "Buyer@Example.com", $"http://127.0.0.1:{port}/bind");
        // Awaiting the server task surfaces any error from the handler and makes sure the request
        // body has been recorded before the asserts run.
        await server;

        Assert.False(ok);
        Assert.StartsWith(messageStart, message);
        // The id reaches the server trimmed and upper-cased, and the email lower-cased.
        Assert.Contains("\"licenseId\":\"SCH-TEST-1\"", requestBody);
        Assert.Contains("\"email\":\"buyer@example.com\"", requestBody);
        Assert.Contains(TestHardwareId, requestBody);
        // Even a 200 reply that carries a token writes no key file when that token fails
        // verification.
        Assert.False(File.Exists(KeyPath));
    }

    [Fact]
    public void LiveModeIsRefusedWithTheLicenceSummary()
    {
        var engine = new PlayoutEngine(new AppSettings());
        try
        {
            // Passing false asks to leave safe mode, that is, to go live; with no valid licence
            // the request is refused.
            Assert.False(engine.TrySetSafeMode(false, out var reason));

            // The refusal reason is the licence summary itself and is also stored as the engine's
            // last licence error.
            Assert.Equal(engine.License.EvaluateCurrentLicense().Summary, reason);
            Assert.Equal(reason, engine.LastLicenseError);
            Assert.True(engine.IsSafeMode);
            Assert.True(engine.Settings.SafeMode);
        }
        finally
        {
            engine.Shutdown();
            // Removes the settings file so later tests start from defaults.
            File.Delete(Path.Combine(AppSettings.DataFolder, "settings.json"));
        }
    }
}
