namespace GalnoRel.Core.Models;

// Delivery.cs - what the booth sends to guests and when it uploads.

public enum DeliveryContent { Photos, SessionVideo, Gif }

public enum DeliveryFieldKind { Text, Secret, Toggle }

/// <summary>
/// WhenSessionEnds is 0, so it is the default upload timing.
/// </summary>
public enum CloudUploadTiming { WhenSessionEnds, WhenIdle }

public enum RepostPlacement { Bottom, Top }
