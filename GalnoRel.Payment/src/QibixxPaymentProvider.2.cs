using System.Globalization;
using System.IO.Ports;
using System.Text;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Payment;

/// <summary>
/// Cashless payment over a Qibixx MDB bridge to a Nayax card reader: brings the
/// reader into service, requests the amount once its session is open, confirms
/// or refunds the sale, and takes the reader out of service between attempts
/// unless it is configured to stay in service.
/// </summary>
public sealed partial class QibixxPaymentProvider : IPaymentProvider, IPaymentProgress, IDisposable
{
    /// <summary>Ceiling of the MDB two-decimal amount.</summary>
    public static readonly decimal MaximumAmount = 655.35m;

    // How long the reader stays in service after an attempt closes while a
    // request may still be being authorised.
    private static readonly TimeSpan LateTapGrace = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Bring-up is given this long to see the reader report idle before the provider stands it down
    /// and reports it not ready.
    /// </summary>
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Minimum spacing between written commands, measured from _lastWriteUtc under _writeLock.
    /// </summary>
    private static readonly TimeSpan CommandGap = TimeSpan.FromMilliseconds(60);
    /// <summary>
    /// Shared by bring-up and IsSilent: a bridge is treated as not answering once this passes with
    /// no line received after a command.
    /// </summary>
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(6);

    public const string PortKey = "Port";
    public const string ProductKey = "ProductId";
    public const string ModeKey = "MasterMode";

    /// <summary>"always" holds the reader in service for the life of the process;
    /// the default brings it into service per attempt and takes it out again at the end.</summary>
    public const string AvailabilityKey = "ReaderAvailable";

    private readonly string _portName;
    private string _productId;
    private string _masterMode;
    private bool _alwaysInService;
    private readonly StringBuilder _received = new();
    private readonly SerialPort _port;
    /// <summary>
    /// _gate guards the sale state and generation and is only ever taken inside _busLock, never the
    /// other way round, so the two cannot deadlock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// _busLock serialises whole conversations with the bridge: bring-up, stand-down, confirmation
    /// and Ask.
    /// </summary>
    private readonly object _busLock = new();
    /// <summary>
    /// Set by both IDLE and CREDIT, so a wait on it ends when the reader reports either; callers
    /// reset it just before sending the command whose answer they want.
    /// </summary>
    private readonly ManualResetEventSlim _readerIdle = new(false);
    private readonly ManualResetEventSlim _readerOff = new(false);
    private readonly object _writeLock = new();
    private DateTime _lastWriteUtc = DateTime.MinValue;
    private bool _portOpen;
    private bool _inService;
    /// <summary>
    /// Moves None -&gt; Armed -&gt; Requested -&gt; Approved; each step is taken under _gate.
    /// </summary>
    private Sale _sale;
    private decimal _saleAmount;
    // The attempt was withdrawn while its request was on the wire: the answer
    // is discarded and a late approval refunded.
    private bool _voidWhenAnswered;
    /// <summary>
    /// Together with _vendSeen, lets Handle tell an ERR that refuses the price (within 2 s, no
    /// vend) from one arriving later.
    /// </summary>
    private DateTime _requestedAtUtc;
    private bool _vendSeen;
    private volatile bool _disposed;
    // Set on every change of what the booth is asking for. A LateTapGrace
    // countdown or an attempt that awaited the reader's bring-up belongs to the
    // attempt that started it, and must not act once another has begun.
    private long _sessionGeneration;
    // True while BeginSessionAsync waits for the reader to come up, so that a
    // session opening during that wait is not treated as a stray tap.
    private bool _beginPending;
    // Receipt times in ticks, written and read with Interlocked; zero = not yet.
    private long _lastReceivedTicks;
    /// <summary>
    /// Set when a command goes out and cleared by any received line; zero means nothing is
    /// outstanding.
    /// </summary>
    private long _unansweredSinceTicks;
    // True while the reader reports an open MDB session (CREDIT until IDLE or OFF).
    private bool _sessionOpen;
    // Set once Dispose starts standing the reader down.
    private volatile bool _disposing;
    // A wire problem reported by CheckReadinessAsync ahead of everything else.
    private volatile string _lastBusError;
    // Observer of incoming lines while Ask waits for its answer.
    private volatile Action<string> _pendingAsk;

