namespace GalnoRel.Core.Models;

/// <summary>What the booth knows about the current session video: is one coming, was one seen, was
/// one sent. Read out as site values, painted for the OSD and built as conditions on request.</summary>
public readonly record struct RecordingState(bool Recording, bool HasVideo, bool Sent)
{
    /// <summary>No video at all - every reading off.</summary>
    public static readonly RecordingState None = new(false, false, false);
}
