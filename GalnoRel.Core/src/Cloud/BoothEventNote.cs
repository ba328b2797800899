namespace GalnoRel.Core.Cloud;

/// <summary>A moment the booth wants other devices to learn about.</summary>
public sealed record BoothEventNote(
    DateTime Utc,
    string Kind,
    string Text);
