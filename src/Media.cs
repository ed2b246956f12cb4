/*
 * Probes audio and video files with the MediaInfo library and turns the results into schedule
 * events. Probe results are kept in a per-path cache that is stored as a JSON file.
 * ProbeMediaStrict loads that cache on first use and screens the path by extension and file state.
 * It returns a cached result while the file's size and last-write time still match; otherwise it
 * opens the file, reads stream formats and duration, and caches the outcome whether it passed or
 * failed. The event factories call ProbeMediaStrict and add their own stream checks, photo events
 * check extensions only, and new cache entries reach disk only when SaveCache is called.
 */
using System.IO;
using System.Text.Json;
using System.Collections.Concurrent;
using MediaInfoLib;

namespace Schedulr;

/// <summary>
/// One stored probe outcome for a path. SizeBytes and LastWriteUtcTicks are the file stamp compared
/// on lookup. Failed probes are stored too, with IsValid false, zero duration and a FailureReason.
/// </summary>
public sealed class CachedMediaInfo
{
    /// <summary>
    /// System.Text.Json keeps this initializer when a property is absent from the JSON, so an entry
    /// read without CacheVersion counts as current.
    /// </summary>
    public int CacheVersion { get; set; } = 3;
    public bool IsValid { get; set; } = true;
    public long SizeBytes { get; set; }
    public long LastWriteUtcTicks { get; set; }
    public double DurationMs { get; set; }
    public string VideoFormat { get; set; } = "";
    public string AudioFormat { get; set; } = "";
    public string FailureReason { get; set; } = "";
}

/// <summary>
/// On success FailureReason is "" and InfoText is the path followed by a "Video:" and/or "Audio:"
/// line for each non-empty format. On failure Duration is zero and FailureReason explains why.
/// </summary>
public readonly record struct MediaProbeResult(
    bool IsValid,
    TimeSpan Duration,
    string InfoText,
    string VideoFormat,
    string AudioFormat,
    string FailureReason);

public static class MediaHelper
{
    /// <summary>
    /// Raising this drops every stored entry: loading skips lower versions and lookup requires at
    /// least this value.
    /// </summary>
    private const int CurrentCacheVersion = 3;
    /// <summary>
    /// Enforced only inside SaveCache, so the in-memory cache can grow past it between saves.
    /// </summary>
    private const int MaxCacheEntries = 20_000;

