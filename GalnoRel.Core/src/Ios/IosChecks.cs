/*
 * Builds the warnings shown for an iOS profile, and an empty list for any other platform. It picks
 * the device from the profile's display, then adds at most one issue for a size mismatch, one for
 * each visible screen with buttons in the unsafe edge, one naming all visible Custom Code screens,
 * and one for any keybinds. The unsafe-edge key carries the screen id, so each screen's warning
 * stays distinct.
 */
using GalnoRel.Core.Models;

namespace GalnoRel.Core.Ios;

/// <summary>
/// The checks that only matter when a profile runs on an iPad.
/// </summary>
/// <remarks>
/// They cover screens laid out for another size than the device's, buttons in the
/// unsafe edge, Custom Code screens and keybinds.
/// </remarks>
public static class IosChecks
{
    public static IReadOnlyList<StudioIssue> For(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Non-iOS profiles get an empty array rather than null, so callers can always iterate the
        // result.
        if (!profile.IsIos) return Array.Empty<StudioIssue>();

        var found = new List<StudioIssue>();
        var device = IosDevices.For(profile.Display);
        var display = profile.Display;

        if (!IosDevices.Matches(display, device))
        {
            // Orientation follows the current resolution: a square or taller-than-wide display,
            // such as 1620 × 2160, asks the device for its portrait pixels.
            var (w, h) = device.Pixels(display.ResolutionHeight >= display.ResolutionWidth);
            found.Add(new StudioIssue("Display & Booth", StudioIssueLevel.Warning,
                $"Screens are {display.ResolutionWidth} × {display.ResolutionHeight}, not the {device.Name}'s {w} × {h}",
                $"Designs are stretched to the device. Pick the device again under Screens > Screen size, "
                    + "then redraw the designs at its size.",
                "ios-size-mismatch"));
        }

        foreach (var screen in profile.Screens.Where(s => !s.Hidden))
        {
            // Hidden buttons are not counted, and hidden screens were already filtered out above.
            var stranded = screen.Hotspots.Count(h => !h.Hidden
                && IosDevices.InUnsafeEdge(display, h.X, h.Y, h.Width, h.Height));

            // With one button the text reads "a button" and "it"; with three it reads "3 buttons"
            // and "them".
            if (stranded > 0)
                found.Add(new StudioIssue("Screens", StudioIssueLevel.Warning,
                    $"'{screen.Name}' has {(stranded == 1 ? "a button" : $"{stranded} buttons")} "
                        + "in the unsafe edge",
                    $"On the {device.Name} the rounded corners, {(device.IsPhone ? "the camera island and " : "")}"
                        + $"the home bar can cover {(stranded == 1 ? "it" : "them")}. "
                        + $"Move {(stranded == 1 ? "it" : "them")} in from the edge. "
                        + "Configure shows the edges in red.",
                    $"ios-unsafe-edge-{screen.Id}"));
        }

        var customCodeScreens = profile.Screens.Where(s => s.CustomCode is not null && !s.Hidden)
            .Select(s => s.Name).ToList();
        if (customCodeScreens.Count > 0)
            found.Add(new StudioIssue("Screens", StudioIssueLevel.Warning,
                "Custom Code screens don't run on iOS yet: " + string.Join(", ", customCodeScreens),
                "The iPad walks past them as if they were hidden. "
                    + "Hide them, or rebuild them as ordinary screens.",
                "ios-custom-code"));

        // Profile-level and per-screen keybinds are summed, and screens count here even when
        // hidden.
        if (profile.Keybinds.Count + profile.Screens.Sum(s => s.Keybinds.Count) > 0)
            found.Add(new StudioIssue("Screens", StudioIssueLevel.Warning,
                "This profile has keybinds, and an iPad has no keys",
                "Make every step a button guests can tap.",
                "ios-keybinds"));

        return found;
    }
}
