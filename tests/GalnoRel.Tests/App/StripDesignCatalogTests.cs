/*
 * Tests StripDesignCatalog on in-memory profiles. Renaming a design rewrites every exact-name
 * reference to it across actions, rule values, screens, photo panes, activity windows and the
 * default name. Promoting a design moves it into the profile's own strip layout and clears the
 * references to it. Duplicating stores an independent, enabled copy under the next free numbered
 * name.
 */
using GalnoRel.App.Editor;
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.App;

/// <summary>Strip designs are named from actions, events, rules and screens; the catalogue keeps them in step.</summary>
public class StripDesignCatalogTests
{
    [Fact]
    public void A_renamed_design_takes_every_reference_to_it_along()
    {
        var profile = new Profile();
        profile.StripDesigns["Party"] = StripPresets.ClassicStrip.Build(3);
        // The rule's value is a comma-separated list, and the rename rewrites it item by item.
        var pick = new BoothAction
        {
            Type = ActionType.SelectStripDesign,
            Target = "Party",
            When = Rule.Of(CheckSubject.StripDesign, CheckOp.IsOneOf, "Party, Gala"),
        };
        // A reference in other letter case is left alone, so renaming matches names exactly.
        var otherCase = new BoothAction { Type = ActionType.SelectStripDesign, Target = "party" };
        var screen = new Screen { Id = "start", StripPreviewDesign = "Party" };
        screen.Hotspots.Add(new Hotspot { Id = "go", Actions = [pick, otherCase] });
        screen.PhotoPanes.Add(new PhotoPane { StripDesign = "Party" });
        profile.Screens.Add(screen);
        profile.Activity.Windows.Add(new ActivityWindow { Name = "Wedding", StripDesign = "Party" });
        // Making Party the default sets StripLayoutDesignName, which the rename has to follow as
        // well.
        StripDesignCatalog.MakeDefault(profile, "Party");

        StripDesignCatalog.Rename(profile, "Party", "Wedding print");

        Assert.Equal(["Wedding print"], StripDesignCatalog.Names(profile));
        Assert.Equal("Wedding print", profile.StripLayoutDesignName);
        Assert.Equal(("Wedding print", "party"), (pick.Target, otherCase.Target));
        // The rewritten list is joined with a bare comma, so the space that followed Party is
        // gone.
        Assert.Equal("Wedding print,Gala", pick.When!.Checks[0].Value);
        Assert.Equal(("Wedding print", "Wedding print"), (screen.StripPreviewDesign, screen.PhotoPanes[0].StripDesign));
        Assert.Equal(["Wedding"], StripDesignCatalog.EventsFor(profile, "Wedding print"));
        // ButtonsFor lists hotspots by their quoted id.
        Assert.Equal(["'go'"], StripDesignCatalog.ButtonsFor(profile, "Wedding print"));
    }

    [Fact]
    public void A_design_promoted_to_default_leaves_the_catalogue_and_its_pickers_print_the_default()
    {
        var profile = new Profile();
        // The profile's own layout starts switched off, and promotion keeps that flag instead of
        // taking the design's.
        profile.StripLayout.Enabled = false;
        profile.StripDesigns["Gala"] = StripPresets.Collage4x6.Build(4);
        var pick = new BoothAction { Type = ActionType.SelectStripDesign, Target = "Gala" };
        var screen = new Screen { Id = "start" };
        screen.OnEnterActions.Add(pick);
        profile.Screens.Add(screen);
        profile.Activity.Windows.Add(new ActivityWindow { Name = "Gala night", StripDesign = "Gala" });

        StripDesignCatalog.PromoteToDefault(profile, "Gala");

        Assert.Empty(profile.StripDesigns);
        // MatchOf finds which preset the layout now equals, which shows the Gala layout was copied
        // into StripLayout.
        Assert.Same(StripPresets.Collage4x6, StripPresets.MatchOf(profile.StripLayout));
        Assert.False(profile.StripLayout.Enabled);
        // The window that named Gala now names nothing.
        Assert.Null(profile.Activity.Windows[0].StripDesign);
        // The action is listed under the empty name, meaning the default, and on-enter actions
        // read as the screen id followed by when it opens.
        Assert.Equal(["'start' when it opens"], StripDesignCatalog.ButtonsFor(profile, ""));
    }

    [Fact]
    public void Saving_as_a_style_stores_a_switched_on_copy_under_a_free_name()
    {
        var profile = new Profile();
        profile.StripDesigns["Party"] = new StripLayout();
        profile.StripDesigns["Party 2"] = new StripLayout();
        var working = StripPresets.ClassicStrip.Build(3);
        working.Enabled = false;

        // Party and Party 2 are taken, so the next free name is Party 3.
        var name = StripDesignCatalog.Duplicate(profile, working, "Party");
        // Changing the working layout after the copy must not reach the stored copy.
        working.Slots[0].X = 0.5;

        Assert.Equal("Party 3", name);
        // The stored copy is switched on even though the working layout was off.
        Assert.True(profile.StripDesigns[name].Enabled);
        Assert.NotEqual(0.5, profile.StripDesigns[name].Slots[0].X);
    }
}
