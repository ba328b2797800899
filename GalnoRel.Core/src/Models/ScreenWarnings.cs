namespace GalnoRel.Core.Models;

/// <summary>What a screen does not work as laid out even though it would save happily.</summary>
/// <remarks>
/// These are worked out rather than stored, so fixing the layout clears the warning rather than
/// leaving it nagging about a problem that is gone, and a stale warning cannot be left behind
/// when something is deleted or dragged aside. The design opens on them; none of them refuses a
/// save or a run, because a layout can be mid-edit.
///
/// One way out of a warning is allowed: saying so. Some are allowed through on purpose, and a warning
/// the designer has to keep dismissing is a nag, so `Screen.DisregardedWarnings` is where the person
/// who built the booth says "I meant that", and the design stops showing it.
/// </remarks>
public static class ScreenWarnings
{
    /// <summary>
    /// Hidden, and nothing shows it.
    ///
    /// A hidden screen with no screen to advance to is not secret, it is a booth that stops there.
    /// It is shown anyway, precisely so that mistake is visible, and this is what says so.
    /// </summary>
    public const string HiddenDeadEnd = "hidden-dead-end";

    /// <summary>Full-screen live view in a booth that draws the design: most of the design is under it.</summary>
    public const string LiveViewFillsScreen = "liveview-fills";

    /// <summary>Live view with only a strip spared for the buttons.</summary>
    public const string LiveViewCoversButtons = "liveview-covers";

    /// <summary>Live view with a strip spared for the buttons in a booth that draws nothing else.</summary>
    public const string StripCoversButtons = "strip-covers";

    /// <summary>A button nothing can tap: width or height of zero.</summary>
    public const string ButtonHasNoSize = "button-no-size";

    /// <summary>A button with no part of it on the screen, which is where a dragged item can end up.</summary>
    public const string ButtonOffScreen = "button-off-screen";

    /// <summary>
    /// Two buttons overlapping.
    ///
    /// A tap in the overlap is then the one the booth meets first, which is the one listed last, and
    /// the other answers nothing.
    /// </summary>
    public const string ButtonsOverlap = "buttons-overlap";

    /// <summary>Buttons overlapping a form, a past-sessions browser or a photo pane, each of which takes taps too.</summary>
    public const string ButtonOverTouchArea = "button-over-touch-area";

    /// <summary>Something sized for the design, dropped onto a screen that draws none.</summary>
    public const string NoDesign = "design-size:none";

    /// <summary>
    /// The identity of a screen not having drawn at this size and shape, so acknowledging it goes away
    /// exactly when what produced it changes: the design's size, the monitor's, or either's shape.
    /// Dragging an item keeps a screen's key, which is what keeps an acknowledgement through fine tuning.
    /// </summary>
    public static string DesignSizeKey(int designWidth, int designHeight, int screenWidth, int screenHeight)
    {
        // Both sizes are in the key, so changing either one gives a new key and an old
        // acknowledgement stops matching. For example, a 1920x1080 design on a 1080x1920 monitor
        // gives "design-size:1920x1080@1080x1920".
        return $"design-size:{designWidth}x{designHeight}@{screenWidth}x{screenHeight}";
    }

    /// <summary>The warnings the design should show for a screen, none already acknowledged.</summary>
    public static IReadOnlyList<string> For(Screen screen)
    {
        // Acknowledgements match on the key, not the text, so rewording a message does not bring
        // back a warning the designer already dismissed.
        return All(screen).Where(w => !IsDisregarded(screen, w.Key)).Select(w => w.Text).ToList();
    }

    /// <summary>Whether the person building the booth has said this is what they meant.</summary>
    public static bool IsDisregarded(Screen screen, string key)
    {
        // Ordinal comparison, so a key must match exactly, including case, to count as
        // acknowledged.
        return screen.DisregardedWarnings.Contains(key, StringComparer.Ordinal);
    }

