using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Payment;

/// <summary>
/// Payment provider for a Qibixx MDB bridge with a card reader and, optionally, a bill
/// acceptor on the same bus.
///
/// The booth arms a price, the reader is asked for it (D,REQ) and its result decides the
/// sale; an approved sale is charged with D,END or refunded with D,END,-1. Bills taken by
/// the acceptor count as cash credit towards the price. <see cref="Shared(IReadOnlyDictionary{string, string}?)"/>
/// returns one connection per port for the whole process.
/// </summary>
public sealed partial class QibixxPaymentProvider : IPaymentProvider, IPaymentProgress, IDisposable
{
    /// <summary>Settings key for whether the booth takes bills. "on" turns it on.</summary>
    public const string BillsKey = "Bills";

    /// <summary>Settings key for what happens to bills inserted over the price: "keep"
    /// or "give-back".</summary>
    public const string OverpayKey = "CashOverpay";

    /// <summary>Settings key for the largest bill accepted, in whole units.</summary>
    public const string LargestBillKey = "LargestBill";

    private volatile bool _billsEnabled;
    private volatile bool _keepOverpay;
    private decimal _cashCredit;
    private decimal _price;
    private bool _cashSale;
    private volatile BillSetup? _billSetup;
    private int _billPollsMissed;
    private volatile string? _billProblem;
    private volatile Func<string, bool>? _pendingBill;
    private CancellationTokenSource? _billLoopStop;
    private Task? _billLoop;
    private decimal _largestBill = 20m;
    private int _billMaskSent = -1;
    private DateTime _nextBillStart = DateTime.MinValue;
    private readonly object _billLock = new();
    private readonly object _billLoopGate = new();
    private readonly ConcurrentQueue<string> _strayBillData = new();

    /// <summary>Whether the bill acceptor is polled in the background.</summary>
    internal bool BillAutoPoll { get; set; } = true;

    /// <summary>How long a bill acceptor command waits for its reply.</summary>
    internal TimeSpan BillReplyTimeout { get; set; } = TimeSpan.FromMilliseconds(600);

    private void ReadBillSettings(IReadOnlyDictionary<string, string>? settings)
    {
        _billsEnabled = Setting(settings, BillsKey, "").Equals("on", StringComparison.OrdinalIgnoreCase);
        _keepOverpay = Setting(settings, OverpayKey, "").Equals("keep", StringComparison.OrdinalIgnoreCase);
        // An unparsable or non-positive value falls back to 20.
        _largestBill = decimal.TryParse(Setting(settings, LargestBillKey, "20"),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var largest) && largest > 0m
            ? largest : 20m;
    }

    /// <summary>
    /// Cash and card must not pay for the same sale: the card side owns the sale once it
    /// is approved, or once its price was requested after a tap.
    /// </summary>
    private bool CardBusy => _sale == Sale.Approved
        || (_sale == Sale.Requested && !_requestedBeforeTap);

    /// <summary>
    /// Starts the background loop that polls the bill acceptor while bills are enabled.
    /// </summary>
    private void EnsureBillLoop()
    {
        // No loop with bills off, with background polling turned off, or after disposal.
        if (!_billsEnabled || !BillAutoPoll || _disposed)
        {
            return;
        }
        lock (_billLoopGate)
        {
            // At most one poll loop runs at a time.
            if (_billLoop is { IsCompleted: false })
            {
                return;
            }
            var stop = new CancellationTokenSource();
            _billLoopStop = stop;
            _billLoop = Task.Run(() =>
            {
                while (!stop.IsCancellationRequested && !_disposed)
                {
                    try { PollBillsOnce(); }
                    catch (Exception ex) { SetBillProblem(ex.Message); }
                    // Waiting on the token's handle lets Cancel wake the loop at once rather than
                    // after the interval.
                    stop.Token.WaitHandle.WaitOne(BillPollInterval);
                }
            });
        }
    }

    private void StopBills()
    {
        Task? loop;
        lock (_billLoopGate)
        {
            _billLoopStop?.Cancel();
            loop = _billLoop;
            _billLoop = null;
        }
        // Waits at most two seconds for the loop, then goes on without it.
        loop?.Wait(TimeSpan.FromSeconds(2));
        var setup = _billSetup;
        if (setup is null)
        {
            return;
        }
        // All bills are disabled first, then one last poll is run, so a bill already parked or
        // stacked is still counted as credit.
        BillCommand("R,34,00000000");
        _billMaskSent = 0;
        DrainStrayBillData(setup);
        foreach (var b in Hex(BillCommand("R,33")))
        {
            HandleBillByte(b, setup);
        }
    }

    private void SetBillProblem(string? problem)
    {
        var previous = _billProblem;
        _billProblem = problem;
        // Only a change of problem is announced, so a repeating failure gives one notice.
        if (problem is not null && problem != previous)
        {
            Notice?.Invoke("Bill acceptor: " + problem + ". Card payments carry on.");
        }
    }

    private void DrainStrayBillData(BillSetup setup)
    {
        while (_strayBillData.TryDequeue(out var data))
        {
            foreach (var b in Hex(data))
            {
                HandleBillByte(b, setup);
            }
        }
    }

    /// <summary>
    /// One poll cycle: push the bill mask, pick up anything the acceptor has parked since
    /// the last one, then ask it what it has been up to.
    /// </summary>
    internal void PollBillsOnce()
    {
        // The mask only counts as cleared once the acceptor replied.
        if (!_billsEnabled)
        {
            // Switching cash off clears the mask the poll loop left in place on the
            // acceptor.
            if (_billSetup is not null && _billMaskSent != 0 && BillCommand("R,34,00000000") is not null)
            {
                _billMaskSent = 0;
            }
            return;
        }
        if (_billSetup is null)
        {
            // The acceptor has not answered its setup yet: try again, at most every
            // five seconds.
            if (DateTime.UtcNow < _nextBillStart)
            {
                return;
            }
            if (!StartBills())
            {
                // A failed setup is retried no sooner than five seconds later.
                _nextBillStart = DateTime.UtcNow + TimeSpan.FromSeconds(5);
                return;
            }
        }
        var setup = _billSetup!;

        // Bills are accepted only while a price is waiting and the guest has not tapped.
        int mask;
        lock (_gate)
        {
            // Read under _gate with the sale state. The mask is 0 with no price, with a cash sale
            // already complete, or while the card owns the sale.
            mask = _price > 0 && !_cashSale && !CardBusy ? BillMask(setup.Values, _largestBill) : 0;
        }
        if (mask != _billMaskSent)
        {
            // The same mask fills both four-digit fields. For example, bills 0 to 2 give
            // "R,34,00070007". With no reply, or a NACK, _billMaskSent is left unchanged, so the
            // next poll sends the mask again.
            var reply = BillCommand($"R,34,{mask:X4}{mask:X4}");
            if (reply is not null && !reply.StartsWith("NACK", StringComparison.OrdinalIgnoreCase))
            {
                _billMaskSent = mask;
            }
        }
        DrainStrayBillData(setup);
        var pollReply = BillCommand("R,33");
        if (pollReply is null)
        {
            // Each miss costs BillReplyTimeout plus the poll interval, so ten misses take about
            // nine seconds with the defaults.
            if (++_billPollsMissed >= 10)
            {
                SetBillProblem("the bill acceptor is not answering its poll");
            }
            return;
        }
        _billPollsMissed = 0;
        // Clearing is silent. A problem after this one is announced again because it differs from
        // null.
        SetBillProblem(null);
        foreach (var b in Hex(pollReply))
        {
            HandleBillByte(b, setup);
        }
    }

