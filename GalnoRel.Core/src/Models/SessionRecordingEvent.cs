namespace GalnoRel.Core.Models;

/// <summary>A change in the whole-visit recording: what happened, and the detail that goes with it.</summary>
public sealed record SessionRecordingEvent(string Kind, string Detail);
