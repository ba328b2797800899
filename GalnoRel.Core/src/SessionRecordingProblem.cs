namespace GalnoRel.Core;

/// <summary>
/// One thing worth telling the operator about a session's recording.
/// </summary>
/// <param name="Category">A stable key per KIND of problem, so a screen can say something specific per kind, and is not lost the day a new one appears.</param>
/// <param name="Serious">Whether the problem is a serious one.</param>
/// <param name="Headline">One line for the list.</param>
/// <param name="Detail">Plain language - no device paths, says what it means for their gift.</param>
/// <param name="Code">A short code identifying the problem.</param>
public sealed record SessionRecordingProblem(string Category, bool Serious, string Headline, string Detail, string Code);
