namespace Schedulr;

/// <summary>
/// Member names are lowercase on purpose: renaming changes their ToString and Enum.Parse
/// text.
/// </summary>
public enum vmEventType
{
    manual,
    black,
    video,
    audio,
    image,
    photos,
    input
}

public enum vmMicroEventType
{
    prepare,
    setup,
    fastforward,
    transition,
    remove,
    tick,
    exit
}

public enum vmTransitionType
{
    cut,
    fade,
    merge,
    wipe,
    slide,
    zoom,
    cross,
    fly,
    rotate,
    cube,
    cubezoom,
    verticalWipe,
    verticalSlide,
    stinger1,
    stinger2,
    stinger3,
    stinger4,
    custom
}

public enum PlaybackState
{
    Queued,
    Preloaded,
    OnAir,
    Finished
}
