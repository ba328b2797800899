using GalnoRel.Core.Models;

namespace GalnoRel.Core.Ios;

/// <summary>An iPhone or iPad a profile can be made for.</summary>
public sealed record IosDevice(
    string Id,
    string Name,
    int Width,
    int Height,
    double DiagonalInches,
    bool IsPhone,
    int Scale,
    int IslandPoints,
    int HomeBarPoints,
    int CornerPoints)
{
    /// <summary>The canvas the display settings want: what the operator sees, not the panel.</summary>
    public (int width, int height) Pixels(bool portrait) => portrait ? (Width, Height) : (Height, Width);

    /// <summary>The usable canvas, as margins, for a held orientation.</summary>
    /// <remarks>
    /// Portrait loses the island across the top and the home bar along the bottom. Landscape
    /// loses the island down both sides, and a phone keeps a fixed 21-point strip along the
    /// bottom. The corner figure is the same in both.
    /// </remarks>
    public UnsafeEdges Edges(bool portrait)
    {
        // The figures are in points and the canvas is in pixels. Example: 59 points at scale 3 is
        // 177 pixels.
        int island = IslandPoints * Scale, corner = CornerPoints * Scale;
        // Landscape moves the island to both sides. A phone's bottom strip is then 21 points
        // rather than the home bar's.
        return portrait
            ? new(island, HomeBarPoints * Scale, 0, 0, corner)
            : new(0, IsPhone ? 21 * Scale : HomeBarPoints * Scale, island, island, corner);
    }
}

/// <summary>How much of the canvas is lost along each edge, and at the corners.</summary>
public sealed record UnsafeEdges(int Top, int Bottom, int Left, int Right, int Corner);
