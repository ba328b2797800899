namespace GalnoRel.Core.Cloud;

using System.Collections.Concurrent;
using System.Text.Json.Serialization;

/// <summary>Outcome of a remote command: its id, the command, whether it succeeded, the result text and when.</summary>
public sealed record RemoteCommandAck(string Id, string Command, bool Ok, string Result, DateTime Utc);
