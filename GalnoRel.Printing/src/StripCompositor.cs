using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// Draws a strip from its layout: background colour and image, the artwork and texts below the
/// photos, the photos in their slots, the artwork and texts above them, and the foreground last.
/// Every position in the layout is a fraction of the strip, so one design draws at any dpi.
/// </summary>
public static class StripCompositor
{
    /// <summary>Where a slot has no photo to show, in previews and thumbnails.</summary>
    static readonly Color Placeholder = Color.FromArgb(255, 208, 208, 208);

    /// <summary>
    /// The design as a PNG template: everything but the photos, with the slots cut out clear, so
    /// an overlay can be drawn to fit around them.
    /// </summary>
    public static byte[] ComposeTemplate(StripLayout layout, Func<string, string?> resolve,
        IReadOnlyDictionary<string, string> tokens)
    {
        using var strip = DrawStrip(layout, resolve, null, tokens, cutOutSlots: true);
        return GdiImage.Png(strip);
    }

    /// <summary>
    /// One strip at the layout's own dpi. With no photos the slots show as grey placeholders; with
    /// fewer photos than slots the photos repeat in order.
    /// </summary>
    internal static Bitmap DrawStrip(StripLayout layout, Func<string, string?> resolve,
        IReadOnlyList<byte[]>? photos, IReadOnlyDictionary<string, string>? tokens, bool cutOutSlots = false)
    {
        // An overlay swap changes what prints, so the strip is drawn from what the layout draws as.
        var drawn = layout.AsDrawn();
        var width = Math.Max(1, drawn.StripPixelWidth);
        var height = Math.Max(1, drawn.StripPixelHeight);
        var strip = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        try
        {
            using var g = Graphics.FromImage(strip);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

            g.Clear(GdiImage.ParseColor(drawn.BackgroundColor));
            DrawFile(g, resolve, drawn.BackgroundImage, new RectangleF(0, 0, width, height), 0);

            DrawLayer(g, drawn, resolve, tokens, width, height, abovePhotos: false);
            var decoded = photos?.Select(GdiImage.Decode).ToList() ?? [];
            try
            {
                foreach (var slot in drawn.Slots)
                {
                    var rect = Fraction(slot.X, slot.Y, slot.Width, slot.Height, width, height);
                    // PhotoIndex is 1-based; a strip with more slots than photos repeats them.
                    var photo = decoded.Count == 0 ? null : decoded[(Math.Max(1, slot.PhotoIndex) - 1) % decoded.Count];
                    Rotated(g, rect, slot.Rotation, () =>
                    {
                        if (photo is not null) DrawCovering(g, photo, rect);
                        else
                        {
                            using var grey = new SolidBrush(Placeholder);
                            g.FillRectangle(grey, rect);
                        }
                    });
                }
            }
            finally
            {
                decoded.ForEach(photo => photo.Dispose());
            }
            DrawLayer(g, drawn, resolve, tokens, width, height, abovePhotos: true);
            DrawFile(g, resolve, drawn.ForegroundImage, new RectangleF(0, 0, width, height), 0);

            if (cutOutSlots)
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                using var clear = new SolidBrush(Color.Transparent);
                foreach (var slot in drawn.Slots)
                {
                    var rect = Fraction(slot.X, slot.Y, slot.Width, slot.Height, width, height);
                    Rotated(g, rect, slot.Rotation, () => g.FillRectangle(clear, rect));
                }
            }
            return strip;
        }
        catch
        {
            strip.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The sheet that goes to the printer: the strip repeated side by side, StripsPerSheet times.
    /// </summary>
    internal static Bitmap Sheet(Bitmap strip, StripLayout layout)
    {
        var count = Math.Max(1, layout.StripsPerSheet);
        var sheet = new Bitmap(strip.Width * count, strip.Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(sheet);
        g.Clear(Color.White);
        for (var i = 0; i < count; i++)
            g.DrawImage(strip, i * strip.Width, 0, strip.Width, strip.Height);
        return sheet;
    }

    static void DrawLayer(Graphics g, StripLayout layout, Func<string, string?> resolve,
        IReadOnlyDictionary<string, string>? tokens, int width, int height, bool abovePhotos)
    {
        foreach (var asset in layout.Assets.Where(a => a.AbovePhotos == abovePhotos))
            DrawFile(g, resolve, asset.Path, Fraction(asset.X, asset.Y, asset.Width, asset.Height, width, height), asset.Rotation);

        foreach (var text in layout.Texts.Where(t => t.AbovePhotos == abovePhotos))
            DrawText(g, text, tokens, width, height);
    }

    static void DrawFile(Graphics g, Func<string, string?> resolve, string? file, RectangleF rect, double rotation)
    {
        if (string.IsNullOrWhiteSpace(file)) return;
        using var image = GdiImage.Load(resolve(file));
        if (image is null) return;
        Rotated(g, rect, rotation, () => g.DrawImage(image, rect));
    }

    static void DrawText(Graphics g, StripText text, IReadOnlyDictionary<string, string>? tokens, int width, int height)
    {
        var value = TextTokens.Resolve(text.Text, tokens);
        if (string.IsNullOrEmpty(value)) return;
        var rect = Fraction(text.X, text.Y, text.Width, text.Height, width, height);
        // FontSize is a fraction of the strip's height.
        var size = (float)Math.Max(1.0, text.FontSize * height);
        using var font = new Font(text.FontFamily, size, text.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(GdiImage.ParseColor(text.Color));
        using var format = new StringFormat
        {
            Alignment = text.Align switch
            {
                TextAlign.Left => StringAlignment.Near,
                TextAlign.Right => StringAlignment.Far,
                _ => StringAlignment.Center,
            },
            LineAlignment = StringAlignment.Center,
        };
        Rotated(g, rect, text.Rotation, () => g.DrawString(value, font, brush, rect, format));
    }

    /// <summary>A photo scaled to cover the slot, cut to it and centred, so no slot shows a gap.</summary>
    static void DrawCovering(Graphics g, Bitmap photo, RectangleF slot)
    {
        var scale = Math.Max(slot.Width / photo.Width, slot.Height / photo.Height);
        var sourceWidth = slot.Width / scale;
        var sourceHeight = slot.Height / scale;
        var source = new RectangleF((photo.Width - sourceWidth) / 2f, (photo.Height - sourceHeight) / 2f, sourceWidth, sourceHeight);
        g.DrawImage(photo, slot, source, GraphicsUnit.Pixel);
    }

    /// <summary>Runs <paramref name="draw"/> turned by <paramref name="degrees"/> clockwise about the rect's centre.</summary>
    static void Rotated(Graphics g, RectangleF rect, double degrees, Action draw)
    {
        if (degrees == 0)
        {
            draw();
            return;
        }
        var state = g.Save();
        try
        {
            g.TranslateTransform(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f);
            g.RotateTransform((float)degrees);
            g.TranslateTransform(-(rect.X + rect.Width / 2f), -(rect.Y + rect.Height / 2f));
            draw();
        }
        finally
        {
            g.Restore(state);
        }
    }

    static RectangleF Fraction(double x, double y, double w, double h, int width, int height)
        => new((float)(x * width), (float)(y * height), (float)(w * width), (float)(h * height));
}
