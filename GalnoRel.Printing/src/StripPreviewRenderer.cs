using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// Pictures of a strip design for the editors and screens: a small strip for a list or a screen,
/// and the whole sheet as the printer would get it.
/// </summary>
public static class StripPreviewRenderer
{
    /// <summary>
    /// JPEG of the bare strip, its slots grey, scaled so its longer side is <paramref name="size"/>
    /// pixels.
    /// </summary>
    public static byte[] RenderStripThumbnail(StripLayout layout, Func<string, string?> resolve,
        IReadOnlyDictionary<string, string> tokens, int size)
    {
        using var strip = StripCompositor.DrawStrip(layout, resolve, null, tokens);
        var scale = Math.Max(1, size) / (double)Math.Max(strip.Width, strip.Height);
        using var thumbnail = new Bitmap(Math.Max(1, (int)Math.Round(strip.Width * scale)),
            Math.Max(1, (int)Math.Round(strip.Height * scale)), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(thumbnail))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(strip, 0, 0, thumbnail.Width, thumbnail.Height);
        }
        return JpegEncoder.Encode(thumbnail);
    }

    /// <summary>
    /// PNG of the full sheet at print size, with the photos in their slots when there are any and
    /// grey slots when not, marked with <paramref name="watermark"/> when it is given.
    /// </summary>
    public static byte[] RenderSheet(StripLayout layout, Func<string, string?> resolve, string? watermark,
        IReadOnlyList<byte[]>? photos, IReadOnlyDictionary<string, string>? textValues = null)
    {
        using var strip = StripCompositor.DrawStrip(layout, resolve, photos, textValues);
        using var sheet = StripCompositor.Sheet(strip, layout);
        if (!string.IsNullOrEmpty(watermark))
        {
            using var g = Graphics.FromImage(sheet);
            WatermarkRenderer.DrawOn(g, sheet.Width, sheet.Height, watermark);
        }
        return GdiImage.Png(sheet);
    }
}