    /// <summary>
    /// Case-insensitive and dot-prefixed to match Path.GetExtension, so "clip.MP4" matches ".mp4".
    /// </summary>
    public static readonly HashSet<string> SupportedVideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4",
        ".mkv",
        ".mov",
        ".avi",
        ".ts",
        ".m4v",
        ".wmv",
        ".mpg",
        ".mpeg",
        ".webm",
        ".flv"
    };

    public static readonly HashSet<string> SupportedAudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3",
        ".wav",
        ".aac",
        ".m4a",
        ".flac",
        ".ogg",
        ".wma"
    };

    /// <summary>
    /// Used only by CreatePhotoEvent; IsSupportedMediaExtension leaves these out, so
    /// ProbeMediaStrict rejects images.
    /// </summary>
    public static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".bmp",
        ".webp",
        ".gif"
    };

    /// <summary>
    /// Keyed by the path string exactly as passed, ignoring case, so a relative and an absolute
    /// spelling of one file are separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedMediaInfo> _cache =
        new ConcurrentDictionary<string, CachedMediaInfo>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Serializes load, save and clear; probes write to _cache without it and rely on
    /// ConcurrentDictionary for that.
    /// </summary>
    private static readonly object _cacheIoLock = new object();
    /// <summary>
    /// Volatile so the unlocked early checks here and in SaveCache see values set by other threads.
    /// </summary>
    private static volatile bool _cacheLoaded;
    private static volatile bool _cacheDirty;

    /// <summary>
    /// Double-checked: a cheap unlocked test, then a retest under the lock. The flag is set before
    /// reading, so a missing or malformed file is not read again; the empty catch leaves whatever
    /// was loaded so far.
    /// </summary>
    private static void EnsureCacheLoaded()
    {
        if (_cacheLoaded) return;
        lock (_cacheIoLock)
        {
            if (_cacheLoaded) return;
            _cacheLoaded = true;
            try
            {
                if (File.Exists(AppSettings.MediaCachePath))
                {
                    var json = File.ReadAllText(AppSettings.MediaCachePath);
                    var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, CachedMediaInfo>>(json);
                    if (loaded != null)
                    {
                        foreach (var kvp in loaded)
                        {
                            if (kvp.Value is null || kvp.Value.CacheVersion < CurrentCacheVersion) continue;
                            // Drops entries marked valid whose duration is NaN, infinite, zero or
                            // negative; invalid entries legitimately carry zero and are kept.
                            if (kvp.Value.IsValid && (!double.IsFinite(kvp.Value.DurationMs) || kvp.Value.DurationMs <= 0)) continue;
                            _cache[kvp.Key] = kvp.Value;
                        }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Writes the whole cache, and only when a probe stored something since the last successful
    /// save.
    /// </summary>
    public static void SaveCache()
    {
        if (!_cacheDirty) return;
        lock (_cacheIoLock)
        {
            if (!_cacheDirty) return;
            try
            {
                Directory.CreateDirectory(AppSettings.DataFolder);
                // Cleared before the snapshot, so an entry stored during the write sets it again.
                _cacheDirty = false;
                var snapshot = new Dictionary<string, CachedMediaInfo>(_cache, StringComparer.OrdinalIgnoreCase);
                // Example: with 20,005 entries, entries whose files no longer exist are dropped,
                // the 20,000 with the newest write stamps are kept, and every dropped key is
                // removed from memory as well.
                if (snapshot.Count > MaxCacheEntries)
                {
                    var pruned = snapshot
                        .Where(kvp => File.Exists(kvp.Key))
                        .OrderByDescending(kvp => kvp.Value.LastWriteUtcTicks)
                        .Take(MaxCacheEntries)
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);

                    foreach (var key in snapshot.Keys.Where(k => !pruned.ContainsKey(k)).ToList())
                        _cache.TryRemove(key, out _);

                    snapshot = pruned;
                }

                var json = System.Text.Json.JsonSerializer.Serialize(snapshot);
                // Writing to a temporary file and then moving it over means a partly written file
                // never replaces the previous cache.
                var tempPath = AppSettings.MediaCachePath + ".tmp";
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, AppSettings.MediaCachePath, overwrite: true);
            }
            // After a failure the flag is set again, so the next SaveCache tries again.
            catch { _cacheDirty = true; }
        }
    }

    /// <summary>
    /// Empties memory and clears the dirty flag so a later SaveCache does not rewrite old entries;
    /// a failed delete is ignored.
    /// </summary>
    public static void ClearCache()
    {
        lock (_cacheIoLock)
        {
            _cache.Clear();
            _cacheDirty = false;
            try
            {
                if (File.Exists(AppSettings.MediaCachePath))
                    File.Delete(AppSettings.MediaCachePath);
            }
            catch { }
        }
    }

    /// <summary>
    /// A path without an extension gives "" and returns false.
    /// </summary>
    public static bool IsSupportedMediaExtension(string path)
    {
        var ext = Path.GetExtension(path);
        return SupportedVideoExtensions.Contains(ext) || SupportedAudioExtensions.Contains(ext);
    }

    public static bool IsPureAudioExtension(string path)
    {
        return SupportedAudioExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// Parses General, Video, or Audio duration strings from MediaInfo (finite, positive only).
    /// </summary>
    private static bool TryParseDurationMs(MediaInfoLib.MediaInfo mi, out double durationMs)
    {
        durationMs = 0;
        // One week is 604,800,000 ms; longer values are rejected and the next stream is tried.
        const double maxDurationMs = 7.0 * 24 * 60 * 60 * 1000; // one week
        // Streams are tried in order General, Video, Audio, and the first one that parses wins.
        foreach (var raw in new[]
                 {
                     mi.Get(StreamKind.General, 0, "Duration"),
                     mi.Get(StreamKind.Video, 0, "Duration"),
                     mi.Get(StreamKind.Audio, 0, "Duration")
                 })
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Keeps the first token split on spaces or slashes, e.g. "12345.678 ms" gives
            // "12345.678" and "5000 / 6000" gives "5000".
            var token = raw.Trim().Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries)[0];
            // Invariant culture makes "." the decimal separator whatever the system locale.
            if (!double.TryParse(token, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed)) continue;
            if (!double.IsFinite(parsed) || parsed <= 0 || parsed > maxDurationMs) continue;
            durationMs = parsed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks run cheapest first: path, extension, existence and size, cache, then MediaInfo. A
    /// caller may pass one shared MediaInfo for many files; it is closed after each use but never
    /// disposed here.
    /// </summary>
    public static MediaProbeResult ProbeMediaStrict(
        string path,
        MediaInfoLib.MediaInfo? sharedMediaInfo = null)
    {
        EnsureCacheLoaded();

        // Early failures up to the engine check are returned without being cached.
        if (string.IsNullOrWhiteSpace(path))
            return new MediaProbeResult(false, TimeSpan.Zero, "", "", "", "Empty file path");

        if (!IsSupportedMediaExtension(path))
        {
            var ext = Path.GetExtension(path);
            return new MediaProbeResult(false, TimeSpan.Zero, path, "", "", $"Unsupported format ({ext})");
        }

        FileInfo fi;
        try
        {
            fi = new FileInfo(path);
            if (!fi.Exists)
                return new MediaProbeResult(false, TimeSpan.Zero, path, "", "", "File not found");

            if (fi.Length == 0)
            {
                return new MediaProbeResult(
                    false,
                    TimeSpan.Zero,
                    path,
                    "",
                    "",
                    "Empty file (0 bytes)");
            }
        }
        catch (Exception ex)
        {
            return new MediaProbeResult(false, TimeSpan.Zero, path, "", "", $"Access error: {ex.Message}");
        }

        // A hit needs an exact size and write-time match; a file rewritten at the same size but
        // with a new timestamp is probed again.
        if (_cache.TryGetValue(path, out var cached)
            && cached.CacheVersion >= CurrentCacheVersion
            && cached.SizeBytes == fi.Length
            && cached.LastWriteUtcTicks == fi.LastWriteTimeUtc.Ticks)
        {
            // Cached failures are returned as they are until the file's size or write time
            // changes.
            if (!cached.IsValid)
                return new MediaProbeResult(false, TimeSpan.Zero, path, "", "",
                    string.IsNullOrEmpty(cached.FailureReason) ? "Corrupt or unreadable media" : cached.FailureReason);

            var cachedInfoText = path;
            if (!string.IsNullOrEmpty(cached.VideoFormat))
                cachedInfoText += $"\r\nVideo: {cached.VideoFormat}";
            if (!string.IsNullOrEmpty(cached.AudioFormat))
                cachedInfoText += $"\r\nAudio: {cached.AudioFormat}";

            return new MediaProbeResult(
                true,
                TimeSpan.FromMilliseconds(cached.DurationMs),
                cachedInfoText,
                cached.VideoFormat,
                cached.AudioFormat,
                "");
        }

        string videoFormat = "";
        string audioFormat = "";
        double durationMs = 0;
        string failureReason = "";
        bool opened = false;
        MediaInfoLib.MediaInfo? ownedMediaInfo = null;

        try
        {
            // A private instance is created only when no shared one is given, and it is disposed
            // in the finally block.
            var mediaInfo = sharedMediaInfo ?? (ownedMediaInfo = new MediaInfoLib.MediaInfo());
            if (!mediaInfo.IsLoaded)
            {
                var loadErr = MediaInfoLib.MediaInfo.LoadError ?? "ensure 32-bit MediaInfo.dll is present";
                return new MediaProbeResult(false, TimeSpan.Zero, path, "", "", $"MediaInfo engine unavailable ({loadErr})");
            }

            // A non-zero return from Open is treated as success.
            if (mediaInfo.Open(path) != 0)
            {
                opened = true;
                // Empty format lists mean the file has no stream of that kind.
                videoFormat = (mediaInfo.Get(StreamKind.General, 0, "Video_Format_List") ?? "").Trim();
                audioFormat = (mediaInfo.Get(StreamKind.General, 0, "Audio_Format_List") ?? "").Trim();
                if (!TryParseDurationMs(mediaInfo, out durationMs))
                    failureReason = "Missing or invalid media duration";
            }
            else
            {
                failureReason = "Unreadable or corrupt media header";
            }
        }
        catch (Exception ex)
        {
            failureReason = $"Probe error: {ex.Message}";
        }
        finally
        {
            // Close runs only after a successful Open so a shared instance is ready for the next
            // file; Close errors are swallowed.
            if (opened)
            {
                try { (sharedMediaInfo ?? ownedMediaInfo)?.Close(); } catch { }
            }

            ownedMediaInfo?.Dispose();
        }

        // A duration failure reason takes precedence, so "no stream" is set only when nothing else
        // failed.
        bool hasStream = !string.IsNullOrEmpty(videoFormat) || !string.IsNullOrEmpty(audioFormat);
        if (opened && string.IsNullOrEmpty(failureReason) && !hasStream)
            failureReason = "No playable video or audio stream found";

        // Valid needs all three: opened, finite positive duration, and at least one stream format.
        bool isValid = opened && double.IsFinite(durationMs) && durationMs > 0 && hasStream;

        // Exceptions during probing are cached like any other failure, so the file is not probed
        // again until its stamp changes.
        _cache[path] = new CachedMediaInfo
        {
            CacheVersion = CurrentCacheVersion,
            SizeBytes = fi.Length,
            LastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks,
            IsValid = isValid,
            DurationMs = isValid ? durationMs : 0,
            VideoFormat = videoFormat,
            AudioFormat = audioFormat,
            FailureReason = isValid ? "" : failureReason
        };
        // Picked up by the next SaveCache call.
        _cacheDirty = true;

        if (!isValid)
            return new MediaProbeResult(false, TimeSpan.Zero, path, videoFormat, audioFormat, failureReason);

        var validInfoText = path;
        if (!string.IsNullOrEmpty(videoFormat))
            validInfoText += $"\r\nVideo: {videoFormat}";
        if (!string.IsNullOrEmpty(audioFormat))
            validInfoText += $"\r\nAudio: {audioFormat}";

        return new MediaProbeResult(
            true,
            TimeSpan.FromMilliseconds(durationMs),
            validInfoText,
            videoFormat,
            audioFormat,
            "");
    }

    /// <summary>
    /// Fails with the probe's own reason, or when the file probes as valid but has no video format.
    /// </summary>
    public static bool TryCreateVideoEvent(string path, DateTime startTime, out vMixEvent? ev, out string failureReason,
        MediaInfoLib.MediaInfo? sharedMediaInfo = null)
    {
        ev = null;
        var probe = ProbeMediaStrict(path, sharedMediaInfo);
        if (!probe.IsValid)
        {
            failureReason = probe.FailureReason;
            return false;
        }

        // Example: an .mp4 holding only an audio track passes ProbeMediaStrict but is refused
        // here.
        if (string.IsNullOrWhiteSpace(probe.VideoFormat))
        {
            failureReason = "File contains no playable video stream";
            return false;
        }

        failureReason = "";
        var name = Path.GetFileNameWithoutExtension(path);
        ev = new vMixEvent(
            name,
            path,
            vmEventType.video,
            startTime,
            TimeSpan.Zero,
            probe.Duration,
            probe.Duration,
            false,
            vmTransitionType.fade,
            1000,
            false)
        {
            EventInfoText = probe.InfoText
        };
        return true;
    }

    public static bool TryCreateAudioEvent(string path, DateTime startTime, out vMixEvent? ev, out string failureReason,
        MediaInfoLib.MediaInfo? sharedMediaInfo = null)
    {
        ev = null;
        var probe = ProbeMediaStrict(path, sharedMediaInfo);
        if (!probe.IsValid)
        {
            failureReason = probe.FailureReason;
            return false;
        }

        // Any supported extension is accepted, so a video file with an audio track yields an audio
        // event.
        if (string.IsNullOrWhiteSpace(probe.AudioFormat))
        {
            failureReason = "No playable audio stream found";
            return false;
        }

        failureReason = "";
        var name = Path.GetFileNameWithoutExtension(path);
        ev = new vMixEvent(
            name,
            path,
            vmEventType.audio,
            startTime,
            TimeSpan.Zero,
            probe.Duration,
            probe.Duration,
            false,
            vmTransitionType.fade,
            1000,
            false)
        {
            EventInfoText = probe.InfoText
        };
        return true;
    }

    /// <summary>
    /// Wrappers that drop the failure reason and return null instead.
    /// </summary>
    public static vMixEvent? CreateVideoEvent(string path, DateTime startTime,
        MediaInfoLib.MediaInfo? sharedMediaInfo = null)
    {
        return TryCreateVideoEvent(path, startTime, out var ev, out _, sharedMediaInfo) ? ev : null;
    }

    public static vMixEvent? CreateAudioEvent(string path, DateTime startTime,
        MediaInfoLib.MediaInfo? sharedMediaInfo = null)
    {
        return TryCreateAudioEvent(path, startTime, out var ev, out _, sharedMediaInfo) ? ev : null;
    }

    /// <summary>
    /// Accepts a folder that directly holds at least one image file (subfolders are not searched)
    /// or a single image file. An empty folder, an enumeration error or any other path returns
    /// null. The event is named after the folder or the file name without extension.
    /// </summary>
    public static vMixEvent? CreatePhotoEvent(string path, DateTime startTime)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        bool isFolder = false;
        if (Directory.Exists(path))
        {
            try
            {
                isFolder = Directory.EnumerateFiles(path).Any(f =>
                    SupportedImageExtensions.Contains(Path.GetExtension(f)));
            }
            catch { }
        }
        bool isFile = !isFolder && File.Exists(path) &&
                      SupportedImageExtensions.Contains(Path.GetExtension(path));
        if (!isFolder && !isFile) return null;

        return new vMixEvent(
            isFolder ? new DirectoryInfo(path).Name : Path.GetFileNameWithoutExtension(path),
            path, 
            vmEventType.photos, startTime, TimeSpan.Zero, 
            TimeSpan.Zero, TimeSpan.FromSeconds(30),
            false, vmTransitionType.fade, 1000, false) {
                EventInfoText = path,
                SlideshowInterval = 10,
                SlideshowTransition = vmTransitionType.fade,
                SlideshowTransitionTime = 500
            };
    }
}
