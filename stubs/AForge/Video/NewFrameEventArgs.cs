// Stand-in for AForge.NET's NewFrameEventArgs (not served here): only what GalnoRel.Camera calls.
using System.Drawing;

namespace AForge.Video;

/// <summary>One frame from a video source. The frame belongs to the source and is disposed once the handlers return.</summary>
public class NewFrameEventArgs : EventArgs
{
    public NewFrameEventArgs(Bitmap frame) => Frame = frame;

    public Bitmap Frame { get; }
}
