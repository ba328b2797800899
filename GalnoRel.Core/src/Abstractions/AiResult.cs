using System;

namespace GalnoRel.Core.Abstractions;

/// <summary>
/// What comes back from a generative-AI pass over a photo.
/// <see cref="AiOutcome.Done"/> carries the new image; the other outcomes carry a reason instead.
/// </summary>
/// <param name="Reason">Why there is no photo, in words the guest can read.</param>
public sealed record AiResult(AiOutcome Outcome, byte[]? Jpeg, string? Reason, TimeSpan Elapsed)
{
    /// <summary>
    /// Each factory fills exactly one of Jpeg and Reason, so a Done result always has an image and
    /// never a reason.
    /// </summary>
    public static AiResult Done(byte[] jpeg, TimeSpan elapsed) => new(AiOutcome.Done, jpeg, null, elapsed);
    public static AiResult Refused(string reason, TimeSpan elapsed) => new(AiOutcome.Refused, null, reason, elapsed);
    public static AiResult Failed(string reason, TimeSpan elapsed) => new(AiOutcome.Failed, null, reason, elapsed);
}
