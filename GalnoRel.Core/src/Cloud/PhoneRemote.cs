/*
 * Immutable records that carry phone welcome, pairing, command and alert data; they only hold
 * values and compare by value.
 */
namespace GalnoRel.Core.Cloud;
/// <summary>
/// CommandKey may be omitted and then stays null.
/// </summary>
public sealed record PhoneWelcome(string BoothId, string Name, string PublicBaseUrl, string MonitorKey, string Server, string Topic, string PhoneId, string? CommandKey = null);

public sealed record PairMessage(string Type, string Nonce, string Booth, string Name, string Key, string Proof, string Box, string Why);

public sealed record PhoneCommand(RemoteCommand Command, string PhoneId, string Signature);

/// <summary>
/// MonitorKey is optional and defaults to null.
/// </summary>
public sealed record AlertsRequest(string Token, bool Sandbox, List<string> Alerts, string Remove, bool Keeps, string? MonitorKey = null);
