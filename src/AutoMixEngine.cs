using System.Globalization;
using System.IO;
using MediaInfoLib;

namespace Schedulr;

/// <summary>
/// Scans the AutoMix folders, analyses their media through MediaHelper and builds a dayparted
/// schedule. Everything is static and runs off the UI thread.
/// </summary>
public static class AutoMixEngine
{
    private const int MaxItems = 5000;

    /// <summary>
    /// The spec holds folders separated by ';'. Blank pieces and missing folders are ignored, and
    /// a file reached through two listed folders is returned once.
    /// </summary>
    public static List<string> ScanFolder(string spec, CancellationToken token = default)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var piece in spec.Split(';'))
        {
            var folder = piece.Trim();
            if (folder.Length == 0 || !Directory.Exists(folder)) continue;
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                token.ThrowIfCancellationRequested();
                if (MediaHelper.IsSupportedMediaExtension(file))
                    files.Add(Path.GetFullPath(file));
            }
        }

        // Sorted, so a rescan of unchanged folders lists the files in the same order.
        return files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static (List<AutoMixTrack> Tracks, List<string> Skipped) AnalyzeFiles(List<string> files, AutoMixCategory category,
        IProgress<AutoMixProgress>? progress, int processedOffset, int total, CancellationToken token = default)
    {
        var tracks = new List<AutoMixTrack>(files.Count);
        var skipped = new List<string>();

        // One MediaInfo instance serves every probe and BPM read of the call.
        using var mi = new MediaInfo();
        for (int i = 0; i < files.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            string path = files[i];
            var probe = MediaHelper.ProbeMediaStrict(path, mi);
            if (probe.IsValid)
            {
                tracks.Add(new AutoMixTrack(path, Path.GetFileNameWithoutExtension(path), category, probe.Duration,
                    string.IsNullOrWhiteSpace(probe.VideoFormat),
                    category == AutoMixCategory.Music ? ReadBpm(path, mi) : null));
            }
            else
            {
                skipped.Add($"{Path.GetFileName(path)}: {probe.FailureReason}");
            }

            progress?.Report(new AutoMixProgress(processedOffset + i + 1, total, $"Analyzing {category}", Path.GetFileName(path)));
        }

        MediaHelper.SaveCache();
        return (tracks, skipped);
    }

    /// <summary>
    /// The media cache keeps no BPM, so the tag is read by opening the file once more.
    /// </summary>
    private static double? ReadBpm(string path, MediaInfo mi)
    {
        if (!mi.IsLoaded || mi.Open(path) == 0) return null;
        try
        {
            var raw = (mi.Get(StreamKind.General, 0, "BPM") ?? "").Trim();
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var bpm) && bpm > 0 ? bpm : null;
        }
        finally
        {
            mi.Close();
        }
    }

    public static AutoMixScheduleResult GenerateDayScheduleDetailed(
        List<AutoMixTrack> music, List<AutoMixTrack> movies, List<AutoMixTrack> comedy, List<AutoMixTrack> bumpers,
        List<AutoMixTrack> commercials, List<AutoMixTrack> news, List<AutoMixTrack> talk,
        DateTime start, int targetHours, DaypartMood mood, bool smoothBpm,
        int musicRatio, int comedyRatio, int bumperRatio, int movieRatio, int commercialRatio, int newsRatio, int talkRatio,
        bool allowMoviesAnytime, CancellationToken token = default)
    {
        // One programming cycle plays these blocks in this order; a ratio of 0 or an empty library
        // drops the block.
        var cycle = new (AutoMixCategory Category, List<AutoMixTrack> Tracks, int Count)[]
        {
            (AutoMixCategory.Music, music, musicRatio),
            (AutoMixCategory.Movie, movies, movieRatio),
            (AutoMixCategory.Comedy, comedy, comedyRatio),
            (AutoMixCategory.Bumper, bumpers, bumperRatio),
            (AutoMixCategory.Commercial, commercials, commercialRatio),
            (AutoMixCategory.NewsDoc, news, newsRatio),
            (AutoMixCategory.TalkPodcast, talk, talkRatio)
        }.Where(b => b.Count > 0 && b.Tracks.Count > 0).ToArray();

        // Per block, the tracks not yet played in the current rotation.
        var unplayed = cycle.ToDictionary(b => b.Category, b => b.Tracks.ToList());
        var events = new List<vMixEvent>();
        var target = TimeSpan.FromHours(targetHours);
        var runtime = TimeSpan.Zero;
        DateTime clock = start;
        double? lastBpm = null;

        while (cycle.Length > 0)
        {
            int before = events.Count;
            foreach (var block in cycle)
            {
                for (int n = 0; n < block.Count; n++)
                {
                    token.ThrowIfCancellationRequested();
                    if (runtime >= target) return new AutoMixScheduleResult(events, false);
                    if (events.Count >= MaxItems) return new AutoMixScheduleResult(events, true);

                    var daypart = DaypartAt(mood, clock);
                    if (block.Category == AutoMixCategory.Movie && daypart != DaypartMood.PrimeTime && !allowMoviesAnytime) break;

                    Func<AutoMixTrack, bool> eligible = _ => true;
                    if (block.Category == AutoMixCategory.Music)
                    {
                        var (low, high) = BpmWindow(daypart);
                        Func<AutoMixTrack, bool> inWindow = t => t.Bpm >= low && t.Bpm <= high;
                        // Music keeps to the window whenever the library has a track inside it.
                        if (block.Tracks.Any(inWindow)) eligible = inWindow;
                    }

                    var track = Pick(block.Tracks, unplayed[block.Category], eligible,
                        block.Category == AutoMixCategory.Music && smoothBpm ? lastBpm : null);
                    if (block.Category == AutoMixCategory.Music) lastBpm = track.Bpm ?? lastBpm;

                    var ev = new vMixEvent(track.Title, track.Path, track.IsAudio ? vmEventType.audio : vmEventType.video,
                        clock, TimeSpan.Zero, track.Duration, track.Duration, false, vmTransitionType.fade, 1000, false)
                    {
                        EventInfoText = track.Path
                    };
                    events.Add(ev);
                    clock = ev.EventEnd;
                    runtime += track.Duration;
                }
            }

            // A cycle that placed nothing (only movies, outside prime time) would never end.
            if (events.Count == before) break;
        }

        return new AutoMixScheduleResult(events, false);
    }

    /// <summary>
    /// No track repeats until every eligible one has played. With a last BPM the pick is the
    /// nearest in BPM to it, otherwise a random one.
    /// </summary>
    private static AutoMixTrack Pick(List<AutoMixTrack> all, List<AutoMixTrack> unplayed, Func<AutoMixTrack, bool> eligible, double? lastBpm)
    {
        var fresh = unplayed.Where(eligible).ToList();
        if (fresh.Count == 0)
        {
            fresh = all.Where(eligible).ToList();
            unplayed.AddRange(fresh);
        }

        var withBpm = fresh.Where(t => t.Bpm.HasValue).ToList();
        var track = lastBpm is double last && withBpm.Count > 0
            ? withBpm.OrderBy(t => Math.Abs(t.Bpm!.Value - last)).First()
            : fresh[Random.Shared.Next(fresh.Count)];
        unplayed.Remove(track);
        return track;
    }

    /// <summary>
    /// A fixed mood holds its own daypart. Dynamic24Hour follows the clock: morning 06-12,
    /// afternoon 12-18, prime time 18-23, late night 23-06.
    /// </summary>
    private static DaypartMood DaypartAt(DaypartMood mood, DateTime time)
    {
        if (mood != DaypartMood.Dynamic24Hour) return mood;
        return time.Hour switch
        {
            >= 6 and < 12 => DaypartMood.MorningEnergy,
            >= 12 and < 18 => DaypartMood.AfternoonGroove,
            >= 18 and < 23 => DaypartMood.PrimeTime,
            _ => DaypartMood.LateNightChill
        };
    }

    /// <summary>
    /// The windows the mood combo of AutoMixStudioDialog names.
    /// </summary>
    private static (double Low, double High) BpmWindow(DaypartMood daypart) => daypart switch
    {
        DaypartMood.MorningEnergy => (110, 130),
        DaypartMood.AfternoonGroove => (105, 125),
        DaypartMood.PrimeTime => (90, 115),
        _ => (65, 95)
    };
}
