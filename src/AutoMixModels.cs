namespace Schedulr;

/// <summary>
/// Values follow declaration order; add new categories at the end only.
/// </summary>
public enum AutoMixCategory
{
    Music,
    Movie,
    Comedy,
    Bumper,
    Commercial,
    NewsDoc,
    TalkPodcast
}

public enum DaypartMood
{
    Dynamic24Hour,
    MorningEnergy,
    AfternoonGroove,
    PrimeTime,
    LateNightChill
}

public enum PlayoutMode
{
    LinearPlaylist,
    Channel247,
    AutoMix
}

public readonly record struct AutoMixProgress(int Processed, int Total, string Stage, string CurrentFile);

/// <summary>
/// One analysed file. Bpm comes from the file's tags and is read for music only; null when absent.
/// </summary>
public sealed record AutoMixTrack(string Path, string Title, AutoMixCategory Category, TimeSpan Duration, bool IsAudio, double? Bpm);

/// <summary>
/// HitItemCap is true when the item cap stopped generation before the target runtime was reached.
/// </summary>
public sealed record AutoMixScheduleResult(List<vMixEvent> Events, bool HitItemCap);
