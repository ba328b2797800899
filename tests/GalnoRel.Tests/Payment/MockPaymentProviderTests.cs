/*
 * These tests check the mock payment terminal used in test mode. Each one builds a terminal with a
 * delay, an approve-or-decline choice and an optional vendor, then starts a 5.00 session. It waits
 * on a TaskCompletionSource that the terminal's events complete, and then checks the timing, the
 * order of the events and whether a vend confirmation charges.
 */
using System.Diagnostics;
using GalnoRel.Core;
using GalnoRel.Payment;

namespace GalnoRel.Tests.Payment;

/// <summary>Test mode's payment terminal.</summary>
public sealed class MockPaymentProviderTests
{
    [Fact]
    public async Task An_approving_terminal_approves_after_its_delay_and_charges_once()
    {
        var terminal = new MockPaymentProvider(TimeSpan.FromMilliseconds(200), true);
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that raises SessionApproved.
        var approved = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        terminal.SessionApproved += (_, _) => approved.TrySetResult();
        var clock = Stopwatch.StartNew();

        await terminal.BeginSessionAsync(5m);
        await approved.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The bound is 190 ms, not 200, which leaves 10 ms for timer and clock granularity.
        Assert.True(clock.Elapsed >= TimeSpan.FromMilliseconds(190));
        Assert.True(await terminal.ConfirmVendAsync());
        // A second confirmation of the same approved session must not charge again.
        Assert.False(await terminal.ConfirmVendAsync());
    }

    [Fact]
    public async Task A_declining_mdb_terminal_presents_the_card_then_declines()
    {
        // This terminal declines and uses the MDB vendor style, which shows a card before the
        // outcome.
        var terminal = new MockPaymentProvider(TimeSpan.FromMilliseconds(50), false, MockPaymentVendor.Qibixx);
        var seen = new List<string>();
        var declined = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        terminal.CardPresented += (_, _) => seen.Add("card");
        terminal.SessionApproved += (_, _) => seen.Add("approved");
        terminal.SessionDeclined += (_, _) => { seen.Add("declined"); declined.TrySetResult(); };

        await terminal.BeginSessionAsync(5m);
        await declined.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The list records every event that fired, so this shows the card came first and no
        // approval fired.
        Assert.Equal(["card", "declined"], seen);
        Assert.False(await terminal.ConfirmVendAsync());
        // This vendor reports a sale hold of 30 seconds.
        Assert.Equal(TimeSpan.FromSeconds(30), terminal.MaximumSaleHold);
    }
}
