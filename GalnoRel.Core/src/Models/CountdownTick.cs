namespace GalnoRel.Core.Models;

/// <summary>
/// One second of the photo countdown, told to the guest.
/// </summary>
public readonly record struct CountdownTick(int SecondsRemaining, int PhotoNumber, int PhotoCount)
{
    /// <summary>The camera fires on the tick that reads zero, so that is the "now".</summary>
    public bool IsCapturingNow => SecondsRemaining <= 0;
}
