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
