namespace GalnoRel.Core;

/// <summary>
/// One thing worth telling the person building a booth - what exactly is affected, and what to
/// do about it, in the same words everywhere the studio says it.
/// </summary>
/// <param name="Category">Which of the studio's rows carries it.</param>
/// <param name="Code">Stable across runs for the same problem in the same place, so acknowledging
/// one can be remembered rather than shown again every time the list is opened.</param>
public sealed record StudioIssue(string Category, StudioIssueLevel Level, string Headline, string Recommendation, string Code)
{
    /// <summary>
    /// What a problem is remembered by. The code alone could not say which row it was about -
    /// two problems can be the same shape - so it is remembered along with its category.
    /// </summary>
    public string Key => Category + "#" + Code;
}
