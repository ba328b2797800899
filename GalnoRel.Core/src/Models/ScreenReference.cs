namespace GalnoRel.Core.Models;

/// <summary>
/// A use of a design screen from somewhere else, described in plain sentences.
/// </summary>
public sealed record ScreenReference(string Where, string Description);
