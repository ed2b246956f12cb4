/*
 * Holds every user setting with its default and saves it as indented JSON in the per-user data
 * folder. The same folder holds the media cache and one schedule file per playout mode. Load never
 * throws: a missing, empty or unreadable file yields a fresh object with the defaults. Whether the
 * app starts at sign-in is kept in the current user's registry Run key, not in the JSON file.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Schedulr;

/// <summary>
/// User settings, kept as settings.json in the data folder, plus the paths of the files stored there.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Windows launches each value under this current-user key when the user signs in, and the
    /// value name identifies this app's entry.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Schedulr";

    // Under Mono the application-data folder follows $XDG_CONFIG_HOME, else ~/.config.
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Schedulr");

    /// <summary>
    /// Private because only Load and Save read or write it.
    /// </summary>
    private static string SettingsPath => Path.Combine(DataFolder, "settings.json");
    public static string MediaCachePath => Path.Combine(DataFolder, "media-cache.json");

    // vMix connection
    public string Host { get; set; } = "127.0.0.1";
    /// <summary>
    /// System.Text.Json sets only the properties found in the file, so a setting absent from an
    /// older file keeps the initializer value written here.
    /// </summary>
    public int vMixPort { get; set; } = 8088;
    public string vMixExePath { get; set; } = @"C:\Program Files (x86)\vMix\vMix64.exe";
    public string vMixPresetPath { get; set; } = "";

    // Engine
    public bool SafeMode { get; set; } = true;
    public PlayoutMode Mode { get; set; } = PlayoutMode.LinearPlaylist;
    public bool AutoLoad { get; set; } = true;
    public bool AutoLaunchvMix { get; set; }
    public bool AutoStartExternal { get; set; }
    public bool WatchdogEnabled { get; set; }
    public int MediaPreload { get; set; } = 10;
    public int MediaLinger { get; set; } = 5;

    // 24/7 channel automation
    public bool FallbackEnabled { get; set; }
    public string FallbackInputGuid { get; set; } = "";
    public string FallbackInputName { get; set; } = "";
    public string IntroBumperGuid { get; set; } = "";
    public string IntroBumperName { get; set; } = "";
    public string OutroBumperGuid { get; set; } = "";
    public string OutroBumperName { get; set; } = "";
    public bool IdentOverlayEnabled { get; set; }
    public string IdentOverlayGuid { get; set; } = "";
    public string IdentOverlayName { get; set; } = "";
    public int IdentOverlayChannel { get; set; } = 1;
    public int IdentIntervalMinutes { get; set; } = 15;
    public int IdentDurationSeconds { get; set; } = 10;
    public bool RundownOverlayEnabled { get; set; }
    public string RundownOverlayGuid { get; set; } = "";
    public string RundownOverlayName { get; set; } = "";
    public int RundownOverlayChannel { get; set; } = 2;
    public int RundownOverlayIntervalMinutes { get; set; } = 20;
    public int RundownOverlayDurationSeconds { get; set; } = 15;

    // AutoMix Studio
    public string AutoMixMusicFolder { get; set; } = "";
    public string AutoMixMovieFolder { get; set; } = "";
    public string AutoMixComedyFolder { get; set; } = "";
    public string AutoMixCommercialFolder { get; set; } = "";
    public string AutoMixNewsDocFolder { get; set; } = "";
    public string AutoMixTalkFolder { get; set; } = "";
    public string AutoMixBumperFolder { get; set; } = "";
    public int AutoMixMusicRatio { get; set; } = 3;
    public int AutoMixCommercialRatio { get; set; } = 1;
    public int AutoMixComedyRatio { get; set; } = 1;
    public int AutoMixIdentRatio { get; set; } = 1;
    public int AutoMixMovieRatio { get; set; } = 1;
    public int AutoMixNewsDocRatio { get; set; }
    public int AutoMixTalkRatio { get; set; }
    public DaypartMood AutoMixMood { get; set; } = DaypartMood.Dynamic24Hour;
    public bool AutoMixSmoothBpm { get; set; } = true;
    public bool AutoMixAllowMoviesAnytime { get; set; }
    public int AutoMixTargetHours { get; set; } = 24;

    /// <summary>
    /// Each mode keeps its own file, so switching modes never overwrites another mode's schedule;
    /// any mode not listed maps to the linear file.
    /// </summary>
    public static string GetSchedulePath(PlayoutMode mode) => Path.Combine(DataFolder, mode switch
    {
        PlayoutMode.Channel247 => "schedule-247.xml",
        PlayoutMode.AutoMix => "schedule-automix.xml",
        _ => "schedule-linear.xml"
    });

    /// <summary>
    /// Returns null rather than a path when that mode has never been saved.
    /// </summary>
    public static string? FindExistingSchedulePath(PlayoutMode mode)
    {
        string path = GetSchedulePath(mode);
        return File.Exists(path) ? path : null;
    }

    public static AppSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, which also becomes the
            // defaults.
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch
        {
            // An unreadable file falls back to the defaults.
        }
        return new AppSettings();
    }

    public void Save()
    {
        // Creates the folder on first save; it does nothing when the folder already exists.
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Excluded from the JSON because the registry, not settings.json, is the source of truth.
    /// </summary>
    [JsonIgnore]
    public bool IsRegisteredInWindowsStartup
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(RunValueName) != null;
        }
    }

    public void SetWindowsStartup(bool enabled)
    {
        // CreateSubKey opens the key if it exists and creates it otherwise, so the key is never
        // null here.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        // The path is quoted so a folder with spaces stays one command. Removal checks first
        // because DeleteValue throws when the value is absent.
        if (enabled)
            key.SetValue(RunValueName, $"\"{Application.ExecutablePath}\"");
        else if (key.GetValue(RunValueName) != null)
            key.DeleteValue(RunValueName);
    }
}
