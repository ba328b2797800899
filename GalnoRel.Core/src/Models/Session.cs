namespace GalnoRel.Core.Models;

// Session.cs - the kinds of sessions a guest can take, and how they look.

public enum SessionKind { Stills, Gif, Boomerang, Video }

/// <summary>
/// This has no Video member, unlike SessionKind. None, value 0, is the default.
/// </summary>
public enum SessionAnimation { None, Gif, Boomerang }

public enum VideoShape { Landscape, Vertical }

public enum FilterTone { Color, BlackAndWhite, Sepia }

public enum DesignQuality { Fast, Sharp, Exact }

public enum DesignFitLevel { Exact, Acceptable, Wrong }
