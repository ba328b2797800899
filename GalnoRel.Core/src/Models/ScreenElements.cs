namespace GalnoRel.Core.Models;

public static class ScreenElements
{
    /// <summary>
    /// Every thing on a screen, as the list the designer shows and the booth draws. The
    /// elements are collected kind by kind, given the screen's conditions, and then put in
    /// the screen's stacking order.
    /// </summary>
    public static IReadOnlyList<ScreenElement> Of(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var elements = Collect(screen).Select(element =>
        {
            // Undecorated means always, because that is what every screen did before the
            // test existed, and an element the setting has nothing to say about is drawn the
            // way it always was.
            var when = ScreenConditions.Of(screen, ScreenLayers.KeyOf(element));
            // Only an element with a condition is copied. One shown always keeps its Detail as it
            // is. Otherwise the condition's wording is added after the detail, behind a dot
            // separator.
            return when == ShowWhen.Always
                ? element
                : element with { ShowWhen = when, Detail = element.Detail + "  ·  " + ScreenConditions.Describe(when) };
        });
        // Ordering comes last, so the stacking order works on elements that already carry their
        // conditions.
        return ScreenLayers.Ordered(screen, elements);
    }

    private static List<ScreenElement> Collect(Screen screen)
    {
        var elements = new List<ScreenElement>();

        if (screen.ShowLiveView)
        {
            var placed = screen.LiveViewRegion;
            // A null region and a region covering the whole canvas both read as full screen.
            elements.Add(new ScreenElement(
                ScreenElementKind.LiveView, "Live camera view",
                placed is null || placed.IsFullScreen
                    ? (screen.DesignAboveLiveView ? "Fills the screen, with the design drawn over it" : "Fills the screen, hiding the design")
                    : "In a box on the design",
                placed, false, null, null, null, null, null, ShowWhen.Always));
        }

        if (screen.ShowStripPreview)
        {
            // Named for the design it is showing, since that is the whole point of
            // several of them: a guest picking between two prints sees two of these side by
            // side, and the designer's property panel repeats the name, so without it the
            // elements list could read "Photo strip" twice.
            var design = string.IsNullOrEmpty(screen.StripPreviewDesign)
                ? "Photo strip"
                : "Photo strip: " + SessionMedia.DescribeStripDesign(screen.StripPreviewDesign);
            elements.Add(new ScreenElement(
                ScreenElementKind.PhotoStrip, design,
                string.IsNullOrEmpty(screen.StripPreviewDesign) ? "The strip the guest has just made" : "The guest's photos in this design",
                screen.StripPreviewRegion, false, null, null, null, null, null, ShowWhen.Always));
        }

        if (screen.ShowAnimationPreview)
        {
            elements.Add(new ScreenElement(
                ScreenElementKind.AnimationPreview, "GIF, boomerang or clip",
                "The session's GIF, boomerang or video clip, playing",
                screen.AnimationPreviewRegion, false, null, null, null, null, null, ShowWhen.Always));
        }

        if (screen.ShowSessionVideo)
        {
            // Placed as region data, so it draws anywhere there is room. Until there is a
            // finished video on the visit it draws nothing, so the screen can carry one
            // without knowing whether a recording was ever made.
            elements.Add(new ScreenElement(
                ScreenElementKind.SessionVideo, "Session recording", "This visit's recording, playing",
                screen.SessionVideoRegion ?? DefaultRegionFor(ScreenElementKind.SessionVideo),
                false, null, null, null, null, null, ShowWhen.Always));
        }

        foreach (var pane in screen.PhotoPanes)
        {
            // A strip pane is the strip wearing a frame, so it lists as exactly the thing it
            // draws; a photo pane is one of this session's photos framed on its own, and the
            // name names its number, since three of them on one design are told apart that
            // way.
            if (pane.IsStrip)
            {
                elements.Add(new ScreenElement(
                    ScreenElementKind.PhotoStrip, pane.Describe(), "The guest's photos in this design",
                    pane.Region, false, null, null, null, null, pane, ShowWhen.Always));
            }
            else
            {
                elements.Add(new ScreenElement(
                    ScreenElementKind.PhotoReview, pane.Describe(),
                    pane.FollowsTheLatestShot
                        ? "Each shot appears here for a moment as it is taken"
                        : "Shows that photo from this session, so a button over it can offer a retake",
                    pane.Region, false, null, null, null, null, pane, ShowWhen.Always));
            }
        }

        if (screen.SessionBrowser != SessionBrowserMode.None)
        {
            elements.Add(new ScreenElement(
                ScreenElementKind.PastSessions,
                screen.SessionBrowser == SessionBrowserMode.Reprint ? "Past sessions: reprint" : "Past sessions: gallery",
                screen.SessionBrowser == SessionBrowserMode.Reprint ? "Tap one to print it again" : "Tap one to see it full size",
                screen.SessionBrowserRegion, false, null, null, null, null, null, ShowWhen.Always));
        }

        if (DrawsQrBox(screen))
        {
            elements.Add(new ScreenElement(
                ScreenElementKind.QrCode, "QR code",
                screen.QrRegion is null ? "Where the booth will put it. Drag the box to choose" : "Where the guest scans it",
                QrPlacement(screen), false, null, null, null, null, null, ShowWhen.Always));
        }

        // Listed once per screen, as the QR code is.
        if (DrawsNumberPickerBox(screen))
        {
            elements.Add(new ScreenElement(
                ScreenElementKind.NumberPicker, "Number picker",
                screen.NumberPickerRegion is null ? "Where the booth will put it. Drag the box to choose" : "Where the guest picks how many",
                screen.NumberPickerRegion ?? DefaultRegionFor(ScreenElementKind.NumberPicker),
                false, null, null, null, null, null, ShowWhen.Always));
        }

        // Listed only when a box is stored and the screen also counts down on entry. With no
        // stored box, the countdown is not in the list at all.
        if (screen.CountdownRegion is { } countdown && CountsDown(screen))
        {
            elements.Add(new ScreenElement(
                ScreenElementKind.Countdown, "Countdown",
                "The numbers before each shot, and the smile text",
                countdown, false, null, null, null, null, null, ShowWhen.Always));
        }

        if (screen.Form is { } form)
        {
            elements.Add(new ScreenElement(
                ScreenElementKind.Form,
                string.IsNullOrWhiteSpace(form.Title) ? "Guest form" : form.Title,
                form.Fields.Count switch { 0 => "No questions yet", 1 => "1 question", var n => $"{n} questions" },
                screen.FormRegion, false, null, null, null, null, null, ShowWhen.Always));
        }

        foreach (var asset in screen.Assets)
        {
            elements.Add(new ScreenElement(
                ScreenElementKind.DesignAsset, asset.Name,
                Math.Abs(asset.Rotation) < 0.01 ? "Artwork on the design" : $"Artwork, turned {asset.Rotation:0}°",
                asset.Region, asset.Hidden, null, asset, null, null, null, ShowWhen.Always));
        }

        foreach (var overlay in screen.Overlays)
        {
            // Compared ordinally, so overlay ids that differ only in case count as different
            // overlays.
            var automatic = string.Equals(overlay.Id, screen.DefaultOverlayId, StringComparison.Ordinal);
            elements.Add(new ScreenElement(
                ScreenElementKind.Overlay, overlay.DisplayName,
                automatic ? "Asset overlay, up when the screen opens; buttons can switch it" : "Asset overlay, shown when a button asks for it",
                overlay.Region, overlay.Hidden, null, null, null, overlay, null, ShowWhen.Always));
        }

        foreach (var text in screen.Texts)
        {
            elements.Add(new ScreenElement(
                ScreenElementKind.Text, text.Name,
                Math.Abs(text.Rotation) < 0.01 ? "Words on the design" : $"Words, turned {text.Rotation:0}°",
                text.Region, text.Hidden, null, null, text, null, null, ShowWhen.Always));
        }

        foreach (var hotspot in screen.Hotspots)
        {
            elements.Add(new ScreenElement(
                ScreenElementKind.Button,
                string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label,
                DescribeButton(hotspot),
                new LayoutRegion { X = hotspot.X, Y = hotspot.Y, Width = hotspot.Width, Height = hotspot.Height },
                hotspot.Hidden, hotspot, null, null, null, null, ShowWhen.Always));
        }

        return elements;
    }