    /// <summary>
    /// Takes the acceptor on: reset (R,30), poll for up to three seconds until it reports
    /// the reset, then read its setup (R,31).
    /// </summary>
    private bool StartBills()
    {
        Send("M,1");
        BillCommand("R,30");
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        while (DateTime.UtcNow < until)
        {
            // 0x06 is the reset report, the same byte HandleBillByte treats as a reset.
            if (Hex(BillCommand("R,33")).Contains((byte)0x06))
            {
                break;
            }
            Thread.Sleep(200);
        }
        var setup = ParseBillSetup(Hex(BillCommand("R,31")));
        if (setup is null)
        {
            SetBillProblem("the bill acceptor did not answer its setup - check it is on the MDB bus and the bus has 24 V");
            return false;
        }
        _billSetup = setup;
        // -1 never equals a real mask, so the next poll always sends the mask.
        _billMaskSent = -1;
        SetBillProblem(null);
        var live = string.Join(", ", setup.Values.Where(v => v > 0).Select(v => v.ToString("0.00", CultureInfo.InvariantCulture)));
        var line = $"Bill acceptor ready: country code {setup.Country}, MDB level {setup.Level}, bills {live}"
            + (setup.Escrow ? "." : ". It has no escrow, so bills are kept as they go in and a bill over the price cannot be handed back.");
        Trace?.Invoke("  (" + line + ")");
        Notice?.Invoke(line);
        return true;
    }

    private void HandleBillByte(byte b, BillSetup setup)
    {
        // Worked bytes: 0x80 means bill 0 stacked, 0x91 means bill 1 in escrow, 0xA3 means bill 3
        // handed back, and 0xC2 means bill 2 refused. Other event values are ignored.
        if ((b & 0x80) != 0)
        {
            // A bill event: bits 3..0 the bill type, bits 6..4 the event.
            var index = b & 0x0F;
            var value = setup.Values[index];
            var evt = (b >> 4) & 0x07;
            switch (evt)
            {
                case 0:
                    BillStacked(value);
                    break;
                case 1:
                    BillInEscrow(value);
                    break;
                case 2:
                    lock (_gate)
                    {
                        // A returned bill no longer counts as travelling for the sale.
                        _stackingForSale = false;
                    }
                    Trace?.Invoke($"  (bill {value:0.00} handed back)");
                    break;
                case 4:
                    Trace?.Invoke($"  (bill {value:0.00} refused - not enabled)");
                    break;
            }
        }
        else if (b == 0x06)
        {
            Trace?.Invoke("  (the bill acceptor reset)");
            // StartBills runs again on the next poll, subject to the five-second retry spacing.
            _billSetup = null;   // on the next poll the setup command has to run again
        }
        else if (BillFault(b) is { } fault)
        {
            Trace?.Invoke("  (bill acceptor: " + fault + ")");
            Notice?.Invoke("Bill acceptor: " + fault + ".");
        }
    }

    /// <summary>
    /// A bill is standing in escrow: take it and count it as cash, or hand it back when
    /// there is no cash sale for it.
    /// </summary>
    private void BillInEscrow(decimal value)
    {
        bool take;
        lock (_gate)
        {
            // Worked numbers: price 5.00, credit 0, a 10.00 bill is handed back unless overpay is
            // kept. With the reader already asked for 5.00, a 2.00 bill goes back, but a 5.00 bill
            // is taken because it covers the whole sale.
            var due = _price - _cashCredit;
            // Overpaying is refused unless the operator chose to keep overpayment; no
            // change is given.
            take = value > 0 && _price > 0 && !_cashSale && !CardBusy && (value <= due || _keepOverpay);
            // When the reader was already asked for the money and the bill covers only
            // part of the sale, the bill goes back.
            if (take && _sale == Sale.Requested && value < due)
            {
                take = false;
            }
            if (take)
            {
                // Read and cleared by BillStacked, which then knows this bill was accepted for the
                // sale.
                _stackingForSale = true;
            }
        }
        Trace?.Invoke(take ? $"  (bill {value:0.00} in escrow - taking it)" : $"  (bill {value:0.00} in escrow - handing it back)");
        BillCommand(take ? "R,35,01" : "R,35,00");
    }

