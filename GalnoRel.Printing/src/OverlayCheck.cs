using System.Drawing;
using System.Runtime.InteropServices;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// Whether a picture sent to replace a design's overlay fits the design it is for: a picture
/// at all, the strip's shape, and see-through over every photo window, so a swapped file can
/// never print over the guests' photos.
/// </summary>
public static class OverlayCheck
{
    /// <summary>How far the picture's shape may be from the strip's before it would show stretched.</summary>
    private const double ShapeTolerance = 0.02;

    /// <summary>The share of a window's middle that may be solid: a frame's edge may reach into it.</summary>
    private const double CoverAllowed = 0.25;

    /// <summary>What is wrong with <paramref name="file"/> as <paramref name="layout"/>'s overlay, in a
    /// sentence for whoever sent it; null when it fits.</summary>
    public static string? Problem(byte[] file, StripLayout layout)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(layout);
        Bitmap picture;
        try
        {
            picture = GdiImage.Decode(file);
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException)
        {
            return "The file is not a picture.";
        }

        using (picture)
        {
            double wanted = (double)layout.StripPixelWidth / Math.Max(1, layout.StripPixelHeight);
            double got = (double)picture.Width / Math.Max(1, picture.Height);
            if (Math.Abs(got / wanted - 1) > ShapeTolerance)
                return $"The picture is {picture.Width} × {picture.Height}, not the shape of the strip " +
                       $"({layout.StripPixelWidth} × {layout.StripPixelHeight}), so it would print stretched.";

            foreach (var slot in layout.Slots.OrderBy(s => s.PhotoIndex))
                if (SolidShare(picture, slot) > CoverAllowed)
                    return $"It covers photo {slot.PhotoIndex}. The photo windows must be see-through.";
        }
        return null;
    }

    /// <summary>
    /// How much of a window's middle the picture covers, sampled on a 10 by 10 grid over the
    /// inner four fifths of the window.
    /// </summary>
    private static double SolidShare(Bitmap picture, StripSlot slot)
    {
        const int steps = 10;
        int solid = 0;
        for (int row = 0; row < steps; row++)
        for (int column = 0; column < steps; column++)
        {
            double x = slot.X + slot.Width * (0.1 + 0.8 * (column + 0.5) / steps);
            double y = slot.Y + slot.Height * (0.1 + 0.8 * (row + 0.5) / steps);
            int px = Math.Clamp((int)(x * picture.Width), 0, picture.Width - 1);
            int py = Math.Clamp((int)(y * picture.Height), 0, picture.Height - 1);
            if (picture.GetPixel(px, py).A > 200) solid++;
        }
        return (double)solid / (steps * steps);
    }
}
