// Stand-in for AForge.NET's CameraControlFlags (not served here): only what GalnoRel.Camera calls.
namespace AForge.Video.DirectShow;

/// <summary>Whether a camera-control property runs on its own or holds the value it was given.</summary>
[Flags]
public enum CameraControlFlags
{
    None = 0,
    Auto = 1,
    Manual = 2,
}