    /// <summary>
    /// Where the code will be. A chosen region wins; otherwise it goes beside the strip
    /// when there is one to share, and in the middle of the screen otherwise.
    /// </summary>
    public static LayoutRegion QrPlacement(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        if (screen.QrRegion is { } chosen) return chosen;
        if (screen.ShowStripPreview)
        {
            // The fallback strip box matches UnplacedStripRegion, so the code sits beside the
            // strip where the strip is really drawn. With it, right = 0.40 + 0.20 + 0.03 = 0.63,
            // and 0.63 + 0.22 = 0.85 fits, so the code goes at X 0.63.
            var strip = screen.StripPreviewRegion ?? new LayoutRegion { X = 0.40, Y = 0.02, Width = 0.20, Height = 0.36 };
            const double gap = 0.03;
            var right = strip.X + strip.Width + gap;
            // The 0.22 square goes right of the strip when it ends by 0.98, and otherwise left of
            // it, but never left of 0.02. A strip at X 0.70 that is 0.25 wide gives right = 0.98,
            // which is too far, so X = 0.70 - 0.22 - 0.03 = 0.45.
            var x = right + 0.22 <= 0.98 ? right : Math.Max(0.02, strip.X - 0.22 - gap);
            // Centred on the strip's middle, then held between 0.02 and 0.74 so the 0.22 box ends
            // by 0.96. For the fallback strip this is 0.02 + 0.18 - 0.11 = 0.09.
            var y = Math.Clamp(strip.Y + (strip.Height / 2) - 0.11, 0.02, 0.74);
            return new LayoutRegion { X = x, Y = y, Width = 0.22, Height = 0.22 };
        }
        // 0.39 + 0.22 / 2 = 0.5, so the code is centred both ways.
        return new LayoutRegion { X = 0.39, Y = 0.39, Width = 0.22, Height = 0.22 };
    }

