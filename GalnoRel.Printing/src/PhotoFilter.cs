namespace GalnoRel.Printing;

/// <summary>One of the looks a booth can offer, as the settings list it.</summary>
public sealed record PhotoFilter(string Id, string Name, string Description);
