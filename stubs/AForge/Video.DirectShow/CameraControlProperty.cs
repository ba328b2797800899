// Stand-in for AForge.NET's CameraControlProperty (not served here): only what GalnoRel.Camera calls.
namespace AForge.Video.DirectShow;

/// <summary>DirectShow's camera-control properties, in IAMCameraControl's numbering.</summary>
public enum CameraControlProperty
{
    Pan = 0,
    Tilt = 1,
    Zoom = 3,
    Exposure = 4,
    Iris = 5,
    Focus = 6,
}
