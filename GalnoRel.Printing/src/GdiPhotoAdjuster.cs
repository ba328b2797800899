using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// The booth's colour and light settings on each capture. They are the filter maker's sliders of
/// the same names, so they go on the same way a look does.
/// </summary>
public sealed class GdiPhotoAdjuster : IPhotoAdjuster
{
    /// <summary>Neutral settings hand the photo back untouched, without re-encoding it.</summary>
    public byte[] Apply(byte[] jpeg, ImageAdjustments adjustments)
        => adjustments.IsNeutral
            ? jpeg
            : PhotoFilters.Apply(jpeg, new CustomFilter
            {
                Brightness = adjustments.Brightness,
                Contrast = adjustments.Contrast,
                Saturation = adjustments.Saturation,
                Warmth = adjustments.Warmth,
                Sharpen = adjustments.Sharpen,
            });
}
