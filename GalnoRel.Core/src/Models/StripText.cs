/*
 * Describes one text element on a strip: its content, font, colour, alignment, and a rectangle
 * given in 0..1 fractions of the strip, plus rotation and whether it draws above the photos. Clone
 * copies each settable property by hand, so a new property needs adding there as well.
 */
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

public sealed class StripText
{
    public string Text { get; set; } = "{name}";
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 0.03;          // normalized to strip height
    public string Color { get; set; } = "#000000";
    public bool Bold { get; set; }
    public TextAlign Align { get; set; } = TextAlign.Center;

    // Normalized rect (0..1).
    public double X { get; set; } = 0.10;
    /// <summary>
    /// The defaults span 0.90 to 0.96 of the strip height. That lies inside the default 0.13
    /// auto-layout footer, which starts at 0.87.
    /// </summary>
    public double Y { get; set; } = 0.90;
    public double Width { get; set; } = 0.80;
    public double Height { get; set; } = 0.06;
    public double Rotation { get; set; }

    /// <summary>
    /// Whether this renders above the photos.
    /// </summary>
    public bool AbovePhotos { get; set; } = true;

    /// <summary>
    /// Derived from Text, falling back to "Text" when that is blank, so it is kept out of the JSON.
    /// </summary>
    [JsonIgnore]
    public string Name => string.IsNullOrWhiteSpace(Text) ? "Text" : Text;

    public StripText Clone() => new()
    {
        Text = Text,
        FontFamily = FontFamily,
        FontSize = FontSize,
        Color = Color,
        Bold = Bold,
        Align = Align,
        X = X,
        Y = Y,
        Width = Width,
        Height = Height,
        Rotation = Rotation,
        AbovePhotos = AbovePhotos,
    };
}
