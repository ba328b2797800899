using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// Green-screen keying for one pixel at a time: how much of it to keep, and its colour with the
/// green light the screen threw on it taken back out. Channels run 0 to 1.
/// </summary>
public sealed class ChromaKey
{
    /// <summary>How far green must stand above red and blue before a pixel starts to go.</summary>
    const float Start = 0.08f;

    /// <summary>How far above them it must stand to be gone completely.</summary>
    const float Full = 0.25f;

    /// <remarks>The settings name no key colour, so the key is always chroma green.</remarks>
    public ChromaKey(BackgroundReplacement settings)
    {
    }

    /// <summary>1 keeps the pixel, 0 replaces it with the background.</summary>
    public float Keep(float r, float g, float b)
    {
        var green = g - Math.Max(r, b);
        if (green <= Start) return 1f;
        if (green >= Full) return 0f;
        var t = (green - Start) / (Full - Start);
        return 1f - t * t * (3f - 2f * t);
    }

    /// <summary>Green is held down to the stronger of red and blue, so edges lose their green fringe.</summary>
    public (float R, float G, float B) Despill(float r, float g, float b)
        => (r, Math.Min(g, Math.Max(r, b)), b);
}
