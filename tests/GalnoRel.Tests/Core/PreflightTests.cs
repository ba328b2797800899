/*
 * Checks the findings Preflight.Check reports before a booth runs, from the profile and from a
 * PreflightContext describing the machine. Booth builds a two-screen profile whose Welcome screen
 * has an offline link to a screen that does not exist. Context describes a licensed machine with
 * plenty of disk, and each test varies it.
 */
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.Core;

public class PreflightTests
{
    /// <summary>
    /// 50L &lt;&lt; 30 is 50 GiB, well clear of a low-disk warning.
    /// </summary>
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
        // The finding names the screen holding the broken link by its display name.
        Assert.Contains("Welcome", broken.Headline);
    }

    [Fact]
    public void An_unlicensed_booth_is_told_so_and_a_sound_profile_is_not()
    {
        Profile sound = Booth();
        sound.Screens[0].OfflineScreenId = null;

        // Without the dangling link nothing is serious, and a watermarked licence adds a finding
        // saying the booth is unlicensed.
        Assert.DoesNotContain(Preflight.Check(sound, Context()), f => f.Severity == PreflightSeverity.Serious);
        Assert.Contains(Preflight.Check(sound, Context(watermarked: true)), f => f.Headline.Contains("unlicensed", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void What_the_machine_reports_becomes_findings_with_the_serious_ones_first()
    {
        Profile booth = Booth();
        booth.Screens[0].OfflineScreenId = null;
        // A screen that records audio is what makes a missing microphone a finding.
        booth.Screens[1].OnEnterActions.Add(new BoothAction { Type = ActionType.RecordAudio });
        // 500L << 20 is 500 MiB, low enough to warn; test mode and a camera problem are added as
        // well.
        var context = Context() with
        {
            FreeDiskBytes = 500L << 20,
            HasMicrophone = false,
            TestModeActive = true,
            TestModeSummary = "camera, printer",
            CameraProblem = "No camera is plugged into this PC.",
        };

        // The profile's own findings (it has no admin password) are left aside.
        var findings = Preflight.Check(booth, context).Where(f => !f.Headline.Contains("admin password")).ToList();

        // Serious findings sort before warnings. The test mode detail carries its summary, and the
        // disk detail starts with the free space in MB.
        Assert.Equal(
            ["Test mode is still on", "The camera is not ready", "A screen records audio but this PC has no microphone", "This machine is low on disk space"],
            findings.Select(f => f.Headline));
        Assert.Equal([PreflightSeverity.Serious, PreflightSeverity.Serious, PreflightSeverity.Warning, PreflightSeverity.Warning], findings.Select(f => f.Severity));
        Assert.Contains("camera, printer", findings[0].Detail);
        Assert.StartsWith("About 500 MB free", findings[3].Detail);
    }
}
