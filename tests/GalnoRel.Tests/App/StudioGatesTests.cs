/*
 * Tests what the Studio hides or flags when the plugin is locked, and how ConnectionStatus reports
 * the camera, printer, internet and payment reader. PluginGates.Unlocked and
 * ConnectionStatus.InternetIsDown are static and shared across this class, so each test sets the
 * one it reads before using it.
 */
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.App;

/// <summary>
/// What the plugin unlocks in the Studio, and the Studio's connection readings. Both ask the WPF App
/// in the program; here the tests answer through the seams.
/// </summary>
public class StudioGatesTests
{
    /// <summary>A booth that records from its start screen and shows the video on that same screen.</summary>
    private static Profile Recording() => new()
    {
        Id = "rec",
        StartScreenId = "start",
        Screens =
        [
            new Screen
            {
                // ShowSessionVideo together with StartRecording on enter is what makes the builder
                // raise session-video issues.
                Id = "start", Name = "Welcome", ShowSessionVideo = true,
                OnEnterActions = [new BoothAction { Type = ActionType.StartRecording }],
            },
        ],
    };

    [Fact]
    public void Without_the_plugin_recording_issues_give_way_to_one_licence_issue_and_recording_is_not_offered()
    {
        PluginGates.Unlocked = () => false;
        var profile = Recording();
        // The builder's own issues still include the session-video ones; PluginGates.Issues is
        // what replaces them.
        Assert.Contains(StudioIssues.For(profile), i => i.Code.StartsWith("session-video-"));

        var issues = PluginGates.Issues(profile);

        Assert.DoesNotContain(issues, i => i.Code.StartsWith("session-video-"));
        // In their place stands exactly one issue, in the License category.
        var licence = Assert.Single(issues, i => i.Code == "plugin-missing-session-recording");
        Assert.Equal("License", licence.Category);
        // A gated value is offered only when the second argument already equals it, while an
        // ungated action is always offered.
        Assert.False(PluginGates.Offers(ActionType.StartRecording, ActionType.GoToScreen));
        Assert.True(PluginGates.Offers(ActionType.StartRecording, ActionType.StartRecording));
        Assert.False(PluginGates.Offers(ShowWhen.RecordingOnly, ShowWhen.Always));
        Assert.True(PluginGates.Offers(ActionType.TriggerPrint, ActionType.GoToScreen));
        // Shown drops the session video element and keeps the text element.
        var elements = new List<ScreenElement>
        {
            new(ScreenElementKind.SessionVideo, "video", "Session recording", null!),
            new(ScreenElementKind.Text, "text:1", "Hello", null!),
        };
        Assert.Equal([ScreenElementKind.Text], PluginGates.Shown(elements).Select(e => e.Kind));
    }

    [Fact]
    public void With_the_plugin_the_builders_issues_pass_unchanged()
    {
        PluginGates.Unlocked = () => true;
        var profile = Recording();

        // When unlocked, the issues pass through exactly as the builder reports them.
        Assert.Equal(StudioIssues.For(profile), PluginGates.Issues(profile));
        Assert.True(PluginGates.Offers(ActionType.StartRecording, ActionType.GoToScreen));
    }

    [Fact]
    public void Readings_name_what_is_missing_and_mention_the_reader_only_for_a_booth_that_charges()
    {
        ConnectionStatus.InternetIsDown = () => false;
        var free = new Profile { Id = "free", PaymentOptions = { Enabled = false } };

        var readings = ConnectionStatus.Read(free);

        // A booth with payments off gets no reader row, only three readings.
        Assert.Equal(["Camera", "Printer", "Internet"], readings.Select(r => r.Label));
        // No printer set up reads as Disconnected, with the reason in the detail.
        Assert.Equal(new ConnectionReading("Printer", ConnectionState.Disconnected, "No printer is set up for this booth"), readings[1]);

        var charging = new Profile { Id = "paid", PaymentOptions = { Enabled = true } };
        // With payments on, the reader is the third reading, and a provider given an unusable
        // secret key reads as Disconnected.
        charging.Payment.Provider = "Stripe QR";
        charging.Payment.Settings["SecretKey"] = "not-a-key";
        var reader = ConnectionStatus.Read(charging)[2];
        Assert.Equal(ConnectionState.Disconnected, reader.State);
        // Another provider is judged by its serial port setting instead.
        charging.Payment.Provider = "Qibixx";
        Assert.Equal("No serial port chosen", ConnectionStatus.Read(charging)[2].Detail);
    }

    [Fact]
    public void The_internet_reads_down_only_for_a_booth_with_a_screen_that_skips_itself_offline()
    {
        ConnectionStatus.InternetIsDown = () => true;
        var plain = new Profile { Id = "plain" };
        var skipping = new Profile { Id = "skip", Screens = [new Screen { Id = "s", SkipWhenOffline = true }] };

        // The internet reading is always the last one.
        var plainReading = ConnectionStatus.Read(plain)[^1];
        var skippingReading = ConnectionStatus.Read(skipping)[^1];

        // With no network adapter up at all both read degraded; with one up, only the booth that relies on the line does.
        if (plainReading.State == ConnectionState.Connected)
            Assert.Equal(ConnectionState.Degraded, skippingReading.State);
        else
            Assert.Equal(plainReading, skippingReading);
    }
}
