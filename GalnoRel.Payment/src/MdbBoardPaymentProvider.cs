using GalnoRel.Core.Abstractions;

namespace GalnoRel.Payment;

/// <summary>
/// Payment provider "mdb board": a card reader behind an MDB board that speaks the bridge's
/// serial protocol. The sale runs through a <see cref="QibixxPaymentProvider"/> of its own, not
/// the process-wide one, with the profile's settings as they are; disposing this provider
/// stands the reader down and closes the board's port.
/// </summary>
public sealed class MdbBoardPaymentProvider : IPaymentProvider, IPaymentProgress, IDisposable
{
    private readonly QibixxPaymentProvider _bridge;

    public MdbBoardPaymentProvider(IReadOnlyDictionary<string, string>? settings)
    {
        _bridge = new QibixxPaymentProvider(settings);
    }

    /// <summary>Raised when the currently armed amount has been approved and can be vended.</summary>
    public event EventHandler? SessionApproved
    {
        add => _bridge.SessionApproved += value;
        remove => _bridge.SessionApproved -= value;
    }

    /// <summary>Raised when a requested amount was declined or the reader had to be stopped.</summary>
    public event EventHandler? SessionDeclined
    {
        add => _bridge.SessionDeclined += value;
        remove => _bridge.SessionDeclined -= value;
    }

    /// <summary>Raised when the reader presents a card while a session is waiting.</summary>
    public event EventHandler? CardPresented
    {
        add => _bridge.CardPresented += value;
        remove => _bridge.CardPresented -= value;
    }

    /// <summary>Messages for the operator.</summary>
    public event Action<string>? Notice
    {
        add => _bridge.Notice += value;
        remove => _bridge.Notice -= value;
    }

    /// <summary>Raw dialogue with the reader, for the booth log.</summary>
    public event Action<string>? Trace
    {
        add => _bridge.Trace += value;
        remove => _bridge.Trace -= value;
    }

    /// <summary>How long the board holds an approved sale.</summary>
    public TimeSpan? MaximumSaleHold => _bridge.MaximumSaleHold;

    /// <summary>Opens the board's serial port.</summary>
    public void Connect() => _bridge.Connect();

    public Task BeginSessionAsync(decimal amount, CancellationToken ct = default) => _bridge.BeginSessionAsync(amount, ct);

    public Task<bool> ConfirmVendAsync(CancellationToken ct = default) => _bridge.ConfirmVendAsync(ct);

    public Task CloseSessionAsync(CancellationToken ct = default) => _bridge.CloseSessionAsync(ct);

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default) => _bridge.CheckReadinessAsync(ct);

    /// <summary>Stands the reader down and closes the board's port.</summary>
    public void Dispose() => _bridge.Dispose();
}