    /// <summary>
    /// True when something on the screen - a visible button, an action run when the screen
    /// opens, a key or the form's submit - sends what the visit made.
    /// </summary>
    public static bool OffersDelivery(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Hidden buttons are left out. Actions run on entry, by keys or on form submit count even
        // when nothing on the screen is visible. A screen with no form adds nothing from it.
        return screen.Hotspots
            .Where(h => !h.Hidden)
            .SelectMany(h => h.Actions)
            .Concat(screen.OnEnterActions)
            .Concat(screen.Keybinds.SelectMany(k => k.Actions))
            .Concat(screen.Form?.OnSubmitActions ?? [])
            .Any(a => a.Type == ActionType.TriggerDelivery);
    }

    /// <summary>
    /// The region clamped so the box is at least a little wide and high and stays wholly
    /// on the screen.
    /// </summary>
    public static LayoutRegion KeptOnScreen(LayoutRegion region) => new()
    {
        Width = Math.Clamp(region.Width, 0.05, 1),
        Height = Math.Clamp(region.Height, 0.05, 1),
        X = Math.Clamp(region.X, 0, 1 - Math.Clamp(region.Width, 0.05, 1)),
        Y = Math.Clamp(region.Y, 0, 1 - Math.Clamp(region.Height, 0.05, 1)),
    };

