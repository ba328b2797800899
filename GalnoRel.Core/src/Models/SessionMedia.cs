namespace GalnoRel.Core.Models;

/// <summary>
/// The chosen spot for a screen's session media.
///
/// The region is what every kind carries, and only its shape is worked out per kind: a photo takes the
/// camera's, a strip its print's, a recording the recorder's. Where a shape cannot be worked out, a
/// fallback shape stands in.
/// </summary>
public static class SessionMedia
{
    /// <summary>The design name of the default print, as opposed to the guest's print (the empty name).</summary>
    public const string DefaultPrint = ":default";

    /// <summary>
    /// Everything the editor offers to put in a region aimed at captured media, in the order offered.
    ///
    /// What belongs in that group is not "anything drawn from the session" (`ScreenElements.KindsDrawnFromSession`,
    /// which also counts the progress bar and the `{placeholders}` an image can carry) but media only, and
    /// this is the answer to it. Editing by kind is what makes changing a box's kind precise: a photo box
    /// and a photo strip are both drawn from the photos, and which one is meant is otherwise a choice among
    /// things that differ only by what the card carries.
    /// </summary>
    public static readonly IReadOnlyList<ScreenElementKind> Kinds =
    [
        ScreenElementKind.PhotoStrip,
        ScreenElementKind.AnimationPreview,
        ScreenElementKind.PhotoReview,
        ScreenElementKind.SessionVideo,
    ];

    /// <summary>Whether editing by kind means something for this one.</summary>
    public static bool Is(ScreenElementKind kind) => Kinds.Contains(kind);

    /// <summary>What the line does when it is not saying which kind it is, and what an author reads.</summary>
    public static string ChoiceName(ScreenElementKind kind) => kind switch
    {
        ScreenElementKind.PhotoStrip => "Photo strip",
        ScreenElementKind.AnimationPreview => "GIF, boomerang or clip",
        ScreenElementKind.PhotoReview => "One photo",
        ScreenElementKind.SessionVideo => "Session recording",
        _ => ScreenElements.Describe(kind).Name,
    };

