/*
 * Checks the helpers behind a Custom Code page: CustomCodePrompt writes instructions listing this
 * booth's ids and can tell when they have gone stale, and CustomCodeBridge lists what a page may
 * name and turns the API script's commands into booth actions or errors. All tests share one
 * profile from Booth, so each list and each refusal can be checked against known entries. Args
 * turns an anonymous object into the JSON arguments a command arrives with.
 */
using System.Text.Json;
using GalnoRel.Core.CustomCode;
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.Core;

/// <summary>
/// A Custom Code page's booth, as the page editor shows it: the instructions copied for an AI, the
/// lists its "Try it" booth is given, and the commands the booth API script sends.
/// </summary>
public class CustomCodeTests
{
    /// <summary>
    /// One design, one filter, an enabled and a disabled AI look, a paid and a free price, a media
    /// file with a space in its path, and a normal, a hidden and a custom code screen.
    /// </summary>
    private static Profile Booth() => new()
    {
        StripDesigns = { ["Wedding"] = new StripLayout() },
        Filters = { ["bw"] = "Black and white" },
        AiFilters =
        {
            new AiFilter { Id = "comic", Name = "Comic", Enabled = true },
            new AiFilter { Id = "retired", Name = "Retired", Enabled = false },
        },
        PaymentOptions = { CustomPrices = { new CustomPrice { Id = "print", Name = "Print", Amount = 5m }, new CustomPrice { Id = "free", Name = "Free", Amount = 0m } } },
        Media = { new MediaItem { Id = "logo", Name = "Logo", File = "media/our logo.png" } },
        Screens =
        {
            new Screen { Id = "start", Name = "Welcome" },
            new Screen { Id = "quiet", Name = "Hidden one", Hidden = true },
            new Screen { Id = "page", Name = "The page", CustomCode = new CustomCodePage { File = "code/page.html" } },
        },
    };

    private static JsonElement Args(object args) => JsonSerializer.SerializeToElement(args);

    [Fact]
    public void Copied_instructions_name_this_booths_ids_and_go_stale_when_they_change()
    {
        var profile = Booth();
        // The third screen is the custom code page.
        var page = profile.Screens[2];
        var prompt = CustomCodePrompt.Build(profile);

        Assert.Contains("Strip designs (id): Wedding", prompt);
        // "none: Original" comes first although the profile does not list it.
        Assert.Contains("Filters (id: name): none: Original, bw: Black and white", prompt);
        // The disabled look is left out.
        Assert.Contains("AI looks (id: name): comic: Comic", prompt);
        Assert.Contains("Prices (id: name, amount): print: Print, $5.00", prompt);
        // The space in the media path is written as %20.
        Assert.Contains("logo: Logo -> media/our%20logo.png", prompt);
        // Never copied: nothing to be stale about.
        Assert.False(CustomCodePrompt.IsStale(profile, page));

        // Done keeps the fingerprint of the copy.
        page.CustomCode!.CopiedFingerprint = CustomCodePrompt.Fingerprint(profile);
        Assert.False(CustomCodePrompt.IsStale(profile, page));
        Assert.Empty(CustomCodePrompt.Warnings(profile, page));

        // Adding a design changes the fingerprint, so the copied instructions are stale and that
        // is the only warning.
        profile.StripDesigns["Birthday"] = new StripLayout();
        Assert.True(CustomCodePrompt.IsStale(profile, page));
        Assert.Equal(CustomCodePrompt.StaleWarningKey, Assert.Single(CustomCodePrompt.Warnings(profile, page)).Key);
    }

    [Fact]
    public void The_try_it_booth_is_given_only_what_a_page_may_name()
    {
        var profile = Booth();

        // The built-in "none" filter leads the list.
        Assert.Equal(["none", "bw"], CustomCodeBridge.FilterIds(profile));
        Assert.Equal(["comic"], CustomCodeBridge.AiLooks(profile).Select(l => l.Id));
        // Hidden screens and the custom code pages themselves are not places to go.
        Assert.Equal(["Welcome"], CustomCodeBridge.ScreenNames(profile));
        // Media items are serialized the same way the page receives them, so the JSON property
        // names are checked.
        var media = JsonSerializer.SerializeToElement(Assert.Single(CustomCodeBridge.Media(profile)));
        Assert.Equal("media/our%20logo.png", media.GetProperty("url").GetString());
        // A png is not a video.
        Assert.False(media.GetProperty("video").GetBoolean());
    }

