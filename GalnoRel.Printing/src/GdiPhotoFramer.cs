using System.Drawing;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>Cuts each capture to the booth's framing.</summary>
public sealed class GdiPhotoFramer : IPhotoFramer
{
    /// <summary>A framing that keeps the whole frame, or does not apply to captures, changes nothing.</summary>
    public byte[] Apply(byte[] jpeg, CaptureFraming framing)
    {
        if (!framing.CropsTheCapture) return jpeg;
        using var photo = GdiImage.Decode(jpeg);
        var (x, y, width, height) = framing.PixelsIn(photo.Width, photo.Height);
        using var cropped = photo.Clone(new Rectangle(x, y, width, height), photo.PixelFormat);
        return JpegEncoder.Encode(cropped);
    }
}
