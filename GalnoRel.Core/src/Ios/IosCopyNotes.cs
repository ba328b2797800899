using GalnoRel.Core.Models;

namespace GalnoRel.Core.Ios;

/// <summary>
/// Pairs an area with the name and detail shown for it.
/// </summary>
public sealed record IosCopyAreaInfo(IosCopyArea Area, string Name, string Detail);

/// <summary>
/// One note from a copy between profiles: its kind, a title and the detail.
/// </summary>
public sealed record IosCopyNote(IosCopyNoteKind Kind, string Title, string Detail);
