using System.Xml;

namespace Schedulr;

/// <summary>
/// One rundown item. Its timing and settings are saved as an Event element of the schedule XML;
/// State, IsCancelled and ScheduleGeneration are run-time state and are not saved.
/// </summary>
public class vMixEvent
{
    // Indexed by vmTransitionType: the combo names shown to the user and the vMix function names.
    private static readonly string[] TransitionNames =
    {
        "Cut", "Fade (Mix)", "Merge", "Wipe", "Slide", "Zoom", "CrossZoom", "Fly", "FlyRotate", "Cube", "CubeZoom",
        "Vertical Wipe", "Vertical Slide", "Stinger 1", "Stinger 2", "Stinger 3", "Stinger 4", "Custom..."
    };

    private static readonly string[] ApiFunctions =
    {
        "Cut", "Fade", "Merge", "Wipe", "Slide", "Zoom", "CrossZoom", "Fly", "FlyRotate", "Cube", "CubeZoom",
        "VerticalWipe", "VerticalSlide", "Stinger1", "Stinger2", "Stinger3", "Stinger4", "Fade"
    };

    private DateTime _eventStart;
    private TimeSpan _eventDuration;

    public string Title { get; set; } = "";
    public string EventPath { get; set; } = "";
    public vmEventType EventType { get; set; }
    // Live inputs carry vMix's input key here; media items get theirs when vMix loads them.
    public string GUID { get; set; } = Guid.NewGuid().ToString();

    // Moving the start or the duration makes every micro event queued for the old times stale.
    public DateTime EventStart
    {
        get => _eventStart;
        set { if (value != _eventStart) { _eventStart = value; ScheduleGeneration++; } }
    }

    public TimeSpan EventDuration
    {
        get => _eventDuration;
        set { if (value != _eventDuration) { _eventDuration = value; ScheduleGeneration++; } }
    }

    public DateTime EventEnd
    {
        get => EventStart + EventDuration;
        set => EventDuration = value - EventStart;
    }

    public TimeSpan EventInPoint { get; set; }
    public bool EventLooping { get; set; }
    public string EventInfoText { get; set; } = "";
    public string IntroBumperGuid { get; set; } = "";
    public string OutroBumperGuid { get; set; } = "";
    public int SlideshowInterval { get; set; }
    public vmTransitionType SlideshowTransition { get; set; } = vmTransitionType.fade;
    public int SlideshowTransitionTime { get; set; }
    public vmTransitionType EventTransition { get; set; } = vmTransitionType.fade;
    public int EventTransitionTime { get; set; } = 1000;
    public string CustomTransitionName { get; set; } = "";

    public PlaybackState State { get; set; } = PlaybackState.Queued;
    public bool IsCancelled { get; set; }
    // Micro events carry the generation they were queued under; the worker drops those that no
    // longer match.
    public int ScheduleGeneration { get; internal set; }

    public bool HasDuration => EventDuration > TimeSpan.Zero;
    public bool HasMedia => EventType is vmEventType.video or vmEventType.audio or vmEventType.image or vmEventType.photos;

    /// <summary>
    /// The media length and the last flag are taken as the media importers pass them; no caller
    /// reads either back, so they are not kept.
    /// </summary>
    public vMixEvent(string title, string path, vmEventType type, DateTime start, TimeSpan inPoint, TimeSpan mediaLength,
        TimeSpan duration, bool looping, vmTransitionType transition, int transitionTime, bool flag)
    {
        Title = title;
        EventPath = path;
        EventType = type;
        EventStart = start;
        EventInPoint = inPoint;
        EventDuration = duration;
        EventLooping = looping;
        EventTransition = transition;
        EventTransitionTime = transitionTime;
    }

    public vMixEvent(vmEventType type, DateTime start, TimeSpan duration)
    {
        EventType = type;
        Title = EventTypeString();
        EventStart = start;
        EventDuration = duration;
    }

