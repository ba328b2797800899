namespace GalnoRel.Core;

/// <summary>
/// One finding for a SAVED value that cannot be honoured on the machine reading it.
/// </summary>
/// <param name="Serious">Whether the finding is serious.</param>
/// <param name="Headline">A short summary of the finding.</param>
/// <param name="Detail">The full explanation.</param>
/// <param name="Code">A stable key for the finding.</param>
public sealed record SavedValueProblem(bool Serious, string Headline, string Detail, string Code);
