/*
 * Holds the export toggles as an immutable record set through init; most start on, and
 * with-expressions give changed copies.
 */
namespace GalnoRel.Core;

/// <summary>The booth's choices for an export.</summary>
public sealed record ExportChoices
{
    public bool Strips { get; init; } = true;

    public bool Originals { get; init; } = true;

    public bool AiPhotos { get; init; } = true;

    /// <summary>
    /// Unlike most toggles, this one and VideoCovers start off unless set.
    /// </summary>
    public bool StripsBeforeAi { get; init; }

    public bool Animations { get; init; } = true;

    public bool Videos { get; init; } = true;

    public bool VideoCovers { get; init; }

    public bool SessionVideos { get; init; } = true;

    public bool Audio { get; init; } = true;

    public bool Answers { get; init; } = true;

    /// <summary>
    /// Left unset, Layout takes the enum's default value.
    /// </summary>
    public ExportLayout Layout { get; init; }
}