    /// <summary>
    /// A bill is in the cash box. Cash counts towards the sale; a bill that makes it
    /// reach the price completes a cash sale, and whatever the card side did is unwound.
    /// </summary>
    private void BillStacked(decimal value)
    {
        var completed = false;
        var voidReader = false;
        var refundCard = false;
        decimal credit;
        lock (_gate)
        {
            // Every stacked bill adds to the credit, even when no sale is open or the sale is
            // already paid. Unused cash stays as credit.
            _cashCredit += value;
            credit = _cashCredit;
            var forCashSale = _stackingForSale;
            _stackingForSale = false;
            // _stackingForSale was set when the bill was taken from escrow, so this branch only
            // handles bills accepted for this sale before the card side moved.
            if (forCashSale && _price > 0 && !_cashSale && CardBusy && _cashCredit >= _price)
            {
                // The card side moved while the bill was travelling from escrow to the
                // stacker: the sale is cash, an approval is refunded and a request is
                // taken back.
                _cashSale = true;
                if (_sale == Sale.Approved)
                {
                    _sale = Sale.None;
                    refundCard = true;
                }
                else
                {
                    _voidWhenAnswered = true;
                    voidReader = true;
                    completed = true;
                }
            }
            else if (_price > 0 && !_cashSale && !CardBusy)
            {
                if (_cashCredit >= _price)
                {
                    _cashSale = true;
                    completed = true;
                    if (_sale == Sale.Armed)
                    {
                        _sale = Sale.None;
                        // An open card session is asked to end all the same.
                        voidReader = _sessionOpen;
                    }
                    else if (_sale == Sale.Requested)
                    {
                        // The amount already went out; take the ask back - an approval
                        // that slips through meanwhile is refunded on arrival.
                        _voidWhenAnswered = true;
                        voidReader = true;
                    }
                }
                else if (_sale == Sale.Armed)
                {
                    // Only the rest is asked from the card.
                    _saleAmount = _price - _cashCredit;
                }
            }
        }
        Notice?.Invoke($"Cash: a {value:0.00} bill was taken. Cash credit is now {credit:0.00}.");
        if (refundCard)
        {
            Notice?.Invoke("A card approved at the same moment bills paid the price was refunded (D,END,-1); the sale was charged from the bills.");
        }
        if (voidReader || refundCard)
        {
            // Sent outside _gate. A failed send is ignored, because the cash sale is complete
            // either way.
            try { Send(refundCard ? "D,END,-1" : "D,REQ,-1"); }
            catch (InvalidOperationException) { }
        }
        if (completed)
        {
            SessionApproved?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A bill acceptor line. When no bill command is waiting for it, its data is kept for
    /// the next poll rather than dropped.
    /// </summary>
    private void HandleBillReply(string line)
    {
        if (_pendingBill?.Invoke(line) == true)
        {
            return;
        }
        // Strips the two-character prefix. "p,ACK" leaves "ACK", which has odd length and so
        // decodes to no bytes and is not queued.
        var data = line.Length > 2 ? line[2..].Trim() : "";
        if (Hex(data).Length > 0)
        {
            Trace?.Invoke("  (bill acceptor data with no command waiting for it - handled at the next poll)");
            _strayBillData.Enqueue(data);
        }
    }

    /// <summary>
    /// Arms a new price and returns whether the cash credit already covers it.
    /// </summary>
    private bool ArmPrice(decimal amount)
    {
        // ArmPrice is called under _gate. Worked numbers: credit 3.00 and price 5.00 send 2.00 to
        // the card; credit 6.00 makes it a cash sale. With bills off, the whole amount goes to the
        // card and credit is left untouched.
        _price = amount;
        _cashSale = false;
        if (!_billsEnabled || _cashCredit <= 0)
        {
            _saleAmount = amount;
            return false;
        }
        if (_cashCredit >= amount)
        {
            _cashSale = true;
            return true;
        }
        // Only the shortfall goes to the card reader.
        _saleAmount = amount - _cashCredit;
        return false;
    }

    /// <summary>
    /// Charges the cash-paid part of a partly cash sale out of the credit - the price was
    /// short by <c>price - saleAmount</c> and the card paid the rest.
    /// </summary>
    private void SpendCashPart()
    {
        // Worked numbers: price 5.00 and sale amount 2.00 take 3.00 from the credit. Credit never
        // goes below 0. A sale the card paid in full spends nothing.
        if (_price > _saleAmount)
        {
            _cashCredit = Math.Max(0, _cashCredit - (_price - _saleAmount));
        }
        _price = 0m;
    }

    /// <summary>
    /// Stops collecting cash for the current sale; cash already taken stays as credit.
    /// Returns the line for the booth log when credit is kept.
    /// </summary>
    private string? StopAskingForCash()
    {
        _price = 0m;
        _cashSale = false;
        _stackingForSale = false;
        return _billsEnabled && _cashCredit > 0
            ? $"Cash credit of {_cashCredit:0.00} is kept on the booth for the next guest (no change is given)."
            : null;
    }

    private string? BillCommand(string command)
    {
        string? reply = null;
        // Only the setup and poll commands expect data in their reply.
        var wantsData = command == "R,31" || command == "R,33";
        lock (_billLock)
        {
            using var got = new ManualResetEventSlim(false);
            _pendingBill = line =>
            {
                var data = line.Length > 2 ? line[2..].Trim() : "";
                // Only the first reply is taken. For a command that expects none, a line that
                // carries data is refused, and HandleBillReply queues it for the next poll.
                if (reply is not null || (!wantsData && Hex(data).Length > 0))
                {
                    // Data that no status command asked for must not count as the reply.
                    return false;
                }
                reply = data;
                got.Set();
                return true;
            };
            try
            {
                Send(command);
                got.Wait(BillReplyTimeout);
                return reply;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            finally
            {
                _pendingBill = null;
            }
        }
    }

    private static byte[] Hex(string? reply)
    {
        if (string.IsNullOrEmpty(reply))
        {
            return Array.Empty<byte>();
        }
        var text = reply.Replace(" ", "", StringComparison.Ordinal);
        try
        {
            // Spaces are removed first, so "80 91" gives two bytes. Odd-length or non-hex text
            // gives an empty array.
            return text.Length % 2 == 0 ? Convert.FromHexString(text) : Array.Empty<byte>();
        }
        catch (FormatException)
        {
            return Array.Empty<byte>();
        }
    }

    internal sealed record BillSetup(int Level, string Country, decimal[] Values, bool Escrow);

    /// <summary>Parses the acceptor's setup reply: level, country code, scaling factor,
    /// decimal places, the escrow flag at byte 10 and one byte per bill type from byte 11.</summary>
    internal static BillSetup? ParseBillSetup(byte[] b)
    {
        if (b.Length < 12)
        {
            return null;
        }
        // Worked numbers: scaling bytes 0x00,0x64 give 100, and two decimal places give 100 as the
        // divisor, so a bill byte of 5 is 5 × 100 / 100 = 5.00.
        var scaling = (b[3] << 8) | b[4];
        decimal decimals = 1;
        for (var i = 0; i < b[5]; i++)
        {
            decimals *= 10;
        }
        var values = new decimal[16];
        // When the reply has fewer than 16 bill bytes, the rest stay 0, which means undefined.
        for (var v = 0; v < 16 && 11 + v < b.Length; v++)
        {
            values[v] = (b[11 + v] * scaling) / decimals;
        }
        return new BillSetup(b[0], $"{b[1]:X2}{b[2]:X2}", values, b[10] == 0xFF);
    }

    /// <summary>The 16-bit acceptance mask for the poll-enable command: every defined
    /// denomination up to and including <paramref name="largest"/>.</summary>
    internal static int BillMask(decimal[] values, decimal largest)
    {
        var mask = 0;
        for (var i = 0; i < values.Length; i++)
        {
            // Worked numbers: values 1, 2, 5, 10, 20, 50 with a largest bill of 20 give bits 0 to
            // 4, which is 0x001F.
            if (values[i] > 0 && values[i] <= largest)
            {
                mask |= 1 << i;
            }
        }
        return mask;
    }

    private static string? BillFault(byte b) => b switch
    {
        0x01 => "motor fault",
        0x02 => "sensor fault",
        0x04 => "memory checksum error",
        0x05 => "bill jammed",
        0x07 => "a bill was removed",
        0x08 => "cash box out of position",
        0x0C => "possible removal of a credited bill (tampering)",
        _ => null,
    };

    /// <summary>
    /// Whether the reader is a Castles unit (the "Reader" setting is "castles").
    /// </summary>
    internal bool Castles { get; set; }

    /// <summary>
    /// The MDB feature level set on the bridge while the reader comes up. Null leaves
    /// the bridge as it is configured.
    /// </summary>
    internal int? BridgeMdbLevel { get; set; }

    /// <summary>
    /// The largest MDB session amount: 65535 at two decimal places.
    /// </summary>
    public static readonly decimal MaximumAmount = 65535 / 100m;

    /// <summary>
    /// How long a sale may be held: 30 seconds.
    /// </summary>
    public TimeSpan? MaximumSaleHold => TimeSpan.FromSeconds(30);

    /// <summary>Messages for the operator.</summary>
    public event Action<string>? Notice;

    /// <summary>Raised when the reader presents a card while a session is waiting.</summary>
    public event EventHandler? CardPresented;

    /// <summary>Raised when the currently armed amount has been approved and can be vended.</summary>
    public event EventHandler? SessionApproved;

    /// <summary>Raised when a requested amount was declined or the reader had to be stopped.</summary>
    public event EventHandler? SessionDeclined;

    /// <summary>Raw dialogue with the reader, for the booth log. Null by default.</summary>
    public event Action<string>? Trace;
    /// <summary>
    /// _busLock covers a whole command turn, _gate the sale state, and _received the receive buffer
    /// and line order. _busLock is always taken before _gate.
    /// </summary>
    private readonly object _busLock = new();
    private readonly StringBuilder _received = new();
    private readonly object _gate = new();

    /// <summary>
    /// How long a new session on a Castles reader waits for an earlier price request to
    /// be answered.
    /// </summary>
    internal TimeSpan UnansweredCancelWait { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Set by the bridge's "d,STATUS,INIT".</summary>
    private readonly ManualResetEventSlim _bridgeSetUp = new(false);

    /// <summary>
    /// A Castles reader that turns the price down within this time after it went out had
    /// no card to charge yet; the price stays armed for its next session.
    /// </summary>
    internal TimeSpan CastlesResetWindow { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Without the bridge's announcement, a Castles reader's idle counts as ready only
    /// this long after the bring-up started.
    /// </summary>
    private static readonly TimeSpan CastlesSetupGrace = TimeSpan.FromSeconds(8);

    private readonly ManualResetEventSlim _readerIdle = new(false);
    private readonly ManualResetEventSlim _readerOff = new(false);
    private readonly Queue<string> _history = new();
    private readonly object _writeLock = new();
    private DateTime _lastWriteUtc = DateTime.MinValue;
    private readonly string _portName;
    private string _productId;
    private string _masterMode;
    private bool _alwaysInService;
    private int? _responseTimeoutMs;
    private volatile bool _priceFirst;
    private bool _stackingForSale;
    private bool _scaleNoticeGiven;

    /// <summary>The bridge's serial port.</summary>
    private readonly SerialPort _port;
    private bool _portOpen;
    private bool _inService;
    /// <summary>
    /// None moves to Armed when the price is known but not sent, to Requested after D,REQ, to
    /// Approved after an approving RESULT, and back to None on charge, refund or cancel.
    /// </summary>
    private enum Sale { None, Armed, Requested, Approved }
    private Sale _sale;
    private decimal _saleAmount;
    private bool _voidWhenAnswered;
    private DateTime _requestedAtUtc;
    private bool _vendSeen;
    private bool _requestedBeforeTap;
    private volatile bool _disposed;
    /// <summary>
    /// Bumped by every begin, close and release. A stale attempt sees a different value and backs
    /// off.
    /// </summary>
    private long _sessionGeneration;
    private bool _beginPending;
    private long _lastReceivedTicks;
    private long _unansweredSinceTicks;
    private bool _sessionOpen;
    private bool _castlesCardReported;
    private volatile bool _disposing;
    private volatile string? _lastBusError;
    private volatile Action<string>? _pendingAsk;
    private static readonly TimeSpan BillPollInterval = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan LateTapGrace = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan CommandGap = TimeSpan.FromMilliseconds(60);
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(6);
    private static readonly object SharedLock = new();
    private static QibixxPaymentProvider? _shared;
    private static string? _sharedKey;

    public QibixxPaymentProvider(IReadOnlyDictionary<string, string>? settings = null)
    {
        _portName = Setting(settings, PortKey, "COM3");
        _productId = Setting(settings, ProductKey, "1");
        _masterMode = Setting(settings, ModeKey, "2");
        _alwaysInService = Setting(settings, AvailabilityKey, "session").Equals("always", StringComparison.OrdinalIgnoreCase);
        _responseTimeoutMs = ResponseTimeout(settings);
        Castles = IsCastles(settings);
        BridgeMdbLevel = MdbLevel(settings);
        ReadBillSettings(settings);
        _port = new SerialPort(_portName, 115200, Parity.None, 8, StopBits.One)
        {
            NewLine = "\n",
            ReadTimeout = 2000,
            WriteTimeout = 2000,
            DtrEnable = true
        };
        _port.DataReceived += OnDataReceived;
    }

    /// <summary>Settings key for the reader make; "castles" selects the Castles flow.</summary>
    public const string ReaderKey = "Reader";

    /// <summary>Settings key for the MDB feature level set on the bridge (2 or 3).</summary>
    public const string MdbLevelKey = "MdbLevel";

    /// <summary>Settings key for the bridge's serial port (default COM3).</summary>
    public const string PortKey = "Port";

    /// <summary>Settings key for the product id sent with each request and charge
    /// (default 1).</summary>
    public const string ProductKey = "ProductId";

    /// <summary>Settings key for the bridge mode, sent as D,&lt;mode&gt; (default 2).</summary>
    public const string ModeKey = "MasterMode";

    /// <summary>Settings key for when the reader is in service: "session" (the default)
    /// takes it out of service after each sale, "always" leaves it in service.</summary>
    public const string AvailabilityKey = "ReaderAvailable";

    /// <summary>Settings key for the bridge's response timeout in ms (10-1000).</summary>
    public const string ResponseTimeoutKey = "ResponseTimeoutMs";

    private static bool IsCastles(IReadOnlyDictionary<string, string>? settings)
        => Setting(settings, ReaderKey, "").Equals("castles", StringComparison.OrdinalIgnoreCase);

    private static int? MdbLevel(IReadOnlyDictionary<string, string>? settings) => Setting(settings, MdbLevelKey, "") switch
    {
        "2" => 2,
        "3" => 3,
        _ => null,
    };

    private static int? ResponseTimeout(IReadOnlyDictionary<string, string>? settings)
    {
        // A value outside 10 to 1000 is not sent at all.
        return int.TryParse(Setting(settings, ResponseTimeoutKey, ""), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var timeoutMs) && timeoutMs >= 10 && timeoutMs <= 1000
            ? timeoutMs : null;
    }

    private static string Setting(IReadOnlyDictionary<string, string>? settings, string key, string fallback)
    {
        if (settings is null)
        {
            return fallback;
        }
        foreach (var pair in settings)
        {
            // Keys match case-insensitively and blank values are skipped. The first match wins,
            // trimmed.
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(pair.Value))
            {
                return pair.Value.Trim();
            }
        }
        return fallback;
    }

    public void Connect()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_busLock)
        {
            ConnectCore();
        }
    }

    public void EnableCashless()
        => EnableCashless(null);

    /// <summary>
    /// <paramref name="abandoned"/> is checked while the reader is coming up; once it
    /// returns true the bring-up stops and the reader is stood down.
    /// </summary>
    private void EnableCashless(Func<bool>? abandoned)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_busLock)
        {
            EnableCashlessCore(abandoned);
        }
    }

