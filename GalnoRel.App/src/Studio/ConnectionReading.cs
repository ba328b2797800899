namespace GalnoRel.App.Studio;

/// <summary>One device's line on the connection strip: what it is, how it stands and why.</summary>
public sealed record ConnectionReading(string Label, ConnectionState State, string Detail);