    /// <summary>
    /// What kind a fresh box on a screen should be.
    ///
    /// On the countdown screen that is one photo. Elsewhere the strip and the animation are offered in the
    /// order animation then strip, each only where the screen can still take it, and
    /// one photo where neither can.
    /// </summary>
    public static ScreenElementKind DefaultFor(Profile profile, Screen screen)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);

        // The countdown screen always gets one photo, whatever the capture mode.
        if (ScreenElements.CountsDown(screen))
        {
            return ScreenElementKind.PhotoReview;
        }

        // No capture mode of this version puts the strip first, so the animation is tried first.
        var defaultOrder = new[] { ScreenElementKind.AnimationPreview, ScreenElementKind.PhotoStrip };
        // A strip is refused only when the screen already shows one. The animation is refused
        // whenever CanAdd says so. PhotoReview is the fallback when both are refused.
        return defaultOrder.FirstOrDefault(
            kind => kind == ScreenElementKind.PhotoStrip ? !HasStrip(screen) : ScreenElements.CanAdd(profile, screen, kind),
            ScreenElementKind.PhotoReview);
    }

    /// <summary>Whether the screen already shows a photo strip, either through its strip toggle or a strip pane.</summary>
    public static bool HasStrip(Screen screen)
    {
        return screen.ShowStripPreview || screen.PhotoPanes.Any(p => p.IsStrip);
    }

    /// <summary>
    /// The design a screen shows its photo strip in, by the name the editor and the upload page use: the
    /// empty name is the one the guest prints; `DefaultPrint` is the default print; any other name is a
    /// design of the operator's own from `Profile.StripDesigns`.
    /// </summary>
    public static string DescribeStripDesign(string design)
    {
        // A null design reads the same as the empty name.
        return design switch
        {
            null or "" => "The guest's print",
            DefaultPrint => "The default print",
            _ => design,
        };
    }

    /// <summary>The designs a screen can choose to show, guest's print first, then the default print, then the operator's own in order.</summary>
    public static IReadOnlyList<string> StripDesignChoices(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Operator designs come in the order the dictionary gives its keys.
        return ["", DefaultPrint, .. profile.StripDesigns.Keys];
    }

    /// <summary>
    /// The strip's own geometry for a screen's chosen design, or `null` for the guest's print (`""`),
    /// where the lead strip's is what the screen shows.
    /// </summary>
    public static StripLayout? StripLayoutFor(Profile profile, string? design)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // An empty or null name gives null here. Callers then use profile.StripLayout, the lead
        // strip.
        return design is { Length: > 0 } named ? profile.ResolveStripLayout(named) : null;
    }

    /// <summary>
    /// The design a screen's next strip region should show: the first design, in the order the guest's
    /// print, the operator's own designs, then the default print, that it does not show yet, or the
    /// guest's print when it already shows them all.
    /// </summary>
    public static string NextStripDesign(Profile profile, Screen screen)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);
        var shown = screen.PhotoPanes.Where(p => p.IsStrip).Select(p => p.StripDesign).ToHashSet(StringComparer.Ordinal);
        if (screen.ShowStripPreview)
        {
            // A strip toggle with no design set is showing the guest's print, the empty name.
            shown.Add(screen.StripPreviewDesign ?? "");
        }

        // The default print comes last here, unlike StripDesignChoices. Once every design is
        // shown, the guest's print is offered again.
        string[] designs = ["", .. profile.StripDesigns.Keys, DefaultPrint];
        return designs.FirstOrDefault(design => !shown.Contains(design)) ?? "";
    }

    /// <summary>
    /// The aspect ratio (width / height) the session media is drawn at.
    ///
    /// A photo box asks the camera's shape, a recording the recorder's own.
    ///
    /// The strip's is the print's, taken from the chosen design's geometry or the lead strip's, and only
    /// while strips are enabled; otherwise a strip box takes the photo's shape.
    /// </summary>
    public static double AspectOf(Profile profile, ScreenElementKind kind, string? stripDesign = null)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // The design is resolved for every kind, but it only matters for a strip.
        var strip = StripLayoutFor(profile, stripDesign) ?? profile.StripLayout;
        return kind switch
        {
            ScreenElementKind.PhotoStrip when profile.StripLayout.Enabled
                => Ratio(strip.StripWidthInches, strip.StripHeightInches, 1d / 3d),
            ScreenElementKind.SessionVideo => RecordingAspect(profile),
            _ => PhotoAspect(profile),
        };
    }

    /// <summary>Whether a kind's box is made exactly the size the region was drawn at.</summary>
    public static bool FillsBox(ScreenElementKind kind)
    {
        return kind == ScreenElementKind.PhotoReview;
    }

    /// <summary>
    /// The aspect the camera's photo comes out at: its own shape, reshaped by the framing crop when that
    /// crop applies to the capture, because that crop decides what fills the box.
    /// </summary>
    public static double PhotoAspect(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // A camera with no capture size is treated as 3:2. For example, 6000x4000 with a framing
        // of 0.5 wide by 1 tall gives 3000/4000 = 0.75.
        var (width, height) = CameraSize(profile.Camera) ?? (3d, 2d);
        var framing = profile.Framing;
        if (framing.AppliesToCapture && !framing.IsWholeFrame)
        {
            width *= framing.Width;
            height *= framing.Height;
        }

        return Ratio(width, height, 1.5);
    }

    /// <summary>The recording's own picture: 9:16 when vertical, otherwise the recording camera's shape.</summary>
    public static double RecordingAspect(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (profile.SessionRecording.Shape == VideoShape.Vertical)
        {
            // A vertical recording is always 9:16, whatever shape the camera has.
            return 9d / 16d;
        }

        // The recording camera is used only when it has a provider. Otherwise the booth's camera
        // is used, and 16:9 is the fallback.
        var (width, height) = CameraSize(profile.SessionRecording.HasOwnCamera ? profile.SessionRecording.Camera : profile.Camera) ?? (16d, 9d);
        return Ratio(width, height, 16d / 9d);
    }

    /// <summary>
    /// A region reshaped to a physical aspect, keeping its area in screen pixels and its center fixed.
    /// Sized down rather than cut off whenever the region's area asks for more than an edge will give;
    /// anywhere the aspect is not known the region comes back untouched.
    /// </summary>
    /// <remarks>
    /// A region is a fraction of each edge, so what screen pixels it covers is its fraction of the
    /// width times its fraction of the height times the screen's aspect. Working out the edge lengths
    /// from that, rather than from one edge, is what "its area in screen pixels" means.
    ///
    /// The new region is centered on the centre of where the region already was, because that is where
    /// the designer pointed.
    /// </remarks>
    public static LayoutRegion Fit(LayoutRegion region, double aspect, double screenAspect)
    {
        ArgumentNullException.ThrowIfNull(region);
        // An aspect of zero or less cannot be fitted, so the region comes back as given.
        if (aspect <= 0 || screenAspect <= 0)
        {
            return region;
        }

        // The area is measured in screen-height units. For example, a 0.5 x 0.5 region on a 16:9
        // screen with aspect 1 gives pixels 0.444, width 0.375 and height 0.667, which is square
        // on screen.
        var pixels = region.Width * screenAspect * region.Height;
        var width = Math.Sqrt(pixels * aspect) / screenAspect;
        var height = Math.Sqrt(pixels / aspect);
        // When either edge would pass the whole screen, both are divided by the same factor. That
        // keeps the aspect, shrinks the area, and makes the larger edge exactly 1.
        var larger = Math.Max(1d, Math.Max(width, height));
        width /= larger;
        height /= larger;

        var centerX = region.X + region.Width / 2d;
        var centerY = region.Y + region.Height / 2d;
        // Both edges are at most 1, so the clamp's upper bound is never below 0 and Math.Clamp
        // cannot throw. Near an edge, the box slides inward and is no longer centred.
        return new LayoutRegion
        {
            X = Math.Clamp(centerX - width / 2d, 0d, 1d - width),
            Y = Math.Clamp(centerY - height / 2d, 0d, 1d - height),
            Width = width,
            Height = height,
        };
    }

    /// <summary>
    /// Retakes a screen's session media as a different kind, where two of them share one position.
    ///
    /// Only ever between session kinds, and nothing else moves: the screen is assumed to have been asked
    /// `ScreenElements.CanAdd` before it is put to its new position.
    ///
    /// A session-only display rule does not carry over to the new kind, and an animation that would show
    /// always is held back to showing only when moving.
    /// </summary>
    /// <param name="stripDesign">A photo box turning into a photo strip takes this for its design,
    /// like a new box does; the empty one is the guest's print.</param>
    public static PhotoPane? Swap(
        Screen screen,
        ScreenElementKind from,
        PhotoPane? pane,
        ScreenElementKind to,
        LayoutRegion region,
        string stripDesign = "")
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(region);
        if (!Is(from) || !Is(to))
        {
            throw new ArgumentException("Both kinds must be session media.");
        }

        // A photo box exists only as a pane, so without the pane there is nothing to remove.
        if (from == ScreenElementKind.PhotoReview && pane is null)
        {
            throw new ArgumentNullException(nameof(pane), "A photo box is swapped through its pane.");
        }

        // The old key is taken before the pane is removed, while it still describes the element
        // being replaced.
        var oldKey = KeyOf(from, pane);

        // Any pane passed in is removed, whatever the from kind says. The toggles are cleared only
        // when there is no pane.
        if (pane is not null)
        {
            screen.PhotoPanes.Remove(pane);
        }
        else
        {
            switch (from)
            {
                case ScreenElementKind.PhotoStrip:
                    screen.ShowStripPreview = false;
                    screen.StripPreviewRegion = null;
                    screen.StripPreviewRotation = 0d;
                    screen.StripPreviewDesign = null;
                    break;
                case ScreenElementKind.AnimationPreview:
                    screen.ShowAnimationPreview = false;
                    screen.AnimationPreviewRegion = null;
                    break;
                case ScreenElementKind.SessionVideo:
                    screen.ShowSessionVideo = false;
                    screen.SessionVideoRegion = null;
                    break;
            }
        }

        PhotoPane? created = null;
        switch (to)
        {
            case ScreenElementKind.PhotoStrip:
                // The strip toggle holds the first strip; a screen already showing it gets a strip pane.
                if (screen.ShowStripPreview)
                {
                    created = new PhotoPane { Id = PhotoPane.NextId(screen), Region = region, StripDesign = stripDesign ?? "" };
                    screen.PhotoPanes.Add(created);
                }
                else
                {
                    screen.ShowStripPreview = true;
                    screen.StripPreviewRegion = region;
                    // The toggle stores the guest's print as null, while a strip pane stores it as
                    // the empty string.
                    screen.StripPreviewDesign = stripDesign is { Length: > 0 } name ? name : null;
                }

                break;
            case ScreenElementKind.AnimationPreview:
                screen.ShowAnimationPreview = true;
                screen.AnimationPreviewRegion = region;
                break;
            case ScreenElementKind.SessionVideo:
                screen.ShowSessionVideo = true;
                screen.SessionVideoRegion = region;
                break;
            case ScreenElementKind.PhotoReview:
                // Always a new pane: whatever pane had `from` was removed above.
                created = new PhotoPane { Id = PhotoPane.NextId(screen), Region = region, Photo = "last" };
                screen.PhotoPanes.Add(created);
                break;
        }

        var newKey = KeyOf(to, created);

        // It keeps the place it had in the stack.
        ScreenLayers.Forget(screen, newKey);
        // Dropping the new key first means no earlier entry under it can sit beside the position
        // carried over from the old key.
        ScreenLayers.Rekey(screen, oldKey, newKey);

        // Run in this order, a session rule on an animation becomes Always and then MovingOnly.
        if (IsSessionKindRule(ScreenConditions.Of(screen, newKey)))
        {
            ScreenConditions.Set(screen, newKey, ShowWhen.Always);
        }

        if (to == ScreenElementKind.AnimationPreview && ScreenConditions.Of(screen, newKey) == ShowWhen.Always)
        {
            ScreenConditions.Set(screen, newKey, ShowWhen.MovingOnly);
        }

        return created;
    }

    /// <summary>Whether a rule is about when a session is running at all, which nothing dragged into a screen inherits by accident.</summary>
    private static bool IsSessionKindRule(ShowWhen when)
    {
        // This version's conditions name no stage of a session, so none is one.
        return false;
    }

    /// <summary>The stack key a session element sits under, which is the key `ScreenElements.Build` names it by.</summary>
    private static string KeyOf(ScreenElementKind kind, PhotoPane? pane)
    {
        // This is a throwaway element holding only the kind and the pane, asked for its key the
        // same way a built element is.
        return ScreenLayers.KeyOf(new ScreenElement(kind, "", "", null, false, null, null, null, null, null, ShowWhen.Always) { PhotoPane = pane });
    }

    /// <summary>The camera's capture size, or `null` where it has not been chosen yet.</summary>
    private static (double Width, double Height)? CameraSize(ProviderConfig camera)
    {
        // A missing, non-numeric or non-positive width or height means the size is unknown.
        return int.TryParse(camera.Settings.GetValueOrDefault("CaptureWidth"), out var width)
               && int.TryParse(camera.Settings.GetValueOrDefault("CaptureHeight"), out var height)
               && width > 0
               && height > 0
            ? (width, height)
            : null;
    }

    /// <summary>A width over a height, or the fallback where that is not a usable ratio.</summary>
    private static double Ratio(double width, double height, double fallback)
    {
        // The finiteness check catches a ratio that overflows, such as a huge width over a tiny
        // height.
        return width > 0 && height > 0 && double.IsFinite(width / height) ? width / height : fallback;
    }
}
