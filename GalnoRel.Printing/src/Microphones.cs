using GalnoRel.Printing.Video;

namespace GalnoRel.Printing;

/// <summary>The PC's sound-recording devices, as the clip's sound may be taken from.</summary>
public static class Microphones
{
    /// <summary>The names of the sound-recording devices on this PC.</summary>
    public static IReadOnlyList<string> Names() => MicrophoneCapture.DeviceNames();
}
