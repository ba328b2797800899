using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.Core;

public class PreflightTests
{
    private static PreflightContext Context(bool watermarked = false) =>
        new(TestModeActive: false, TestModeSummary: null, Watermarked: watermarked, FreeDiskBytes: 50L << 30, Now: new DateTime(2026, 12, 14, 18, 0, 0));

    private static Profile Booth() => new()
    {
        Id = "party",
        Name = "Party",
        StartScreenId = "start",
        Screens =
        [
            new Screen { Id = "start", Name = "Welcome", AutoAdvanceScreenId = "end", OfflineScreenId = "gone-screen" },
            new Screen { Id = "end", Name = "Thanks" },
        ],
    };

    [Fact]
    public void A_screen_pointing_at_a_screen_that_is_not_there_is_a_serious_finding()
    {
        IReadOnlyList<PreflightFinding> findings = Preflight.Check(Booth(), Context());

        PreflightFinding broken = Assert.Single(findings, f => f.Headline.Contains("'gone-screen'"));
        Assert.Equal(PreflightSeverity.Serious, broken.Severity);
        Assert.Contains("Welcome", broken.Headline);
    }

    [Fact]
    public void An_unlicensed_booth_is_told_so_and_a_sound_profile_is_not()
    {
        Profile sound = Booth();
        sound.Screens[0].OfflineScreenId = null;

        Assert.DoesNotContain(Preflight.Check(sound, Context()), f => f.Severity == PreflightSeverity.Serious);
        Assert.Contains(Preflight.Check(sound, Context(watermarked: true)), f => f.Headline.Contains("unlicensed", StringComparison.OrdinalIgnoreCase));
    }
}
