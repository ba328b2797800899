// Stand-in for AForge.NET's FilterCategory (not served here): only what GalnoRel.Camera calls.
namespace AForge.Video.DirectShow;

/// <summary>DirectShow filter categories.</summary>
public static class FilterCategory
{
    /// <summary>Video input devices: webcams and capture cards.</summary>
    public static readonly Guid VideoInputDevice = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
}
