namespace GalnoRel.Core.Cloud;

/// <summary>
/// A remote request to run another profile: the folder name of one already in the list.
/// </summary>
public sealed record SwitchProfileRequest(string Profile);
