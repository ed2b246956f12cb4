/*
 * Exercises MediaHelper's media probing against fixture files. Good clips become video or audio
 * events with a duration and info text, and each kind of bad file gives its own failure reason.
 * The probe cache answers for a file whose size and write time are unchanged, and SaveCache writes
 * that cache as JSON. A separate AppDomain without the native library reports a failure instead of
 * throwing. MainForm's import path chains good files end to end. Each test instance owns a fresh
 * temp directory made by the field initializer and removed in Dispose.
 */
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;

namespace Schedulr.Tests;

public class MediaTests : IDisposable
{
    /// <summary>
    /// Resolved next to the test assembly, so the fixtures must be copied into the build output's
    /// Fixtures folder.
    /// </summary>
    private static readonly string Fixtures = Path.Combine(Path.GetDirectoryName(typeof(MediaTests).Assembly.Location)!, "Fixtures");

    /// <summary>
    /// xUnit creates one class instance per test, so every test gets its own GUID-named folder.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "schedulr-media-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        // Errors are swallowed so a file still held open cannot turn a passing test into a failing
        // Dispose.
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static string Fixture(string name) => Path.Combine(Fixtures, name);

    [Fact]
    public void Fixtures_probe_into_video_and_audio_events()
    {
        // Fixed start time; the assertions check only the type, duration and info text.
        var start = new DateTime(2030, 1, 1, 6, 0, 0);

        Assert.True(MediaHelper.TryCreateVideoEvent(Fixture("clip.mp4"), start, out var video, out var err), err);
        Assert.Equal(vmEventType.video, video!.EventType);
        Assert.Equal(TimeSpan.FromSeconds(1), video.EventDuration);
        // The info text is the full path, then one CRLF-separated line per stream kind the probe
        // found.
        Assert.Equal(Fixture("clip.mp4") + "\r\nVideo: MPEG-4 Visual\r\nAudio: AAC LC", video.EventInfoText);

        Assert.True(MediaHelper.TryCreateAudioEvent(Fixture("tone.wav"), start, out var audio, out err), err);
        Assert.Equal(vmEventType.audio, audio!.EventType);
        Assert.Equal(TimeSpan.FromMilliseconds(500), audio.EventDuration);
        Assert.Equal(Fixture("tone.wav") + "\r\nAudio: PCM", audio.EventInfoText);
    }

    /// <summary>
    /// One row per failure branch; tone.wav is valid audio, so it shows the video path rejecting a
    /// file that has no video stream.
    /// </summary>
    [Theory]
    [InlineData("empty.mp4", "Empty file (0 bytes)")]
    [InlineData("notmedia.mp4", "Missing or invalid media duration")]
    [InlineData("notes.txt", "Unsupported format (.txt)")]
    [InlineData("missing.mp4", "File not found")]
    [InlineData("tone.wav", "File contains no playable video stream")]
    public void Bad_files_give_their_own_failure_reason(string name, string reason)
    {
        // Every failure must leave the out event null and put the reason in the error string.
        Assert.False(MediaHelper.TryCreateVideoEvent(Fixture(name), DateTime.Now, out var ev, out var err));
        Assert.Null(ev);
        Assert.Equal(reason, err);
    }

    [Fact]
    public void Unchanged_file_comes_from_cache_and_SaveCache_writes_it()
    {
        var path = Path.Combine(_dir, "cached.mp4");
        // Copied into the temp folder so the test can rewrite its bytes and timestamp without
        // touching the shared fixture.
        File.Copy(Fixture("clip.mp4"), path);
        var stamp = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(path, stamp);
        // This first probe reads the real clip and fills the cache for this path.
        Assert.True(MediaHelper.ProbeMediaStrict(path).IsValid);

        // Same size and write time but other bytes: only the cache still knows a 1 s clip.
        File.WriteAllBytes(path, new byte[new FileInfo(path).Length]);
        // Restoring the stamp after the write keeps both size and write time equal to the cached
        // entry, which is what makes the cache hit.
        File.SetLastWriteTimeUtc(path, stamp);
        var cached = MediaHelper.ProbeMediaStrict(path);
        Assert.True(cached.IsValid);
        Assert.Equal(TimeSpan.FromSeconds(1), cached.Duration);

        MediaHelper.SaveCache();
        // The cache file is a dictionary keyed by file path, and the 1 s clip is stored as 1000
        // ms.
        var saved = JsonSerializer.Deserialize<Dictionary<string, CachedMediaInfo>>(File.ReadAllText(AppSettings.MediaCachePath))!;
        Assert.Equal(1000, saved[path].DurationMs);

        // Moving the write time by one second makes the entry stale, so the probe reads the zeroed
        // bytes and finds no valid duration.
        File.SetLastWriteTimeUtc(path, stamp.AddSeconds(1));
        Assert.Equal("Missing or invalid media duration", MediaHelper.ProbeMediaStrict(path).FailureReason);
    }

