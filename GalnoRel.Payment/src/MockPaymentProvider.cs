using GalnoRel.Core;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Payment;

/// <summary>
/// Test mode's payment terminal: no card and no money. Once the delay has passed the simulated
/// guest has paid, and the session is approved or declined as its approves flag says. A Qibixx
/// or Nayax terminal reports the card first, the way an MDB reader opens its session, and holds
/// an approved sale only as long as the real one does.
/// </summary>
public sealed class MockPaymentProvider : IPaymentProvider, IPaymentProgress
{
    private readonly TimeSpan _delay;
    private readonly bool _approves;
    private readonly MockPaymentVendor _vendor;
    private readonly object _gate = new();
    private CancellationTokenSource? _session;
    private bool _approved;

    public MockPaymentProvider(TimeSpan delay, bool approves)
        : this(delay, approves, MockPaymentVendor.Generic)
    {
    }

    public MockPaymentProvider(TimeSpan delay, bool approves, MockPaymentVendor vendor)
    {
        _delay = delay;
        _approves = approves;
        _vendor = vendor;
    }

    /// <summary>Raised after the delay when the terminal approves.</summary>
    public event EventHandler? SessionApproved;

    /// <summary>Raised after the delay when the terminal declines.</summary>
    public event EventHandler? SessionDeclined;

    /// <summary>Raised by a Qibixx or Nayax terminal when the simulated card is presented.</summary>
    public event EventHandler? CardPresented;

    /// <summary>Messages for the operator.</summary>
    public event Action<string>? Notice;

    /// <summary>
    /// 30 seconds on the Qibixx bridge, 40 on a Nayax (its "Vend Result Timeout" as shipped);
    /// a generic terminal sets no limit.
    /// </summary>
    public TimeSpan? MaximumSaleHold => _vendor switch
    {
        MockPaymentVendor.Qibixx => TimeSpan.FromSeconds(30),
        MockPaymentVendor.Nayax => TimeSpan.FromSeconds(40),
        _ => null,
    };

    public Task BeginSessionAsync(decimal amount, CancellationToken ct = default)
    {
        if (amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), amount, "A payment session needs a positive amount.");
        }
        CancellationTokenSource session;
        lock (_gate)
        {
            // A new session replaces one still waiting for its card.
            _session?.Cancel();
            _session = session = new CancellationTokenSource();
            _approved = false;
        }
        _ = Task.Run(() => AnswerAsync(session.Token));
        return Task.CompletedTask;
    }

    /// <summary>The simulated guest: waits the delay, presents the card, gets the answer.</summary>
    private async Task AnswerAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(_delay, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (_vendor != MockPaymentVendor.Generic)
        {
            CardPresented?.Invoke(this, EventArgs.Empty);
        }
        lock (_gate)
        {
            // A session closed while the card was presented gets no answer.
            if (ct.IsCancellationRequested)
            {
                return;
            }
            _approved = _approves;
        }
        (_approves ? SessionApproved : SessionDeclined)?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Charges the approved sale once; false when nothing was approved.</summary>
    public Task<bool> ConfirmVendAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            var charged = _approved;
            _approved = false;
            return Task.FromResult(charged);
        }
    }

    /// <summary>Ends the session; an approved sale that was not charged is refunded.</summary>
    public Task CloseSessionAsync(CancellationToken ct = default)
    {
        bool refunded;
        lock (_gate)
        {
            _session?.Cancel();
            _session = null;
            refunded = _approved;
            _approved = false;
        }
        if (refunded)
        {
            Notice?.Invoke("Test mode: the approved payment was refunded, because the session ended before it was charged.");
        }
        return Task.CompletedTask;
    }
}