    private void EnableCashlessCore(Func<bool>? abandoned = null)
    {
        ConnectCore();
        // Already in service: nothing is sent.
        if (_inService)
        {
            return;
        }
        _readerIdle.Reset();
        _bridgeSetUp.Reset();
        _priceFirst = false;

        if (_responseTimeoutMs is { } timeoutMs)
        {
            Send("F,RESPTIMEOUT," + timeoutMs.ToString(CultureInfo.InvariantCulture));
        }
        if (BridgeMdbLevel is { } bridgeLevel)
        {
            // Set before the bridge goes into service, so the reader comes up with it.
            Send("D,SETCONF,vmc-feature-level=" + bridgeLevel.ToString(CultureInfo.InvariantCulture));
        }
        // Snapshot used by the silence check below.
        var bytesAtStart = Interlocked.Read(ref _lastReceivedTicks);
        var bringUpStarted = DateTime.UtcNow;
        Send("D," + _masterMode);
        var deadline = DateTime.UtcNow + StartupTimeout;
        var nextRetry = DateTime.MinValue;
        var retried = false;
        while (DateTime.UtcNow < deadline)
        {
            if (Castles && !retried && _bridgeSetUp.IsSet)
            {
                // The bridge announced itself: enable the reader once more and wait for
                // the idle that follows.
                retried = true;
                _readerIdle.Reset();
                Send("D,READER,1");
            }
            // Castles before the bridge announced itself: the reader is ready only if no
            // announcement arrives in this 250 ms, at least eight seconds have passed since
            // bring-up started, and the reader is idle.
            var ready = !Castles || retried
                ? _readerIdle.Wait(250)
                : !_bridgeSetUp.Wait(250) && DateTime.UtcNow - bringUpStarted > CastlesSetupGrace && _readerIdle.Wait(250);
            if (ready)
            {
                // Whether the reader takes the price before a card is read once, up front.
                _priceFirst = Castles && _masterMode == "2" && ReaderTakesPriceFirst() && BridgeMdbLevel != 2;
                if (Castles) { Trace?.Invoke(_priceFirst ? "  (sales start with the price)" : "  (sales start with the card session)"); }
                _inService = true;
                return;
            }
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(QibixxPaymentProvider));
            }
            if (abandoned is not null && abandoned())
            {
                if (!_alwaysInService)
                {
                    StandDownQuietly();
                }
                throw new OperationCanceledException("The payment session was closed while the reader was coming up.");
            }

            // Not one line received since bring-up started, for over six seconds.
            if (Interlocked.Read(ref _lastReceivedTicks) == bytesAtStart
                && DateTime.UtcNow - bringUpStarted > SilenceLimit)
            {
                StandDownQuietly();
                throw new InvalidOperationException(
                    $"The card reader's MDB bridge on {_portName} is not answering. " +
                    "The terminal may still show \"Select a product\" or stay in service. " +
                    "Unplug the bridge's USB cable, wait ten seconds, and plug it back in, then run the booth again.");
            }

