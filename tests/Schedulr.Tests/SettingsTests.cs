/*
 * Checks that AppSettings values come back after a save, that an unreadable file gives defaults,
 * that each playout mode has its own schedule file, and that the Windows startup registration
 * toggles. Each test deletes the file it wrote in finally.
 */
using System.IO;
using Schedulr;

namespace Schedulr.Tests;

public class SettingsTests
{
    /// <summary>
    /// The file these tests write and delete inside AppSettings.DataFolder.
    /// </summary>
    private static string SettingsFile => Path.Combine(AppSettings.DataFolder, "settings.json");

    [Fact]
    public void SavedValuesComeBackOnLoad()
    {
        var settings = new AppSettings { Host = "10.0.0.9", vMixPort = 9099, Mode = PlayoutMode.AutoMix, AutoMixMood = DaypartMood.LateNightChill };
        try
        {
            settings.Save();
            var loaded = AppSettings.Load();
            Assert.Equal(("10.0.0.9", 9099, PlayoutMode.AutoMix, DaypartMood.LateNightChill),
                (loaded.Host, loaded.vMixPort, loaded.Mode, loaded.AutoMixMood));
        }
        finally { File.Delete(SettingsFile); }
    }

    [Fact]
    public void CorruptFileLoadsDefaults()
    {
        Directory.CreateDirectory(AppSettings.DataFolder);
        // Text that does not parse as JSON must make Load return the defaults asserted below
        // instead of throwing.
        File.WriteAllText(SettingsFile, "{ not json");
        try
        {
            var loaded = AppSettings.Load();
            Assert.Equal(("127.0.0.1", 8088, true, PlayoutMode.LinearPlaylist), (loaded.Host, loaded.vMixPort, loaded.SafeMode, loaded.Mode));
        }
        finally { File.Delete(SettingsFile); }
    }

    [Fact]
    public void EachModeHasItsOwnScheduleFile()
    {
        var modes = new[] { PlayoutMode.LinearPlaylist, PlayoutMode.Channel247, PlayoutMode.AutoMix };
        // GetSchedulePath must give three distinct paths, one per mode.
        Assert.Equal(3, modes.Select(AppSettings.GetSchedulePath).Distinct().Count());

        string path = AppSettings.GetSchedulePath(PlayoutMode.Channel247);
        // Deleting first makes the null check independent of what earlier runs left behind.
        File.Delete(path);
        Assert.Null(AppSettings.FindExistingSchedulePath(PlayoutMode.Channel247));
        Directory.CreateDirectory(AppSettings.DataFolder);
        File.WriteAllText(path, "<vMixSchedule />");
        try { Assert.Equal(path, AppSettings.FindExistingSchedulePath(PlayoutMode.Channel247)); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void WindowsStartupToggleWritesTheRunKey()
    {
        var settings = new AppSettings();
        settings.SetWindowsStartup(true);
        try { Assert.True(settings.IsRegisteredInWindowsStartup); }
        finally { settings.SetWindowsStartup(false); }
        // Once startup is turned off, the registration check must read false again.
        Assert.False(settings.IsRegisteredInWindowsStartup);
    }
}
