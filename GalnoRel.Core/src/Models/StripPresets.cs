namespace GalnoRel.Core.Models;

/// <summary>What a preset prints, for grouping the list and choosing the built-in design.</summary>
public enum StripPresetKind { Strip, SinglePhoto, Collage }

/// <summary>
/// One way of cutting the print media and one auto-layout tuned for it. Applying one sets
/// the sheet dimensions, the strips-per-sheet and the auto-layout margins together, since
/// they have to agree.
/// </summary>
public sealed record StripPreset(
    string Name,
    string Hint,
    StripPresetKind Kind,
    double StripWidthInches,
    double StripHeightInches,
    int StripsPerSheet,
    AutoLayoutSettings AutoLayout)
{
    /// <summary>
    /// Strips sit side by side across the sheet, and a count below 1 is treated as 1. Three 2×6
    /// strips make a 6×6 sheet.
    /// </summary>
    public double SheetWidthInches => StripWidthInches * Math.Max(1, StripsPerSheet);
    public double SheetHeightInches => StripHeightInches;

    /// <summary>
    /// "0.##" drops trailing zeros, giving "4 × 6 in" rather than "4.00 × 6.00 in".
    /// </summary>
    public string DescribeSheet() => $"{SheetWidthInches:0.##} × {SheetHeightInches:0.##} in";

    /// <summary>
    /// A fully-laid cut of this preset's sheet. <paramref name="photoCount"/> is only the
    /// number of equal-size slots — the caller decides what fills them, and can rebalance
    /// or replace the slots later. A single-photo preset always gets one full-sheet slot.
    /// </summary>
    public StripLayout Build(int photoCount)
    {
        // The settings are cloned because a preset in All is shared, and edits to the layout must
        // not change it.
        var layout = new StripLayout
        {
            Enabled = true,
            StripWidthInches = StripWidthInches,
            StripHeightInches = StripHeightInches,
            StripsPerSheet = StripsPerSheet,
            AutoLayout = AutoLayout.Clone(),
        };
        // Single-photo presets ignore photoCount. For the others a zero or negative count still
        // gives one slot.
        layout.Slots = Kind == StripPresetKind.SinglePhoto
            ? [new StripSlot { PhotoIndex = 1, X = 0, Y = 0, Width = 1, Height = 1 }]
            : StripLayoutOps.BuildSlots(Math.Max(1, photoCount), AutoLayout);
        return layout;
    }

    /// <summary>
    /// Sides match within 0.05 in. Kind isn't stored on the layout, so it is inferred from the
    /// slots and columns.
    /// </summary>
    public bool Matches(StripLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        return Math.Abs(layout.StripWidthInches - StripWidthInches) < 0.05
            && Math.Abs(layout.StripHeightInches - StripHeightInches) < 0.05
            && layout.StripsPerSheet == StripsPerSheet
            && KindOf(layout) == Kind;
    }

    private static StripPresetKind KindOf(StripLayout layout)
    {
        // Any one-slot layout reads as a single photo, including a one-photo strip.
        if (layout.Slots.Count == 1) return StripPresetKind.SinglePhoto;
        return layout.AutoLayout.Columns > 1 ? StripPresetKind.Collage : StripPresetKind.Strip;
    }
}

/// <summary>
/// The built-in cut ladder. Sheet sides are in inches.
/// </summary>
public static class StripPresets
{
    /// <summary>
    /// The original 2-inch cut, two strips to a 4×6 sheet, reading order down one column.
    /// </summary>
    public static StripPreset ClassicStrip { get; } = new(
        "Strip · 2×6, two per 4×6 sheet",
        "The classic booth strip. A 4×6 sheet with the 2-inch cut splits into two identical strips, one for the guest and one for the guest book.",
        StripPresetKind.Strip, 2.0, 6.0, 2, StripColumn);

    /// <summary>One photo filling a 4×6 on its side.</summary>
    public static StripPreset FullPhoto4x6 { get; } = new(
        "Single photo · 6×4 landscape",
        "One photo filling a standard 4×6, on its side. Nothing is cut.",
        StripPresetKind.SinglePhoto, 6.0, 4.0, 1, FullBleed);

    /// <summary>A two-column grid on a 4×6 on its side.</summary>
    public static StripPreset Collage4x6 { get; } = new(
        "Collage · 6×4, two columns",
        "The session's photos in a grid on a 4×6 on its side, with room for branding underneath.",
        StripPresetKind.Collage, 6.0, 4.0, 1, Grid(2));