    [Fact]
    public void Native_library_that_cannot_load_is_reported_not_thrown()
    {
        // A copy of the build without Schedulr.exe.config has no dllmap, so MediaInfo.dll is not
        // found there.
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(typeof(MediaTests).Assembly.Location)!))
        {
            // Every other file is copied so the new domain can load the app and the test
            // assemblies from _dir.
            if (Path.GetFileName(file) != "Schedulr.exe.config")
                File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
        }
        var clip = Path.Combine(_dir, "unprobed.mp4");
        File.Copy(Fixture("clip.mp4"), clip);

        // ApplicationBase points the domain at the copied build, so assemblies resolve from _dir
        // instead of the test output folder.
        var domain = AppDomain.CreateDomain("no-mediainfo", null, new AppDomainSetup { ApplicationBase = _dir });
        try
        {
            // AppDomain data carries values in and out, and the callback is static, so it captures
            // no state from this domain.
            domain.SetData("path", clip);
            domain.DoCallBack(ProbeInCurrentDomain);
            // Only the start of the message is fixed, so the text after the DLL name may vary.
            Assert.StartsWith("MediaInfo engine unavailable (MediaInfo.dll", (string)domain.GetData("reason"));
        }
        finally
        {
            // Unloading in finally releases the domain and its assemblies even when the assertion
            // fails, so Dispose can delete the copies.
            AppDomain.Unload(domain);
        }
    }

    /// <summary>
    /// Runs inside the other domain: it reads the clip path set there under "path" and writes the
    /// failure reason back under "reason".
    /// </summary>
    private static void ProbeInCurrentDomain()
    {
        var domain = AppDomain.CurrentDomain;
        MediaHelper.TryCreateVideoEvent((string)domain.GetData("path"), DateTime.Now, out _, out var reason);
        domain.SetData("reason", reason);
    }

    [Fact]
    public void Add_videos_chains_good_files_back_to_back_and_skips_bad_ones()
    {
        // A second copy of the good clip gives another valid file with a different title.
        var second = Path.Combine(_dir, "second.mp4");
        File.Copy(Fixture("clip.mp4"), second);
        // The good files sit at positions 0 and 3 with every failure kind around them, so the
        // result shows bad files skipped without breaking the chain.
        var files = new[]
        {
            Fixture("clip.mp4"), Fixture("empty.mp4"), Fixture("tone.wav"), second,
            Fixture("notmedia.mp4"), Path.Combine(_dir, "missing.mp4")
        };

        List<vMixEvent> added = null!;
        bool skippedShown = false;
        // MainForm has to live on a UI thread, so the whole import runs inside UiThread.Run and
        // hands its results out through the captured locals.
        Assert.True(UiThread.Run(() =>
        {
            using var form = new MainForm();
            form.Show();
            // The engine is private, so reflection reads _engine to compare playlist snapshots
            // from before and after the import.
            var engine = (PlayoutEngine)typeof(MainForm)
                .GetField("_engine", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
            var before = engine.GetPlaylistSnapshot();

            // The import shows a dialog for skipped files; this timer polls the open forms every
            // 50 ms and closes that dialog by its title so it cannot block the test.
            using var closer = new System.Windows.Forms.Timer { Interval = 50 };
            closer.Tick += (_, _) =>
            {
                foreach (var open in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (open.Text != "Skipped Invalid Media") continue;
                    skippedShown = true;
                    open.Close();
                }
            };
            closer.Start();

            // "Add videos" only puts an OpenFileDialog in front of this call.
            var import = (Task)typeof(MainForm)
                .GetMethod("ImportMediaFilesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(form, new object[] { files, false, false })!;
            // Pumping messages while waiting lets the import's UI work and the timer run on this
            // thread, and blocking on the task would stall both.
            while (!import.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            import.GetAwaiter().GetResult();

            // Taking away the earlier snapshot leaves just the events this import added.
            added = engine.GetPlaylistSnapshot().Except(before).ToList();
            // Keep the auto-saved schedule as it was for other tests.
            engine.RemoveEvents(added);
            form.Close();
        }));

        // Titles are the file names without their extension, in the order of the input list.
        Assert.Equal(new[] { "clip", "second" }, added.Select(e => e.Title));
        Assert.All(added, e => Assert.Equal(TimeSpan.FromSeconds(1), e.EventDuration));
        // Back to back: the second event starts exactly where the first ends.
        Assert.Equal(added[0].EventEnd, added[1].EventStart);
        Assert.True(skippedShown);
    }
}
