using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// Settings the auto-layout tools work from. This is the shop's standing preference and
/// lives with the layout design.
/// </summary>
public sealed class AutoLayoutSettings
{
    /// <summary>
    /// Margins and Gap are fractions of the sheet: left, right and the column gap of its width;
    /// top, footer and the row gap of its height.
    /// </summary>
    public double LeftMargin { get; set; } = 0.06;
    public double RightMargin { get; set; } = 0.06;
    public double TopMargin { get; set; } = 0.025;
    public double Gap { get; set; } = 0.018;
    public double Footer { get; set; } = 0.13;
    public int Columns { get; set; } = 1;

    /// <summary>
    /// How large the photos sit within their slots, where 1 is the computed size. Above 1
    /// they bleed past the slot's edges, which is deliberate — a little spill into the gap
    /// or the footer reads as full-bleed rather than as a photo that's too small. Saved in
    /// the layout, so a design keeps the framing it was given.
    /// </summary>
    public double PhotoScale { get; set; } = 1.0;

    /// <summary>
    /// The getter always returns null, so this is never written. Reading an older layout's single
    /// side margin sets both LeftMargin and RightMargin to it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SideMargin
    {
        get => null;                            // write-only: present in older layouts, absent in new
        set
        {
            if (value is { } v) LeftMargin = RightMargin = v;
        }
    }

    /// <summary>
    /// SideMargin is left out because it only feeds LeftMargin and RightMargin. A new saved setting
    /// has to be added here too, or copies silently revert to its default.
    /// </summary>
    public AutoLayoutSettings Clone() => new()
    {
        LeftMargin = LeftMargin,
        RightMargin = RightMargin,
        TopMargin = TopMargin,
        Gap = Gap,
        Footer = Footer,
        Columns = Columns,
        PhotoScale = PhotoScale,
    };
}

public static class StripLayoutOps
{
    /// <summary>The floor under the photo size, so scaling up can reach a whole-sheet cut.</summary>
    private const double MinSize = 0.02;

    /// <summary>
    /// Lays every photo out in equal slots in reading order. Photos fill
    /// columns×⌈count/columns⌉ between the top margin and the footer.
    ///
    /// The default margins are those of a 2-inch strip. <paramref name="settings"/>
    /// overrides them for bigger prints.
    /// </summary>
    public static List<StripSlot> BuildSlots(int photoCount, AutoLayoutSettings settings)
    {
        var slots = new List<StripSlot>();
        // Zero or a negative count gives an empty list, not an error.
        if (photoCount <= 0) return slots;

        // At least one column, and never more columns than photos. Three photos in two columns
        // give two rows, with the last row holding one slot in the left column.
        int cols = Math.Clamp(settings.Columns, 1, photoCount);
        int rows = (int)Math.Ceiling(photoCount / (double)cols);

        // With the defaults, one column and four photos: w = 1 - 0.06 - 0.06 = 0.88, and h = (1 -
        // 0.025 - 0.13 - 3 × 0.018) / 4 = 0.791 / 4 ≈ 0.198.
        double avail = 1.0 - settings.LeftMargin - settings.RightMargin - settings.Gap * (cols - 1);
        double availV = 1.0 - settings.TopMargin - settings.Footer - settings.Gap * (rows - 1);
        // If margins and gaps use up the whole sheet, the floor keeps slots at 0.02 rather than
        // zero or negative.
        double w = Math.Max(MinSize, avail / cols);
        double h = Math.Max(MinSize, availV / rows);

        for (int i = 0; i < photoCount; i++)
        {
            // Reading order: indexes fill across a row, then move down.
            int col = i % cols;
            int row = i / cols;
            slots.Add(new StripSlot
            {
                PhotoIndex = i + 1,
                X = settings.LeftMargin + col * (w + settings.Gap),
                Y = settings.TopMargin + row * (h + settings.Gap),
                Width = w,
                Height = h,
            });
        }

        // Scaling the photos is half the point of Auto-layout: the photos should land as big
        // as the style allows rather than leaving a wash of white.
        if (Math.Abs(settings.PhotoScale - 1.0) > 1e-3)
            ScaleAll(slots, settings.PhotoScale);

        return slots;
    }

    // ---- Transformations (operate on normalized 0..1 rects) --------------

