namespace GalnoRel.Core.Models;

/// <summary>
/// One overlay swap request.
/// </summary>
public sealed record OverlaySwapRequest(
    string? Design,
    string? Url,
    string? Sha256,
    string? FileName,
    bool Revert);
