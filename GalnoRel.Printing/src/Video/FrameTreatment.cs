using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing.Video;

/// <summary>
/// Makes each camera picture a frame of the clip: cut to the booth's framing and the clip's shape,
/// brought down to the clip's width, given the booth's colour and light settings and the look, and
/// marked while the booth is in trial. The clip's first picture decides its size, and every frame
/// is drawn onto the one surface.
/// </summary>
public sealed class FrameTreatment : IDisposable
{
    readonly CaptureFraming _framing;
    readonly ImageAdjustments _adjustments;
    readonly bool _vertical;
    readonly bool _watermark;
    readonly IReadOnlyList<CustomFilter>? _customFilters;
    readonly ImageAttributes _drawing = new();
    CustomFilter? _look;

    FrameTreatment(int width, int height, CaptureFraming framing, ImageAdjustments adjustments, bool vertical,
        bool watermark, IReadOnlyList<CustomFilter>? customFilters)
    {
        Surface = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        _framing = framing;
        _adjustments = adjustments;
        _vertical = vertical;
        _watermark = watermark;
        _customFilters = customFilters;
        // Edge pixels are mirrored rather than blended with the transparent outside of the picture.
        _drawing.SetWrapMode(WrapMode.TileFlipXY);
    }

    /// <summary>The frame last treated.</summary>
    public Bitmap Surface { get; }

    public int Width => Surface.Width;

    public int Height => Surface.Height;

    /// <summary>
    /// The treatment for a clip whose first picture is <paramref name="first"/>: no wider than
    /// <paramref name="maxWidth"/> nor than the camera gives, with even sides as H.264 needs.
    /// </summary>
    public static FrameTreatment For(Bitmap first, int maxWidth, CaptureFraming framing, ImageAdjustments adjustments,
        string? filterId, bool watermark, VideoShape shape, IReadOnlyList<CustomFilter>? customFilters)
    {
        var vertical = shape == VideoShape.Vertical;
        var source = SourceIn(first.Width, first.Height, framing, vertical);
        var width = Math.Min(source.Width, maxWidth);
        var height = (int)Math.Round(source.Height * (double)width / source.Width);
        var treatment = new FrameTreatment(Even(width), Even(height), framing, adjustments, vertical, watermark, customFilters);
        treatment.UseFilter(filterId);
        return treatment;
    }

    /// <summary>Puts on the look named by <paramref name="filterId"/> from the next frame; none for the original.</summary>
    public void UseFilter(string? filterId)
    {
        _look = PhotoFilters.LookFor(filterId, _customFilters);
        // The booth's settings go on first, then the look, as they do on a photo.
        var matrix = new CustomFilter
        {
            Brightness = _adjustments.Brightness,
            Contrast = _adjustments.Contrast,
            Saturation = _adjustments.Saturation,
            Warmth = _adjustments.Warmth,
        }.ColorMatrix();
        if (_look is not null) matrix = Multiply(matrix, _look.ColorMatrix());
        _drawing.SetColorMatrix(new ColorMatrix(Enumerable.Range(0, 5).Select(row => matrix[(row * 5)..(row * 5 + 5)]).ToArray()));
    }

    /// <summary>Draws <paramref name="picture"/> as the next frame, onto <see cref="Surface"/>.</summary>
    public Bitmap Treat(Bitmap picture)
    {
        var source = SourceIn(picture.Width, picture.Height, _framing, _vertical);
        using (var g = Graphics.FromImage(Surface))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(picture, new Rectangle(0, 0, Width, Height), source.X, source.Y, source.Width, source.Height,
                GraphicsUnit.Pixel, _drawing);
        }
        if (_look is { HasNoEffects: false } look)
            GdiImage.EditPixels(Surface, (pixels, width, height, stride) => look.ApplyEffects(pixels, width, height, stride, 4));
        GdiImage.Sharpen(Surface, _adjustments.Sharpen);
        if (_look is not null) GdiImage.Sharpen(Surface, _look.Sharpen);
        if (_watermark)
        {
            using var g = Graphics.FromImage(Surface);
            WatermarkRenderer.DrawOn(g, Width, Height);
        }
        return Surface;
    }

    public void Dispose()
    {
        _drawing.Dispose();
        Surface.Dispose();
    }

    /// <summary>The part of a picture the clip shows: the booth's framing, then for a vertical clip its 9:16 middle.</summary>
    static Rectangle SourceIn(int width, int height, CaptureFraming framing, bool vertical)
    {
        var (x, y, w, h) = framing.CropsTheCapture ? framing.PixelsIn(width, height) : (0, 0, width, height);
        if (!vertical) return new Rectangle(x, y, w, h);
        if (w * 16 > h * 9)
        {
            var narrower = h * 9 / 16;
            return new Rectangle(x + (w - narrower) / 2, y, narrower, h);
        }
        var shorter = w * 16 / 9;
        return new Rectangle(x, y + (h - shorter) / 2, w, shorter);
    }

    static int Even(int side) => Math.Max(2, side & ~1);

    /// <summary>Two row-vector 5×5 matrices one after the other: <paramref name="a"/> first.</summary>
    static float[] Multiply(float[] a, float[] b)
    {
        var m = new float[25];
        for (var r = 0; r < 5; r++)
            for (var c = 0; c < 5; c++)
                for (var k = 0; k < 5; k++)
                    m[r * 5 + c] += a[r * 5 + k] * b[k * 5 + c];
        return m;
    }
}
