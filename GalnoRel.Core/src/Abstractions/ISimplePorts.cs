using GalnoRel.Core.Models;

namespace GalnoRel.Core.Abstractions;

/// <summary>Makes an animation from the booth's own captured stills.</summary>
public interface ISessionAnimator
{
    /// <summary>
    /// Frames arrive as byte arrays in a list; the delay is per frame.
    /// </summary>
    byte[] Compose(IReadOnlyList<byte[]> frames, SessionAnimation kind, int frameDelayMs, int maxWidth);
}

/// <summary>Plays a chosen sound on the booth's own device.</summary>
public interface ISoundPlayer
{
    void Play(string path, bool loop);
    void Stop();
}
