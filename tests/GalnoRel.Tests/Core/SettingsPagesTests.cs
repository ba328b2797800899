using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Core.Security;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Core;

/// <summary>
/// What the Studio settings pages write, read back the way the booth reads it: the page edits the
/// model, the profile is saved and loaded, and the booth's own rules answer.
/// </summary>
public class SettingsPagesTests
{
    private static Profile SavedAndLoaded(Profile profile, TempFolder temp)
    {
        string dir = temp.Combine("booth");
        ProfileLoader.Save(profile, dir);
        return ProfileLoader.Load(dir);
    }

    [Fact]
    public void A_kind_switched_on_under_Session_is_run_by_the_booth_only_once_the_page_has_migrated_the_profile()
    {
        using var temp = new TempFolder();
        var profile = new Profile();
        // Before migration the booth reads the old session fields, so an edit of the kind is lost.
        profile.CaptureModes.For(SessionKind.Gif).Enabled = true;
        Assert.DoesNotContain(SessionKind.Gif, profile.CaptureModes.EnabledKindsFor(profile.Session));

        // The Session page migrates first, as it does when it is built.
        profile.CaptureModes.MigrateFrom(profile.Session);
        profile.CaptureModes.For(SessionKind.Gif).Enabled = true;
        profile.CaptureModes.For(SessionKind.Gif).FrameCount = 8;
        profile.CaptureModes.Default = SessionKind.Gif;

        var loaded = SavedAndLoaded(profile, temp);
        Assert.Contains(SessionKind.Gif, loaded.CaptureModes.EnabledKindsFor(loaded.Session));
        Assert.Equal(8, loaded.CaptureModes.Resolve(SessionKind.Gif, loaded.Session).FrameCount);
        Assert.Equal(SessionKind.Gif, loaded.CaptureModes.EffectiveDefaultFor(loaded.Session));
    }

    [Fact]
    public void A_printer_added_under_Printers_is_one_the_booth_can_reach()
    {
        using var temp = new TempFolder();
        var profile = new Profile { Screens = { new Screen { Id = "print", OnEnterActions = { new BoothAction { Type = ActionType.TriggerPrint } } } } };
        var context = new PreflightContext(TestModeActive: false, TestModeSummary: null, Watermarked: false, FreeDiskBytes: 50L << 30, Now: DateTime.Now);
        bool unreachable(Profile p) => Preflight.Check(p, context).Any(f => f.Headline == "The printer cannot be reached");

        // "+ Add a printer" puts the first installed printer on the roster and the print route on Windows.
        profile.Printers.Printers.Add(new BoothPrinter { Id = profile.Printers.NextId("DNP DS620"), PrinterName = "DNP DS620" });
        Assert.True(unreachable(profile));
        profile.Print.Provider = "windows";
        profile.Printers.Repair();

        Assert.False(unreachable(SavedAndLoaded(profile, temp)));
    }

    [Fact]
    public void The_password_set_under_Security_guards_the_exit_and_Studio_and_nothing_guards_without_it()
    {
        using var temp = new TempFolder();
        var profile = new Profile();
        profile.Security.UsePassword = true;
        // Switched on with no password typed yet: nothing is asked for.
        Assert.False(KioskExitButton.IsInUse(profile));

        profile.Security.AdminPasswordHash = PasswordHasher.Hash("4321");
        profile.Security.RequirePasswordForStudio = false;
        var loaded = SavedAndLoaded(profile, temp);

        Assert.True(KioskExitButton.IsInUse(loaded));
        Assert.False(loaded.Security.StudioLocked);
        Assert.True(loaded.Security.VerifyPassword("4321"));
        Assert.False(loaded.Security.VerifyPassword("1234"));
    }

    [Fact]
    public void A_roll_loaded_on_the_printer_page_swaps_to_the_second_printer_at_the_chosen_percent()
    {
        var printers = new PrinterSet
        {
            Printers = [new BoothPrinter { Id = "a", PrinterName = "DNP A" }, new BoothPrinter { Id = "b", PrinterName = "DNP B" }],
            DefaultPrinterId = "a",
            Swap = new PrinterSwap { Enabled = true, FromPrinterId = "a", ToPrinterId = "b", AtPercent = 10 },
        };
        var media = new MediaCounter();
        // "New roll loaded" with 100 prints on a full roll, then 89 prints made.
        media.For("DNP A").Reload(100);
        media.For("DNP A").RecordPrinted(89);
        Assert.Equal("a", printers.SwapFor("a", media.Peek));

        media.For("DNP A").RecordPrinted(1);
        Assert.Equal("b", printers.SwapFor("a", media.Peek));
        // Two entries naming one Windows printer share a roll, so there is nothing to swap to.
        printers.Printers[1].PrinterName = "dnp a";
        Assert.Equal("a", printers.SwapFor("a", media.Peek));
    }

    [Fact]
    public void A_pasted_link_code_becomes_the_monitor_key_and_one_too_short_leaves_the_derived_key()
    {
        var cloud = new CloudSettings { AccountId = "acct", Bucket = "photos", SecretAccessKey = "secret" };
        string derived = cloud.MonitorKey;
        Assert.NotEqual("", derived);

        // Too short to keep: the page refuses it, and the key stays the one derived from the token.
        Assert.Equal("", CloudSettings.NormalizeMonitorKey("abc-123"));
        cloud.MonitorLinkKey = "Booth-Fleet-2024-Summer-Key";
        Assert.Equal("boothfleet2024summerkey", cloud.MonitorKey);
    }
}
