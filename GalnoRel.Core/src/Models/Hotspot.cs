namespace GalnoRel.Core.Models;

/// <summary>
/// A button on a screen: the area a guest taps, and the steps the tap runs. Position and size are
/// fractions of the screen, 0-1 from the top-left.
/// </summary>
public sealed class Hotspot
{
    public string Id { get; set; } = "";

    /// <summary>The words on the button, if it carries any.</summary>
    public string? Label { get; set; }

    /// <summary>A hidden button is neither drawn nor obeyed.</summary>
    public bool Hidden { get; set; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 0.2;
    public double Height { get; set; } = 0.1;

    /// <summary>The steps a tap runs, in order.</summary>
    public List<BoothAction> Actions { get; set; } = [];
}
