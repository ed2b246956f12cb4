/*
 * Tests AutoMixEngine folder scanning, media analysis and schedule generation, plus an end-to-end
 * run of the AutoMix Studio dialog. Each test instance gets its own temporary folder, created in
 * the constructor and deleted recursively in Dispose, so files made by Touch and Wav never leak
 * between tests. Generate wraps GenerateDayScheduleDetailed, passing empty lists and zero ratios
 * for every category a test leaves out, so each test names only what it exercises. Track builds
 * in-memory tracks under a fake path so generation needs no files, and Recorder keeps progress
 * reports in arrival order.
 */
using System.IO;
using System.Text;
using System.Threading;
using Schedulr;

namespace Schedulr.Tests;

public class AutoMixTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" form keeps parallel test instances from sharing a folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "automix-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Shared 06:00 start; the daypart, movie-slot and rundown assertions depend on that hour.
    /// </summary>
    private static readonly DateTime Start = new(2030, 1, 7, 6, 0, 0);

    public AutoMixTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates any missing parent folders first; passing empty content gives the zero-byte file
    /// that analysis reports as skipped.
    /// </summary>
    private string Touch(string relative, string content = "x")
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// An 8-bit mono PCM WAV at 100 Hz, so an hour takes 360 KB; a BPM goes into an "id3 " chunk
    /// holding an ID3v2.3 TBPM frame, which MediaInfo reports as the general BPM field.
    /// </summary>
    private string Wav(string name, int seconds, int? bpm = null)
    {
        var path = Path.Combine(_root, name);
        using var w = new BinaryWriter(File.Create(path));
        // At 100 one-byte samples per second, the sample count is also the data length in bytes,
        // e.g. 3 seconds gives 300 bytes.
        int samples = seconds * 100;
        byte[] tag = Array.Empty<byte>();
        if (bpm != null)
        {
            // A leading zero byte marks ISO-8859-1 text in an ID3v2.3 frame, followed by the
            // digits, e.g. 124 gives 4 bytes.
            var text = Encoding.ASCII.GetBytes("\0" + bpm);
            // Frame header is the ID, a 4-byte big-endian size carried only in its last byte, and
            // two flag bytes.
            var frame = Encoding.ASCII.GetBytes("TBPM").Concat(new byte[] { 0, 0, 0, (byte)text.Length, 0, 0 }).Concat(text).ToArray();
            // Tag header is version 3.0 with no flags and a 4-byte syncsafe size; only the last
            // byte is used, which holds while the frame stays under 128 bytes.
            tag = Encoding.ASCII.GetBytes("ID3").Concat(new byte[] { 3, 0, 0, 0, 0, 0, (byte)frame.Length }).Concat(frame).ToArray();
        }
        // RIFF chunks are padded to even length, so an odd tag adds one byte; the 8 covers the
        // chunk ID and size fields.
        int tagChunk = tag.Length == 0 ? 0 : 8 + tag.Length + tag.Length % 2;
        // The RIFF size counts everything after it: 4 for WAVE, 24 for the fmt chunk, 8 for the
        // data header, the padded samples and the optional tag chunk.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(4 + 24 + 8 + samples + samples % 2 + tagChunk);
        // fmt chunk: PCM, mono, 100 Hz, 100 bytes per second, one-byte blocks, 8 bits per sample.
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(100); w.Write(100); w.Write((short)1); w.Write((short)8);
        // 0x80 is silence in unsigned 8-bit PCM; an odd sample count gets a pad byte that the data
        // size leaves out.
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples); w.Write(Enumerable.Repeat((byte)0x80, samples + samples % 2).ToArray());
        // The tag chunk follows the data, and its size likewise excludes the pad byte.
        if (tag.Length > 0) { w.Write(Encoding.ASCII.GetBytes("id3 ")); w.Write(tag.Length); w.Write(tag); if (tag.Length % 2 == 1) w.Write((byte)0); }
        return path;
    }

    /// <summary>
    /// Audio defaults to true; the title is the bare name, so tests identify events by full title
    /// or first letter.
    /// </summary>
    private static AutoMixTrack Track(string name, AutoMixCategory category, double minutes, double? bpm = null, bool audio = true) =>
        new("/media/" + name, name, category, TimeSpan.FromMinutes(minutes), audio, bpm);

    /// <summary>
    /// Only the four categories named here can be fed; the other category lists and ratios are
    /// always empty and zero.
    /// </summary>
    private static AutoMixScheduleResult Generate(
        List<AutoMixTrack>? music = null, List<AutoMixTrack>? movies = null, List<AutoMixTrack>? comedy = null, List<AutoMixTrack>? commercials = null,
        int musicRatio = 0, int movieRatio = 0, int comedyRatio = 0, int commercialRatio = 0,
        DaypartMood mood = DaypartMood.PrimeTime, DateTime? start = null, int targetHours = 2, bool smoothBpm = false, bool allowMovies = false,
        CancellationToken token = default) =>
        AutoMixEngine.GenerateDayScheduleDetailed(music ?? new(), movies ?? new(), comedy ?? new(), new(), commercials ?? new(), new(), new(),
            start ?? Start, targetHours, mood, smoothBpm, musicRatio, comedyRatio, 0, movieRatio, commercialRatio, 0, 0, allowMovies, token);

    /// <summary>
    /// Records on the calling thread at once, unlike Progress&lt;T&gt;, which posts to a
    /// synchronization context, so the list is complete when AnalyzeFiles returns.
    /// </summary>
    private sealed class Recorder : IProgress<AutoMixProgress>
    {
        public readonly List<AutoMixProgress> Reports = new();
        public void Report(AutoMixProgress value) => Reports.Add(value);
    }

    [Fact]
    public void ScanFolderSearchesEveryListedFolderAndSubfolderOnceInAStableOrder()
    {
        var a = Touch("A/song.mp3");
        var b = Touch("A/sub/clip.mp4");
        Touch("A/notes.txt");
        var c = Touch("B/tone.wav");
        // The semicolon list mixes a blank entry, a missing folder, padding spaces and A/sub after
        // its parent; the expected result still has each media file once, the .txt left out,
        // sorted case-insensitively.
        var spec = $"{_root}/B; ;{_root}/missing; {_root}/A;{_root}/A/sub";

        var files = AutoMixEngine.ScanFolder(spec);

        Assert.Equal(new[] { a, b, c }.Select(Path.GetFullPath).OrderBy(f => f, StringComparer.OrdinalIgnoreCase), files);
        // A second scan must give the same order.
        Assert.Equal(files, AutoMixEngine.ScanFolder(spec));
        // A token cancelled beforehand must throw rather than return a partial list.
        Assert.ThrowsAny<OperationCanceledException>(() => AutoMixEngine.ScanFolder(spec, new CancellationToken(true)));
    }

    [Fact]
    public void AnalyzeFilesKeepsGoodFilesWithTheirBpmAndListsBadOnes()
    {
        var tagged = Wav("tagged.wav", 3, bpm: 124);
        var plain = Wav("plain.wav", 2);
        var empty = Touch("empty.mp3", "");
        var junk = Touch("junk.mp4", "not a video");
        var progress = new Recorder();

        // 10 and 20 are passed as files already processed and the overall total, so the four files
        // report 11 to 14 of 20.
        var (tracks, skipped) = AutoMixEngine.AnalyzeFiles(new List<string> { tagged, empty, plain, junk }, AutoMixCategory.Music, progress, 10, 20, default);

        Assert.Equal(new[]
        {
            new AutoMixTrack(tagged, "tagged", AutoMixCategory.Music, TimeSpan.FromSeconds(3), true, 124),
            new AutoMixTrack(plain, "plain", AutoMixCategory.Music, TimeSpan.FromSeconds(2), true, null)
        }, tracks);
        Assert.Equal(2, skipped.Count);
        // Skipped entries follow input order and name only the file, not its folder.
        Assert.Equal("empty.mp3: Empty file (0 bytes)", skipped[0]);
        Assert.StartsWith("junk.mp4: ", skipped[1]);
        Assert.Equal(new[] { 11, 12, 13, 14 }, progress.Reports.Select(p => p.Processed));
        Assert.All(progress.Reports, p => Assert.Equal((20, "Analyzing Music"), (p.Total, p.Stage)));
        // The last report names the last input, so skipped files are reported too.
        Assert.Equal("junk.mp4", progress.Reports[^1].CurrentFile);
    }

    [Fact]
    public void GenerationFollowsTheRatiosBackToBackUntilTheTargetRuntime()
    {
        var music = new List<AutoMixTrack> { Track("m1", AutoMixCategory.Music, 10), Track("m2", AutoMixCategory.Music, 10), Track("m3", AutoMixCategory.Music, 10, audio: false) };
        var comedy = new List<AutoMixTrack> { Track("c1", AutoMixCategory.Comedy, 5), Track("c2", AutoMixCategory.Comedy, 5) };
        var ads = new List<AutoMixTrack> { Track("ad", AutoMixCategory.Commercial, 1) };
        var movies = new List<AutoMixTrack> { Track("film", AutoMixCategory.Movie, 90) };

        // Movie ratio 0 keeps the film out entirely even though it is supplied.
        var result = Generate(music, movies, comedy, ads, musicRatio: 2, movieRatio: 0, comedyRatio: 1, commercialRatio: 1);
        var events = result.Events;

        Assert.False(result.HitItemCap);
        // A cycle is music, music, comedy, ad (26 min); 4 cycles and two songs pass the 2 hours at 124 min.
        Assert.Equal(Enumerable.Range(0, 5).SelectMany(_ => new[] { 'm', 'm', 'c', 'a' }).Take(18), events.Select(e => e.Title[0]));
        Assert.Equal(Start, events[0].EventStart);
        // Each event starts exactly where the previous one ended, so there are no gaps or
        // overlaps.
        for (int i = 1; i < events.Count; i++) Assert.Equal(events[i - 1].EventEnd, events[i].EventStart);
        Assert.Equal(Start.AddMinutes(124), events[^1].EventEnd);
        // No song repeats until all three have played.
        var songs = events.Where(e => e.Title[0] == 'm').Select(e => e.Title).ToList();
        // Songs are checked in consecutive groups of three; a partial last group is skipped.
        for (int i = 0; i + 3 <= songs.Count; i += 3) Assert.Equal(3, songs.Skip(i).Take(3).Distinct().Count());
        var m3 = events.First(e => e.Title == "m3");
        // A track flagged as not audio becomes a video event with a 1000 ms fade, while c1,
        // flagged as audio, becomes an audio event.
        Assert.Equal((vmEventType.video, vmTransitionType.fade, 1000), (m3.EventType, m3.EventTransition, m3.EventTransitionTime));
        Assert.Equal(vmEventType.audio, events.First(e => e.Title == "c1").EventType);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MoviesStayInPrimeTimeUnlessAllowedAnytime(bool allowMovies)
    {
        var music = new List<AutoMixTrack> { Track("song", AutoMixCategory.Music, 60) };
        var movies = new List<AutoMixTrack> { Track("film", AutoMixCategory.Movie, 120, audio: false) };

        // Music and movie ratios of 1 over 24 hours from 06:00: with allowMovies the film follows
        // the 60-minute song at 07:00, otherwise every film starts between 18:00 and 22:00.
        var events = Generate(music, movies, musicRatio: 1, movieRatio: 1, mood: DaypartMood.Dynamic24Hour, targetHours: 24, allowMovies: allowMovies).Events;

        var movieStarts = events.Where(e => e.Title == "film").Select(e => e.EventStart.Hour).ToList();
        if (allowMovies)
            Assert.Equal(7, movieStarts[0]);
        else
            Assert.All(movieStarts, h => Assert.InRange(h, 18, 22));
        // Both cases must place at least one film, so the range check cannot pass on an empty
        // list.
        Assert.NotEmpty(movieStarts);
    }

    [Theory]
    [InlineData(DaypartMood.LateNightChill, 6, 70)]
    [InlineData(DaypartMood.Dynamic24Hour, 6, 120)]
    [InlineData(DaypartMood.Dynamic24Hour, 19, 100)]
    public void MusicComesFromTheDaypartsBpmWindow(DaypartMood mood, int startHour, double expectedBpm)
    {
        var music = new List<AutoMixTrack>
        {
            Track("slow", AutoMixCategory.Music, 5, 70), Track("mid", AutoMixCategory.Music, 5, 100),
            Track("fast", AutoMixCategory.Music, 5, 120), Track("untagged", AutoMixCategory.Music, 5)
        };

        // Only music at ratio 3 over 2 hours of 5-minute songs gives 24 events, and every one must
        // be the single tagged song in that daypart's window, so untagged and out-of-window songs
        // are never chosen.
        var events = Generate(music, musicRatio: 3, mood: mood, start: Start.Date.AddHours(startHour), targetHours: 2).Events;

        Assert.Equal(24, events.Count);
        Assert.All(events, e => Assert.Equal(expectedBpm, music.Single(t => t.Title == e.Title).Bpm));
    }

    [Fact]
    public void SmoothBpmTakesTheNearestTempoNext()
    {
        var bpms = new double[] { 90, 91, 100, 101, 114, 115 };
        var music = bpms.Select(b => Track("t" + b, AutoMixCategory.Music, 10, b)).ToList();

        // Six 10-minute songs fill the hour exactly; each title is parsed back to its tempo by
        // dropping the leading "t".
        var played = Generate(music, musicRatio: 1, targetHours: 1, smoothBpm: true).Events.Select(e => double.Parse(e.Title.Substring(1))).ToList();

        // Whichever song opens, nearest-next walks the three close pairs one after another.
        Assert.Equal(6, played.Count);
        Assert.All(new[] { 0, 2, 4 }, i => Assert.Equal(1, Math.Abs(played[i] - played[i + 1])));
    }

    [Fact]
    public void GenerationStopsAtTheItemCap()
    {
        var music = new List<AutoMixTrack> { Track("a", AutoMixCategory.Music, 0.1), Track("b", AutoMixCategory.Music, 0.1) };

        // 6-second songs would need 14,400 items to fill 24 hours, so generation stops at 5000 and
        // flags the cap.
        var result = Generate(music, musicRatio: 2, targetHours: 24);

        Assert.True(result.HitItemCap);
        Assert.Equal(5000, result.Events.Count);
    }

    [Fact]
    public void NothingToPlayGivesNoEventsAndTheTokenCancels()
    {
        var music = new List<AutoMixTrack> { Track("song", AutoMixCategory.Music, 3) };
        var movies = new List<AutoMixTrack> { Track("film", AutoMixCategory.Movie, 100) };

        // With every ratio left at zero nothing is scheduled, even though tracks exist.
        Assert.Empty(Generate(music, movies).Events);
        // Movies alone at 06:00 under the 24-hour cycle have no slot to take.
        Assert.Empty(Generate(movies: movies, movieRatio: 1, mood: DaypartMood.Dynamic24Hour).Events);
        // A token cancelled before the call makes generation throw.
        Assert.ThrowsAny<OperationCanceledException>(() => Generate(music, musicRatio: 1, token: new CancellationToken(true)));
    }

    [Fact]
    public void DialogGeneratePutsTheMixIntoTheAutoMixRundown()
    {
        var folder = Path.Combine(_root, "music");
        Directory.CreateDirectory(folder);
        // Two one-hour WAVs against a 2-hour target should fill the rundown with exactly these two
        // files.
        Wav("music/one.wav", 3600);
        Wav("music/two.wav", 3600);
        Touch("music/broken.mp3", "");
        // Real settings from AppSettings.DataFolder are used; the settings file and skipped-media
        // log are deleted afterwards so later tests start clean.
        var settings = AppSettings.Load();
        settings.Mode = PlayoutMode.AutoMix;
        settings.AutoMixMusicFolder = folder;
        settings.AutoMixMusicRatio = 1;
        settings.AutoMixTargetHours = 2;
        var engine = new PlayoutEngine(settings);
        engine.Start();
        var day = DateTime.Today.AddDays(1);

        Exception? error = null;
        DialogResult result = DialogResult.None;
        // Catches exceptions raised on the UI thread outside the try below, such as in the
        // dialog's handlers; only the first one is kept.
        Application.ThreadException += (_, e) => error ??= e.Exception;
        bool closed = UiThread.Run(() =>
        {
            try
            {
                using var dlg = new AutoMixStudioDialog(engine, day);
                // A WinForms timer ticks on the dialog's own message loop, so it can click and
                // dismiss boxes while ShowDialog blocks.
                var driver = new System.Windows.Forms.Timer { Interval = 300 };
                bool clicked = false;
                driver.Tick += (_, _) =>
                {
                    // Generate is clicked once; later ticks only look for the completion box.
                    if (!clicked)
                    {
                        clicked = true;
                        Find<Button>(dlg, "Generate AutoMix").PerformClick();
                    }
                    // The completion message box is dismissed as a user would.
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "AutoMix Complete").ToList())
                        box.Close();
                };
                // Starting on Shown means the click reaches a visible, fully built dialog.
                dlg.Shown += (_, _) => driver.Start();
                result = dlg.ShowDialog();
                driver.Stop();
            }
            catch (Exception ex) { error = ex; }
        });
        // The rundown is captured before Shutdown, and the files are cleaned up before any assert
        // can fail.
        var rundown = engine.GetPlaylistSnapshot();
        engine.Shutdown();
        string log = Path.Combine(AppSettings.DataFolder, "skipped-media.log");
        string logText = File.Exists(log) ? File.ReadAllText(log) : "";
        File.Delete(log);
        File.Delete(Path.Combine(AppSettings.DataFolder, "settings.json"));

        Assert.True(closed, "AutoMix Studio did not close");
        Assert.Null(error);
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(PlayoutMode.AutoMix, engine.CurrentMode);
        Assert.Equal(2, rundown.Count);
        Assert.Equal(new[] { "one", "two" }, rundown.Select(e => e.Title).OrderBy(t => t));
        // The mix begins at 06:00 on the chosen day.
        Assert.Equal(day.AddHours(6), rundown[0].EventStart);
        Assert.Equal(rundown[0].EventEnd, rundown[1].EventStart);
        Assert.Contains("broken.mp3: Empty file (0 bytes)", logText);
    }

    /// <summary>
    /// Walks the tree child by child, checking each child before its subtree, and returns the first
    /// control of type T whose Text matches exactly.
    /// </summary>
    private static T Find<T>(Control root, string text) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c is T t && c.Text == text ? t : Find<T>(c, text) as T).FirstOrDefault(c => c != null)!;
}
