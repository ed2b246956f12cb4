namespace Schedulr;

/// <summary>
/// One vMix input as the status XML lists it. Guid is vMix's input key.
/// </summary>
public class vMixInput
{
    public string Guid { get; set; } = "";
    public int Number { get; set; }
    public string Type { get; set; } = "";
    public string State { get; set; } = "";
    public int Position { get; set; }
    public int Duration { get; set; }
    public bool Loop { get; set; }
    public string Name { get; set; } = "";
}
