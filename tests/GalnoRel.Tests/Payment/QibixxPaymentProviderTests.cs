/*
 * These tests drive the card reader on the MDB bridge through the text commands it sends and the
 * lines the test feeds back. Each test builds a reader, attaches a BridgeAnswers that records the
 * commands sent and can answer them, starts a 5.00 sale and plays bridge lines with Say. The tests
 * then check the events raised and the order of the commands. Raised turns an event into an
 * awaitable task, and AssertInOrder checks ordering while allowing other commands in between. Each
 * wait is bounded by Patience, so a lost event fails the test instead of hanging it.
 */
using GalnoRel.Payment;

namespace GalnoRel.Tests.Payment;

/// <summary>The card reader on the MDB bridge, the bridge answered through the Wire hook.</summary>
public sealed class QibixxPaymentProviderTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The port key always has a value, and the extra pairs are applied afterwards, so a later pair
    /// for the same key overwrites it.
    /// </summary>
    private static QibixxPaymentProvider Reader(params (string Key, string Value)[] extra)
    {
        var settings = new Dictionary<string, string> { [QibixxPaymentProvider.PortKey] = "COM9" };
        foreach (var (key, value) in extra)
        {
            settings[key] = value;
        }
        return new QibixxPaymentProvider(settings);
    }

    /// <summary>
    /// Events can't be passed as values, so the caller hands over a lambda that subscribes the
    /// handler. The returned task completes the first time the event fires.
    /// </summary>
    private static Task Raised(Action<EventHandler> subscribe)
    {
        var raised = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, _) => raised.TrySetResult());
        return raised.Task;
    }

    /// <summary>
    /// Each expected command is searched for from just past the previous match, so order matters
    /// but unrelated commands may sit between. For example, sent [A, X, B] with expected A, B finds
    /// A at 0, then searches from 1 and finds B at 2. A missing command gives -1 and a message
    /// listing everything sent.
    /// </summary>
    private static void AssertInOrder(string[] sent, params string[] expected)
    {
        var at = 0;
        foreach (var command in expected)
        {
            at = Array.IndexOf(sent, command, at);
            Assert.True(at >= 0, $"{command} missing or out of order in: {string.Join(" | ", sent)}");
            at++;
        }
    }

    [Fact]
    public async Task A_card_sale_is_approved_charged_and_the_reader_stood_down()
    {
        using var reader = Reader();
        using var bridge = new BridgeAnswers(reader);
        var presented = Raised(h => reader.CardPresented += h);
        var approved = Raised(h => reader.SessionApproved += h);

        await reader.BeginSessionAsync(5m);
        // The bridge reports a card, which leads the reader to request the price.
        bridge.Say("d,STATUS,CREDIT");
        await approved.WaitAsync(Patience);

        Assert.True(presented.IsCompleted);
        Assert.True(await reader.ConfirmVendAsync());
        // The price goes out with two decimals, 5m as 5.00. D,END,1 and the stand-down commands
        // follow ConfirmVendAsync.
        AssertInOrder(bridge.Sent, "D,2", "D,REQ,5.00,1", "D,END,1", "D,REQ,-1", "D,0");
        Assert.False(reader.IsSilent);
    }

    [Fact]
    public async Task A_sale_the_terminal_ends_unanswered_is_declined_and_the_price_asked_again()
    {
        using var reader = Reader();
        using var bridge = new BridgeAnswers(reader);
        var asked = 0;
        // Because of the short-circuit, asked only counts price requests. Only the first request
        // gets an IDLE status back, so the first sale ends unanswered and the second CREDIT gets
        // no scripted answer.
        bridge.Reply = command => command == "D,REQ,5.00,1" && ++asked == 1 ? ["d,STATUS,IDLE"] : null;
        var declined = Raised(h => reader.SessionDeclined += h);
        var approved = Raised(h => reader.SessionApproved += h);

        await reader.BeginSessionAsync(5m);
        bridge.Say("d,STATUS,CREDIT");
        await declined.WaitAsync(Patience);
        bridge.Say("d,STATUS,CREDIT");
        await approved.WaitAsync(Patience);

        // The retry sends exactly the same price request.
        Assert.Equal(2, bridge.Sent.Count(c => c == "D,REQ,5.00,1"));
    }

    [Fact]
    public async Task An_approval_of_ten_times_the_price_is_refunded_and_declined()
    {
        using var reader = Reader();
        using var bridge = new BridgeAnswers(reader);
        // The result line reports 500.00 against a 5.00 price, and the reader must treat this as a
        // refusal.
        bridge.Reply = command => command == "D,REQ,5.00,1" ? ["d,STATUS,RESULT,1,500.00"] : null;
        var declined = Raised(h => reader.SessionDeclined += h);

        await reader.BeginSessionAsync(5m);
        bridge.Say("d,STATUS,CREDIT");
        await declined.WaitAsync(Patience);

        // D,END,-1 is the refund; WaitFor returns false if it isn't sent in time.
        Assert.True(bridge.WaitFor("D,END,-1"));
        Assert.False(await reader.ConfirmVendAsync());
    }

    [Fact]
    public async Task Closing_an_approved_sale_refunds_it_and_stands_the_reader_down()
    {
        using var reader = Reader();
        using var bridge = new BridgeAnswers(reader);
        var notices = new List<string>();
        // Notice may be raised off the test thread, so the list is locked both when it is filled
        // and when it is read.
        reader.Notice += notice => { lock (notices) { notices.Add(notice); } };
        var approved = Raised(h => reader.SessionApproved += h);

        await reader.BeginSessionAsync(5m);
        bridge.Say("d,STATUS,CREDIT");
        await approved.WaitAsync(Patience);
        await reader.CloseSessionAsync();

        Assert.True(bridge.WaitFor("D,0"));
        Assert.False(await reader.ConfirmVendAsync());
        // After the approval, closing must refund before it withdraws the price and stands the
        // reader down.
        AssertInOrder(bridge.Sent, "D,REQ,5.00,1", "D,END,-1", "D,REQ,-1", "D,0");
        lock (notices) { Assert.Contains(notices, n => n.Contains("refunded (D,END,-1)")); }
    }

    [Fact]
    public async Task Releasing_the_reader_takes_the_price_back_and_stands_it_down()
    {
        using var reader = Reader();
        using var bridge = new BridgeAnswers(reader);

        await reader.BeginSessionAsync(5m);
        reader.Release();
        // The order is checked straight after Release, so the release sends these commands before
        // it returns.
        AssertInOrder(bridge.Sent, "D,2", "D,REQ,-1", "D,0");

        // A tap after the release is let go without a charge.
        bridge.Say("d,STATUS,CREDIT");
        Assert.True(bridge.WaitFor("D,REQ,-1", 2));
        Assert.DoesNotContain("D,REQ,5.00,1", bridge.Sent);
    }

    [Fact]
    public async Task Bills_taken_through_the_acceptor_pay_the_price_in_cash()
    {
        using var reader = Reader((QibixxPaymentProvider.BillsKey, "on"));
        // Auto-polling is turned off, so the acceptor is polled only when the test calls
        // PollBillsOnce, which makes the queued replies arrive in a fixed order.
        reader.BillAutoPoll = false;
        using var bridge = new BridgeAnswers(reader);
        // Reset report, nothing, a 5.00 bill in escrow, the same bill stacked.
        var polls = new Queue<string>(["p,06", "p,ACK", "p,90", "p,80"]);
        // Each R,33 poll takes the next scripted reply, and any poll after the queue runs out gets
        // p,ACK.
        bridge.Reply = command => command switch
        {
            "R,33" => [polls.Count > 0 ? polls.Dequeue() : "p,ACK"],
            // Level 2, country 0978, scaling 100, 2 decimals, escrow, bills 5, 10 and 20.
            "R,31" => ["p,02097800640201F40000FF050A14"],
            _ => null,
        };
        var approved = Raised(h => reader.SessionApproved += h);

        await reader.BeginSessionAsync(5m);
        for (var i = 0; i < 3; i++)
        {
            reader.PollBillsOnce();
        }
        await approved.WaitAsync(Patience);

        Assert.True(await reader.ConfirmVendAsync());
        AssertInOrder(bridge.Sent, "R,30", "R,31", "R,34,00070007", "R,35,01", "D,0");
        // A cash payment must never also send a card price request.
        Assert.DoesNotContain(bridge.Sent, c => c.StartsWith("D,REQ,5", StringComparison.Ordinal));
    }

    [Fact]
    public async Task A_board_whose_port_will_not_open_is_not_ready()
    {
        // A fresh GUID in a temp-folder path gives a port name that cannot open.
        var port = Path.Combine(Path.GetTempPath(), "galnorel-no-port-" + Guid.NewGuid().ToString("N"));
        var board = new MdbBoardPaymentProvider(new Dictionary<string, string> { [QibixxPaymentProvider.PortKey] = port });

        // The method group is passed as an Action, so the throw comes from Connect itself.
        Assert.Throws<InvalidOperationException>(board.Connect);
        var readiness = await board.CheckReadinessAsync();
        board.Dispose();

        Assert.False(readiness.IsReady);
        Assert.Contains(port, readiness.Message);
        // Readiness still reports not ready after the board is disposed, with no exception.
        Assert.False((await board.CheckReadinessAsync()).IsReady);
    }
}