    /// <summary>Longest time an approved sale is held before it must be confirmed.</summary>
    public TimeSpan? MaximumSaleHold => TimeSpan.FromSeconds(30);

    public event EventHandler CardPresented;
    public event Action<string> Notice;
    public event EventHandler SessionApproved;
    public event EventHandler SessionDeclined;
    public event Action<string> Trace;

    public QibixxPaymentProvider(IReadOnlyDictionary<string, string> settings = null)
    {
        // The port name is fixed for this instance; Shared makes a new instance when it changes,
        // while the other settings can be reapplied by Configure.
        _portName = Setting(settings, PortKey, "COM3");
        _productId = Setting(settings, ProductKey, "1");
        _masterMode = Setting(settings, ModeKey, "2");
        // Any value other than "always" (case-insensitive) selects per-attempt bring-up.
        _alwaysInService = Setting(settings, AvailabilityKey, "session")
            .Equals("always", StringComparison.OrdinalIgnoreCase);
        _port = new SerialPort(_portName, 115200, Parity.None, 8, StopBits.One)
        {
            NewLine = "\n",
            ReadTimeout = 2000,
            WriteTimeout = 2000,
            DtrEnable = true
        };
        _port.DataReceived += OnDataReceived;
    }

    private static string Setting(IReadOnlyDictionary<string, string> settings, string key, string fallback)
    {
        if (settings is null) return fallback;
        // Keys match case-insensitively, and a blank value falls back to the default, so "port" =
        // "  " gives "COM3".
        foreach (var pair in settings)
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(pair.Value))
                return pair.Value.Trim();
        return fallback;
    }

    /// <summary>Opens the bus and waits for the bridge to answer.</summary>
    public void Connect()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_busLock) ConnectCore();
    }

    /// <summary>
    /// Sends the mode command and waits for the reader to report idle
    /// (<c>D,STATUS,IDLE</c>), which brings it into service. Called when an
    /// attempt begins unless the reader is always kept in service.
    /// </summary>
    public void EnableCashless() => EnableCashless(null);

    private void EnableCashless(Func<bool> abandoned)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_busLock) EnableCashlessCore(abandoned);
    }

    private void EnableCashlessCore(Func<bool> abandoned = null)
    {
        ConnectCore();
        // Already up: no mode command is resent, so repeated attempts do not re-run bring-up.
        if (_inService) return;
        // Reset before sending, so an IDLE left over from earlier cannot end this wait at once.
        _readerIdle.Reset();
        // A bridge that is present answers something; one that stays completely
        // silent past SilenceLimit is reported as not answering.
        long lastAtSend = Interlocked.Read(ref _lastReceivedTicks);
        DateTime sentAt = DateTime.UtcNow;
        Send("D," + _masterMode);
        var deadline = DateTime.UtcNow + StartupTimeout;
        DateTime nextProbe = DateTime.MinValue;
        while (DateTime.UtcNow < deadline)
        {
            // Polling in 250 ms slices lets disposal, abandonment and silence be noticed between
            // waits.
            if (_readerIdle.Wait(250)) { _inService = true; return; }
            if (_disposed) throw new ObjectDisposedException(nameof(QibixxPaymentProvider));
            // Nobody is waiting any more: the attempt this was started for has
            // ended while the reader came up.
            if (abandoned is not null && abandoned())
            {
                // An always-in-service reader is left up for the next attempt; otherwise it is
                // taken down so it is not left accepting taps.
                if (!_alwaysInService) StandDownQuietly();
                throw new OperationCanceledException("The payment session was closed while the reader was coming up.");
            }
            // Only silence counts here: any line since the send, even an unrelated one, shows the
            // bridge is alive and the wait runs on to StartupTimeout.
            if (Interlocked.Read(ref _lastReceivedTicks) == lastAtSend &&
                DateTime.UtcNow - sentAt > SilenceLimit)
            {
                StandDownQuietly();
                throw new InvalidOperationException($"The card reader's MDB bridge on {_portName} is not answering. The terminal may still show \"Select a product\" or stay in service. Unplug the bridge's USB cable, wait ten seconds, and plug it back in, then run the booth again.");
            }
            // Every 2 s the mode and reader-enable commands are resent, so a reader that missed
            // the first command still comes up within the 25 s.
            if (DateTime.UtcNow >= nextProbe)
            {
                Send("D," + _masterMode);
                Send("D,READER,1");
                nextProbe = DateTime.UtcNow + TimeSpan.FromSeconds(2);
            }
        }
        StandDownQuietly();
        throw new InvalidOperationException($"The card reader on {_portName} did not come ready within {StartupTimeout.TotalSeconds:0}s. The bridge answered: {LastLines()}. Check the reader is powered and cabled to the MDB bus.");
    }

    /// <summary>Takes the reader back out of service (<c>D,0</c>) when nobody
    /// is asking for payment.</summary>
    public void TakeOutOfService()
    {
        if (_disposed) return;
        lock (_busLock) TakeOutOfServiceCore();
    }

    private void TakeOutOfServiceCore()
    {
        // Nothing to do unless the port was opened and the reader brought up; stand-down sends
        // commands only in that case.
        if (!(_portOpen && _inService)) return;
        StandDownQuietly();
    }

    /// <summary>Abandonment - teardown collapses to best-effort.</summary>
    private void StandDownQuietly()
    {
        // Only InvalidOperationException is swallowed; an ObjectDisposedException still reaches
        // the caller.
        try { StandDownCore(force: false); }
        catch (InvalidOperationException) { }
    }

    // An approved but unconfirmed sale is refunded first; a request still on
    // the wire is cancelled and, if a session is open, given up to 2 s to
    // resolve before D,0. The out-of-service confirmation is waited for 3 s
    // (4 s when disposing). Returns whether the reader said OFF.
    private bool StandDownCore(bool force)
    {
        // The decision about the sale is made under _gate, but the commands go out after the lock
        // is released, so Handle can run while they are on the wire.
        bool inFlight; string releaseCommand = null;
        lock (_gate)
        {
            inFlight = _sessionOpen;
            // Refund takes priority over everything: the approval is cleared here so a later IDLE
            // is not reported as a closed approved sale.
            if (_sale == Sale.Approved) { releaseCommand = "D,END,-1"; _sale = Sale.None; }
            else if (_sale == Sale.Requested) _voidWhenAnswered = true;
            else if (_sale == Sale.Armed) _sale = Sale.None;
        }
        // Cleared before any command is sent, so if sending throws, the next attempt still runs a
        // full bring-up.
        _inService = false;            // the next attempt powers the reader up first
        _readerOff.Reset();
        _readerIdle.Reset();
        if (releaseCommand is not null)
        {
            Notice?.Invoke("An approved card payment was refunded (" + releaseCommand + ") because the booth stopped before serving it.");
            Send(releaseCommand);
            // The refund's IDLE is waited for and then discarded, so it is not taken as the answer
            // to the cancel below.
            _readerIdle.Wait(TimeSpan.FromSeconds(2));
            _readerIdle.Reset();
        }
        Send("D,REQ,-1");              // no-op if the reader is not asking
        if (inFlight) _readerIdle.Wait(TimeSpan.FromSeconds(2));   // a tap that completed before this line goes out resolves as an ordinary answer
        Send("D,0");
        // Disposal waits 4 s instead of 3 because the port is closed right after and there is no
        // later chance to confirm.
        bool off = _readerOff.Wait(TimeSpan.FromSeconds(force ? 4 : 3));
        if (!off) Trace?.Invoke("  (the bridge did not confirm the reader is out of service)");
        _readerIdle.Reset();
        lock (_gate)
        {
            _sessionOpen = false;
            // A session already in flight answers with its own IDLE after we
            // give up - it was a decline or a timeout, not a settled sale.
            if (off && _sale == Sale.Requested) _sale = Sale.None;
        }
        return off;
    }

    private string LastLines()
    {
        lock (_history) return _history.Count == 0 ? "nothing at all" : string.Join(" | ", _history);
    }

    /// <summary>
    /// Pledges an amount and, if the card reader's MDB session is already open,
    /// requests it at once; otherwise the status handler requests it the moment
    /// the reader reports <c>D,STATUS,CREDIT</c>. The reader is brought into
    /// service first unless it is always kept in service.
    /// </summary>
    public async Task BeginSessionAsync(decimal amount, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Zero and negative amounts are refused before the generation moves, so a bad call leaves
        // any current attempt untouched.
        if (amount <= 0m) throw new ArgumentOutOfRangeException(nameof(amount), amount, "A payment session needs a positive amount.");
        // 655.35 is the largest value two decimals allow in an unsigned 16-bit count of cents
        // (65535).
        if (amount > MaximumAmount) throw new ArgumentOutOfRangeException(nameof(amount), amount, $"MDB carries at most {MaximumAmount} at two decimal places, so this cannot be charged over the bus.");
        long generation;
        lock (_gate)
        {
            // Every begin claims a new generation; any earlier bring-up or grace countdown
            // compares against it and backs off.
            _sessionGeneration++;
            generation = _sessionGeneration;
            // Marks the bring-up window, so a CREDIT arriving now counts as a card presented
            // instead of being released.
            _beginPending = true;
        }

        bool Abandoned()
        {
            // Compared under _gate because CloseSessionAsync and Release increment the generation
            // from other threads.
            lock (_gate) return _sessionGeneration != generation;
        }

        try
        {
            // Bringing the reader up waits for its IDLE; ConfigureAwait(false)
            // keeps that wait, and any continuation, off the caller's thread.
            // The wait is abandoned as soon as another attempt takes over.
            await Task.Run(() => EnableCashless(Abandoned), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && Abandoned()) { ClearPending(generation); return; }
        catch { ClearPending(generation); throw; }
        bool open;
        lock (_gate)
        {
            // Only the latest request keeps the attempt; an older one that is
            // still unwinding must neither request nor release.
            if (_sessionGeneration != generation) return;
            _beginPending = false;
            _sale = Sale.Armed;
            _saleAmount = amount;
            // A fresh pledge starts with no leftover void flag from a withdrawn earlier request.
            _voidWhenAnswered = false;
            open = _sessionOpen;
        }
        // If the session opened during bring-up, the CREDIT handler found nothing armed, so the
        // request is made here instead.
        if (open) RequestArmedAmount();
    }

    // The attempt ended while the reader was powering up: no reply will ever
    // come for it, so nothing may linger in the "with the card reader" state.
    private void ClearPending(long generation)
    {
        lock (_gate)
        {
            // The flag is cleared only for the attempt's own generation; a newer attempt's flag is
            // left alone.
            if (_sessionGeneration == generation) _beginPending = false;
        }
    }

    // Requests the amount already pledged, exactly once. Called from both the
    // pledge path and the session-open status - whichever comes first for the
    // current attempt does it, and only one request line goes out.
    private void RequestArmedAmount()
    {
        decimal amount;
        lock (_gate)
        {
            // The Armed check and the switch to Requested happen under one lock, so of two racing
            // callers only one sends.
            if (_sale != Sale.Armed) return;
            amount = _saleAmount;
            _sale = Sale.Requested;
            _requestedAtUtc = DateTime.UtcNow;
            _vendSeen = false;
        }
        // The two-decimal price this wire carries, with the configured product id.
        try { Send("D,REQ," + amount.ToString("0.00", CultureInfo.InvariantCulture) + "," + _productId); }
        catch (InvalidOperationException)
        {
            // The bridge vanished between "session open" and now. Back to ARMED
            // keeps the pledge standing, so a later session open can retry.
            lock (_gate)
                if (_sale == Sale.Requested) _sale = Sale.Armed;
            throw;
        }
    }

    /// <summary>
    /// Confirms the approved sale (<c>D,END,&lt;productId&gt;</c>) and then takes the
    /// reader out of service unless it is always kept in service. Idempotent - only
    /// the first call after an approval sends the line. Called once the booth has
    /// committed to serving the product, so the guest is only charged when something
    /// is actually dispensed.
    /// </summary>
    public async Task<bool> ConfirmVendAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return await Task.Run(() =>
        {
            bool approved;
            lock (_busLock)
            {
                lock (_gate)
                {
                    // Approved is consumed under _gate before sending, so a second call, or an
                    // IDLE in the meantime, finds nothing to confirm.
                    approved = _sale == Sale.Approved;
                    if (approved) _sale = Sale.None;
                }
                if (!approved) { Trace?.Invoke("  (nothing approved to charge)"); return false; }
                // Only an IDLE that follows the confirmation counts as its answer.
                _readerIdle.Reset();
                Send("D,END," + _productId);
                if (!_readerIdle.Wait(TimeSpan.FromSeconds(3))) Trace?.Invoke("  (the terminal did not report the sale finished)");
                // The out-of-service step runs inside the same bus lock, so no new bring-up can
                // slip between confirmation and stand-down.
                if (!_alwaysInService && !_disposed) TakeOutOfServiceCore();
                return true;
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ends the payment session without confirming it. A request still on the wire
    /// is cancelled (<c>D,REQ,-1</c>) and its answer discarded; an approved sale is
    /// refunded (<c>D,END,-1</c>) so the guest is not left charged. Unless the reader
    /// is always kept in service, it is taken out of service afterwards - after
    /// <see cref="LateTapGrace"/> when a request may still be being authorised.
    /// </summary>
    public Task CloseSessionAsync(CancellationToken ct = default)
    {
        if (_disposed) return Task.CompletedTask;
        string command = null;
        bool mayStillBeAuthorizing = false;
        long generation;
        lock (_gate)
        {
            // The generation moves first, so an in-progress BeginSessionAsync sees itself
            // abandoned and stops.
            generation = ++_sessionGeneration;
            _beginPending = false;
            switch (_sale)
            {
                case Sale.Armed:
                    _sale = Sale.None;
                    // Nothing was requested yet, so no cancel goes out, but a
                    // session may still be open: keep the grace before standing down.
                    mayStillBeAuthorizing = true;
                    break;
                case Sale.Requested:
                    // The request is on the wire: cancel it and discard its answer.
                    _voidWhenAnswered = true; command = "D,REQ,-1"; mayStillBeAuthorizing = true; break;
                // An approval nobody will serve is refunded; no grace is needed, since nothing is
                // still being authorised.
                case Sale.Approved: _sale = Sale.None; command = "D,END,-1"; break;
            }
        }
        if (command is not null)
        {
            // The refund notice is raised before the send and whether or not the send succeeds.
            if (command == "D,END,-1") Notice?.Invoke("An approved card payment was refunded (D,END,-1): the session ended before it was charged.");
            // The port can vanish between the checks above and this line; this
            // cleanup must never throw because of it.
            try { Send(command); }
            catch (InvalidOperationException) { }
        }
        if (_alwaysInService) return Task.CompletedTask;
        // Runs in the background and is not awaited: the caller returns at once while the grace
        // period passes.
        Task.Run(async () =>
        {
            // Grace applies only when the reader is actually up; otherwise standing down is
            // immediate.
            if (mayStillBeAuthorizing && _inService) await Task.Delay(LateTapGrace).ConfigureAwait(false);
            StandDownIfStill(generation);
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes the reader out of service only if the attempt that asked for this
    /// has not been succeeded by another.
    /// </summary>
    private void StandDownIfStill(long generation)
    {
        if (_disposed) return;
        // The bus lock serialises against the next attempt's own bring-up.
        lock (_busLock)
        {
            lock (_gate)
            {
                // A newer begin or close has moved the generation during the grace: that attempt
                // now owns the reader.
                if (_sessionGeneration != generation) return;
            }
            try { TakeOutOfServiceCore(); }
            // Dispose() beat the lock: nothing is left to stand down.
            catch (ObjectDisposedException) { }
        }
    }

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
    {
        if (_disposed) return Task.FromResult(DeviceReadiness.NotReady("card reader closed"));
        if (_lastBusError is { } busError)
            return Task.FromResult(DeviceReadiness.NotReady($"card reader bridge on {_portName}: {busError}"));
        // The port was opened earlier but the OS no longer reports it open, so the device has
        // gone.
        if (_portOpen && !_port.IsOpen)
            return Task.FromResult(DeviceReadiness.NotReady($"card reader bridge on {_portName} has gone"));
        if (IsSilent)
            return Task.FromResult(DeviceReadiness.NotReady($"card reader bridge on {_portName} is not answering - unplug its USB cable, wait ten seconds and plug it back in"));
        return Task.FromResult(DeviceReadiness.Ready);
    }

    /// <summary>
    /// True when a command has gone unanswered for longer than SilenceLimit.
    /// Any line received from the bridge counts as an answer.
    /// </summary>
    public bool IsSilent
    {
        get
        {
            long since = Interlocked.Read(ref _unansweredSinceTicks);
            // Ticks are 100 ns, so with the 6 s SilenceLimit this is true once 60,000,000 ticks
            // pass without a reply.
            return since != 0 && DateTime.UtcNow.Ticks - since > SilenceLimit.Ticks;
        }
    }

    void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        string chunk;
        // Runs on a serial-port worker thread; a port closed mid-read just drops the chunk.
        try { chunk = _port.ReadExisting(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        { return; }   // port closed mid-read

        // Split complete lines out; a partial line stays in the buffer for the
        // next chunk.
        var lines = new List<string>();
        lock (_received)
        {
            _received.Append(chunk);
            var pending = _received.ToString();
            int newline;
            while ((newline = pending.IndexOf('\n')) >= 0)
            {
                // Lines end in '\n'; a trailing '\r' and spaces are trimmed, so
                // "d,STATUS,IDLE\r\n" becomes "d,STATUS,IDLE".
                lines.Add(pending.Substring(0, newline).Trim('\r', ' '));
                pending = pending.Substring(newline + 1);
            }
            _received.Clear();
            _received.Append(pending);
        }
        // Lines are handled outside the _received lock, so a slow handler cannot block buffering
        // of the next chunk.
        foreach (string line in lines.Where(static l => l.Length > 0)) Handle(line);
    }

    /// <summary>
    /// Interprets one completed line from the reader.
    /// </summary>
    private void Handle(string line)
    {
        Trace?.Invoke("< " + line);
        // Any line counts as life: this feeds both the silence check in bring-up and IsSilent.
        Interlocked.Exchange(ref _lastReceivedTicks, DateTime.UtcNow.Ticks);
        Interlocked.Exchange(ref _unansweredSinceTicks, 0);
        // The observer sees every line before the status handling below, including ones the
        // handler ignores.
        _pendingAsk?.Invoke(line);
        lock (_history) { _history.Enqueue(line); while (_history.Count > 8) _history.Dequeue(); }
        // Matching is by prefix and case-insensitive, so a status line with extra fields after it
        // still matches.
        if (line.StartsWith("d,STATUS,OFF", StringComparison.OrdinalIgnoreCase))
        { _readerOff.Set(); lock (_gate) { _sessionOpen = false; } return; }
        if (line.StartsWith("d,STATUS,IDLE", StringComparison.OrdinalIgnoreCase))
        {
            _readerIdle.Set();
            bool requestedSettled = false, approvedConfirmed = false, refund = false;
            lock (_gate)
            {
                _sessionOpen = false;
                if (_sale == Sale.Requested)
                {
                    requestedSettled = true;
                    // An IDLE that ends a live request without a RESULT is a decline, but the
                    // pledge stays Armed, so the next tap can request again.
                    refund = !_voidWhenAnswered;                       // a live request stays armed for the next session
                    _sale = refund ? Sale.Armed : Sale.None;
                    _voidWhenAnswered = false;
                }
                else if (_sale == Sale.Approved)
                {
                    approvedConfirmed = true;
                    _sale = Sale.None;
                }
            }
            // A session the reader itself ended with no result is a decline;
            // only a withdrawn request is silent here.
            if (requestedSettled && refund)
            {
                Trace?.Invoke("  (the terminal ended the sale without an answer - treated as declined)");
                SessionDeclined?.Invoke(this, EventArgs.Empty);
            }
            // An approved sale the reader closed before the booth confirmed it
            // is reported so it can be followed up.
            if (approvedConfirmed) Notice?.Invoke("The card terminal closed an approved sale the booth had not charged yet (its vend timeout). Check the Nayax portal for this transaction.");
            return;
        }
        if (line.StartsWith("d,STATUS,VEND", StringComparison.OrdinalIgnoreCase))
        { lock (_gate) { _vendSeen = true; } return; }
        // An error within two seconds of a live request, before any vend,
        // means the price was refused without a session: re-arm and wait for
        // the next session to request again.
        if (line.StartsWith("d,ERR", StringComparison.OrdinalIgnoreCase))
        {
            lock (_gate)
            {
                // Outside these conditions an ERR is ignored and the request stands.
                if (_sale == Sale.Requested && !_vendSeen && !_voidWhenAnswered &&
                    DateTime.UtcNow - _requestedAtUtc < TimeSpan.FromSeconds(2))
                {
                    // Clearing _sessionOpen means the next CREDIT is what triggers the new
                    // request.
                    _sale = Sale.Armed; _sessionOpen = false;
                    Trace?.Invoke("  (the price was refused - no session to charge; waiting for a tap)");
                }
            }
            return;
        }
        if (line.StartsWith("d,STATUS,CREDIT", StringComparison.OrdinalIgnoreCase))
        {
            // CREDIT also ends a bring-up wait, since it shows the reader is in service.
            _readerIdle.Set();
            Sale state; bool beginning;
            lock (_gate)
            {
                _sessionOpen = true;
                state = _sale;
                beginning = _beginPending;
            }
            // A session opening while the booth is asking for payment, or
            // bringing the reader up for it, means a card is at the reader.
            if (state != Sale.None || beginning) CardPresented?.Invoke(this, EventArgs.Empty);
            if (state == Sale.Armed)
            {
                try { RequestArmedAmount(); }
                catch (InvalidOperationException) { /* port vanished; the next session open retries */ }
            }
            else if (state == Sale.None && !beginning)
            {
                // Nothing is being asked for: cancel the session rather than let
                // the terminal hold a tap nobody is waiting for. Attempts still
                // bringing the reader up request as soon as they are armed.
                Trace?.Invoke("  (no amount armed - releasing the reader)");
                Notice?.Invoke("A card was presented while the booth was not asking for payment; it was released without a charge.");
                try { Send("D,REQ,-1"); }
                catch (InvalidOperationException) { /* port vanished; nothing left to release */ }
            }
            return;
        }
        // Anything left is taken as a RESULT line; other formats are dropped.
        var parts = line.Split(',');
        if (parts.Length < 3) return;
        if (!parts[0].Equals("d", StringComparison.OrdinalIgnoreCase)) return;
        if (!parts[1].Equals("STATUS", StringComparison.OrdinalIgnoreCase)) return;
        if (!parts[2].Equals("RESULT", StringComparison.OrdinalIgnoreCase)) return;
        // Only a fourth field exactly "1" counts as approval; a missing or other value is a
        // decline.
        bool approved = parts.Length > 3 && parts[3].Trim() == "1";
        bool settled = false, earlyAuth = false;
        lock (_gate)
        {
            // A request withdrawn by close or stand-down never settles; its answer is handled in
            // the else branch.
            if (_sale == Sale.Requested && !_voidWhenAnswered)
            {
                settled = true;
                _sale = approved ? Sale.Approved : Sale.None;          // settles the attempt in progress
            }
            else
            {
                // An approval arriving after the attempt stopped asking for
                // payment is refunded the instant it lands.
                earlyAuth = approved;
                // A withdrawn request's answer ends it either way; the void flag is spent on this
                // one answer.
                if (_sale == Sale.Requested) _sale = Sale.None;              // a decline of a gone attempt is discarded
                _voidWhenAnswered = false;
            }
        }
        if (earlyAuth)
        {
            Trace?.Invoke("  (an approval arrived after the booth stopped asking - refunding it)");
            Notice?.Invoke("A card was approved after the booth had stopped waiting for it; the sale was refunded (D,END,-1) and the guest was not charged.");
            try { Send("D,END,-1"); }
            catch (InvalidOperationException) { /* port vanished; nothing more can be sent */ }
        }
        if (!settled) return;
        // The events are raised outside _gate, so a handler may call back into the provider
        // without deadlocking.
        if (approved) SessionApproved?.Invoke(this, EventArgs.Empty);
        else SessionDeclined?.Invoke(this, EventArgs.Empty);
    }

    // The serial port can only be held once, so every user in the process
    // shares one provider per port.
    static QibixxPaymentProvider _shared;
    static string _sharedKey;
    static readonly object SharedLock = new();

    /// <summary>
    /// Returns the process-wide provider for the configured port, creating it
    /// if needed and applying the product id, mode and availability settings.
    /// </summary>
    public static QibixxPaymentProvider Shared(IReadOnlyDictionary<string, string> settings) => Shared(settings, applySettings: true);

    public static QibixxPaymentProvider Shared(IReadOnlyDictionary<string, string> settings, bool applySettings)
    {
        // Port keys are compared upper-cased, so "com3" and "COM3" share one instance.
        string key = Setting(settings, PortKey, "COM3").ToUpperInvariant();
        QibixxPaymentProvider stale = null;
        QibixxPaymentProvider next;
        lock (SharedLock)
        {
            // A disposed instance is never handed out again, even for the same port.
            if (_shared is { _disposed: false } current && _sharedKey == key)
            {
                // Callers that only need the bring-up leave the configuration alone.
                if (applySettings) current.Configure(settings);
                return current;
            }
            stale = _shared;
            next = new QibixxPaymentProvider(settings) { IsShared = true };
            _shared = next;
            _sharedKey = key;
        }
        // Disposed outside SharedLock, because its stand-down can block for seconds.
        stale?.Dispose();      // a reconfigured port must not stay held by the old instance
        return next;
    }

    // Applies the settings read with every later call; the bus lock keeps them
    // from changing under a command in progress.
    void Configure(IReadOnlyDictionary<string, string> settings)
    {
        lock (_busLock)
        {
            _productId = Setting(settings, ProductKey, "1");
            _masterMode = Setting(settings, ModeKey, "2");
            _alwaysInService = Setting(settings, AvailabilityKey, "session")
                .Equals("always", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>True on the instance handed out by <see cref="Shared"/>.</summary>
    public bool IsShared { get; private init; }

    /// <summary>Closes the shared connection at process exit.</summary>
    public static void CloseShared()
    {
        QibixxPaymentProvider instance;
        lock (SharedLock)
        {
            instance = _shared;
            _shared = null;
            _sharedKey = null;
        }
        instance?.Dispose();
    }

    /// <summary>
    /// Lets go of the provider without closing the bus: the current attempt is
    /// abandoned, its subscribers are dropped and the reader is stood down.
    /// </summary>
    public void Release()
    {
        if (_disposed) return;
        // Moving the generation makes pending bring-ups abandon themselves and grace countdowns do
        // nothing.
        lock (_gate) { _sessionGeneration++; _beginPending = false; }     // pending bring-ups and grace countdowns stand down
        SessionApproved = null; SessionDeclined = null; CardPresented = null;
        // Bounded wait, so a wedged bus cannot hang the caller letting go.
        bool locked = Monitor.TryEnter(_busLock, TimeSpan.FromSeconds(3));
        try
        {
            if (_portOpen && (Wire is not null || _port.IsOpen)) StandDownQuietly();
        }
        finally
        {
            if (locked) Monitor.Exit(_busLock);
        }
        // Trace and Notice are dropped last, so the stand-down can still report through them.
        Trace = null; Notice = null;
    }

    internal Action<string> Wire { get; set; }

    /// <summary>Feeds one reader line through the status handler.</summary>
    internal void Feed(string line) => Handle(line);

    readonly Queue<string> _history = new();

    /// <summary>
    /// Sends a command and returns the first line tagged with its letter, or
    /// null when nothing answers within the timeout.
    /// </summary>
    public string Ask(string command, TimeSpan timeout)
    {
        if (_disposed || string.IsNullOrEmpty(command)) return null;
        // The answer is matched by the command's first letter: for "D,..." the first line starting
        // "d," or "D," wins.
        char letter = command[0];
        string prefix = letter + ",";
        string answer = null;
        using var got = new ManualResetEventSlim(false);
        // The bus lock spans the whole question and answer, so no other
        // command interleaves with it.
        lock (_busLock)
        {
            try
            {
                ConnectCore();
                _pendingAsk = line =>
                {
                    if (answer is null && line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // The callback runs on the receive thread; only the first matching line is
                        // kept.
                        answer = line;
                        got.Set();
                    }
                };
                Send(command);
                got.Wait(timeout);
            }
            catch (InvalidOperationException) { return null; }
            finally { _pendingAsk = null; }
        }
        return answer;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before taking the lock, so bring-up loops and grace tasks see it and back out.
        _disposed = true;
        // The bus lock keeps teardown from running into a bring-up; the
        // timeout only bounds teardown against a wire that has gone silent,
        // and the port handle is released either way.
        bool locked = Monitor.TryEnter(_busLock, TimeSpan.FromSeconds(2));
        try
        {
            // Stand-down is attempted only while the port is still open; any failure in it is
            // swallowed so the port is still released.
            if (_port.IsOpen)
            {
                _disposing = true;
                StandDownCore(force: true);
                Thread.Sleep(250);   // let the last commands clear the serial buffer before the port closes
                // Unsubscribe before closing, so a late line cannot drive the
                // disposed provider's sale state.
                _port.DataReceived -= OnDataReceived;
                _port.Close();
            }
        }
        catch (Exception) { }
        finally
        {
            if (locked) Monitor.Exit(_busLock);
        }
        // Released even when the bus lock could not be taken.
        _port.Dispose();
        // Without the lock a receive callback may still be using the events.
        if (locked) { _readerIdle.Dispose(); _readerOff.Dispose(); }
    }

    private enum Sale { None, Armed, Requested, Approved }
}
