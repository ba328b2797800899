namespace GalnoRel.Data;

/// <summary>One row of the local booth event log.</summary>
public sealed class BoothEvent
{
    /// <summary>Event type names the kiosk writes by <c>nameof</c>; other call sites pass the same names as text.</summary>
    public const string PaymentBypassed = nameof(PaymentBypassed), RemoteCommand = nameof(RemoteCommand),
        DeviceFault = nameof(DeviceFault), DeviceRecovered = nameof(DeviceRecovered), PaymentTimedOut = nameof(PaymentTimedOut);

    public long Id { get; set; }

    public required string ProfileId { get; set; }

    public required DateTime TimestampUtc { get; set; }

    /// <summary>Event type name, e.g. PaymentApproved.</summary>
    public required string EventType { get; set; }

    public string? Detail { get; set; }

    /// <summary>
    /// Null when the event carried no amount or when the stored text could not be parsed back into
    /// a decimal.
    /// </summary>
    public decimal? Amount { get; set; }

    /// <summary>The customer session's id, when the event happened inside one.</summary>
    public string? SessionId { get; set; }
}
