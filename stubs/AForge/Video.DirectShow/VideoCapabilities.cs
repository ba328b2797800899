// Stand-in for AForge.NET's VideoCapabilities (not served here): only what GalnoRel.Camera calls.
using System.Drawing;

namespace AForge.Video.DirectShow;

/// <summary>A frame size a device delivers, and the rate it delivers it at.</summary>
public class VideoCapabilities
{
    internal VideoCapabilities(Size frameSize, int averageFrameRate)
    {
        FrameSize = frameSize;
        AverageFrameRate = averageFrameRate;
    }

    public Size FrameSize { get; }

    public int AverageFrameRate { get; }
}