    public static LayoutRegion? StoredRegion(Screen screen, ScreenElementKind kind)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // This switch, StoreRegion and KeepsRegionOnTheScreen list the same kinds and must stay
        // alike. Any other kind answers null.
        return kind switch
        {
            ScreenElementKind.LiveView => screen.LiveViewRegion,
            ScreenElementKind.PhotoStrip => screen.StripPreviewRegion,
            ScreenElementKind.PastSessions => screen.SessionBrowserRegion,
            ScreenElementKind.Form => screen.FormRegion,
            ScreenElementKind.Countdown => screen.CountdownRegion,
            ScreenElementKind.QrCode => screen.QrRegion,
            ScreenElementKind.NumberPicker => screen.NumberPickerRegion,
            ScreenElementKind.AnimationPreview => screen.AnimationPreviewRegion,
            ScreenElementKind.SessionVideo => screen.SessionVideoRegion,
            _ => null,
        };
    }

    /// <summary>
    /// Set <paramref name="region"/> on the element of <paramref name="kind"/>. With
    /// <paramref name="full"/>, the live view and the session browser fill the screen
    /// instead of keeping a box.
    /// </summary>
    public static void StoreRegion(Screen screen, ScreenElementKind kind, LayoutRegion region, bool full)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(region);
        // Kinds with no stored region, such as buttons, texts and assets, fall through, and
        // nothing is stored for them.
        switch (kind)
        {
            // With full, the live view and the session browser store null, and null is what reads
            // as filling the screen. The other kinds ignore full.
            case ScreenElementKind.LiveView: screen.LiveViewRegion = full ? null : region; break;
            case ScreenElementKind.PhotoStrip: screen.StripPreviewRegion = region; break;
            case ScreenElementKind.PastSessions: screen.SessionBrowserRegion = full ? null : region; break;
            case ScreenElementKind.Form: screen.FormRegion = region; break;
            case ScreenElementKind.Countdown: screen.CountdownRegion = region; break;
            case ScreenElementKind.QrCode: screen.QrRegion = region; break;
            // Only the picker is clamped when stored. It stays at least 0.05 each way, and X and Y
            // are pulled back so the box ends by 1. For example, X 0.9 with width 0.3 is stored as
            // X 0.7.
            case ScreenElementKind.NumberPicker: screen.NumberPickerRegion = KeptOnScreen(region); break;
            case ScreenElementKind.AnimationPreview: screen.AnimationPreviewRegion = region; break;
            case ScreenElementKind.SessionVideo: screen.SessionVideoRegion = region; break;
        }
    }

    /// <summary>
    /// The kinds whose place is kept on the screen itself, through
    /// <see cref="StoredRegion"/> and <see cref="StoreRegion"/>.
    /// </summary>
    public static readonly IReadOnlyList<ScreenElementKind> KeepsRegionOnTheScreen =
    [
        ScreenElementKind.LiveView,
        ScreenElementKind.PhotoStrip,
        ScreenElementKind.PastSessions,
        ScreenElementKind.Form,
        ScreenElementKind.Countdown,
        ScreenElementKind.QrCode,
        ScreenElementKind.NumberPicker,
        ScreenElementKind.AnimationPreview,
        ScreenElementKind.SessionVideo,
    ];

    /// <summary>
    /// Puts the picker's box on the screen on its own, with no button needed to ask for a
    /// number. The number it keeps is remembered.
    /// </summary>
    public static void AddStandaloneNumberPicker(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Undismissed first, so a picker dismissed earlier comes back. The ??= keeps any picker
        // settings that already exist.
        Undismiss(screen, ScreenElementKind.NumberPicker);
        screen.NumberPicker ??= new NumberPrompt { Meaning = NumberMeaning.Remember };
    }

    /// <summary>
    /// True when something on the screen asks for a number, so the box should be on the
    /// design even if nobody put it one.
    /// </summary>
    public static bool AsksForNumber(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        return screen.Hotspots.Where(h => !h.Hidden).SelectMany(h => h.Actions)
            .Concat(screen.OnEnterActions)
            .Concat(screen.Keybinds.SelectMany(k => k.Actions))
            .Concat(screen.Form?.OnSubmitActions ?? [])
            .Any(a => a.Type is ActionType.ChoosePrintCount or ActionType.AskForNumber);
    }

    /// <summary>
    /// Whether the screen shows a code: when it is set to, or when something on it sends by
    /// QR code and the box has not been dismissed (<see cref="DismissBox"/>).
    /// </summary>
    public static bool DrawsQrBox(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // ShowQrCode draws the box even when it has been dismissed. A dismissal only silences the
        // box that a QR-sending action would bring.
        return screen.ShowQrCode || (SendsByQr(screen) && !IsDismissed(screen, "qr"));
    }

    /// <summary>
    /// The same for the picker: drawn when it has settings or a box of its own, or when
    /// something on the screen asks for a number and the box has not been dismissed.
    /// </summary>
    public static bool DrawsNumberPickerBox(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Either stored setting on its own draws the picker, whatever has been dismissed.
        return screen.NumberPicker is not null || screen.NumberPickerRegion is not null
            || (AsksForNumber(screen) && !IsDismissed(screen, "numberpicker"));
    }

    public static bool IsDismissed(Screen screen, string key)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // With no dismissal list, nothing counts as dismissed. The keys "qr" and "numberpicker"
        // are matched exactly and must agree with DismissBox and Undismiss.
        return screen.DismissedBoxes is { } dismissed
               && dismissed.Contains(key, StringComparer.Ordinal);
    }

    /// <summary>
    /// Takes the box off a screen. Its own settings go, and when something on the screen
    /// would still draw it the dismissal is remembered. Returns whether anything changed.
    /// </summary>
    public static bool DismissBox(Screen screen, ScreenElementKind kind)
    {
        ArgumentNullException.ThrowIfNull(screen);
        switch (kind)
        {
            case ScreenElementKind.QrCode:
            {
                // Worked out before the settings are cleared, so it reports what was there
                // beforehand.
                var removed = screen.ShowQrCode || screen.QrRegion is not null;
                screen.ShowQrCode = false;
                screen.QrRegion = null;
                // Recorded only when an action would still draw the box, and only once. A box with
                // no such action just loses its settings.
                if (SendsByQr(screen) && !IsDismissed(screen, "qr"))
                {
                    (screen.DismissedBoxes ??= []).Add("qr");
                    removed = true;
                }
                return removed;
            }
            case ScreenElementKind.NumberPicker:
            {
                var removed = screen.NumberPickerRegion is not null || screen.NumberPicker is not null;
                screen.NumberPickerRegion = null;
                screen.NumberPicker = null;
                if (AsksForNumber(screen) && !IsDismissed(screen, "numberpicker"))
                {
                    (screen.DismissedBoxes ??= []).Add("numberpicker");
                    removed = true;
                }
                return removed;
            }
            default:
                // Other kinds have nothing to dismiss, so nothing changes.
                return false;
        }
    }

    /// <summary>
    /// Forgets a dismissal, so the box draws again.
    /// </summary>
    public static void Undismiss(Screen screen, ScreenElementKind kind)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var key = kind switch
        {
            ScreenElementKind.QrCode => "qr",
            ScreenElementKind.NumberPicker => "numberpicker",
            _ => null,
        };
        if (key is not null)
        {
            // Removes every copy of the key. A kind with no key leaves the list as it is.
            screen.DismissedBoxes?.RemoveAll(k => string.Equals(k, key, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// True when something on the screen sends the session's files by QR code rather than
    /// only printing them.
    /// </summary>
    public static bool SendsByQr(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Gathers the same four sources as OffersDelivery and AsksForNumber. A change to what
        // counts as being on the screen belongs in all three.
        return screen.Hotspots.Where(h => !h.Hidden).SelectMany(h => h.Actions)
            .Concat(screen.OnEnterActions)
            .Concat(screen.Keybinds.SelectMany(k => k.Actions))
            .Concat(screen.Form?.OnSubmitActions ?? [])
            .Any(a => a.Type == ActionType.TriggerDelivery
                      && string.Equals(a.Target, "Qr", StringComparison.OrdinalIgnoreCase));
    }

    public static string WhyCannotAdd(Profile profile, Screen screen, ScreenElementKind kind)
    {
        string NameOf(Screen s) => string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name;
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);
        // Checked first. On a second screen every kind but the live view gets this answer,
        // whatever else is true.
        if (screen.SecondScreen && kind != ScreenElementKind.LiveView)
        {
            return "The second screen is for looks only: its design, pictures, words and the camera. Nothing on it can be tapped.";
        }
        if (kind == ScreenElementKind.Countdown && !CountsDown(screen))
        {
            // Names every screen that counts down on entry, by its name or, failing that, its id.
            var startsOne = profile.Screens.Where(CountsDown).Select(NameOf).ToList();
            return startsOne.Count == 0
                ? "Only on a screen that takes photos. Give a screen a \"Start the countdown\" action and the countdown can be placed there."
                : $"Only on a screen that takes photos. In use on '{string.Join("', '", startsOne)}'.";
        }
        if (kind == ScreenElementKind.QrCode)
        {
            // When the QR code cannot be added, DrawsQrBox is true. So without ShowQrCode, the box
            // comes from an undismissed QR-sending action.
            return !screen.ShowQrCode
                ? "Already on this screen. A button here sends by QR code, so drag its box to place it."
                : "Already placed on this screen.";
        }
        if (kind == ScreenElementKind.NumberPicker)
        {
            // In the same way, with neither picker setting stored, the box can only come from an
            // action that asks for a number.
            return screen.NumberPicker is null && screen.NumberPickerRegion is null
                ? "Already on this screen. A button here asks for a number, so drag its box to place it."
                : "Already placed on this screen.";
        }
        // When a first screen is refused the recording while none is shown, the recording is still
        // running on that screen.
        if (kind == ScreenElementKind.SessionVideo && !screen.ShowSessionVideo)
        {
            return "The session recording is still running on this screen, so there is no "
                 + "video to play yet. Put it on a screen the guest reaches after "
                 + "\"Stop session recording\", such as the delivery screen.";
        }
        // Every other refusal falls here, so the answer is never empty.
        return "Already on this screen.";
    }

    public static bool CanAdd(Profile profile, Screen screen, ScreenElementKind kind)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);
        // Only a first screen checks for a recording in progress. A second screen falls through to
        // the overload, which refuses the recording.
        if (kind == ScreenElementKind.SessionVideo && !screen.SecondScreen)
        {
            return !screen.ShowSessionVideo
                   && !SessionRecordingFlow.RecordingInProgressOn(profile).Contains(screen.Id);
        }
        return CanAdd(screen, kind);
    }

    public static bool CanAdd(Screen screen, ScreenElementKind kind)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // A second screen takes only one live view, plus artwork and text.
        if (screen.SecondScreen)
        {
            return kind switch
            {
                ScreenElementKind.LiveView => !screen.ShowLiveView,
                ScreenElementKind.DesignAsset => true,
                ScreenElementKind.Text => true,
                _ => false,
            };
        }

        return kind switch
        {
            ScreenElementKind.Button => true,
            ScreenElementKind.LiveView => !screen.ShowLiveView,
            ScreenElementKind.PhotoStrip => true,
            ScreenElementKind.PhotoReview => true,
            ScreenElementKind.PastSessions => screen.SessionBrowser == SessionBrowserMode.None,
            ScreenElementKind.DesignAsset => true,
            ScreenElementKind.Text => true,
            ScreenElementKind.Overlay => true,
            ScreenElementKind.Countdown => CountsDown(screen) && screen.CountdownRegion is null,
            ScreenElementKind.QrCode => !DrawsQrBox(screen),
            ScreenElementKind.NumberPicker => !DrawsNumberPickerBox(screen),
            ScreenElementKind.AnimationPreview => !screen.ShowAnimationPreview,
            ScreenElementKind.SessionVideo => !screen.ShowSessionVideo,
            ScreenElementKind.Form => screen.Form is null,
            _ => false,
        };
    }

    /// <summary>The name of an element and what it does, so a person who does not know what
    /// a "live view" is can still make one work. These are shown in the add menu.</summary>
    public static (string Name, string What) Describe(ScreenElementKind kind) => kind switch
    {
        ScreenElementKind.Button =>
            ("Button", "A place the guest can tap. Give it text and the booth draws it, or leave the text empty for an invisible tappable area over a button in your design."),
        ScreenElementKind.LiveView =>
            ("Live camera view", "What the camera sees right now, so the guest can see themselves."),
        ScreenElementKind.PhotoStrip =>
            ("Photo strip", "The finished strip from this session. Good on a printing or sending screen so the guest can see what is coming. Add more than one and give each a different design, so the guest can see the choices side by side."),
        ScreenElementKind.PhotoReview =>
            ("A photo from this session", "One of the session's photos in a box. Set to the last photo, it plays each shot back as it is taken. Set to a photo number, it shows that one, so three can sit side by side with a retake button over each."),
        ScreenElementKind.PastSessions =>
            ("Past sessions", "A grid of strips this booth has already made. Guests either look at them, or tap one to print it again."),
        ScreenElementKind.DesignAsset =>
            ("Design asset",
             "A picture, GIF or video on the screen, such as a logo, a sponsor's mark or a decoration. A picture is always on; set it to show as an asset overlay and a button switches it on, such as the pressed look of a choice. A GIF or video always plays as an asset overlay. Transparent PNGs sit best."),
        ScreenElementKind.Text =>
            ("Text", "Words on the screen, in any font and color. Write {event} for the booking's name, {date} for today, or a form question's token such as {name}."),
        ScreenElementKind.Overlay =>
            ("Asset overlay", "A picture, animation or video over the design that a button switches on, such as the pressed look of a choice. Give a button a \"Show an asset overlay\" step to swap between them. The background stays."),
        ScreenElementKind.AnimationPreview =>
            ("GIF, boomerang or clip", "The GIF or boomerang the guest just made, playing - in a photo session too, made from its photos. A video session plays its clip here."),
        ScreenElementKind.SessionVideo =>
            ("Session recording", "This visit's recording, playing. Heard once, then looped silently. Only on a screen after the recording stops, such as the delivery screen. Until there is a finished video it shows nothing."),
        ScreenElementKind.QrCode =>
            ("QR code", "The code a guest scans to take their photos away. Added from here it appears by itself as soon as the screen opens with photos to send, no button needed. The box that arrives with a \"Send the photos / QR code\" action belongs to that button: that code appears when the button is tapped, and the box goes when the button does."),
        ScreenElementKind.NumberPicker =>
            ("Number picker", "A minus / number / plus panel that stays on the screen, such as how many prints or how many in the group. Every tap keeps the number, with no confirm, so a Print or payment on the screen uses what is showing. Set what it asks and its colors here. (A button with an \"Ask for a number\" step pops one up instead.)"),
        ScreenElementKind.Countdown =>
            ("Countdown", "Where the numbers count down before a shot. Only on a screen that starts a countdown when it opens. Without this it sits in the middle of the screen."),
        ScreenElementKind.Form =>
            ("Guest form", "Questions for the guest, such as a name, an email or a yes or no. The answers are saved with their photos, and any of them can print on the strip."),
        _ => ("Unknown", string.Empty),
    };

    /// <summary>
    /// The box a strip preview without a region of its own takes: long and thin across the
    /// upper middle of the screen.
    /// </summary>
    public static LayoutRegion UnplacedStripRegion() =>
        new() { X = 0.40, Y = 0.02, Width = 0.20, Height = 0.36 };

    /// <summary>
    /// The region a newly added, placeable element is given, so it is visible where it
    /// appears and can then be dragged or resized.
    /// </summary>
    public static LayoutRegion DefaultRegionFor(ScreenElementKind kind) => kind switch
    {
        ScreenElementKind.LiveView => new LayoutRegion { X = 0.25, Y = 0.08, Width = 0.50, Height = 0.44 },
        ScreenElementKind.PhotoStrip => new LayoutRegion { X = 0.40, Y = 0.04, Width = 0.20, Height = 0.50 },
        ScreenElementKind.PhotoReview => new LayoutRegion { X = 0.28, Y = 0.06, Width = 0.44, Height = 0.46 },
        ScreenElementKind.PastSessions => new LayoutRegion { X = 0.06, Y = 0.10, Width = 0.88, Height = 0.60 },
        ScreenElementKind.DesignAsset => new LayoutRegion { X = 0.72, Y = 0.05, Width = 0.22, Height = 0.16 },
        ScreenElementKind.Form => new LayoutRegion { X = 0.22, Y = 0.10, Width = 0.56, Height = 0.62 },
        ScreenElementKind.Text => new LayoutRegion { X = 0.10, Y = 0.08, Width = 0.80, Height = 0.14 },
        ScreenElementKind.Overlay => LayoutRegion.Full(),
        ScreenElementKind.Countdown => new LayoutRegion { X = 0.30, Y = 0.30, Width = 0.40, Height = 0.36 },
        ScreenElementKind.QrCode => new LayoutRegion { X = 0.62, Y = 0.22, Width = 0.24, Height = 0.32 },
        ScreenElementKind.AnimationPreview => new LayoutRegion { X = 0.30, Y = 0.06, Width = 0.40, Height = 0.50 },
        ScreenElementKind.SessionVideo => new LayoutRegion { X = 0.38, Y = 0.05, Width = 0.24, Height = 0.62 },
        ScreenElementKind.NumberPicker => new LayoutRegion { X = 0.30, Y = 0.28, Width = 0.40, Height = 0.42 },
        _ => new LayoutRegion { X = 0.38, Y = 0.60, Width = 0.24, Height = 0.14 },
    };

    /// <summary>Whether the screen starts a frame countdown when it opens.</summary>
    public static bool CountsDown(Screen screen) =>
        screen.OnEnterActions.Any(a => a.Type == ActionType.StartCountdown);

    /// <summary>What the button says it does, one sentence, for the elements list.</summary>
    private static string DescribeButton(Hotspot hotspot)
    {
        if (hotspot.Actions.Count == 0)
        {
            return "Does nothing yet";
        }
        // Only the first action is described. The rest are counted at the end.
        var first = hotspot.Actions[0];
        var s = first.Type switch
        {
            ActionType.GoToScreen => $"Goes to '{first.Target}'",
            ActionType.BeginPaymentSession => first.Price is { } rule
                ? $"Asks for payment priced from {rule.ValueName}"
                : "Starts a payment",
            ActionType.ConfirmVend => "Confirms the payment",
            ActionType.CloseSession => "Ends the session",
            ActionType.SelectFilter => $"Picks the '{first.Target}' look",
            ActionType.SelectStripDesign => string.IsNullOrWhiteSpace(first.Target) ? "Prints the default print" : $"Picks the '{first.Target}' print style",
            ActionType.StartCountdown => "Starts the countdown",
            ActionType.TriggerCapture => "Takes a photo",
            ActionType.TriggerPrint => string.IsNullOrWhiteSpace(first.Target) ? "Prints" : $"Prints on '{first.Target}'",
            ActionType.ChoosePrintCount => "Asks how many prints, then prints",
            ActionType.AskForNumber => first.Number is { } n && !string.IsNullOrWhiteSpace(n.SaveAs)
                ? $"Asks for a number, saved as {n.SaveAs}"
                : "Asks for a number",
            ActionType.ShowOverlay => string.IsNullOrWhiteSpace(first.Target) ? "Hides the asset overlay" : $"Shows the '{first.Target}' asset overlay",
            ActionType.Wait => $"Waits {first.WaitMs / 1000.0:0.##} seconds",
            ActionType.SelectCaptureMode => Enum.TryParse<SessionKind>(first.Target, true, out var kind)
                ? $"Guest picks {CaptureModes.NameOf(kind)}"
                : "Guest picks a kind of session",
            ActionType.TriggerDelivery => first.Send == DeliveryContent.SessionVideo
                ? $"Sends the session video by {first.Target}"
                : $"Sends the photos by {first.Target}",
            ActionType.AskForDiscountCode => "Asks for a discount code",
            ActionType.PlaySound => string.IsNullOrWhiteSpace(first.Target) ? "Plays a sound" : $"Plays '{Path.GetFileName(first.Target)}'" + (first.Loop ? " on a loop" : ""),
            ActionType.StopSound => "Stops the sound",
            ActionType.RecordAudio => first.Seconds > 0 ? $"Records {first.Seconds} s of audio" : "Records audio until stopped",
            ActionType.StopAudioRecording => "Stops recording audio",
            ActionType.StartRecording => "Starts the session recording",
            ActionType.StopRecording => "Stops the session recording",
            ActionType.UploadSessionVideo => "Uploads the session video",
            ActionType.ReturnToIdle => "Ends the session and goes back to the start",
            ActionType.SaveValue => string.IsNullOrWhiteSpace(first.Target) ? "Saves a value (no name yet)" : $"Saves {first.Target} = {first.Value}",
            ActionType.SetPrintAmount => string.IsNullOrWhiteSpace(first.Target) ? $"Sets the print amount to {first.Value}" : $"Sets the print amount from {first.Target}",
            _ => "Runs an action",
        };
        // For example, three actions starting with a go-to read as "Goes to 'Thanks', then 2
        // more".
        return hotspot.Actions.Count == 1 ? s : $"{s}, then {hotspot.Actions.Count - 1} more";
    }
}
