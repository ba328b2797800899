using System.Drawing;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// Puts the session's photos into the current strip design: the picture a guest is sent, shown
/// and, repeated across the sheet, printed. In the trial edition the watermark text goes over it.
/// </summary>
public sealed class SessionImageComposer : ISessionImageComposer
{
    private readonly Func<StripLayout> _stripLayout;
    private readonly Func<string, string?> _resolve;
    private readonly int _sharpenAmount;
    private readonly Func<string?> _watermarkText;

    /// <param name="stripLayout">read at every compose, so a design picked mid-visit is used</param>
    /// <param name="resolve">turns a design's file name into a path</param>
    /// <param name="sharpenAmount">0 to 100</param>
    /// <param name="watermarkText">the word to mark the strip with, or null for none</param>
    public SessionImageComposer(Func<StripLayout> stripLayout, Func<string, string?> resolve, int sharpenAmount,
        Func<string?> watermarkText)
    {
        _stripLayout = stripLayout;
        _resolve = resolve;
        _sharpenAmount = sharpenAmount;
        _watermarkText = watermarkText;
    }

    public byte[] Compose(IReadOnlyList<byte[]> photos) => Compose(photos, new Dictionary<string, string>());

    /// <summary>
    /// JPEG of one strip. With the strip design off, the last photo comes back on its own.
    /// </summary>
    public byte[] Compose(IReadOnlyList<byte[]> photos, IReadOnlyDictionary<string, string> tokens)
    {
        ArgumentNullException.ThrowIfNull(photos);
        if (photos.Count == 0) throw new ArgumentException("There is no photo to compose.", nameof(photos));
        var layout = _stripLayout();
        if (!layout.Enabled) return photos[^1];

        using var strip = StripCompositor.DrawStrip(layout, _resolve, photos, tokens);
        GdiImage.Sharpen(strip, _sharpenAmount);
        if (_watermarkText() is { Length: > 0 } text)
        {
            using var g = Graphics.FromImage(strip);
            WatermarkRenderer.DrawOn(g, strip.Width, strip.Height, text);
        }
        return JpegEncoder.Encode(strip);
    }

    /// <summary>
    /// What a printer gets: the strip repeated across the sheet, or the photo alone when the strip
    /// design is off. Nothing is marked here; the photos carry the watermark from capture.
    /// </summary>
    internal static Bitmap ComposeSheet(StripLayout layout, Func<string, string?> resolve, int sharpenAmount,
        IReadOnlyList<byte[]> photos, IReadOnlyDictionary<string, string>? tokens)
    {
        if (photos.Count == 0) throw new ArgumentException("There is no photo to print.", nameof(photos));
        if (!layout.Enabled) return GdiImage.Decode(photos[^1]);
        using var strip = StripCompositor.DrawStrip(layout, resolve, photos, tokens ?? new Dictionary<string, string>());
        GdiImage.Sharpen(strip, sharpenAmount);
        return StripCompositor.Sheet(strip, layout);
    }
}