    /// <summary>Stops showing a warning. Idempotent.</summary>
    public static void Disregard(Screen screen, string key)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Checking first keeps the list from collecting duplicates when the same warning is
        // dismissed twice.
        if (!IsDisregarded(screen, key))
        {
            screen.DisregardedWarnings.Add(key);
        }
    }

    /// <summary>Shows a warning again.</summary>
    public static void Restore(Screen screen, string key)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // This removes every copy rather than the first. Otherwise a duplicate added straight to
        // the list would keep the warning hidden.
        screen.DisregardedWarnings.RemoveAll(k => string.Equals(k, key, StringComparison.Ordinal));
    }

    /// <summary>Every warning, acknowledged or not, each under the key of what it is about.</summary>
    public static IReadOnlyList<ScreenWarning> All(Screen screen)
    {
        var warnings = new List<ScreenWarning>();
        // A hidden screen with nowhere to skip to (`ScreenGraph.SkipTargetOf`) is a dead end that will
        // show anyway: not secret, a booth that ends there, and that is the fault.
        if (screen.Hidden && !screen.SecondScreen && ScreenGraph.SkipTargetOf(screen) is null)
        {
            warnings.Add(new ScreenWarning(
                HiddenDeadEnd,
                "This screen is hidden but leads nowhere, so the booth shows it anyway. " +
                "Give it an auto-advance screen, or un-hide it."));
        }

        // Hidden buttons are left out of every check below. With none visible, only the dead-end
        // warning can apply, so the live-view and touch-area checks are skipped.
        var hotspots = screen.Hotspots.Where(h => !h.Hidden).ToList();
        if (hotspots.Count == 0)
        {
            return warnings;
        }

        // Any size of zero or less counts, including a negative size left by dragging.
        var unsized = hotspots.Where(h => h.Width <= 0 || h.Height <= 0).ToList();
        if (unsized.Count > 0)
        {
            warnings.Add(new ScreenWarning(
                ButtonHasNoSize,
                unsized.Count == 1
                    ? $"'{NameOf(unsized[0])}' has no width or height, so nothing can tap it. Drag it out to a size."
                    : $"{unsized.Count} buttons have no width or height, so nothing can tap them. Drag them out to a size."));
        }

        // Positions are fractions of the screen, so a button is off screen when none of it falls
        // inside 0..1 on either axis. A button that only touches an edge counts as off: X = 1 is
        // flagged, while X = 0.95 with width 0.1 is not. Zero-size buttons are skipped here
        // because they are already reported above.
        var offScreen = hotspots.Where(h => h.Width > 0 && h.Height > 0)
            .Where(h => h.X >= 1 || h.Y >= 1 || h.X + h.Width <= 0 || h.Y + h.Height <= 0).ToList();
        if (offScreen.Count > 0)
        {
            warnings.Add(new ScreenWarning(
                ButtonOffScreen,
                offScreen.Count == 1
                    ? $"'{NameOf(offScreen[0])}' sits outside the screen, so it is never seen or tapped. Drag it back onto the screen."
                    : $"{offScreen.Count} buttons sit outside the screen, so they are never seen or tapped. Drag them back onto the screen."));
        }

        // This counts pairs, so three buttons that all overlap each other count as 3.
        var overlaps = OverlappingPairs(hotspots);
        if (overlaps > 0)
        {
            warnings.Add(new ScreenWarning(
                ButtonsOverlap,
                overlaps == 1
                    ? "Two buttons overlap, so a tap in the shared area only reaches the one listed last. Move them apart."
                    : $"{overlaps} pairs of buttons overlap, so a tap in a shared area only reaches the one listed last. Move them apart."));
        }

        // Only buttons with a size are drawn, so only they can be hidden or compete for taps.
        var sizedButtons = hotspots.Where(h => h.Width > 0 && h.Height > 0).ToList();

        // This only applies when the design is drawn under the camera. A live view with no region
        // takes the whole screen.
        if (screen.ShowLiveView && !screen.DesignAboveLiveView)
        {
            var liveView = screen.LiveViewRegion ?? LayoutRegion.Full();
            if (liveView.IsFullScreen)
            {
                // One sized button is enough to raise it.
                if (sizedButtons.Count > 0)
                {
                    warnings.Add(new ScreenWarning(LiveViewFillsScreen,
                        $"Full-screen live view hides the design, so the guest cannot see {(sizedButtons.Count == 1 ? "this screen's button" : $"this screen's {sizedButtons.Count} buttons")}. " +
                        "Give live view a region, or check \"Draw the design on top of the camera\"."));
                }
            }
        }

        // A button over a form, a past-sessions browser or a photo pane competes with it for taps.
        // Checked against the whole region each of them takes taps on.
        var areas = TouchAreas(screen).ToList();
        var touches = new List<string>();
        // A button drawn below the area it overlaps cannot win a tap against it, so only the ones
        // stacked above it are named.
        var stack = areas.Any(a => a.OnlyWhenAbove is not null) ? ScreenLayers.OrderedKeys(screen).ToList() : null;
        foreach (var (name, region, onlyWhenAbove) in areas)
        {
            // The keys "button:" and "photo:" plus an id must be written the same way ScreenLayers
            // writes them, or IndexOf will not find them.
            var covered = sizedButtons.Where(h => Overlaps(region, h))
                .Where(h => onlyWhenAbove is null || stack!.IndexOf(onlyWhenAbove) > stack.IndexOf("button:" + h.Id))
                .ToList();
            if (covered.Count > 0)
            {
                // Each area gets its own phrase, so two photo panes that are both covered are
                // named twice.
                touches.Add(
                    covered.Count == 1
                        ? $"'{NameOf(covered[0])}' overlaps the {name}"
                        : $"{covered.Count} buttons overlap the {name}");
            }
        }

        if (touches.Count > 0)
        {
            warnings.Add(new ScreenWarning(
                ButtonOverTouchArea,
                string.Join(", and ", touches)
                    + ". Both take taps, so where they meet one of them does not work. Move them apart."));
        }

        return warnings;
    }

    private static string NameOf(Hotspot hotspot)
    {
        // A blank label falls back to the id, so the message always names something.
        return string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label;
    }

    /// <summary>How many pairs of visible, sized buttons overlap each other.</summary>
    private static int OverlappingPairs(IReadOnlyList<Hotspot> hotspots)
    {
        var count = 0;
        for (var i = 0; i < hotspots.Count; i++)
        {
            var first = hotspots[i];
            // Zero-size buttons are skipped because they were already reported as unsized.
            if (first.Width <= 0 || first.Height <= 0)
            {
                continue;
            }

            // j starts after i, so each pair is counted once and no button is compared with
            // itself.
            for (var j = i + 1; j < hotspots.Count; j++)
            {
                var second = hotspots[j];
                if (second.Width <= 0 || second.Height <= 0)
                {
                    continue;
                }

                // The comparisons are strict, so buttons that only share an edge do not overlap.
                // One ending at 0.5 and the next starting at 0.5 is fine.
                if (first.X < second.X + second.Width && second.X < first.X + first.Width
                    && first.Y < second.Y + second.Height && second.Y < first.Y + first.Height)
                {
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// The parts of a screen that take taps, each with the region it takes them on and, for a photo
    /// pane, the layer key a button must be stacked above to compete with it.
    /// </summary>
    private static IEnumerable<(string Name, LayoutRegion Region, string? OnlyWhenAbove)> TouchAreas(Screen screen)
    {
        if (screen.Form is not null)
        {
            // With no region set, a form takes taps over the whole screen, so every sized button
            // overlaps it.
            yield return ("form", screen.FormRegion ?? LayoutRegion.Full(), null);
        }

        if (screen.SessionBrowser != default)
        {
            yield return ("past-sessions browser", screen.SessionBrowserRegion ?? LayoutRegion.Full(), null);
        }

        foreach (var pane in screen.PhotoPanes)
        {
            yield return ("photo pane", pane.Region, "photo:" + pane.Id);
        }
    }

    /// <summary>Whether two regions take taps over any of the same area.</summary>
    private static bool Overlaps(LayoutRegion region, Hotspot hotspot)
    {
        // Like the button-pair check, this is strict, so regions that only meet at an edge do not
        // count.
        return region.X < hotspot.X + hotspot.Width
            && hotspot.X < region.X + region.Width
            && region.Y < hotspot.Y + hotspot.Height
            && hotspot.Y < region.Y + region.Height;
    }
}
