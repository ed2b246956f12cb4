/*
 * Starts one stub process per test on a free port, waits until its HTTP /api answers with XML, and
 * records each line it writes to standard output as a Call. Output lines arrive on a process event
 * thread and are appended under a lock on _calls, and Calls hands out a copy. Dispose kills the
 * process if it is still running, and the constructor also calls it when startup fails.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace Schedulr.Tests;

/// <summary>
/// Runs the vMix stand-in (stubs/vMix64, built to stubs/vMix64/bin/vMix64, or the file named by
/// VMIX_STUB) on a free port for one test, records the functions it reports, and kills it on Dispose.
/// </summary>
public sealed class VmixStub : IDisposable
{
    /// <summary>
    /// Args holds the Name=value pairs of one output line, and Arg returns an empty string for a
    /// missing name.
    /// </summary>
    public sealed record Call(DateTime At, string Function, Dictionary<string, string> Args)
    {
        public string Arg(string name) => Args.TryGetValue(name, out var value) ? value : "";
    }

    private readonly Process _process;
    private readonly List<Call> _calls = new();

    public int Port { get; }

    public static string ExePath
    {
        get
        {
            string? fromEnv = Environment.GetEnvironmentVariable("VMIX_STUB");
            if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
            // Walks up from the test assembly's folder, so the built stub is found whatever the
            // output depth.
            for (var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(VmixStub).Assembly.Location)!); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "stubs", "vMix64", "bin", "vMix64");
                if (File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException("vMix stand-in not built: run `dotnet build stubs/vMix64` or set VMIX_STUB");
        }
    }

    public static VmixStub Start() => new();

    private VmixStub()
    {
        // The port is the stub's only command-line argument.
        Port = FreePort();
        _process = new Process
        {
            StartInfo = new ProcessStartInfo(ExePath, Port.ToString()) { UseShellExecute = false, RedirectStandardOutput = true }
        };
        // Each line is a function name followed by tab-separated Name=value arguments.
        _process.OutputDataReceived += (_, e) =>
        {
            if (string.IsNullOrEmpty(e.Data)) return;
            string[] parts = e.Data!.Split('\t');
            // Splitting at the first '=' only lets values contain '=', and a bare name maps to an
            // empty string.
            var args = parts.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
            lock (_calls) _calls.Add(new Call(DateTime.Now, parts[0], args));
        };
        _process.Start();
        // Asynchronous reading can begin only after Start.
        _process.BeginOutputReadLine();
        // The API gets up to 10 s to answer; on timeout the process is killed before the
        // exception.
        if (!WaitForApi(Port, 10000))
        {
            Dispose();
            throw new InvalidOperationException("vMix stand-in did not answer on port " + Port);
        }
    }

    public List<Call> Calls
    {
        // Copies under the lock so callers can enumerate while output keeps arriving.
        get { lock (_calls) return _calls.ToList(); }
    }

    public XmlDocument Status() => ReadStatus(Port)!;

    public static XmlDocument? ReadStatus(int port)
    {
        try
        {
            using var web = new WebClient();
            var doc = new XmlDocument();
            doc.LoadXml(web.DownloadString($"http://127.0.0.1:{port}/api"));
            return doc;
        }
        catch (WebException)
        {
            // A WebException means the API is not reachable yet; null lets WaitForApi keep
            // polling.
            return null;
        }
    }

    public static bool WaitForApi(int port, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (ReadStatus(port) == null)
        {
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    public static int FreePort()
    {
        // Port 0 asks the OS for any free loopback port; stopping the listener releases it for the
        // stub.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