    public vMixEvent(XmlNode node)
    {
        T Read<T>(string name, Func<string, T> parse, T fallback)
        {
            XmlElement? child = node[name];
            return child == null ? fallback : parse(child.InnerText);
        }

        Title = Read("Title", s => s, "");
        EventPath = Read("EventPath", s => s, "");
        EventType = Read("EventType", s => (vmEventType)Enum.Parse(typeof(vmEventType), s), vmEventType.manual);
        GUID = Read("GUID", s => s, GUID);
        EventStart = Read("EventStart", s => XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.RoundtripKind), DateTime.Now);
        EventDuration = Read("EventDuration", XmlConvert.ToTimeSpan, TimeSpan.Zero);
        EventInPoint = Read("EventInPoint", XmlConvert.ToTimeSpan, TimeSpan.Zero);
        EventLooping = Read("EventLooping", XmlConvert.ToBoolean, false);
        EventInfoText = Read("EventInfoText", s => s, "");
        IntroBumperGuid = Read("IntroBumperGuid", s => s, "");
        OutroBumperGuid = Read("OutroBumperGuid", s => s, "");
        SlideshowInterval = Read("SlideshowInterval", XmlConvert.ToInt32, 0);
        SlideshowTransition = Read("SlideshowTransition", ParseTransition, vmTransitionType.fade);
        SlideshowTransitionTime = Read("SlideshowTransitionTime", XmlConvert.ToInt32, 0);
        EventTransition = Read("EventTransition", ParseTransition, vmTransitionType.fade);
        EventTransitionTime = Read("EventTransitionTime", XmlConvert.ToInt32, 1000);
        CustomTransitionName = Read("CustomTransitionName", s => s, "");
    }

    private static vmTransitionType ParseTransition(string text) => (vmTransitionType)Enum.Parse(typeof(vmTransitionType), text);

    public XmlNode ToXMLNode(XmlDocument doc)
    {
        XmlElement node = doc.CreateElement("Event");
        void Write(string name, string value) => node.AppendChild(doc.CreateElement(name)).InnerText = value;

        Write("Title", Title);
        Write("EventPath", EventPath);
        Write("EventType", EventType.ToString());
        Write("GUID", GUID);
        Write("EventStart", XmlConvert.ToString(EventStart, XmlDateTimeSerializationMode.RoundtripKind));
        Write("EventDuration", XmlConvert.ToString(EventDuration));
        Write("EventInPoint", XmlConvert.ToString(EventInPoint));
        Write("EventLooping", XmlConvert.ToString(EventLooping));
        Write("EventInfoText", EventInfoText);
        Write("IntroBumperGuid", IntroBumperGuid);
        Write("OutroBumperGuid", OutroBumperGuid);
        Write("SlideshowInterval", XmlConvert.ToString(SlideshowInterval));
        Write("SlideshowTransition", SlideshowTransition.ToString());
        Write("SlideshowTransitionTime", XmlConvert.ToString(SlideshowTransitionTime));
        Write("EventTransition", EventTransition.ToString());
        Write("EventTransitionTime", XmlConvert.ToString(EventTransitionTime));
        Write("CustomTransitionName", CustomTransitionName);
        return node;
    }

    /// <summary>
    /// The combo name of a transition; a custom one shows its own name, or "Custom..." while it
    /// has none.
    /// </summary>
    public static string TransitionTypeString(vmTransitionType type, string customName)
    {
        if (type == vmTransitionType.custom && !string.IsNullOrWhiteSpace(customName))
            return customName;
        return TransitionNames[(int)type];
    }

    // Text that names no transition gives the default, "Fade (Mix)".
    public static vmTransitionType TransitionTypeFromString(string text)
    {
        int index = Array.IndexOf(TransitionNames, text);
        return index >= 0 ? (vmTransitionType)index : vmTransitionType.fade;
    }

    public string GetvMixApiFunction() =>
        EventTransition == vmTransitionType.custom ? CustomTransitionName : ApiFunctions[(int)EventTransition];

    // Picture effects have no custom form, so a custom slideshow transition fades.
    public string SlideshowTypeString() => ApiFunctions[(int)SlideshowTransition];

    public string GetvMixAddInputType() => EventType switch
    {
        vmEventType.audio => "AudioFile",
        vmEventType.image => "Image",
        vmEventType.photos => "Photos",
        vmEventType.black => "Colour",
        _ => "Video"
    };

    public string EventTypeString() => EventType switch
    {
        vmEventType.black => "Black",
        vmEventType.video => "Video",
        vmEventType.audio => "Audio",
        vmEventType.image => "Image",
        vmEventType.photos => "Slideshow",
        vmEventType.input => "Live Input",
        _ => "Manual"
    };
}
