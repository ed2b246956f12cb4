// A stand-in for the vMix HTTP API, not vMix itself. It answers the requests vMixWebClient sends
// and keeps inputs, program, overlays and outputs in memory, so live jobs can run where vMix
// cannot. Start: stubs/vMix64/bin/vMix64 [port]. The port is the first argument when it is a
// number (PlayoutEngine passes only a preset path), else VMIX_STUB_PORT, else 8088.
// Each function call is written to stdout as the function name and its tab-separated arguments.
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p
    : int.TryParse(Environment.GetEnvironmentVariable("VMIX_STUB_PORT"), out p) ? p : 8088;

var inputs = new List<Input>();
var overlays = new Input?[8];
Input? active = null, preview = null;
bool external = false;
string preset = "";
var transitions = new HashSet<string> { "Cut", "Fade", "Merge", "Wipe", "Slide", "Zoom", "CrossZoom", "Fly",
    "FlyRotate", "Cube", "CubeZoom", "VerticalWipe", "VerticalSlide", "Stinger1", "Stinger2", "Stinger3", "Stinger4" };

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();

// One request at a time, so the state needs no locks.
while (true)
{
    var ctx = listener.GetContext();
    var q = ctx.Request.QueryString;
    string? fn = q["function"];
    (int code, string body) = ctx.Request.Url!.AbsolutePath.TrimEnd('/') != "/api" ? (404, "Not found")
        : fn == null ? (200, StatusXml())
        : Run(fn, q);
    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
    ctx.Response.StatusCode = code;
    ctx.Response.ContentType = fn == null && code == 200 ? "text/xml" : "text/plain";
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

(int, string) Run(string fn, System.Collections.Specialized.NameValueCollection q)
{
    Console.WriteLine(string.Join("\t", q.AllKeys.Where(k => k != "function").Select(k => $"{k}={q[k]}").Prepend(fn)));

    string? value = q["Value"];
    Input? input = null;
    if (q["Input"] is string name)
    {
        // An input is named by its key, its number or its title.
        input = inputs.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
             ?? (int.TryParse(name, out int n) && n >= 1 && n <= inputs.Count ? inputs[n - 1] : null)
             ?? inputs.FirstOrDefault(x => x.Title.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (input == null) return (500, "Input not found");
    }

    var overlay = Regex.Match(fn, "^OverlayInput([1-8])(In|Out)$");
    switch (fn)
    {
        case "AddInput":
            string[] parts = (value ?? "").Split('|', 2);
            if (parts.Length < 2) return (500, "Invalid value");
            inputs.Add(new Input { Type = parts[0], Title = parts[1].Split('/', '\\').Last() });
            break;
        case "StartExternal":
            external = true;
            break;
        case "OpenPreset":
            preset = value ?? "";
            break;
        case "SetPictureTransition" or "SetPictureEffect" or "SetPictureEffectDuration" when input != null:
            // Slideshow settings are accepted for an existing input and not kept.
            break;
        case "RemoveInput" when input != null:
            inputs.Remove(input);
            if (active == input) active = null;
            if (preview == input) preview = null;
            for (int i = 0; i < overlays.Length; i++)
                if (overlays[i] == input) overlays[i] = null;
            break;
        case "SetPosition" when input != null && int.TryParse(value, out int ms):
            input.Position = ms;
            break;
        case "LoopOn" or "LoopOff" when input != null:
            input.Loop = fn == "LoopOn";
            break;
        case "Play" or "Pause" when input != null:
            input.State = fn == "Play" ? "Running" : "Paused";
            break;
        case "SetText" when input != null:
            (input.Text, input.TextName) = (value ?? "", q["SelectedName"] ?? "Message.Text");
            break;
        case var _ when overlay.Success && (input != null || overlay.Groups[2].Value == "Out"):
            overlays[overlay.Groups[1].Value[0] - '1'] = overlay.Groups[2].Value == "In" ? input : null;
            break;
        // Any other function sent with a Duration is taken as a custom transition name.
        case var _ when input != null && (transitions.Contains(fn) || q["Duration"] != null):
            if (active != input) preview = active;
            active = input;
            break;
        default:
            return (500, "Function not found or invalid parameters");
    }
    return (200, "Function completed successfully.");
}

// Media files are not read, so every duration is 0.
string StatusXml()
{
    var doc = new XElement("vmix",
        new XElement("version", "27.0.0.0"),
        new XElement("edition", "Stand-in"),
        new XElement("preset", preset),
        new XElement("inputs", inputs.Select((x, i) => new XElement("input",
            new XAttribute("key", x.Key), new XAttribute("number", i + 1), new XAttribute("type", x.Type),
            new XAttribute("title", x.Title), new XAttribute("state", x.State), new XAttribute("position", x.Position),
            new XAttribute("duration", 0), new XAttribute("loop", x.Loop ? "True" : "False"),
            x.Title,
            x.TextName == "" ? null : new XElement("text", new XAttribute("index", 0), new XAttribute("name", x.TextName), x.Text)))),
        new XElement("overlays", overlays.Select((x, i) => new XElement("overlay", new XAttribute("number", i + 1), x == null ? "" : inputs.IndexOf(x) + 1))),
        new XElement("preview", preview == null ? 0 : inputs.IndexOf(preview) + 1),
        new XElement("active", active == null ? 0 : inputs.IndexOf(active) + 1),
        new XElement("external", external ? "True" : "False"),
        new XElement("streaming", "False"),
        new XElement("recording", "False"));
    return doc.ToString(SaveOptions.DisableFormatting);
}

class Input
{
    public string Key = Guid.NewGuid().ToString();
    public string Type = "", Title = "", State = "Paused", Text = "", TextName = "";
    public int Position;
    public bool Loop;
}
