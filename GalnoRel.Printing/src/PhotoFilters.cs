using System.Drawing;
using System.Drawing.Imaging;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// The built-in looks and the way every look, built in or made in the filter maker, is put on a
/// photo: its colour matrix, then its vignette and grain, then its sharpening.
/// </summary>
public static class PhotoFilters
{
    /// <summary>Each built-in look is a setting of the filter maker's own sliders.</summary>
    private static readonly (PhotoFilter Filter, CustomFilter Look)[] BuiltIn =
    [
        (new("bw", "Black & white", "Classic monochrome with a little extra contrast."),
            new() { Tone = FilterTone.BlackAndWhite, Contrast = 15 }),
        (new("sepia", "Sepia", "Warm brown tones, like an old print."),
            new() { Tone = FilterTone.Sepia }),
        (new("vivid", "Vivid", "Richer colour and punchier contrast."),
            new() { Saturation = 40, Contrast = 15 }),
        (new("warm", "Warm", "A golden, sunset cast."),
            new() { Warmth = 40 }),
        (new("cool", "Cool", "A crisp, blue cast."),
            new() { Warmth = -40 }),
        (new("vintage", "Vintage", "Faded, warm and softly darkened at the corners."),
            new() { Fade = 40, Saturation = -30, Warmth = 20, Vignette = 40 }),
        (new("noir", "Noir", "Hard black and white with dark corners."),
            new() { Tone = FilterTone.BlackAndWhite, Contrast = 50, Vignette = 50 }),
    ];

    /// <summary>The pre-placed look that leaves the photo as the camera saw it.</summary>
    private static readonly PhotoFilter Original = new(Profile.OriginalFilterId, "Original", "The photo as the camera took it.");

    public static IReadOnlyList<PhotoFilter> All { get; } = BuiltIn.Select(b => b.Filter).ToList();

    /// <summary>The built-in look with this id, or null.</summary>
    public static PhotoFilter? Find(string? id)
        => All.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// What a button may offer: the original first, then every look the profile has switched on,
    /// a built-in one under its own name and a made one under the name the profile gave it.
    /// </summary>
    public static IEnumerable<PhotoFilter> Offered(IReadOnlyDictionary<string, string>? filters)
    {
        yield return Original;
        foreach (var (id, name) in filters ?? new Dictionary<string, string>())
        {
            if (Profile.IsOriginalFilter(id)) continue;
            yield return Find(id) ?? new PhotoFilter(id, string.IsNullOrWhiteSpace(name) ? id : name, "");
        }
    }

    /// <summary>
    /// The look's colour matrix, row-major 5×5 with the offsets in the fifth row, or null when the
    /// id names no look (the original included).
    /// </summary>
    public static float[]? CoefficientsFor(string? id, IReadOnlyList<CustomFilter>? customFilters)
        => LookFor(id, customFilters)?.ColorMatrix();

    /// <summary>The photo with the look named by <paramref name="filterId"/>; unchanged for none.</summary>
    public static byte[] Apply(byte[] jpeg, string? filterId, IReadOnlyList<CustomFilter>? customFilters)
        => LookFor(filterId, customFilters) is { } look ? Apply(jpeg, look) : jpeg;

    /// <summary>The photo with <paramref name="filter"/> on it, as JPEG.</summary>
    public static byte[] Apply(byte[] jpeg, CustomFilter filter)
    {
        using var photo = GdiImage.Decode(jpeg);
        using var result = new Bitmap(photo.Width, photo.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(result))
        using (var attributes = new ImageAttributes())
        {
            var m = filter.ColorMatrix();
            attributes.SetColorMatrix(new ColorMatrix(
                Enumerable.Range(0, 5).Select(row => m.Skip(row * 5).Take(5).ToArray()).ToArray()));
            g.DrawImage(photo, new Rectangle(0, 0, photo.Width, photo.Height),
                0, 0, photo.Width, photo.Height, GraphicsUnit.Pixel, attributes);
        }
        if (!filter.HasNoEffects)
            GdiImage.EditPixels(result, (pixels, width, height, stride) => filter.ApplyEffects(pixels, width, height, stride, 4));
        GdiImage.Sharpen(result, filter.Sharpen);
        return JpegEncoder.Encode(result);
    }

    /// <summary>A made look by its id first, then a built-in one; null for none or the original.</summary>
    internal static CustomFilter? LookFor(string? id, IReadOnlyList<CustomFilter>? customFilters)
    {
        if (string.IsNullOrWhiteSpace(id) || Profile.IsOriginalFilter(id)) return null;
        return customFilters?.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? BuiltIn.FirstOrDefault(b => string.Equals(b.Filter.Id, id, StringComparison.OrdinalIgnoreCase)).Look;
    }
}
