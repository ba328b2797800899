/*
 * Walks a profile's screens with BoothStateMachine and no devices, to show how skip rules, offline
 * skips, print-only screens and leaving a pending payment decide where the booth ends up. Walk
 * builds a start screen that moves on by itself to the screen under test, with end and offline
 * screens as targets. RunAsync starts the booth, records the move reason at every screen change,
 * and returns the screen it stops on along with those reasons.
 */
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Payment;

namespace GalnoRel.Tests.Core;

/// <summary>The booth engine walking a profile's screens, with no devices attached.</summary>
public class BoothWalkTests
{
    /// <summary>
    /// The start screen auto-advances to the middle screen; prints sets PrintOptions.Enabled.
    /// </summary>
    private static Profile Walk(Screen middle, bool prints = true) => new()
    {
        Id = "walk",
        StartScreenId = "start",
        PrintOptions = { Enabled = prints },
        Screens =
        [
            new Screen { Id = "start", Name = "Welcome", AutoAdvanceScreenId = middle.Id },
            middle,
            new Screen { Id = "end", Name = "Thanks" },
            new Screen { Id = "offline", Name = "No internet" },
        ],
    };

    private static async Task<(string Screen, List<string> Reasons)> RunAsync(Profile profile, bool internetDown = false)
    {
        // IsInternetDown is a delegate, so each run fixes the booth's view of the connection.
        var booth = new BoothStateMachine(profile) { IsInternetDown = () => internetDown };
        var reasons = new List<string>();
        // MoveReason is read inside the handler, so each entry explains the move that just
        // happened.
        booth.ScreenChanged += (_, _) => reasons.Add(booth.MoveReason);
        await booth.StartAsync();
        return (booth.CurrentScreen.Id, reasons);
    }

    [Fact]
    public async Task A_screen_whose_skip_rule_holds_is_passed_and_the_move_says_why()
    {
        var ruled = new Screen
        {
            Id = "ruled", Name = "Extras", AutoAdvanceScreenId = "offline", SkipToScreenId = "end",
            SkipWhen = Rule.Of(CheckSubject.PhotosTaken, CheckOp.AtMost, "0"),
        };

        var (screen, reasons) = await RunAsync(Walk(ruled));

        Assert.Equal("end", screen);
        Assert.Contains("'Extras' skipped because", reasons.Last());
    }

    [Fact]
    public async Task A_skip_rule_that_does_not_hold_shows_the_screen()
    {
        var ruled = new Screen
        {
            Id = "ruled", Name = "Extras", SkipToScreenId = "end",
            SkipWhen = Rule.Of(CheckSubject.PhotosTaken, CheckOp.AtLeast, "3"),
        };

        Assert.Equal("ruled", (await RunAsync(Walk(ruled))).Screen);
    }

    [Fact]
    public async Task With_the_internet_down_a_skip_when_offline_screen_goes_to_its_offline_page()
    {
        var online = new Screen { Id = "share", Name = "Share", SkipWhenOffline = true, OfflineScreenId = "offline", AutoAdvanceScreenId = "end" };

        var (down, reasons) = await RunAsync(Walk(online), internetDown: true);
        // With the connection up, the screen shows; it has no auto-advance, so the booth stays
        // there.
        var (up, _) = await RunAsync(Walk(new Screen { Id = "share", Name = "Share", SkipWhenOffline = true, OfflineScreenId = "offline" }));

        Assert.Equal("offline", down);
        Assert.Contains("'Share' skipped because the internet is down", reasons.Last());
        Assert.Equal("share", up);
    }

    [Fact]
    public async Task An_offline_skip_with_nowhere_to_go_shows_and_stays()
    {
        // No offline page, no auto-advance and no hotspots leave the skip nowhere to lead.
        var stuck = new Screen { Id = "share", Name = "Share", SkipWhenOffline = true, Hotspots = [] };

        var (screen, reasons) = await RunAsync(Walk(stuck), internetDown: true);

        Assert.Equal("share", screen);
        Assert.Contains("has nowhere to go, so it shows", reasons.Last());
    }

    [Fact]
    public async Task A_print_only_screen_is_passed_when_nothing_will_print()
    {
        var printOnly = new Screen { Id = "copies", Name = "Copies", PrintOnly = true, AutoAdvanceScreenId = "end" };

        Assert.Equal("end", (await RunAsync(Walk(printOnly, prints: false))).Screen);
        // With printing on, the print-only screen is still passed in this walk.
        Assert.Equal("end", (await RunAsync(Walk(new Screen { Id = "copies", PrintOnly = true, AutoAdvanceScreenId = "end" }))).Screen);
        // Without an AutoAdvanceScreenId there is nowhere to skip to, so the screen shows.
        Assert.Equal("copies", (await RunAsync(Walk(new Screen { Id = "copies", PrintOnly = true }))).Screen);
    }

    [Fact]
    public async Task Leaving_a_form_whose_submit_asked_for_payment_withdraws_the_payment()
    {
        var form = new Screen
        {
            Id = "pay", Name = "Pay", OnPaymentApprovedScreenId = "end",
            Form = new GuestForm { OnSubmitActions = [new BoothAction { Type = ActionType.BeginPaymentSession, Amount = 5m }] },
            Hotspots = [new Hotspot { Id = "back", Actions = [new BoothAction { Type = ActionType.GoToScreen, Target = "offline" }] }],
        };
        // A five-minute approval delay keeps the payment pending while the test leaves the screen.
        var booth = new BoothStateMachine(Walk(form), new MockPaymentProvider(TimeSpan.FromMinutes(5), approves: true));
        await booth.StartAsync();

        // Empty answers are enough here; submitting runs OnSubmitActions, which begins the
        // payment.
        await booth.SubmitFormAsync(new Dictionary<string, string>());
        Assert.True(booth.IsAskingForPayment);
        await booth.ActivateHotspotAsync("back");

        Assert.Equal("offline", booth.CurrentScreen.Id);
        Assert.False(booth.IsAskingForPayment);
    }
}
