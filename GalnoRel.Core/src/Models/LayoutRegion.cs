using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// An axis-aligned rectangle in screen frame space, where both X and Y are
/// fractions of the canvas (0 = left/top edge, 1 = right/bottom edge).
/// Width and Height are also fractions (0 = zero-width, 1 = full width/height).
/// </summary>
public sealed class LayoutRegion
{
    /// <summary>
    /// The JSON names are lower case, so stored layouts use "x", "y", "width", "height" and
    /// "rotation".
    /// </summary>
    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    public double Y { get; set; }

    [JsonPropertyName("width")]
    public double Width { get; set; }

    [JsonPropertyName("height")]
    public double Height { get; set; }

    /// <summary>
    /// How far the shape has been turned, in degrees clockwise around the middle of
    /// its <see cref="LayoutRegion"/>. Only some shapes use it, so it defaults to
    /// zero.
    /// </summary>
    [JsonPropertyName("rotation")]
    public double Rotation { get; set; }

    /// <summary>
    /// Nothing here clamps a region, so Right and Bottom can pass 1. KeptOnScreen is what keeps X +
    /// Width and Y + Height within 1.
    /// </summary>
    public double Right => X + Width;

    public double Bottom => Y + Height;

    /// <summary>
    /// Width divided by height, or null when the height is zero. A 1:1 photo in a
    /// box this shape gives has the right proportions; anything else stretches.
    /// </summary>
    public double? AspectRatio => Height == 0 ? null : Width / Height;

    /// <summary>
    /// A region covering the whole canvas.
    /// </summary>
    public static LayoutRegion Full() => new()
    {
        X = 0,
        Y = 0,
        Width = 1.0,
        Height = 1.0,
    };

    /// <summary>A copy, so editing it leaves this region alone.</summary>
    public LayoutRegion Clone() => new() { X = X, Y = Y, Width = Width, Height = Height, Rotation = Rotation };

    /// <summary>
    /// True when this region covers the full canvas (used to detect full-screen live view).
    /// </summary>
    public bool IsFullScreen =>
        X <= 0.01 && Y <= 0.01 && Width >= 0.99 && Height >= 0.99;
}
