namespace GalnoRel.Core.Models;

/// <summary>
/// A timed recording in progress. <paramref name="Elapsed"/> can overshoot
/// <paramref name="Length"/> slightly, so <see cref="SecondsRemaining"/>
/// never drops below zero.
/// </summary>
public readonly record struct RecordingTick(
    TimeSpan Elapsed,
    TimeSpan Length,
    bool Finished)
{
    /// <summary>Whole seconds left, rounded up and clamped at zero.</summary>
    public int SecondsRemaining => Math.Max(0, (int)Math.Ceiling((Length - Elapsed).TotalSeconds));
}
