/*
 * Covers the strip designer's layout operations. Auto-layout slot geometry is given in fractions
 * of the strip. Presets are recognised from a built design, and applying one keeps the texts and
 * printer. Clone and ApplyDesign give an undo that shares no objects. Printer media are matched
 * either way round, and artwork is checked against the strip's shape.
 */
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.Core;

/// <summary>The layout operations the strip designer runs on a print design.</summary>
public class StripLayoutTests
{
    [Fact]
    public void Auto_layout_fills_the_columns_in_reading_order_between_the_margins_and_the_footer()
    {
        // All margins, the footer and the gap are fractions of the strip's width or height.
        var settings = new AutoLayoutSettings { Columns = 2, LeftMargin = 0.05, RightMargin = 0.05, TopMargin = 0.1, Footer = 0.2, Gap = 0.1 };

        // Three photos in two columns need two rows. The third slot starts the second row.
        var slots = StripLayoutOps.BuildSlots(3, settings);

        // Two columns of (1 - 0.1 - 0.1) / 2 = 0.4, two rows of (1 - 0.1 - 0.2 - 0.1) / 2 = 0.3.
        Assert.Equal([1, 2, 3], slots.Select(s => s.PhotoIndex));
        Assert.All(slots, s => Assert.Equal((0.4, 0.3), (Math.Round(s.Width, 6), Math.Round(s.Height, 6))));
        // The second slot sits at X = 0.05 + 0.4 + 0.1 = 0.55 and Y = 0.1. Rounding to six places
        // absorbs floating-point error.
        Assert.Equal((0.55, 0.1), (Math.Round(slots[1].X, 6), Math.Round(slots[1].Y, 6)));
        // The third slot wraps to X = 0.05 and Y = 0.1 + 0.3 + 0.1 = 0.5.
        Assert.Equal((0.05, 0.5), (Math.Round(slots[2].X, 6), Math.Round(slots[2].Y, 6)));
    }

    [Fact]
    public void A_preset_laid_over_a_design_is_the_one_the_designer_recognises_and_keeps_the_branding()
    {
        // Each preset built is read back as itself, so the preset list shows the right one.
        Assert.All(StripPresets.All, preset => Assert.Same(preset, StripPresets.MatchOf(preset.Build(4))));

        var design = StripPresets.ClassicStrip.Build(4);
        design.Texts.Add(new StripText { Text = "{event}" });
        design.PrinterId = "second";
        var collage = StripPresets.Collage4x6;

        // ApplyPreset replaces the layout, so MatchOf now names the collage, but the added text
        // and PrinterId stay.
        design.ApplyPreset(collage.Build(4));

        Assert.Same(collage, StripPresets.MatchOf(design));
        Assert.Equal("{event}", Assert.Single(design.Texts).Text);
        Assert.Equal("second", design.PrinterId);
    }

    [Fact]
    public void Undo_puts_back_every_part_of_the_design_and_shares_nothing_with_the_snapshot()
    {
        var design = StripPresets.ClassicStrip.Build(3);
        design.PrinterId = "first";
        // The Clone is taken before every change below. ApplyDesign then restores slots, texts,
        // printer and background from it.
        var snapshot = design.Clone();

        design.Slots[0].X = 0.5;
        design.Texts.Add(new StripText { Text = "added" });
        design.PrinterId = "second";
        design.BackgroundColor = "#000000";
        design.ApplyDesign(snapshot);

        Assert.Equal(snapshot.Slots[0].X, design.Slots[0].X);
        Assert.Empty(design.Texts);
        Assert.Equal("first", design.PrinterId);
        Assert.Equal("#FFFFFF", design.BackgroundColor);
        // Editing a slot after the restore leaves the snapshot alone, so ApplyDesign copies the
        // slots rather than sharing them.
        design.Slots[0].Y = 0.9;
        Assert.NotEqual(0.9, snapshot.Slots[0].Y);
    }

    [Fact]
    public void The_printer_media_that_holds_a_design_is_found_either_way_round()
    {
        // Each media entry has a name, a width and a height in inches.
        PrintMedia[] loaded = [new("PR (6x4)", 6, 4), new("PR (6x8)", 6, 8)];

        // Two 2×6 strips make a 4×6 sheet, which the 6×4 roll prints turned.
        var twoUp = PrintMediaCatalog.MatchSheet(loaded, StripPresets.ClassicStrip.Build(4));
        // The preset whose sheet is 8 inches tall matches the 6x8 media without turning.
        var threeUp = PrintMediaCatalog.MatchSheet(loaded, StripPresets.All.First(p => p.SheetHeightInches == 8).Build(4));
        // A single 5×7 strip fits neither loaded media, so no match is returned.
        var fiveBySeven = PrintMediaCatalog.MatchSheet(loaded, new StripLayout { StripWidthInches = 5, StripHeightInches = 7, StripsPerSheet = 1 });

        // Each ?? default is the opposite of the expected value, so a null match fails instead of
        // passing.
        Assert.Equal(("PR (6x4)", true), (twoUp?.Media.Name, twoUp?.Rotated ?? false));
        Assert.Equal(("PR (6x8)", false), (threeUp?.Media.Name, threeUp?.Rotated ?? true));
        Assert.Null(fiveBySeven);
    }

    [Fact]
    public void Artwork_shaped_like_the_strip_covers_it_and_other_shapes_do_not()
    {
        // 600/1800 equals 2/6 exactly. 0.34 is close enough to pass, while a landscape ratio of 2
        // and a ratio of 0 fail.
        Assert.True(StripLayoutOps.MatchesStripShape(600d / 1800, 2, 6));
        Assert.True(StripLayoutOps.MatchesStripShape(0.34, 2, 6));
        Assert.False(StripLayoutOps.MatchesStripShape(1000d / 500, 2, 6));
        Assert.False(StripLayoutOps.MatchesStripShape(0, 2, 6));
    }
}
