// Stand-in for AForge.NET's NewFrameEventHandler (not served here): only what GalnoRel.Camera calls.
namespace AForge.Video;

/// <summary>Receives each new frame of a video source.</summary>
public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);