            // Repeat the mode and the reader enable every two seconds; a Castles reader
            // that is already idle is left alone after the first time.
            var firstRetry = nextRetry == DateTime.MinValue;
            // nextRetry only moves when the commands are sent. A Castles reader that is already
            // idle therefore gets no further repeats after the first.
            if (DateTime.UtcNow >= nextRetry)
            {
                if (firstRetry || !Castles || !_readerIdle.IsSet)
                {
                    Send("D," + _masterMode);
                    Send("D,READER,1");
                    nextRetry = DateTime.UtcNow + TimeSpan.FromSeconds(2);
                }
            }
        }

        StandDownQuietly();
        throw new InvalidOperationException(
            $"The card reader on {_portName} did not come ready within {StartupTimeout.TotalSeconds:0}s. " +
            $"The bridge answered: {LastLines()}. Check the reader is powered and cabled to the MDB bus.");
    }

    /// <summary>
    /// Takes the bridge out of service and leaves the bus to the card reader.
    /// </summary>
    public void TakeOutOfService()
    {
        if (_disposed)
        {
            return;
        }
        lock (_busLock)
        {
            TakeOutOfServiceCore();
        }
    }

    private void TakeOutOfServiceCore()
    {
        if (!_portOpen || !_inService)
        {
            return;
        }
        StandDownQuietly();
    }

    private void StandDownQuietly()
    {
        try { StandDownCore(force: false); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Stands the bridge down: refunds a sale that was approved but not charged, cancels
    /// a pending request and sends D,0. Returns whether the bridge confirmed the reader is
    /// out of service. <paramref name="force"/> widens the wait for that confirmation.
    /// </summary>
    private bool StandDownCore(bool force)
    {
        const int ReaderWaitSeconds = 3;
        bool hadSession;
        string? refundCommand = null;
        lock (_gate)
        {
            // With a card session open, or a price out before a tap, the reader gets up to two
            // seconds to go idle after the cancel before D,0.
            hadSession = _sessionOpen ||
                         (_sale == Sale.Requested && _requestedBeforeTap);
            if (_sale == Sale.Approved)
            {
                refundCommand = "D,END,-1";
                _sale = Sale.None;
            }
            else if (_sale == Sale.Requested)
            {
                _voidWhenAnswered = true;
            }
            else if (_sale == Sale.Armed)
            {
                _sale = Sale.None;
            }
        }
        _inService = false;
        _readerOff.Reset();
        _readerIdle.Reset();
        if (refundCommand is not null)
        {
            Notice?.Invoke("An approved card payment was refunded (D,END,-1) because the booth stopped before serving it.");
            Send(refundCommand);
            // Reset after the wait so the later waits only see a fresh idle.
            _readerIdle.Wait(TimeSpan.FromSeconds(2));
            _readerIdle.Reset();
        }
        Send("D,REQ,-1");
        if (hadSession)
        {
            _readerIdle.Wait(TimeSpan.FromSeconds(2));
        }
        // The bridge's "d,STATUS,OFF" answer to D,0 is what confirms the stand-down.
        Send("D,0");
        // Four seconds when disposing, three otherwise.
        var offArrived = _readerOff.Wait(TimeSpan.FromSeconds(force ? 4 : ReaderWaitSeconds));
        if (!offArrived)
        {
            Trace?.Invoke("  (the bridge did not confirm the reader is out of service)");
        }
        _readerIdle.Reset();
        lock (_gate)
        {
            _sessionOpen = false;
            // Without the confirmation, the request stays Requested with _voidWhenAnswered set, so
            // a late approval is still refunded.
            if (offArrived && _sale == Sale.Requested)
            {
                _sale = Sale.None;
            }
        }
        return offArrived;
    }

    private bool ReaderTakesPriceFirst()
    {
        string? reply = null;
        using var got = new ManualResetEventSlim(false);
        _pendingAsk = line =>
        {
            if (reply is null && line.Contains(",#,", StringComparison.Ordinal))
            {
                reply = line;
                got.Set();
            }
        };
        try
        {
            Send("D,STATUS");
            got.Wait(TimeSpan.FromSeconds(1.5));
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        finally
        {
            _pendingAsk = null;
        }
        // The fields after "#" are level, currency, scale factor, decimals, response time, options
        // and an optional seventh field.
        var fields = reply?.Split(',').Select(f => f.Trim())
            .SkipWhile(f => f != "#").Skip(1).ToArray();
        // With fewer than six fields after "#", price first is assumed.
        if (fields is null || fields.Length < 6)
        {
            Trace?.Invoke("  (the bridge did not report the reader's setup - the bridge says nothing about price first)");
            return true;
        }
        // A seventh field reports price first directly; without it, level 3 means price first.
        var priceFirst = fields.Length > 6 ? fields[6] == "1" : fields[0] == "3";
        Trace?.Invoke($"  (reader setup: MDB level {fields[0]}, currency {fields[1]}, scale factor {fields[2]}, {fields[3]} decimals, response time {fields[4]}s, options {fields[5]}, "
            + (fields.Length > 6 ? "always idle " + fields[6] : "always idle not reported")
            + " - " + (priceFirst ? "the bridge offers price first)" : "card first)"));
        // Any scale other than 1, or decimals other than 2, triggers the check below.
        if (fields[2] != "1" || fields[3] != "2")
        {
            if (!_scaleNoticeGiven)
            {
                // Given once for the connection's life.
                _scaleNoticeGiven = true;
                Notice?.Invoke(
                    $"The card reader reports scale factor {fields[2]} and {fields[3]} decimal places; " +
                    "the booth expects 1 and 2. Check the reader's MDB currency settings if amounts look wrong.");
            }
        }
        return priceFirst;
    }

    private string LastLines()
    {
        lock (_history)
        {
            return _history.Count == 0 ? "nothing at all" : string.Join(" | ", _history);
        }
    }

    public async Task BeginSessionAsync(decimal amount, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Zero is refused as well. Anything above 655.35 is refused because it cannot be carried
        // over MDB.
        if (amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), amount, "A payment session needs a positive amount.");
        }
        if (amount > MaximumAmount)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), amount,
                $"MDB carries at most {MaximumAmount} at two decimal places, so this cannot be charged over the bus.");
        }
        long generation;
        lock (_gate)
        {
            generation = ++_sessionGeneration;
            // While this is set, a card that arrives during bring-up is neither released nor
            // ignored.
            _beginPending = true;
            _castlesCardReported = false;
        }
        // Any later BeginSessionAsync, CloseSessionAsync or Release bumps the generation, which
        // abandons this attempt.
        bool Abandoned() { lock (_gate) { return _sessionGeneration != generation; } }
        try
        {
            await Task.Run(() => EnableCashless(Abandoned), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && Abandoned())
        {
            // A superseding call is in charge; this attempt no longer owns begin-pending.
            ClearPending(generation);
            return;
        }
        catch
        {
            ClearPending(generation);
            throw;
        }

        // On a Castles reader, give an earlier price request time to be answered before
        // the new price is armed.
        var giveUpAt = DateTime.UtcNow + UnansweredCancelWait;
        // Waits at most UnansweredCancelWait (10 s by default), checking every 100 ms.
        while (Castles && DateTime.UtcNow < giveUpAt)
        {
            lock (_gate)
            {
                if (_sale != Sale.Requested) { break; }
            }
            if (Abandoned()) { ClearPending(generation); return; }
            await Task.Delay(100).ConfigureAwait(false);
        }

        bool paidInCash;
        bool requestNow;
        lock (_gate)
        {
            // Checked again under _gate, because a newer call may have started during the awaits.
            if (_sessionGeneration != generation)
            {
                // A newer BeginSessionAsync is in charge; it sends its own request.
                return;
            }
            // When an earlier request is still out, the new price is stored as Armed over it and
            // is not sent. That earlier answer then finds the sale Armed and takes the late-answer
            // branch, where an approval is refunded. The new price goes out with the next card
            // session.
            var stillPending = _sale == Sale.Requested;
            _beginPending = false;
            // A void left over from the last session must not swallow this session's answer.
            _voidWhenAnswered = false;
            paidInCash = ArmPrice(amount);
            _sale = paidInCash ? Sale.None : Sale.Armed;
            // The amount goes out now when a session is open or the reader takes the
            // price first; otherwise it goes out when a card is presented.
            requestNow = !paidInCash && !stillPending && (_sessionOpen || _priceFirst);
        }
        EnsureBillLoop();
        if (paidInCash)
        {
            // No card sale to run at all: cash paid the whole price.
            _ = Task.Run(() => SessionApproved?.Invoke(this, EventArgs.Empty));
        }
        else if (requestNow)
        {
            RequestArmedAmount();
        }
    }

    private void ClearPending(long generation)
    {
        lock (_gate)
        {
            if (_sessionGeneration == generation)
            {
                _beginPending = false;
            }
        }
    }

    /// <summary>
    /// Sends the armed amount to the reader, unless no amount is armed. Must not be called
    /// while holding <see cref="_gate"/>.
    /// </summary>
    private void RequestArmedAmount(bool resend = false)
    {
        decimal amount;
        lock (_gate)
        {
            if (_sale != Sale.Armed)
            {
                return;
            }
            amount = _saleAmount;
            _sale = Sale.Requested;
            _requestedAtUtc = DateTime.UtcNow;
            // While _vendSeen is false, a d,ERR within two seconds is read as "no session" and
            // re-arms the price.
            _vendSeen = resend;
            // A request sent before any card session does not make CardBusy true, so bills can
            // still pay for it.
            _requestedBeforeTap = !_sessionOpen;
        }
        try
        {
            // For example, 2.5 with product 1 goes out as "D,REQ,2.50,1". The format is invariant
            // so a comma decimal separator never reaches the bus.
            Send("D,REQ," + amount.ToString("0.00", CultureInfo.InvariantCulture) + "," + _productId);
        }
        catch (InvalidOperationException)
        {
            // Leave the price armed so a new session can ask for it.
            lock (_gate)
            {
                if (_sale == Sale.Requested)
                {
                    _sale = Sale.Armed;
                }
            }
            throw;
        }
    }

    public async Task<bool> ConfirmVendAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return await Task.Run(() =>
        {
            // The whole approval-to-END window is one bus turn: a command from another caller
            // landing between them would answer against state this turn has not finished.
            lock (_busLock)
            {
        var cashOnly = false;
        bool approved;
        decimal creditLeft;
        lock (_gate)
        {
            cashOnly = _cashSale;
            if (cashOnly)
            {
                _cashSale = false;
                // Worked numbers: credit 6.00 and price 5.00 leave 1.00 for the next guest.
                _cashCredit -= _price;
                _price = 0m;
            }
            approved = !cashOnly && _sale == Sale.Approved;
            if (approved)
            {
                _sale = Sale.None;
                SpendCashPart();
            }
            creditLeft = _cashCredit;
        }

        if (cashOnly)
        {
            Trace?.Invoke($"  (cash sale charged; cash credit left {creditLeft:0.00})");
            if (creditLeft > 0)
            {
                Notice?.Invoke($"Cash credit of {creditLeft:0.00} is left on the booth for the next guest (no change is given).");
            }
            if (!_alwaysInService && !_disposed)
            {
                TakeOutOfServiceCore();
            }
            return true;
        }

        if (!approved)
        {
            Trace?.Invoke("  (nothing approved to charge)");
            return false;
        }

        // Charge, then wait for the reader to come back to idle.
        _readerIdle.Reset();
        Send("D,END," + _productId);
        if (!_readerIdle.Wait(TimeSpan.FromSeconds(3)))
        {
            Trace?.Invoke("  (the terminal did not report the sale finished)");
        }
        if (!_alwaysInService && !_disposed)
        {
            TakeOutOfServiceCore();
        }
        return true;
            } // lock (_busLock)
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Closes the payment session. A sale already approved by the reader is refunded, a
    /// pending price request is cancelled and a late approval for it is refunded on
    /// arrival. Unless the reader stays in service, it is taken out of service afterwards,
    /// after a grace time when a card may still be authorising.
    /// </summary>
    public Task CloseSessionAsync(CancellationToken ct = default)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }
        long generation;
        string? command = null;
        bool mayStillBeAuthorizing = false;
        string? creditMessage;
        lock (_gate)
        {
            generation = ++_sessionGeneration;
            _beginPending = false;
            creditMessage = StopAskingForCash();
            switch (_sale)
            {
                case Sale.Armed:
                    _sale = Sale.None;
                    mayStillBeAuthorizing = true;
                    break;
                case Sale.Requested:
                    // The reader may be authorising; a late approval is refunded.
                    _voidWhenAnswered = true;
                    command = "D,REQ,-1";
                    mayStillBeAuthorizing = true;
                    break;
                case Sale.Approved:
                    // The money is on the reader; D,END,-1 ends the session without a vend.
                    _sale = Sale.None;
                    command = "D,END,-1";
                    break;
            }
        }

        if (creditMessage is not null)
        {
            Notice?.Invoke(creditMessage);
        }
        if (command is not null)
        {
            if (command == "D,END,-1")
            {
                Notice?.Invoke("An approved card payment was refunded (D,END,-1): the session ended before it was charged.");
            }
            try { Send(command); }
            catch (InvalidOperationException) { }
        }

        if (_alwaysInService)
        {
            return Task.CompletedTask;
        }

        // Give a late authorization a moment to finish before taking the bridge offline.
        _ = Task.Run(async () =>
        {
            // The 20-second grace applies only while in service and only when a card may still be
            // authorising.
            if (mayStillBeAuthorizing && _inService)
            {
                await Task.Delay(LateTapGrace).ConfigureAwait(false);
            }
            StandDownIfStill(generation);
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes the bridge out of service after a close, unless a later session began in the
    /// meantime (its generation no longer matches). The check and the stand-down run under
    /// the bus lock, so a new session's enable cannot land between them.
    /// </summary>
    private void StandDownIfStill(long generation)
    {
        if (_disposed) { return; }
        lock (_busLock)
        {
            lock (_gate)
            {
                // A newer session owns the bridge.
                if (_sessionGeneration != generation) { return; }
            }
            try { TakeOutOfServiceCore(); }
            catch (ObjectDisposedException) { }
        }
    }

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
    {
        if (_disposed)
        {
            return Task.FromResult(DeviceReadiness.NotReady("card reader closed"));
        }
        var opening = _lastBusError;
        if (opening is not null)
        {
            return Task.FromResult(DeviceReadiness.NotReady(
                "card reader bridge on " + _portName + ": " + opening));
        }
        // A port the OS has dropped (the USB cable was unplugged) is not open.
        if (_portOpen && !_port.IsOpen)
        {
            return Task.FromResult(DeviceReadiness.NotReady(
                "card reader bridge on " + _portName + " has gone"));
        }
        if (IsSilent)
        {
            return Task.FromResult(DeviceReadiness.NotReady(
                "card reader bridge on " + _portName + " is not answering - unplug its USB cable, wait ten seconds and plug it back in"));
        }
        return Task.FromResult(DeviceReadiness.Ready);
    }

    /// <summary>True while something was sent to the bridge and nothing has come back
    /// for longer than the silence limit.</summary>
    public bool IsSilent
    {
        get
        {
            var sent = Interlocked.Read(ref _unansweredSinceTicks);
            // Zero means nothing is outstanding; a nonzero value is read as the time of the
            // unanswered send. With the six-second limit, a command sent 6.5 s ago with nothing
            // back makes this true.
            return sent != 0 && DateTime.UtcNow.Ticks - sent > SilenceLimit.Ticks;
        }
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Reads what has arrived, cuts it into lines and handles each one, all under the
        // lock so lines are handled in order.
        lock (_received)
        {
            string data;
            try { data = _port.ReadExisting(); }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or TimeoutException)
            {
                return;
            }
            var lines = new List<string>();
            _received.Append(data);
            var text = _received.ToString();
            int newline;
            // A partial line after the last newline stays in the buffer for the next event.
            while ((newline = text.IndexOf('\n')) >= 0)
            {
                lines.Add(text[..newline].Trim('\r', ' '));
                text = text[(newline + 1)..];
            }
            _received.Clear();
            _received.Append(text);

            foreach (var line in lines.Where(l => l.Length > 0))
            {
                Handle(line);
            }
        }
    }

    private void Handle(string line)
    {
        // "p," lines belong to the bill acceptor.
        if (line.StartsWith("p,", StringComparison.OrdinalIgnoreCase))
        {
            if (!line.Equals("p,ACK", StringComparison.OrdinalIgnoreCase))
            {
                Trace?.Invoke("< " + line);
            }
            Interlocked.Exchange(ref _lastReceivedTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _unansweredSinceTicks, 0);
            HandleBillReply(line);
            return;
        }
        Trace?.Invoke("< " + line);
        Interlocked.Exchange(ref _lastReceivedTicks, DateTime.UtcNow.Ticks);
        Interlocked.Exchange(ref _unansweredSinceTicks, 0);
        _pendingAsk?.Invoke(line);
        // Only the last eight lines are kept, for error messages.
        lock (_history) { _history.Enqueue(line); while (_history.Count > 8) { _history.Dequeue(); } }
        // The reader's setup report moves no session state.
        if (line.Contains(",#,", StringComparison.Ordinal))
        {
            return;
        }
        if (line.StartsWith("d,STATUS,OFF", StringComparison.OrdinalIgnoreCase))
        {
            // The answer to D,0: the reader is out of service.
            _readerOff.Set();
            lock (_gate) { _sessionOpen = false; }
            return;
        }
        // The bridge's own announcement that its side is running.
        if (line.StartsWith("d,STATUS,INIT", StringComparison.OrdinalIgnoreCase))
        {
            _bridgeSetUp.Set();
            if (Castles)
            {
                lock (_gate) { _sessionOpen = false; }
            }
            return;
        }
        // The reader is idle: any card session has ended.
        if (line.StartsWith("d,STATUS,IDLE", StringComparison.OrdinalIgnoreCase))
        {
            _readerIdle.Set();
            var declined = false;
            var approved = false;
            var answerPrice = false;
            var termtimeout = false;
            lock (_gate)
            {
                _sessionOpen = false;
                if (_sale == Sale.Requested && Castles)
                {
                    // A Castles reader goes idle while the price is still out; its answer
                    // follows.
                    answerPrice = true;
                }
                else if (_sale == Sale.Requested)
                {
                    declined = true;
                    termtimeout = !_voidWhenAnswered;
                    _sale = termtimeout ? Sale.Armed : Sale.None;
                    _voidWhenAnswered = false;
                }
                else if (_sale == Sale.Approved)
                {
                    approved = true;
                    _sale = Sale.None;
                }
            }
            if (answerPrice)
            {
                Trace?.Invoke("  (idle while the price is out - waiting for the terminal's answer)");
            }
            if (declined && termtimeout)
            {
                Trace?.Invoke("  (the terminal ended the sale without an answer - treated as declined)");
                SessionDeclined?.Invoke(this, EventArgs.Empty);
            }
            if (approved)
            {
                Notice?.Invoke("The card terminal closed an approved sale the booth had not charged yet (its vend timeout). Check the card terminal's portal for this transaction.");
            }
            return;
        }

        if (line.StartsWith("d,STATUS,VEND", StringComparison.OrdinalIgnoreCase))
        {
            lock (_gate) { _vendSeen = true; }
            return;
        }
        if (line.StartsWith("d,ERR", StringComparison.OrdinalIgnoreCase))
        {
            lock (_gate)
            {
                // All four conditions must hold: the price is still out, no VEND was seen, it was
                // not voided, and under two seconds have passed. A later d,ERR leaves the sale as
                // it is.
                if (_sale == Sale.Requested && !_vendSeen
                    && !_voidWhenAnswered
                    && DateTime.UtcNow - _requestedAtUtc < TimeSpan.FromSeconds(2))
                {
                    // The answer came straight back: the reader has nothing to authorise
                    // the amount against.
                    _sale = Sale.Armed;
                    _sessionOpen = false;
                    Trace?.Invoke(_requestedBeforeTap
                        ? "  (the reader would not take the price before a card - waiting for a tap)"
                        : "  (the price was refused - no session to charge; waiting for a tap)");
                }
            }
            return;
        }

        // A card opens a session: an armed price is sent now, and a card nobody asked
        // for is released.
        if (line.StartsWith("d,STATUS,CREDIT", StringComparison.OrdinalIgnoreCase))
        {
            // A card session also counts as the reader being up during bring-up.
            _readerIdle.Set();
            var announceCard = false;
            var resend = false;
            Sale sale;
            bool beginPending;
            lock (_gate)
            {
                _sessionOpen = true;
                // A card also counts as wanted while a bring-up is still running (_beginPending).
                // On Castles, CardPresented is raised only once per session; BeginSessionAsync
                // clears the flag.
                announceCard = _sale != Sale.None || _beginPending;
                if (announceCard && Castles)
                {
                    announceCard = !_castlesCardReported;
                    _castlesCardReported = true;
                }
                // The reader opened a session for a price that went out before the tap. The price
                // is sent again with resend set, which marks a vend as seen, so a quick d,ERR
                // after the resend does not re-arm it a second time.
                if (_sale == Sale.Requested && _requestedBeforeTap && !_voidWhenAnswered)
                {
                    Trace?.Invoke("  (the reader opened a session for the price - sending it again)");
                    _sale = Sale.Armed;
                    resend = true;
                }
                sale = _sale;
                beginPending = _beginPending;
            }
            if (announceCard)
            {
                CardPresented?.Invoke(this, EventArgs.Empty);
            }
            if (sale == Sale.Armed)
            {
                try
                {
                    RequestArmedAmount(resend);
                }
                catch (InvalidOperationException)
                {
                    // The amount stays armed for the next session.
                }
            }
            else if (sale == Sale.None && !beginPending)
            {
                // A card is down but no session is wanted: release it.
                Trace?.Invoke("  (no amount armed - releasing the reader)");
                if (!Castles)
                {
                    Notice?.Invoke("A card was presented while the booth was not asking for payment; it was released without a charge.");
                }
                try { Send("D,REQ,-1"); } catch (InvalidOperationException) { }
            }
            return;
        }

        // d,STATUS,RESULT,<1 approved>,<amount> - approved or declined for the amount just sent.
        var parts = line.Split(',');
        // Any other line moves no state.
        if (parts.Length < 3) { return; }
        if (!parts[0].Equals("d", StringComparison.OrdinalIgnoreCase)) { return; }
        if (!parts[1].Equals("STATUS", StringComparison.OrdinalIgnoreCase)) { return; }
        if (!parts[2].Equals("RESULT", StringComparison.OrdinalIgnoreCase)) { return; }
        // Only "1" means approved.
        var approvedByReader = parts.Length > 3 && parts[3].Trim() == "1";
        // The amount is optional; an unparsable value counts as none.
        decimal? approvedAmount = parts.Length > 4 && decimal.TryParse(
            parts[4].Trim(),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var boughtAmount)
            ? boughtAmount
            : null;
        var sessionDone = false;
        var refund = false;
        string? amountMessage = null;
        TimeSpan? turnedDownAfter = null;
        lock (_gate)
        {
            // Castles only. A refusal that comes back within CastlesResetWindow of the D,REQ had
            // no card behind it, so the price goes back to Armed and is sent again on the next
            // card session. With the default 3 s window, a refusal after 1.2 s re-arms the price;
            // one after 3.5 s is a decline.
            if (_sale == Sale.Requested && !_voidWhenAnswered && !approvedByReader
                && Castles && DateTime.UtcNow - _requestedAtUtc < CastlesResetWindow)
            {
                // Turned down too soon for a card: the price stays armed.
                turnedDownAfter = DateTime.UtcNow - _requestedAtUtc;
                _sale = Sale.Armed;
                _sessionOpen = false;
            }
            else if (_sale == Sale.Requested && !_voidWhenAnswered)
            {
                sessionDone = true;
                // 655.35 and 65535 carry no usable amount.
                var noAmount = approvedAmount is { } raw && (raw == MaximumAmount || raw == 65535m);
                // An approval of ten times the amount or more points at a scale-factor
                // mix-up: it is refunded and treated as declined.
                if (approvedByReader && !noAmount && approvedAmount >= _saleAmount * 10m)
                {
                    amountMessage =
                        $"The card reader approved {approvedAmount:0.00} for a {_saleAmount:0.00} sale. " +
                        "It was refunded (D,END,-1) and treated as declined. " +
                        "Check the reader's MDB scale factor and decimal places.";
                    approvedByReader = false;
                    refund = true;
                }
                else if (approvedByReader && !noAmount && approvedAmount is { } reported && reported != _saleAmount)
                {
                    amountMessage = $"The card reader approved {reported:0.00} for a {_saleAmount:0.00} sale " +
                        "(its own surcharge or discount, or a currency setting).";
                }
                _sale = approvedByReader ? Sale.Approved : Sale.None;
            }
            else
            {
                // An answer after the booth had let go: an approval is refunded.
                refund = approvedByReader;
                if (_sale == Sale.Requested)
                {
                    _sale = Sale.None;
                }
                _voidWhenAnswered = false;
            }
        }
        if (turnedDownAfter is { } after)
        {
            Trace?.Invoke($"  (the terminal turned the price down {after.TotalSeconds:0.0}s after it went out, too soon for a card - waiting for its next session)");
            return;
        }
        if (amountMessage is not null)
        {
            Trace?.Invoke("  (" + amountMessage + ")");
            Notice?.Invoke(amountMessage);
        }
        if (refund)
        {
            if (amountMessage is null)
            {
                Trace?.Invoke("  (an approval arrived after the booth stopped asking - refunding it)");
                Notice?.Invoke("A card was approved after the booth had stopped waiting for it; the sale was refunded (D,END,-1) and the guest was not charged.");
            }
            try { Send("D,END,-1"); } catch (InvalidOperationException) { }
        }
        if (!sessionDone)
        {
            return;
        }
        if (approvedByReader)
        {
            SessionApproved?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            SessionDeclined?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The process-wide connection to the bridge, one per port. Asking for another port
    /// replaces the connection and disposes the old one.
    /// </summary>
    public static QibixxPaymentProvider Shared(IReadOnlyDictionary<string, string>? settings)
        => Shared(settings, true);

    /// <summary>
    /// <paramref name="applySettings"/> false uses the connection as it already is.
    /// </summary>
    public static QibixxPaymentProvider Shared(
        IReadOnlyDictionary<string, string>? settings, bool applySettings)
    {
        // Upper-cased so "com3" and "COM3" share one connection.
        var port = Setting(settings, PortKey, "COM3").ToUpperInvariant();
        QibixxPaymentProvider? stale = null;
        QibixxPaymentProvider result;
        lock (SharedLock)
        {
            var existing = _shared;
            // The same port reuses the connection; the port name itself is never reconfigured.
            if (existing is not null && !existing._disposed && _sharedKey == port)
            {
                if (applySettings)
                {
                    existing.Configure(settings);
                }
                return existing;
            }
            stale = _shared;
            result = new QibixxPaymentProvider(settings) { IsShared = true };
            _shared = result;
            _sharedKey = port;
        }
        // Disposed outside SharedLock, because disposal can take seconds.
        stale?.Dispose();
        return result;
    }

    /// <summary>
    /// Applies the booth's payment settings to the already-connected bridge.
    /// </summary>
    private void Configure(IReadOnlyDictionary<string, string>? settings)
    {
        // Under the bus lock, so a command turn never sees settings change halfway through.
        lock (_busLock)
        {
            _productId = Setting(settings, ProductKey, "1");
            _masterMode = Setting(settings, ModeKey, "2");
            _alwaysInService = Setting(settings, AvailabilityKey, "session")
                .Equals("always", StringComparison.OrdinalIgnoreCase);
            _responseTimeoutMs = ResponseTimeout(settings);
            Castles = IsCastles(settings);
            BridgeMdbLevel = MdbLevel(settings);
            ReadBillSettings(settings);
        }
    }

    /// <summary>Closes and disposes the process-wide connection.</summary>
    public static void CloseShared()
    {
        QibixxPaymentProvider? shared;
        lock (SharedLock)
        {
            shared = _shared;
            _shared = null;
            _sharedKey = null;
        }
        shared?.Dispose();
    }

    /// <summary>Whether this is the process-wide connection.</summary>
    public bool IsShared { get; private init; }

    /// <summary>
    /// Lets go of the provider without closing the port: ends the current session, stops
    /// the bill poll, drops the event handlers and stands the reader down.
    /// </summary>
    public void Release()
    {
        if (_disposed)
        {
            return;
        }
        lock (_gate)
        {
            _sessionGeneration++;
            _beginPending = false;
            StopAskingForCash();
        }
        StopBills();
        SessionApproved = null;
        SessionDeclined = null;
        CardPresented = null;
        // When the bus lock is not free within three seconds, the stand-down still runs, without
        // the lock.
        var entered = Monitor.TryEnter(_busLock, TimeSpan.FromSeconds(3));
        try
        {
            // A set Wire counts as an open port.
            if (_portOpen && (Wire is not null || _port.IsOpen))
            {
                StandDownQuietly();
            }
        }
        finally
        {
            if (entered)
            {
                Monitor.Exit(_busLock);
            }
        }
        Trace = null;
        Notice = null;
    }

    /// <summary>Where sent lines go instead of the serial port, when set.</summary>
    internal Action<string>? Wire { get; set; }

    /// <summary>Handles a line as if the bridge had sent it.</summary>
    internal void Feed(string line)
    {
        Handle(line);
    }

    /// <summary>
    /// Opens the bridge's port unless it is open already; a set <see cref="Wire"/> stands in
    /// for it. A port that will not open is kept for the readiness check and thrown as an
    /// InvalidOperationException, the type every caller catches.
    /// </summary>
    private void ConnectCore()
    {
        if (Wire is null && !_port.IsOpen)
        {
            try
            {
                _port.Open();
                // A port opened afresh reaches a bridge that has not been brought into service on it.
                _inService = false;
            }
            catch (Exception ex)
            {
                _lastBusError = ex.Message;
                throw new InvalidOperationException($"The card reader's MDB bridge on {_portName} could not be opened: {ex.Message}", ex);
            }
        }
        _portOpen = true;
        _lastBusError = null;
    }

    /// <summary>
    /// Writes one command line to the bridge, at least <see cref="CommandGap"/> after the one
    /// before. The command counts as unanswered until the bridge sends any line back.
    /// </summary>
    private void Send(string command)
    {
        lock (_writeLock)
        {
            var wire = Wire;
            if (wire is null && !_port.IsOpen)
            {
                throw new InvalidOperationException($"The card reader's MDB bridge on {_portName} is not connected.");
            }
            var wait = _lastWriteUtc + CommandGap - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }
            // Marked before writing, so an answer that comes straight back clears it. The time of
            // the oldest unanswered command is kept.
            Interlocked.CompareExchange(ref _unansweredSinceTicks, DateTime.UtcNow.Ticks, 0);
            Trace?.Invoke("> " + command);
            try
            {
                if (wire is not null)
                {
                    wire(command);
                }
                else
                {
                    _port.WriteLine(command);
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or TimeoutException)
            {
                throw new InvalidOperationException($"The card reader's MDB bridge on {_portName} has gone: {ex.Message}", ex);
            }
            finally
            {
                _lastWriteUtc = DateTime.UtcNow;
            }
        }
    }

    /// <summary>
    /// Sends <paramref name="command"/> and returns the first line that starts with the
    /// same letter, or null when none arrives within <paramref name="timeout"/>.
    /// </summary>
    public string? Ask(string command, TimeSpan timeout)
    {
        if (_disposed || string.IsNullOrEmpty(command))
        {
            return null;
        }
        // Only the first letter is matched, case-insensitively. "D,STATUS" takes the first line
        // that starts with "d," or "D,".
        var prefix = $"{command[0]},";
        string? answer = null;
        using var got = new ManualResetEventSlim(false);
        lock (_busLock)
        {
            try
            {
                ConnectCore();
                _pendingAsk = line =>
                {
                    if (answer is null && line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        answer = line;
                        got.Set();
                    }
                };
                Send(command);
                got.Wait(timeout);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            finally
            {
                _pendingAsk = null;
            }
        }
        return answer;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first, so the poll loop and bring-up stop.
        _disposed = true;
        var entered = Monitor.TryEnter(_busLock, TimeSpan.FromSeconds(2));
        try
        {
            if (_port.IsOpen)
            {
                _disposing = true;
                StopBills();
                StandDownCore(force: true);
                // Lets the last replies reach the handler before it is detached.
                Thread.Sleep(250);
                _port.DataReceived -= OnDataReceived;
                _port.Close();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            if (entered)
            {
                Monitor.Exit(_busLock);
            }
        }
        _port.Dispose();
        // The wait handles are disposed only when the bus lock was taken.
        if (entered)
        {
            _readerIdle.Dispose();
            _readerOff.Dispose();
            _bridgeSetUp.Dispose();
        }
    }
}
