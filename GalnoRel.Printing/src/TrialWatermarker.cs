using GalnoRel.Core.Abstractions;

namespace GalnoRel.Printing;

/// <summary>
/// Marks each photo of the trial edition with the trial watermark. Whether the booth is in trial
/// is asked at every photo, so a licence that arrives mid-event takes effect at the next one.
/// </summary>
public sealed class TrialWatermarker : IPhotoWatermarker
{
    private readonly Func<bool> _isWatermarked;

    public TrialWatermarker(Func<bool> isWatermarked) => _isWatermarked = isWatermarked;

    public bool IsActive => _isWatermarked();

    public byte[] Apply(byte[] jpeg) => WatermarkRenderer.ApplyToJpeg(jpeg);
}
