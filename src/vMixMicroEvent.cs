namespace Schedulr;

/// <summary>
/// One step of an item's playout, or a tick / exit for the engine's worker. Generation is the
/// item's ScheduleGeneration when the step was queued.
/// </summary>
public class vMixMicroEvent
{
    public vmMicroEventType What { get; }
    public vMixEvent? With { get; }
    public int Generation { get; }

    public vMixMicroEvent(vmMicroEventType what, vMixEvent? with = null)
    {
        What = what;
        With = with;
        Generation = with?.ScheduleGeneration ?? 0;
    }
}
