using GalnoRel.Core.Models;

namespace GalnoRel.Core.Abstractions;

/// <summary>Draws the booth's watermark onto a finished photo.</summary>
public interface IPhotoWatermarker
{
    bool IsActive { get; }
    /// <summary>
    /// Takes JPEG bytes and hands back a byte array, so it chains with the framer, adjuster and
    /// filter.
    /// </summary>
    byte[] Apply(byte[] jpeg);
}

/// <summary>Colour and light after the capture.</summary>
public interface IPhotoAdjuster
{
    byte[] Apply(byte[] jpeg, ImageAdjustments adjustments);
}

/// <summary>Applies one of the colour looks to a photo.</summary>
public interface IPhotoFilter
{
    /// <summary>
    /// customFilters is nullable, matching VideoRecordingRequest.CustomFilters.
    /// </summary>
    byte[] Apply(byte[] jpeg, string filterId, IReadOnlyList<CustomFilter>? customFilters);
}

/// <summary>Re-frames one shot.</summary>
public interface IPhotoFramer
{
    byte[] Apply(byte[] jpeg, CaptureFraming framing);
}