    /// <summary>
    /// This list refers to ClassicStrip, FullPhoto4x6 and Collage4x6, so those must stay declared
    /// above it. Static initializers run in textual order, and a later one would still be null
    /// here. Order matters as well, because MatchOf returns the first match.
    /// </summary>
    public static IReadOnlyList<StripPreset> All { get; } =
    [
        ClassicStrip,
        new StripPreset(
            "Strip · 2×6, three per 6×6 sheet",
            "Three strips off one 6×6 sheet, cheaper per strip than the 4×6 two-up. Needs 6×6 media.",
            StripPresetKind.Strip, 2.0, 6.0, 3, StripColumn),
        new StripPreset(
            "Strip · 2×8, three per 6×8 sheet",
            "A taller strip with room for more photos or a deeper footer. Three off a 6×8 sheet. Needs 6×8 media.",
            StripPresetKind.Strip, 2.0, 8.0, 3, StripColumn),
        new StripPreset(
            "Strip · 2×6, one per sheet",
            "A single strip on 2×6 media, for a printer loaded with strip stock rather than cutting a larger sheet.",
            StripPresetKind.Strip, 2.0, 6.0, 1, StripColumn),

        new StripPreset(
            "Single photo · 4×6 portrait",
            "One photo filling a standard 4×6, upright. Nothing is cut.",
            StripPresetKind.SinglePhoto, 4.0, 6.0, 1, FullBleed),
        FullPhoto4x6,
        new StripPreset(
            "Single photo · 4×6, two per 6×8 sheet",
            "Two identical 4×6 prints off one 6×8 sheet, the cheapest way to hand a couple one each. Needs 6×8 media.",
            StripPresetKind.SinglePhoto, 4.0, 6.0, 2, FullBleed),
        new StripPreset(
            "Single photo · 5×7 portrait",
            "The usual print for weddings and formal events, upright. Needs 5×7 media.",
            StripPresetKind.SinglePhoto, 5.0, 7.0, 1, FullBleed),
        new StripPreset(
            "Single photo · 7×5 landscape",
            "A 5×7 on its side. Needs 5×7 media.",
            StripPresetKind.SinglePhoto, 7.0, 5.0, 1, FullBleed),
        new StripPreset(
            "Single photo · 5×5 square",
            "A square print, which is the shape phone photos are shared in. Needs 5×5 media.",
            StripPresetKind.SinglePhoto, 5.0, 5.0, 1, FullBleed),
        new StripPreset(
            "Single photo · 6×6 square",
            "A larger square print. Needs 6×6 media.",
            StripPresetKind.SinglePhoto, 6.0, 6.0, 1, FullBleed),

        new StripPreset(
            "Single photo · 6×8 portrait",
            "A large upright print, big enough to be framed. Needs 6×8 media.",
            StripPresetKind.SinglePhoto, 6.0, 8.0, 1, FullBleed),
        new StripPreset(
            "Single photo · 8×6 landscape",
            "A large print on its side. Needs 6×8 media.",
            StripPresetKind.SinglePhoto, 8.0, 6.0, 1, FullBleed),
        new StripPreset(
            "Single photo · 8×10 portrait",
            "Studio size, for a booth built around a larger printer. Needs 8×10 media.",
            StripPresetKind.SinglePhoto, 8.0, 10.0, 1, FullBleed),
        new StripPreset(
            "Single photo · 10×8 landscape",
            "Studio size on its side. Needs 8×10 media.",
            StripPresetKind.SinglePhoto, 10.0, 8.0, 1, FullBleed),
        new StripPreset(
            "Single photo · 8×12 portrait",
            "The largest a booth printer normally reaches. Needs 8×12 media.",
            StripPresetKind.SinglePhoto, 8.0, 12.0, 1, FullBleed),

        new StripPreset(
            "Collage · 4×6, two columns",
            "The session's photos in a grid on an upright 4×6, with room for branding underneath.",
            StripPresetKind.Collage, 4.0, 6.0, 1, Grid(2)),
        Collage4x6,
        new StripPreset(
            "Collage · 5×7, two columns",
            "A grid on the bigger event print. Needs 5×7 media.",
            StripPresetKind.Collage, 5.0, 7.0, 1, Grid(2)),
        new StripPreset(
            "Collage · 6×6 square, two columns",
            "A square grid. Four photos in a two-by-two fit it exactly. Needs 6×6 media.",
            StripPresetKind.Collage, 6.0, 6.0, 1, Grid(2)),
        new StripPreset(
            "Collage · 6×8, two columns",
            "A large grid with room for a title and a logo. Needs 6×8 media.",
            StripPresetKind.Collage, 6.0, 8.0, 1, Grid(2)),
        new StripPreset(
            "Collage · 8×10, three columns",
            "A whole session on a studio-size print. Needs 8×10 media.",
            StripPresetKind.Collage, 8.0, 10.0, 1, Grid(3)),
    ];

    /// <summary>
    /// The built-in auto-layout for a strip — one column, a little safe area.
    /// </summary>
    private static AutoLayoutSettings StripColumn => new();

    /// <summary>
    /// Margins, gap and footer are all zero, so BuildSlots would give one slot the size of the
    /// whole sheet. PhotoScale stays at 1.
    /// </summary>
    private static AutoLayoutSettings FullBleed => new()
    {
        LeftMargin = 0.0, RightMargin = 0.0, TopMargin = 0.0, Gap = 0.0, Footer = 0.0, Columns = 1,
    };

    /// <summary>
    /// A new settings object on each call, so no two presets share one instance.
    /// </summary>
    private static AutoLayoutSettings Grid(int columns) => new()
    {
        Columns = columns, LeftMargin = 0.04, RightMargin = 0.04, TopMargin = 0.04, Gap = 0.03, Footer = 0.12,
    };

    /// <summary>
    /// The first preset whose shape and strips-per-sheet this layout matches, or null.
    /// </summary>
    public static StripPreset? MatchOf(StripLayout? layout) =>
        layout is null ? null : All.FirstOrDefault(preset => preset.Matches(layout));
}