    [Fact]
    public void The_commands_the_api_script_sends_become_booth_steps()
    {
        var profile = Booth();

        var design = CustomCodeBridge.Translate("chooseDesign", Args(new { id = "Wedding" }), profile);
        Assert.Equal(ActionType.SelectStripDesign, Assert.Single(design.Actions).Type);

        // The page counts photos from 0, the booth from 1, and a retake is shot at once.
        var retake = CustomCodeBridge.Translate("retake", Args(new { index = 1 }), profile);
        Assert.Equal([ActionType.RetakePhotos, ActionType.TriggerCapture], retake.Actions.Select(a => a.Type));
        // Index 1 from the page is photo 2 for the booth.
        Assert.Equal(PhotoSelection.ForPhoto(2), retake.Actions[0].Target);

        var pay = CustomCodeBridge.Translate("pay", Args(new { priceId = "print" }), profile);
        Assert.Equal("print", Assert.Single(pay.Actions).PriceId);

        var print = CustomCodeBridge.Translate("print", Args(new { copies = 3 }), profile);
        // The copy count goes first as a value, then the print is triggered.
        Assert.Equal("3", print.Actions[0].Value);
        Assert.Equal(ActionType.TriggerPrint, print.Actions[1].Type);

        var set = CustomCodeBridge.Translate("set", Args(new { name = "Party Size", value = "4" }), profile);
        // The field name is lower-cased and its space becomes an underscore.
        Assert.Equal("party_size", Assert.Single(set.Actions).Target);

        var goTo = CustomCodeBridge.Translate("goTo", Args(new { screen = "welcome" }), profile);
        // Screens are matched by name without regard to case, and the action targets the screen's
        // id.
        Assert.Equal("start", Assert.Single(goTo.Actions).Target);

        var email = CustomCodeBridge.Translate("email", Args(new { address = " guest@example.org " }), profile);
        // Spaces around the address are trimmed.
        Assert.Equal("guest@example.org", email.Recipient);

        // The questions only the page's host can answer are handed to it.
        foreach (var asked in new[] { "ready", "get", "photos", "preview", "liveView", "stopLiveView", "next" })
            Assert.Equal(asked, CustomCodeBridge.Translate(asked, Args(new { }), profile).HostCommand);
    }

    [Fact]
    public void Commands_the_booth_cannot_carry_out_answer_the_page_with_why()
    {
        var profile = Booth();

        // Each refusal lists the ids that would have been accepted.
        Assert.Contains("Designs: Wedding", CustomCodeBridge.Translate("chooseDesign", Args(new { id = "Prom" }), profile).Error);
        Assert.Contains("Filters: none, bw", CustomCodeBridge.Translate("chooseFilter", Args(new { id = "sepia" }), profile).Error);
        // A look that is off is no look.
        Assert.NotNull(CustomCodeBridge.Translate("chooseAiLook", Args(new { id = "retired" }), profile).Error);
        // A price of 0 is refused.
        Assert.Contains("nothing to charge", CustomCodeBridge.Translate("pay", Args(new { priceId = "free" }), profile).Error);
        // Copies are limited to 1 through 10, so 11 is refused.
        Assert.Equal("Copies must be 1 to 10", CustomCodeBridge.Translate("print", Args(new { copies = 11 }), profile).Error);
        Assert.NotNull(CustomCodeBridge.Translate("retake", Args(new { index = -1 }), profile).Error);
        Assert.NotNull(CustomCodeBridge.Translate("email", Args(new { address = "not an address" }), profile).Error);
        // A hidden screen cannot be named, and it is missing from the list of screens offered.
        Assert.Contains("Screens: Welcome", CustomCodeBridge.Translate("goTo", Args(new { screen = "Hidden one" }), profile).Error);
        Assert.Equal("The booth has no command \"dance\"", CustomCodeBridge.Translate("dance", Args(new { }), profile).Error);
    }
}