    /// <summary>
    /// Grows or shrinks every slot about its own centre, staying on the canvas.
    ///
    /// Growing is capped so a slot can't scale past the whole canvas, and the clamp below
    /// keeps the result on the card.
    /// </summary>
    public static void ScaleAll(IList<StripSlot> slots, double factor)
    {
        foreach (var slot in slots)
        {
            // Work out the centre before resizing so the slot grows about it. Once a side reaches
            // 1, the clamp forces that position to 0.
            double cx = slot.X + slot.Width / 2.0;
            double cy = slot.Y + slot.Height / 2.0;
            double newW = Math.Max(MinSize, slot.Width * factor);
            double newH = Math.Max(MinSize, slot.Height * factor);

            // The slot can't be bigger than the canvas.
            slot.Width = Math.Min(newW, 1.0);
            slot.Height = Math.Min(newH, 1.0);
            // Clamp keeps the whole rect on the canvas. A 0.5-wide slot centred at 0.9 would start
            // at 0.65, so it is pulled back to 0.5.
            slot.X = Clamp(cx - slot.Width / 2.0, slot.Width);
            slot.Y = Clamp(cy - slot.Height / 2.0, slot.Height);
        }
    }

    /// <summary>
    /// Restacks the slots top to bottom in their current order with the given gap,
    /// without changing anyone's size or horizontal position.
    /// </summary>
    public static void SetVerticalGap(IList<StripSlot> slots, double gap, double topMargin)
    {
        // Sorted by current Y, not list order; OrderBy is stable, so ties keep list order. The
        // slots are the caller's objects, so they move in place.
        var ordered = slots.OrderBy(slot => slot.Y).ToList();

        double y = topMargin;
        foreach (var slot in ordered)
        {
            slot.Y = Clamp(y, slot.Height);
            // The next slot stacks from where this one actually landed after clamping.
            y = slot.Y + slot.Height + gap;
        }
    }

    /// <summary>
    /// Spaces the slots evenly between the topmost and bottommost, keeping those two where
    /// they are. Needs three or more to mean anything.
    /// </summary>
    public static void DistributeEvenly(IList<StripSlot> slots)
    {
        if (slots.Count < 3) return;

        var ordered = slots.OrderBy(s => s.Y).ToList();
        var first = ordered[0];
        var last = ordered[^1];
        // First at 0.1, last at 0.7 and four slots: step 0.2, so the middle two go to 0.3 and 0.5.
        double step = (last.Y - first.Y) / (ordered.Count - 1);

        for (int i = 1; i < ordered.Count - 1; i++)
            ordered[i].Y = Clamp(first.Y + step * i, ordered[i].Height);
    }

    /// <summary>Moves slots sideways only.</summary>
    public static void Align(IList<StripSlot> slots, SlotAlignment alignment)
    {
        if (slots.Count == 0) return;

        foreach (var slot in slots)
        {
            // Left and Right line up against the group's current outer edge. Centre uses the
            // canvas middle, not the group's.
            double x = alignment switch
            {
                SlotAlignment.Left => Clamp(slots.Min(s => s.X), slot.Width),
                SlotAlignment.Right => Clamp(slots.Max(s => s.X + s.Width) - slot.Width, slot.Width),
                _ => Clamp((1.0 - slot.Width) / 2.0, slot.Width),
            };
            slot.X = x;
        }
    }

    /// <summary>Makes every slot the width of the widest one, keeping each centred where it was.</summary>
    public static void MatchWidths(IList<StripSlot> slots)
    {
        if (slots.Count == 0) return;

        double width = slots.Max(slot => slot.Width);
        foreach (var slot in slots)
        {
            double cx = slot.X + slot.Width / 2.0;
            slot.Width = width;
            slot.X = Clamp(cx - width / 2.0, width);
        }
    }

    /// <summary>Makes every slot the height of the tallest one, keeping each centred where it was.</summary>
    public static void MatchHeights(IList<StripSlot> slots)
    {
        if (slots.Count == 0) return;

        double height = slots.Max(slot => slot.Height);
        foreach (var slot in slots)
        {
            double cy = slot.Y + slot.Height / 2.0;
            slot.Height = height;
            slot.Y = Clamp(cy - height / 2.0, height);
        }
    }

    /// <summary>
    /// Whether an image's aspect is within <paramref name="tolerancePercent"/> of the strip's
    /// shape. False for any non-positive input.
    /// </summary>
    public static bool MatchesStripShape(
        double imageAspect, double stripWidthInches, double stripHeightInches, double tolerancePercent = 4)
    {
        // An image with aspect 0.34 against a 2×6 strip (0.333) is 2% off, so it matches under the
        // default 4%.
        if (imageAspect <= 0 || stripWidthInches <= 0 || stripHeightInches <= 0) return false;

        double stripAspect = stripWidthInches / stripHeightInches;
        double deltaPercent = Math.Abs(imageAspect / stripAspect - 1.0) * 100.0;
        return deltaPercent <= tolerancePercent;
    }

    /// <summary>
    /// The upper bound floors at 0, so a rect as wide as the canvas or wider sits at 0.
    /// </summary>
    private static double Clamp(double position, double size) => Math.Clamp(position, 0.0, Math.Max(0.0, 1.0 - size));
}
