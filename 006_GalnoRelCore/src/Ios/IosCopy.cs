using GalnoRel.Core.Models;

namespace GalnoRel.Core.Ios;

public enum IosCopyArea
{
    Cameras,
    Appearance,
    Behaviour,
    Environment,
    ScreenOrientation,
    Writing,
    Development
}

/// <summary>
/// Pairs an area with the name and detail shown for it.
/// </summary>
public sealed record IosCopyAreaInfo(IosCopyArea Area, string Name, string Detail);

public enum IosCopyNoteKind
{
    Worked,
    Skipped,
    Follows
}

/// <summary>
/// One note from a copy between profiles: its kind, a title and the detail.
/// </summary>
public sealed record IosCopyNote(IosCopyNoteKind Kind, string Title, string Detail);
