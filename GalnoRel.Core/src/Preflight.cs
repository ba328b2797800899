/*
 * Runs a fixed series of independent checks over a booth profile and a snapshot of the machine's
 * state, and returns what would go wrong if the booth opened now. Check owns one findings list and
 * passes it to each check. A check reads the profile, the PreflightContext or both, and appends
 * zero or more PreflightFinding entries. A check can only return from itself, never stop the
 * others. At the end the list is sorted by severity, and findings of equal severity keep the order
 * the checks ran in. Nothing here changes the profile.
 */
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// Checks a built profile before a booth goes live, so the things that silently break a
/// night out are found before guests arrive: nothing actually prints while printing is on,
/// the admin password has never been set, the booth is still in test mode, or a screen asks
/// guests for payment when charging is off and they get the session for free.
/// </summary>
public static class Preflight
{
    /// <summary>
    /// Below this much free disk the booth is warned that it may stop saving photos.
    /// </summary>
    private const long LowDiskBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// The largest strip sheet, in pixels, that can still be drawn and printed.
    /// </summary>
    private const long MaxSheetPixels = 120_000_000;

    /// <summary>
    /// Gathers every step a screen can run from its on-enter steps, its visible buttons, its own
    /// keybinds and its form's submit, skipping hidden buttons. Profile-wide keybinds are not
    /// included. A screen with no form adds an empty list, so the result is never null. CheckAi,
    /// CheckDelivery and CheckCaptureModes read hidden screens through this too, because they pass
    /// every screen in the profile.
    /// </summary>
    private static IEnumerable<BoothAction> ActionsOf(Screen screen) =>
        screen.OnEnterActions
            .Concat(screen.Hotspots.Where(h => !h.Hidden).SelectMany(h => h.Actions))
            .Concat(screen.Keybinds.SelectMany(k => k.Actions))
            .Concat(screen.Form?.OnSubmitActions ?? new List<BoothAction>());

    /// <summary>
    /// Only profile is null-checked. The first check already reads context.TestModeActive, so a
    /// null context fails with a NullReferenceException rather than an ArgumentNullException. Each
    /// finding carries a severity, a headline and a detail text that names the settings page where
    /// it can be changed.
    /// </summary>
    public static IReadOnlyList<PreflightFinding> Check(Profile profile, PreflightContext context)
    {
        ArgumentNullException.ThrowIfNull(profile);

        List<PreflightFinding> findings = [];

        // The order of these calls decides the order of findings within one severity after the
        // stable sort below. Nothing else depends on it, because no check reads another's
        // findings.
        CheckTestMode(context, findings);
        CheckCamera(context, findings);
        CheckBackupCamera(context, findings);
        CheckLicence(context, findings);
        CheckLockdown(profile, findings);
        CheckScreens(profile, findings);
        CheckReferences(profile, findings);
        CheckLimits(profile, findings);
        CheckPrints(profile, findings);
        CheckDelivery(profile, findings);
        CheckPayment(profile, findings);
        CheckSavedValues(profile, findings);
        CheckPaywallWayBack(profile, findings);
        CheckChoicesThatChooseNothing(profile, findings);
        CheckPrinterRoute(profile, findings);
        CheckAi(profile, findings);
        CheckSessionRecording(profile, context, findings);
        CheckSound(profile, context, findings);
        CheckCaptureModes(profile, findings);
        CheckReprint(profile, findings);
        CheckStripSize(profile, findings);
        CheckFraming(profile, findings);
        CheckPaperSize(profile, context, findings);
        CheckPrinterRouting(profile, context, findings);
        CheckSchedule(profile, context, findings);
        CheckDisk(context, findings);
        CheckOfflineSkips(profile, context, findings);
        CheckRules(profile, findings);

        // OrderByDescending compares the enum's underlying values, so the PreflightSeverity member
        // with the highest value comes first. The LINQ sort is stable, so ties keep the order in
        // which the checks ran. The result is a new list, so later changes to it do not reach the
        // local list.
        return findings.OrderByDescending(finding => finding.Severity).ToList();
    }

    /// <summary>
    /// A crop only pays off when what it keeps stays sharp once it is blown up to the cut.
    /// </summary>
    private static void CheckFraming(Profile profile, List<PreflightFinding> findings)
    {
        CaptureFraming framing = profile.Framing;
        // Nothing to judge unless the framing actually crops the camera frame.
        if (!framing.CropsTheCapture) return;

        StripLayout strip = profile.StripLayout;
        // Without an enabled strip that has at least one slot there is no print size to measure
        // against.
        if (!strip.Enabled || strip.Slots.Count == 0) return;

        // Only the first slot is measured. The other slots are not compared.
        StripSlot slot = strip.Slots[0];
        // The slot's size is a fraction of the strip, so multiplying by the strip's inches gives
        // the slot's printed size. For example, a width of 0.9 on a 2-inch strip is 1.8 in.
        double stripW = slot.Width * strip.StripWidthInches;
        double stripH = slot.Height * strip.StripHeightInches;
        // Also guards the divisions below against zero or negative sizes.
        if (stripW <= 0 || stripH <= 0) return;

        (int frameWidth, int frameHeight, bool known) = CameraSelection.FrameSize(profile.Camera);
        (_, _, int cropW, int cropH) = framing.PixelsIn(frameWidth, frameHeight);
        // Pixels per inch in each direction, keeping the worse of the two. For example, a
        // 1800x1200 crop into a 1.8x1.2 in slot gives 1000 in both, which passes. A 450x300 crop
        // gives 250 dpi and is reported. A crop of zero pixels gives 0 dpi.
        double dpi = Math.Min(cropW / stripW, cropH / stripH);

        // 300 dpi is the threshold the finding's text names as the point below which prints blur.
        if (dpi >= 300) return;

        // When FrameSize cannot tell the real capture size, the text says so. The numbers shown
        // are still whatever FrameSize returned.
        string size = known
            ? $"The {frameWidth}x{frameHeight} capture leaves"
            : $"Nothing pins a capture size, so a {frameWidth}x{frameHeight} capture leaves";
        // Math.Round here rounds half to even, so 249.5 shows as 250 but 248.5 shows as 248.
        findings.Add(new PreflightFinding(
            PreflightSeverity.Warning,
            "The framing leaves too few pixels for the print",
            $"The framing keeps {framing.Describe()}. {size} {cropW}x{cropH} " +
            $"pixels, about {Math.Round(dpi)} dpi at {stripW:0.##}x{stripH:0.##} in on the " +
            "strip, and below 300 dpi prints look blurred. Keep more of the frame under Camera & Live View, or pin a larger capture size."));
    }

    /// <summary>
    /// A booth left in test mode simulates its hardware, so guests get pretend results.
    /// </summary>
    private static void CheckTestMode(PreflightContext context, List<PreflightFinding> findings)
    {
        // The summary below falls back to the word "hardware" when the context names nothing in
        // particular.
        if (!context.TestModeActive) return;

        findings.Add(new PreflightFinding(
            PreflightSeverity.Serious,
            "Test mode is still on",
            $"The booth is simulating {context.TestModeSummary ?? "hardware"}, so guests get " +
            "pretend photos, prints or payments. Turn it off under Testing."));
    }

    /// <summary>
    /// A booth with no camera cannot shoot.
    /// </summary>
    private static void CheckCamera(PreflightContext context, List<PreflightFinding> findings)
    {
        string? problem = context.CameraProblem;
        // Matches both null and an empty string. A problem made only of spaces still produces a
        // finding.
        if (problem is not { Length: > 0 }) return;

        // The context's own sentence comes first, and the pointer to the settings page is
        // appended.
        findings.Add(new PreflightFinding(
            PreflightSeverity.Serious,
            "The camera is not ready",
            problem + " Choose a camera under Camera & Live View."));
    }

    /// <summary>
    /// The same failure as <see cref="CheckCamera"/> for the backup camera. It is not
    /// blocking, because the main camera still works.
    /// </summary>
    private static void CheckBackupCamera(PreflightContext context, List<PreflightFinding> findings)
    {
        string? problem = context.BackupCameraProblem;
        // Same test as the main camera, but it only ever raises a Warning.
        if (problem is not { Length: > 0 }) return;

        findings.Add(new PreflightFinding(
            PreflightSeverity.Warning,
            "The backup camera is not ready",
            problem + " Choose it under JalleDor Features."));
    }

    /// <summary>
    /// An unlicensed build draws a trial watermark on every photo, print and live view.
    /// </summary>
    private static void CheckLicence(PreflightContext context, List<PreflightFinding> findings)
    {
        // Driven only by the context's flag. The profile plays no part.
        if (!context.Watermarked) return;

        findings.Add(new PreflightFinding(
            PreflightSeverity.Serious,
            "This booth is unlicensed",
            "Every photo, print and live view carries a trial watermark. Enter a license key under License."));
    }

    /// <summary>
    /// Lockdown only works if the password exists and is in use.
    /// </summary>
    private static void CheckLockdown(Profile profile, List<PreflightFinding> findings)
    {
        // Three exclusive cases follow: a password that exists but is unused, no password at all,
        // or a password that is in use. Only the last goes on to the finer checks.
        Models.KioskSecuritySettings security = profile.Security;

        // With a password stored but switched off, the booth is as open as having none, but the
        // advice differs: turn it on rather than set one.
        if (security.HasPassword && !security.UsePassword)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                "The admin password is off",
                "Anyone can leave full screen and open the settings. Turn on " +
                "\"Use an admin password on this profile\" under Security."));
        }
        else if (!security.HasPassword)
        {
            // UsePassword is not consulted here, because with no password there is nothing to use.
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                "No admin password is set",
                "Anyone can leave full screen and open the settings, the photo library and the " +
                "payment setup. Set one under Security."));
        }
        else
        {
            // The exit button asks for the admin password, so its placement only matters once a
            // password is actually in force.
            CheckExitButtons(profile, findings);

            // These two tests are independent, so a profile can get both findings at once.
            if (!security.RequirePasswordToExit)
            {
                findings.Add(new PreflightFinding(
                    PreflightSeverity.Warning,
                    "The booth is not locked down",
                    "A guest who presses Escape leaves the booth. Turn on " +
                    "\"Require the password to leave kiosk mode\" under Security."));
            }

            // Only a Note, because reaching the launcher already means a guest has left the
            // booth's screens.
            if (!security.RequirePasswordForStudio)
            {
                findings.Add(new PreflightFinding(
                    PreflightSeverity.Note,
                    "Studio opens without the password",
                    "Anyone who reaches the launcher can open the settings and the photo library. " +
                    "Turn on \"Require the password to open Studio\" under Security."));
            }
        }
    }

    /// <summary>
    /// Printing that is on, with print steps on the screens, needs a printer the booth can reach.
    /// </summary>
    private static void CheckPrinterRoute(Profile profile, List<PreflightFinding> findings)
    {
        // With printing off there is no printer to need. CheckPrints reports that case separately
        // as a Note.
        if (!profile.PrintOptions.Enabled) return;

        // Looks at on-enter steps and button steps on every screen, hidden screens and hidden
        // buttons included. Form submits and keybinds are not looked at, so a print started only
        // from those skips this whole check.
        bool printsSomewhere = profile.Screens.Any(screen =>
            screen.OnEnterActions.Any(a => a.Type == ActionType.TriggerPrint)
            || screen.Hotspots.Any(h => h.Actions.Any(a => a.Type == ActionType.TriggerPrint)));
        if (!printsSomewhere) return;

        // Either an enabled printer in the roster with a name, or a non-blank PrinterName in the
        // print settings, counts as having a printer. A missing settings key reads as empty.
        bool hasPrinter = profile.Printers.Printers.Any(p => p.Enabled && !string.IsNullOrWhiteSpace(p.PrinterName))
                          || !string.IsNullOrWhiteSpace(profile.Print.Settings.GetValueOrDefault("PrinterName", ""));
        // Returning here keeps the route check below from running when there is no printer to
        // route to.
        if (!hasPrinter)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Serious,
                "Printing is on but no printer is chosen",
                "Guests see the printing screen and nothing prints. Choose a printer under Printers, or turn printing off."));
            return;
        }

        // The provider text is compared without regard to case. Any value other than that one name
        // is reported, even when the printer was found in the roster rather than in the settings.
        if (!profile.Print.Provider.Equals("windows", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Serious,
                "The printer cannot be reached",
                $"The printer is named ({profile.Print.Settings.GetValueOrDefault("PrinterName", "")}) but the " +
                $"print route is \"{profile.Print.Provider}\", which this booth cannot use, so nothing prints. " +
                "Choose the printer again under Printers."));
        }
    }

    /// <summary>
    /// A button that picks a filter, an AI look or a strip design without naming one does nothing.
    /// </summary>
    private static void CheckChoicesThatChooseNothing(Profile profile, List<PreflightFinding> findings)
    {
        // Collects one "Screen: button" entry for each empty pick, so a button with two empty
        // picks adds itself twice.
        List<string> buttons = [];

        // Hidden screens and hidden buttons are skipped. Only button steps are checked, not
        // on-enter, form or keybind steps.
        foreach (Screen screen in profile.Screens.Where(s => !s.Hidden))
        {
            foreach (Hotspot hotspot in screen.Hotspots.Where(h => !h.Hidden))
            {
                foreach (BoothAction action in hotspot.Actions)
                {
                    // Only these three pick types need a target. Other actions may leave Target
                    // blank.
                    bool picks = action.Type is ActionType.SelectFilter
                        or ActionType.SelectStripDesign
                        or ActionType.SelectAiFilter;

                    if (picks && string.IsNullOrWhiteSpace(action.Target))
                    {
                        // A button with no label is named by its id.
                        buttons.Add(screen.Name + ": " +
                                    (string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label));
                    }
                }
            }
        }

        if (buttons.Count == 0) return;

        // The headline counts every entry, duplicates included, while the detail lists each name
        // once through Distinct. So one button with two empty picks reads as "2 buttons" but is
        // named once.
        findings.Add(new PreflightFinding(
            PreflightSeverity.Warning,
            buttons.Count == 1 ? "A button chooses nothing" : $"{buttons.Count} buttons choose nothing",
            string.Join(", ", buttons.Distinct()) +
            ": the action picks a filter, an AI look or a strip design but none is named, so tapping it " +
            "changes nothing. Choose one on the button's action under Configure, or pick the \"none\" entry " +
            "if the button is meant to clear a choice."));
    }

    /// <summary>
    /// A payment screen with no button, no tap timeout and no inactivity timeout keeps the
    /// reader live until an attendant steps in.
    /// </summary>
    private static void CheckPaywallWayBack(Profile profile, List<PreflightFinding> findings)
    {
        // Payment screens only exist to get stuck on when charging is on.
        if (!profile.PaymentOptions.Enabled) return;
        // Either timeout gives the booth a way off the screen, so a positive value in either one
        // clears every screen at once.
        if (profile.PaymentOptions.EffectiveTapTimeoutSeconds > 0 || profile.Session.InactivityTimeoutSeconds > 0) return;

        // A screen counts as stuck only if all of these hold: it is visible, it is not the start
        // screen, it opens a payment session on entering, it has no visible button, and it has no
        // auto-advance target. Keybinds and forms are not treated as a way back.
        List<string> stuck = profile.Screens
            .Where(screen => !screen.Hidden
                             && screen.Id != profile.StartScreenId
                             && screen.OnEnterActions.Any(action => action.Type == ActionType.BeginPaymentSession)
                             && screen.Hotspots.Count(h => !h.Hidden) == 0
                             && screen.AutoAdvanceScreenId == null)
            .Select(screen => screen.Name)
            .ToList();

        if (stuck.Count == 0) return;

        // One finding lists every stuck screen. The headline switches to the plural when there is
        // more than one.
        findings.Add(new PreflightFinding(
            PreflightSeverity.Warning,
            "Nothing brings the booth back from " + (stuck.Count == 1 ? "the payment screen" : "the payment screens"),
            string.Join(", ", stuck) +
            " asks for a card with no button on it, so a guest who walks away leaves the reader live on that " +
            "screen until an attendant steps in. Set \"Give up waiting for a card after\" under Payment, or " +
            "\"Return to the start after\" under Session."));
    }

    /// <summary>
    /// An exit button that no screen shows still works, but nobody can see where it is.
    /// </summary>
    private static void CheckExitButtons(Profile profile, List<PreflightFinding> findings)
    {
        // No finding when the exit button is not in use, or when there are no screens to show it.
        if (!KioskExitButton.IsInUse(profile) || profile.Screens.Count == 0) return;
        // A single screen showing the button is enough to clear the note.
        if (KioskExitButton.ScreensShowingIt(profile).Count > 0) return;

        findings.Add(new PreflightFinding(
            PreflightSeverity.Note,
            "The exit button is invisible on every screen",
            "Tapping its spot still asks for the admin password, top-left unless it was moved in the " +
            "screen editor. Tell whoever runs the booth where it is, or use the Escape key."));
    }

    /// <summary>
    /// Layout problems, heavy animations and countdowns that never take the photo, per screen.
    /// </summary>
    private static void CheckScreens(Profile profile, List<PreflightFinding> findings)
    {
        // Every screen is checked, hidden ones included, for layout warnings and countdown chains.
        // Only the heavy-animation check skips hidden screens.
        foreach (Screen screen in profile.Screens)
        {
            // Falls back to the id when the screen has no name, so headlines never show an empty
            // name.
            string name = ScreenName(screen);

            // Each warning string becomes its own Warning finding, with the text passed through
            // unchanged.
            foreach (string warning in ScreenWarnings.For(screen))
            {
                findings.Add(new PreflightFinding(
                    PreflightSeverity.Warning,
                    $"'{name}' has a layout problem",
                    warning));
            }

            if (!screen.Hidden)
            {
                // Animations the user has marked as disregarded for this screen are dropped by
                // their key before any finding is made.
                foreach (ScreenWarning heavy in GifWeight.HeavyAnimations(profile, screen)
                             .Where(w => !ScreenWarnings.IsDisregarded(screen, w.Key)))
                {
                    findings.Add(new PreflightFinding(
                        PreflightSeverity.Note,
                        $"'{name}' plays a heavy animation",
                        heavy.Text));
                }
            }

            // Each chain gets a key of its own ("on-enter", "form-submit", or one per button), so
            // a disregarded notice silences only that one chain.
            CountdownWithoutCapture(screen, screen.OnEnterActions, "on-enter",
                $"'{name}' counts down when it opens but never takes the photo", findings);

            if (screen.Form is { } form)
            {
                CountdownWithoutCapture(screen, form.OnSubmitActions, "form-submit",
                    $"'{name}' counts down after its form but never takes the photo", findings);
            }

            // Hidden buttons cannot be tapped, so their chains are not checked.
            foreach (Hotspot hotspot in screen.Hotspots.Where(h => !h.Hidden))
            {
                string label = string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label;
                // The key comes from the button's id, not its label, so renaming a button keeps a
                // notice the user already disregarded.
                CountdownWithoutCapture(screen, hotspot.Actions, ActionRunOrder.ChainKeyForButton(hotspot.Id),
                    $"'{label}' on '{name}' counts down but never takes the photo", findings);
            }
        }
    }

    /// <summary>
    /// Adds one Warning for a chain of steps that starts a countdown but never triggers the
    /// capture. ActionRunOrder decides that, unless the user has disregarded the notice for that
    /// chain on this screen.
    /// </summary>
    private static void CountdownWithoutCapture(Screen screen, List<BoothAction> actions, string chainKey,
        string headline, List<PreflightFinding> findings)
    {
        if (!ActionRunOrder.CountsDownWithoutCapturing(actions)) return;
        // The disregard key is built from the chain key through ActionRunOrder, so it matches
        // whatever the screen editor stored for the same chain.
        if (ScreenWarnings.IsDisregarded(screen, ActionRunOrder.CountdownNoticeKey(chainKey))) return;

        findings.Add(new PreflightFinding(
            PreflightSeverity.Warning,
            headline,
            "The guest is counted down and no photo is taken. Add \"Take the photo\" after the countdown, " +
            "or disregard this notice if the shutter is on the next screen."));
    }

    /// <summary>
    /// Screen ids, print designs, filters and number answers that a screen points at have to exist.
    /// </summary>
    private static void CheckReferences(Profile profile, List<PreflightFinding> findings)
    {
        // Hidden screens are checked as well, since their ids can still be reached through another
        // screen's targets.
        foreach (Screen screen in profile.Screens)
        {
            // A local function capturing screen and profile. A blank id means "not set" and is
            // never reported. Only a non-blank id that FindScreen cannot resolve makes a Serious
            // finding. The instead text tells what the booth does in place of the missing jump.
            void CheckTarget(string? id, string what, string instead = "The booth stays where it is.")
            {
                if (!string.IsNullOrWhiteSpace(id) && profile.FindScreen(id) == null)
                {
                    findings.Add(new PreflightFinding(
                        PreflightSeverity.Serious,
                        $"'{ScreenName(screen)}' {what} '{id}', which is not a screen",
                        instead + " Choose a screen that exists under Configure."));
                }
            }

            // The text passed here is the same as the parameter's default.
            CheckTarget(screen.DigitalScreenId, "swaps on a digital-only night to", "The booth stays where it is.");
            CheckTarget(screen.OfflineScreenId, "goes when the internet is down to",
                "With the internet down the booth goes where the screen leads instead, or shows it if it leads nowhere.");
            CheckTarget(screen.SkipToScreenId, "goes when its skip rule holds to",
                "When the rule holds the booth goes where the screen leads instead, or shows it if it leads nowhere.");
            CheckTarget(screen.OnPaymentApprovedScreenId, "goes after an approved payment to", "The booth stays where it is.");
            CheckTarget(screen.OnPaymentDeclinedScreenId, "goes after a declined payment to", "The booth stays where it is.");

            // The pattern matches only a timeout above zero, so a null, zero or negative timeout
            // leaves its target unchecked, as it would never fire.
            if (screen.IdleTimeoutSeconds is > 0)
            {
                CheckTarget(screen.IdleTimeoutScreenId, "goes when nobody touches it to", "The booth stays where it is.");
            }

            // Visible buttons holding a "Go to screen" step with no target, each named by its
            // label, or by its id when the label is blank.
            List<string> emptySteps = screen.Hotspots
                .Where(h => !h.Hidden && h.Actions.Any(IsEmptyNavigation))
                .Select(h => "the button '" + (string.IsNullOrWhiteSpace(h.Label) ? h.Id : h.Label) + "'")
                .ToList();

            // Kept in a variable because it also decides whether the closing hint about "Move on
            // by itself" is added.
            bool onEnter = screen.OnEnterActions.Any(IsEmptyNavigation);
            if (onEnter)
            {
                emptySteps.Add("\"When this screen opens\"");
            }

            if (screen.Form is { } form && form.OnSubmitActions.Any(IsEmptyNavigation))
            {
                emptySteps.Add("the form's submit");
            }

            // One finding per screen names every place at once. For example, a button "Next" plus
            // the on-enter steps reads: It is in the button 'Next' and "When this screen opens".
            if (emptySteps.Count > 0)
            {
                findings.Add(new PreflightFinding(
                    PreflightSeverity.Warning,
                    $"'{ScreenName(screen)}' has a \"Go to screen\" step with no screen picked",
                    $"It is in {string.Join(" and ", emptySteps)}, and it does nothing, so the guest stays " +
                    $"where they are. Open '{ScreenName(screen)}' under Screens and choose a screen for that step, or remove it." +
                    (onEnter ? " To move guests on after a wait, use \"Move on by itself\" on the same screen instead." : "")));
            }

            // The same sources as ActionsOf minus the screen's keybinds, gathered once for the
            // three lookups below.
            List<BoothAction> actions = screen.OnEnterActions
                .Concat(screen.Hotspots.Where(h => !h.Hidden).SelectMany(h => h.Actions))
                .Concat(screen.Form?.OnSubmitActions ?? new List<BoothAction>())
                .ToList();

            // Distinct reports each missing design once per screen, even when several buttons pick
            // it. Blank targets are left to CheckChoicesThatChooseNothing.
            foreach (string? design in actions
                         .Where(a => a.Type == ActionType.SelectStripDesign)
                         .Select(a => a.Target)
                         .Distinct())
            {
                if (!string.IsNullOrWhiteSpace(design) && !profile.StripDesigns.ContainsKey(design))
                {
                    findings.Add(new PreflightFinding(
                        PreflightSeverity.Serious,
                        $"A button on '{ScreenName(screen)}' picks the missing print design '{design}'",
                        "Guests who tap it get the strip in the builder instead. Save the design again under Photo Strip, " +
                        "or point the button at another."));
                }
            }

            foreach (string? filter in actions
                         .Where(a => a.Type == ActionType.SelectFilter)
                         .Select(a => a.Target)
                         .Distinct())
            {
                // A filter counts as present only if the profile offers it, so a filter that
                // exists but is switched off is reported the same as one that was never made.
                if (!string.IsNullOrWhiteSpace(filter) && !profile.OffersFilter(filter))
                {
                    findings.Add(new PreflightFinding(
                        PreflightSeverity.Serious,
                        $"A button on '{ScreenName(screen)}' picks the filter '{filter}', which is off",
                        "Photos come out untreated. Check it under Filters / AI, or point the button at a filter that is on."));
                }
            }

            // The Number check in the first Where makes the null-forgiving access below safe.
            // DistinctBy keeps the first route for each missing screen id, so when several answers
            // lead to the same missing screen, the headline shows only the first answer's value.
            foreach (NumberRoute route in actions
                         .Where(a => a.Type == ActionType.AskForNumber && a.Number != null)
                         .SelectMany(a => a.Number!.Routes)
                         .Where(r => !string.IsNullOrWhiteSpace(r.ScreenId) && profile.FindScreen(r.ScreenId) == null)
                         .DistinctBy(r => r.ScreenId))
            {
                findings.Add(new PreflightFinding(
                    PreflightSeverity.Serious,
                    $"On '{ScreenName(screen)}', answering {route.Value} goes to '{route.ScreenId}', which is not a screen",
                    "The guest picks that number and nothing happens. Choose a screen for that answer under Configure."));
            }
        }

        // Checked once per profile, not per screen, and only when the gallery is on and its close
        // target is set.
        if (profile.GuestGallery.Enabled
            && !string.IsNullOrWhiteSpace(profile.GuestGallery.CloseScreenId)
            && profile.FindScreen(profile.GuestGallery.CloseScreenId) == null)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                $"The gallery's Done button goes to '{profile.GuestGallery.CloseScreenId}', which is not a screen",
                "It ends the visit instead. Choose a screen under Guest gallery."));
        }
    }

    /// <summary>
    /// Turns each out-of-range field that ProfileLimits reports into a Warning that names the page
    /// and the field.
    /// </summary>
    private static void CheckLimits(Profile profile, List<PreflightFinding> findings)
    {
        foreach (LimitIssue issue in ProfileLimits.Check(profile))
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                $"{issue.Page}: {issue.Field} is out of range",
                $"{issue.Problem} Fix it under {issue.Page}."));
        }
    }

    /// <summary>
    /// Only a Note, because digital-only can be intended. With prints on, nothing is added here.
    /// </summary>
    private static void CheckPrints(Profile profile, List<PreflightFinding> findings)
    {
        if (profile.PrintOptions.Enabled) return;

        findings.Add(new PreflightFinding(
            PreflightSeverity.Note,
            "Prints are off",
            "Every session is digital-only, so nothing prints and print-only screens are skipped. " +
            "Turn prints on under Printers if paper is expected tonight."));
    }

    /// <summary>
    /// Rules on steps: a conditional photo, an If around the countdown or half inside the
    /// photo loop, and a payment screen that its skip rule lets guests pass.
    /// </summary>
    private static void CheckRules(Profile profile, List<PreflightFinding> findings)
    {
        // Every screen is checked, hidden ones included. Each chain of steps is judged on its own,
        // then the screen-wide rule warnings, then the payment skip.
        foreach (Screen screen in profile.Screens)
        {
            string screenName = ScreenName(screen);

            // Chains are labelled for the headlines: on-enter steps first, then each visible
            // button, then the form. Keybind steps are not checked here.
            List<(string Where, List<BoothAction> Steps)> chains =
            [
                ($"the steps when \"{screenName}\" opens", screen.OnEnterActions)
            ];
            chains.AddRange(screen.Hotspots
                .Where(h => !h.Hidden)
                .Select(h => ($"the \"{(string.IsNullOrWhiteSpace(h.Label) ? h.Id : h.Label)}\" button on \"{screenName}\"", h.Actions)));

            if (screen.Form is { } form)
            {
                chains.Add(($"the form on \"{screenName}\"", form.OnSubmitActions));
            }

            foreach ((string where, List<BoothAction> steps) in chains)
            {
                // Only a photo step with a rule holding at least one check is reported. A null
                // When or an empty check list passes.
                if (steps.Any(s => s.Type == ActionType.TriggerCapture && s.When?.Checks is { Count: > 0 }))
                {
                    findings.Add(new PreflightFinding(
                        PreflightSeverity.Serious,
                        $"Take the photo in {where} has an Only if",
                        "When the rule is not true the photo is not taken, so a guest who paid for three gets fewer. " +
                        "Remove the rule from Take the photo and put it on the steps around it."));
                }

                // PhotoLoop.Range gives the loop as a pair of step indexes, First and Last, or
                // null when there is no loop. The overlap test is skipped when it is
                // null.
                var loop = PhotoLoop.Range(steps);
                // Counts If steps within this chain only, starting at 1, so "IF 2" in a headline
                // means the second If in that one chain.
                int ifNumber = 0;

                for (int i = 0; i < steps.Count; i++)
                {
                    // Only If steps open a block. Every other step is passed over.
                    if (steps[i].Type != ActionType.If) continue;

                    ifNumber++;
                    // BlockAt gives the If's own index as Start and the index that closes it as
                    // End. The steps strictly between the two are its body.
                    StepBlocks.Block block = StepBlocks.BlockAt(steps, i);
                    // For example, Start 3 and End 7 give Range(4, 3), which is steps 4, 5 and 6.
                    // Math.Max keeps the count at zero when End is at most Start + 1, because a
                    // negative count would make Enumerable.Range throw.
                    List<BoothAction> inside = Enumerable
                        .Range(block.Start + 1, Math.Max(0, block.End - block.Start - 1))
                        .Select(j => steps[j])
                        .ToList();

                    // A countdown or a photo inside an If is reported first. Otherwise, the next
                    // branch reports an If that overlaps the photo loop without lying wholly
                    // inside it. For example, with the loop at 2..8, a block at 5..10 is reported,
                    // 3..6 is wholly inside and passes, and 9..12 does not overlap. Because the
                    // comparisons are strict, a block that only touches the loop's edge index, or
                    // spans exactly the loop, is not reported.
                    if (inside.Any(s => s.Type is ActionType.StartCountdown or ActionType.TriggerCapture))
                    {
                        findings.Add(new PreflightFinding(
                            PreflightSeverity.Serious,
                            $"IF {ifNumber} in {where} has the countdown or the photo inside it",
                            "The booth would take photos in an order nobody chose. Move Countdown and Take the photo " +
                            "out of the If, and put the If inside the photo loop."));
                    }
                    else if (loop is { } range
                             && block.Start < range.Last && block.End > range.First
                             && (block.Start < range.First || block.End > range.Last))
                    {
                        findings.Add(new PreflightFinding(
                            PreflightSeverity.Serious,
                            $"IF {ifNumber} in {where} is half inside the photo loop",
                            "Its branches cannot be followed for each photo. Move the whole If into the loop, or out of it."));
                    }
                }
            }

            // Screen-wide rule warnings come from RuleWarnings and are passed through as Warnings.
            foreach (ScreenWarning warning in RuleWarnings.For(profile, screen))
            {
                findings.Add(new PreflightFinding(
                    PreflightSeverity.Warning,
                    $"'{screenName}' has a rule that needs a look",
                    warning.Text));
            }

            // The remaining test is the payment skip. continue moves to the next screen, and the
            // findings already added for this screen stay.
            if (!profile.PaymentOptions.Enabled) continue;

            Rule? skipWhen = screen.SkipWhen;
            // Matches a null rule, a null check list or an empty one.
            if (skipWhen?.Checks is not { Count: > 0 }) continue;

            // Payment on entering, or on a visible button. Form submits are not counted here.
            bool asksForPayment =
                screen.OnEnterActions.Any(a => a.Type == ActionType.BeginPaymentSession)
                || screen.Hotspots.Any(h => !h.Hidden && h.Actions.Any(a => a.Type == ActionType.BeginPaymentSession));
            if (!asksForPayment) continue;

            // The start screen is left out. So is a screen whose skip rule leads nowhere according
            // to ScreenGraph, since such a skip does not let guests pass.
            if (!string.Equals(screen.Id, profile.StartScreenId, StringComparison.Ordinal)
                && ScreenGraph.RuleSkipTargetOf(screen) != null)
            {
                // The rule is described in words through RuleText, with its first letter lowered
                // so it reads on after "skipped when".
                findings.Add(new PreflightFinding(
                    PreflightSeverity.Note,
                    $"'{screenName}' asks for payment, and is skipped when " +
                    RuleText.LowerFirst(RuleText.Describe(skipWhen, profile)),
                    "While that is true, guests go on without paying. Change the skip rule on the screen's Flow tab " +
                    "if that is not what you meant."));
            }
        }
    }

    /// <summary>
    /// With the internet down, screens marked to skip offline drop out of the flow.
    /// </summary>
    private static void CheckOfflineSkips(Profile profile, PreflightContext context, List<PreflightFinding> findings)
    {
        // Everything here depends on the context's reading of the connection.
        if (!context.InternetDown) return;

        // The start screen is never listed, even when it is marked to skip offline.
        List<string> skipped = profile.Screens
            .Where(s => s.SkipWhenOffline && !s.Hidden && !string.Equals(s.Id, profile.StartScreenId, StringComparison.Ordinal))
            .Select(s => $"'{ScreenName(s)}'")
            .ToList();

        if (skipped.Count == 0) return;

        // A simulated outage is recognised only by the exact, case-sensitive text "no internet" in
        // the test-mode summary. A null summary counts as a real outage.
        bool pretending = context.TestModeSummary?.Contains("no internet", StringComparison.Ordinal) ?? false;

        findings.Add(new PreflightFinding(
            PreflightSeverity.Warning,
            "The internet is down",
            pretending
                ? $"Test mode is pretending it is, so the booth skips {string.Join(", ", skipped)}. " +
                  "Uncheck \"Pretend the internet is down\" under Testing to sell them again."
                : $"The booth skips {string.Join(", ", skipped)} until it is back, and texts, emails and uploads " +
                  "cannot go out. Check the Wi-Fi, or open anyway and the screens come back when the internet does."));
    }

    /// <summary>
    /// Audio recording needs a microphone, and every sound a step plays has to be on disk.
    /// </summary>
    private static void CheckSound(Profile profile, PreflightContext context, List<PreflightFinding> findings)
    {
        // The widest set of steps in this class: every screen, hidden ones included; every button,
        // hidden ones included; screen keybinds; form submits; and the profile-wide keybinds.
        List<BoothAction> actions = profile.Screens
            .SelectMany(s => s.Hotspots.SelectMany(h => h.Actions)
                .Concat(s.OnEnterActions)
                .Concat(s.Keybinds.SelectMany(k => k.Actions))
                .Concat(s.Form?.OnSubmitActions ?? new List<BoothAction>()))
            .Concat(profile.Keybinds.SelectMany(k => k.Actions))
            .ToList();

        // A recording step anywhere, even on a hidden screen, triggers this when the context
        // reports no microphone.
        if (!context.HasMicrophone && actions.Any(a => a.Type == ActionType.RecordAudio))
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                "A screen records audio but this PC has no microphone",
                "Nothing is recorded. Plug in a microphone, or take the Record audio step off the screen."));
        }

        // Without a source directory the sound paths are not resolved, so the file check is
        // skipped. The microphone check above still runs.
        if (profile.SourceDirectory == null) return;

        // Each target is checked once, regardless of case. It is resolved against the profile
        // through ProfileLoader.ResolveAsset and reported when no file exists at the resolved
        // path.
        foreach (string? sound in actions
                     .Where(a => a.Type == ActionType.PlaySound && !string.IsNullOrWhiteSpace(a.Target))
                     .Select(a => a.Target)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .Where(t => !File.Exists(ProfileLoader.ResolveAsset(profile, t))))
        {
            // Only the file name is shown, not the full path.
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                $"The sound '{Path.GetFileName(sound)}' is missing",
                "The step that plays it does nothing. Choose the sound again under Configure."));
        }
    }

    /// <summary>
    /// Session recording needs its plugin, and a recorded visit takes disk and may record sound.
    /// </summary>
    private static void CheckSessionRecording(Profile profile, PreflightContext context, List<PreflightFinding> findings)
    {
        // Problems are read before the lock is considered. When recording is locked they are
        // narrowed below.
        IReadOnlyList<SessionRecordingProblem> problems = SessionRecordingFlow.Problems(profile);

        // When the plugin is missing, recording is reported as one finding. It is Serious if the
        // video is sold to guests and a Warning if it is only offered.
        if (context.SessionRecordingLocked)
        {
            if (SessionRecordingFlow.UsesRecording(profile))
            {
                findings.Add(new PreflightFinding(
                    SessionRecordingFlow.Sold(profile) ? PreflightSeverity.Serious : PreflightSeverity.Warning,
                    "Session recording needs the JalleDor Features plugin",
                    SessionRecordingFlow.Sold(profile)
                        ? "Guests can pay for a session video and get none. Enter a JalleDor Features plugin key " +
                          "under Plugins, or take the video offer off the screens."
                        : "The recording buttons do nothing and no video is made. Enter a JalleDor Features plugin key under Plugins."));
            }

            // While locked, only problems whose code starts with "print-before-card" are kept. The
            // rest would repeat what the missing plugin already explains.
            problems = problems
                .Where(p => p.Code.StartsWith("print-before-card", StringComparison.Ordinal))
                .ToList();
        }

        foreach (SessionRecordingProblem problem in problems)
        {
            findings.Add(new PreflightFinding(
                problem.Serious ? PreflightSeverity.Serious : PreflightSeverity.Warning,
                problem.Headline,
                problem.Detail));
        }

        SessionRecordingSettings recording = profile.SessionRecording;
        // The size note needs recording unlocked, switched on and actually used by some screen.
        if (context.SessionRecordingLocked || !recording.Enabled || !SessionRecordingFlow.UsesRecording(profile)) return;

        // Size is the short side, and the long side is Size * 16 / 9 in integer maths. For
        // example, a vertical recording with Size 1080 is 1080 wide and 1920 high.
        int height = recording.Shape == VideoShape.Vertical ? recording.Size * 16 / 9 : recording.Size;
        int width = recording.Shape == VideoShape.Vertical ? recording.Size : recording.Size * 16 / 9;
        // The cast to long keeps the product from overflowing int. Bits per second are a tenth of
        // the pixels per second, held between 1 and 8 million. For example, 1920 * 1080 * 30 / 10
        // = 6,220,800.
        long bitsPerSecond = Math.Clamp((long)width * height * recording.FramesPerSecond / 10L, 1_000_000L, 8_000_000L);
        // Bytes per second, times the length in seconds, in MiB. For example, 6,220,800 / 8 =
        // 777,600 bytes a second, and over 5 minutes that is 233,280,000 bytes, about 222 MB.
        double megabytes = bitsPerSecond / 8d * recording.MaxMinutes * 60d / (1024d * 1024d);

        findings.Add(new PreflightFinding(
            PreflightSeverity.Note,
            "Visits are recorded",
            $"A {recording.MaxMinutes}-minute recording is up to about {megabytes:0} MB, kept with the visit's " +
            "photos for as long as Media on this PC keeps them." +
            (recording.RecordSound ? " Sound is recorded too, so a REC dot or a sign should tell guests." : "")));
    }

    /// <summary>
    /// AI looks that are offered need AI set up, and guests' photos leave the booth for them.
    /// </summary>
    private static void CheckAi(Profile profile, List<PreflightFinding> findings)
    {
        // AI counts as offered if any screen, hidden or not, has a step that picks an AI look, or
        // any strip design names an AI filter.
        bool offered = profile.Screens.SelectMany(ActionsOf).Any(a => a.Type == ActionType.SelectAiFilter)
                       || profile.StripDesigns.Values.Any(d => !string.IsNullOrWhiteSpace(d.AiFilterId));
        if (!offered) return;

        // Returning here skips the service lookup and the cost note when AI cannot run at all.
        if (!profile.Ai.IsReady)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Serious,
                "AI filters are offered but AI is not set up",
                "Guests pick a look and get plain photos. Turn AI on and enter a key under AI Setup, or take the AI options off the screens."));
            return;
        }

        // The service is resolved from the AI settings. A non-empty Caution from it becomes a
        // Warning of its own.
        AiService service = AiServices.Resolve(profile.Ai);
        if (service.Caution.Length > 0)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                $"AI photos go through {service.Name}",
                service.Caution));
        }

        // The estimate is multiplied by 100 and shown as cents with at most one decimal, for
        // example 0.035 becomes 3.5¢. A cap of zero or less reads as no cap.
        findings.Add(new PreflightFinding(
            PreflightSeverity.Note,
            "Guest photos leave the booth for the AI",
            $"Every photo taken with an AI filter is sent to {service.Name} and costs about " +
            $"{AiServices.EstimatedCostPerPhoto(profile.Ai, null) * 100m:0.#}¢. " +
            (profile.Ai.EventCap > 0 ? $"This event is capped at {profile.Ai.EventCap} AI photos. " : "There is no per-event cap. ") +
            (profile.Ai.DailyCap > 0 ? $"The day is capped at {profile.Ai.DailyCap}." : "There is no daily cap.")));
    }

    /// <summary>
    /// A screen that asks for payment while charging is off gives the session away.
    /// </summary>
    private static void CheckPayment(Profile profile, List<PreflightFinding> findings)
    {
        // This is the mirror of CheckPaywallWayBack: it only matters when charging is off.
        if (profile.PaymentOptions.Enabled) return;

        // Hidden screens are skipped.
        foreach (Screen screen in profile.Screens.Where(s => !s.Hidden))
        {
            bool onOpening = screen.OnEnterActions.Any(a => a.Type == ActionType.BeginPaymentSession);
            // A payment on a visible button or on the form's submit counts as a button.
            bool onButton = screen.Hotspots
                .Where(h => !h.Hidden)
                .SelectMany(h => h.Actions)
                .Concat(screen.Form?.OnSubmitActions ?? new List<BoothAction>())
                .Any(a => a.Type == ActionType.BeginPaymentSession);

            if (!onOpening && !onButton) continue;

            // When a screen has both, the on-opening wording wins.
            string what = onOpening ? "asks for payment on opening" : "has a payment button";
            // Only the start screen with payment on opening gets the special consequence. Every
            // other case is described as a free session.
            string consequence = onOpening && screen.Id == profile.StartScreenId
                ? "It is the start screen, so the booth leaves it the instant it opens and never rests on its attract screen."
                : "The booth skips the request and guests get the session free.";

            findings.Add(new PreflightFinding(
                PreflightSeverity.Serious,
                $"'{ScreenName(screen)}' {what} but charging is off",
                consequence + " Check \"This booth charges for a session\" under Payment, or take the payment " +
                "request off the screen under Configure."));
        }
    }

    /// <summary>
    /// Each problem from SavedValueChecks is passed through with its own headline and detail. Its
    /// Serious flag decides between Serious and Warning.
    /// </summary>
    private static void CheckSavedValues(Profile profile, List<PreflightFinding> findings)
    {
        foreach (SavedValueProblem problem in SavedValueChecks.Problems(profile))
        {
            findings.Add(new PreflightFinding(
                problem.Serious ? PreflightSeverity.Serious : PreflightSeverity.Warning,
                problem.Headline,
                problem.Detail));
        }
    }

    /// <summary>
    /// A delivery button needs a channel to send through.
    /// </summary>
    private static void CheckDelivery(Profile profile, List<PreflightFinding> findings)
    {
        // The set is case-insensitive, so a target spelled with different case still matches a
        // configured channel.
        HashSet<string> configured = profile.DeliveryChannels
            .Select(channel => channel.Provider)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Each delivery target, compared without regard to case, is reported once if it is neither
        // a configured channel nor a built-in service. Blank targets are left out by the earlier
        // Where, which makes the null-forgiving access safe.
        foreach (string? channel in profile.Screens
                     .SelectMany(ActionsOf)
                     .Where(action => action.Type == ActionType.TriggerDelivery)
                     .Select(action => action.Target)
                     .Where(target => !string.IsNullOrWhiteSpace(target))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .Where(target => !configured.Contains(target!) && !DeliveryServices.IsBuiltIn(profile, target)))
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Serious,
                $"A {DeliveryServices.ChannelLabel(channel)} button has no {DeliveryServices.ChannelLabel(channel)} channel",
                "Guests type their details in and the booth has nowhere to send them. Add the channel under Delivery, or hide the button."));
        }
    }

    /// <summary>
    /// Capture modes offered on buttons have to be on, lead to real screens, and video on a
    /// tethered camera records its live view.
    /// </summary>
    private static void CheckCaptureModes(Profile profile, List<PreflightFinding> findings)
    {
        // Targets are parsed as SessionKind ignoring case. Text that does not parse, null
        // included, is dropped. Each distinct kind is reported once if it resolves to disabled for
        // this session.
        foreach (SessionKind kind in profile.Screens
                     .SelectMany(ActionsOf)
                     .Where(action => action.Type == ActionType.SelectCaptureMode)
                     .Select(action => Enum.TryParse(action.Target, true, out SessionKind parsed) ? parsed : default(SessionKind?))
                     .Where(k => k.HasValue)
                     .Select(k => k!.Value)
                     .Distinct()
                     .Where(k => !profile.CaptureModes.Resolve(k, profile.Session).Enabled))
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Serious,
                $"A button offers {CaptureModes.NameOf(kind)} but it is off",
                $"Guests who tap it are told it is unavailable. Turn {CaptureModes.NameOf(kind)} on under Session, or hide the button."));
        }

        // For every enabled mode, a non-blank AfterCaptureScreenId must name an existing screen.
        foreach (SessionKind kind in profile.CaptureModes.EnabledKindsFor(profile.Session))
        {
            string? next = profile.CaptureModes.Resolve(kind, profile.Session).AfterCaptureScreenId;
            if (!string.IsNullOrWhiteSpace(next) && profile.FindScreen(next) == null)
            {
                findings.Add(new PreflightFinding(
                    PreflightSeverity.Serious,
                    $"{CaptureModes.NameOf(kind)} sessions go to '{next}', which is not a screen",
                    "The booth falls back to the capture screen's own next step. Choose a screen under Session."));
            }
        }

        // The live-view note only applies when at least one enabled mode is video.
        if (!profile.CaptureModes.EnabledKindsFor(profile.Session).Any(CaptureModes.IsVideo)) return;

        // A null provider becomes empty, so it matches none of the names below.
        string provider = profile.Camera.Provider ?? "";
        // A case-insensitive substring match against three camera makers' names marks the camera
        // as tethered. Any other provider gets no note.
        if (provider.Contains("canon", StringComparison.OrdinalIgnoreCase)
            || provider.Contains("sony", StringComparison.OrdinalIgnoreCase)
            || provider.Contains("nikon", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Note,
                "Video records the camera's live view",
                "On a tethered camera that is around 1024 pixels wide at 20 to 30 frames a second, softer than the photos. " +
                "Sound comes from the PC's microphone, not the camera's."));
        }
    }

    private static void CheckReprint(Profile profile, List<PreflightFinding> findings)
    {
        // Only visible screens in reprint mode count, and only when reprints are not allowed.
        if (profile.Screens.Any(s => !s.Hidden && s.SessionBrowser == SessionBrowserMode.Reprint)
            && !profile.PrintOptions.AllowReprints)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                "A reprint screen is in the flow but reprints are off",
                "Guests reach a screen that says reprints are unavailable. Turn on \"Allow reprints\" under Printers, or hide that screen."));
        }
    }

    /// <summary>
    /// A strip sheet with no size prints nothing, and one past <see cref="MaxSheetPixels"/> cannot be drawn.
    /// </summary>
    private static void CheckStripSize(Profile profile, List<PreflightFinding> findings)
    {
        // A disabled strip is not drawn, so its size does not matter.
        StripLayout strip = profile.StripLayout;
        if (!strip.Enabled) return;

        int width = strip.SheetPixelWidth;
        int height = strip.SheetPixelHeight;

        // A zero or negative side means there is no sheet to print. Returning keeps the area test
        // below from running on it.
        if (width <= 0 || height <= 0)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Serious,
                "The photo strip has no size",
                $"It works out to {width} x {height} pixels, so nothing prints. Check the " +
                "strip's size and resolution under Photo Strip."));
            return;
        }

        // The cast to long keeps the area from overflowing int. For example, 2 x 6 in at 300 dpi
        // is 600 x 1800 = 1,080,000 pixels, far under the limit, while 20 x 30 in at 600 dpi is
        // 12000 x 18000 = 216,000,000, over it.
        if ((long)width * height > MaxSheetPixels)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Serious,
                "The photo strip is too large to print",
                $"{strip.StripWidthInches:0.##} x {strip.StripHeightInches:0.##} inches at {strip.Dpi} dpi is a " +
                $"{width} x {height} pixel sheet, which cannot be drawn, " +
                "so every print fails. Set the size and resolution under Photo Strip, where a 2 x 6 strip at 300 dpi is the usual shape."));
        }
    }

    /// <summary>
    /// The strip's sheet has to match a paper size the printer reports. A printer that cannot
    /// be asked is not checked.
    /// </summary>
    private static void CheckPaperSize(Profile profile, PreflightContext context, List<PreflightFinding> findings)
    {
        // Paper only matters for an enabled strip.
        StripLayout strip = profile.StripLayout;
        if (!strip.Enabled) return;

        var media = context.AvailableMedia;
        // Null means the printer could not be queried, so no finding is made. An empty list is
        // handled differently, just below.
        if (media is null) return;

        // The printer is named in quotes when the context knows its name, and called "The printer"
        // otherwise.
        string printer = string.IsNullOrWhiteSpace(context.PrinterName)
            ? "The printer"
            : $"'{context.PrinterName}'";
        string size = $"{strip.SheetWidthInches:0.##} × {strip.SheetHeightInches:0.##} in";

        // The printer answered but listed no paper sizes: a Warning, because the sheet goes out at
        // the driver's default size.
        if (media.Count == 0)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                "The printer did not report any paper sizes",
                $"{printer} could not be asked what it holds, so the {size} sheet goes out at " +
                "whatever size the driver defaults to. Check the printer is on and selected under Printers."));
            return;
        }

        // Any listed size that MatchSheet accepts within a tolerance of 0.25 clears the check.
        if (PrintMediaCatalog.MatchSheet(media, strip, 0.25) is not null) return;

        // Up to three sizes nearest the sheet are suggested. If none come back, the text drops the
        // suggestion.
        var closest = PrintMediaCatalog.Nearest(media, strip.SheetWidthInches, strip.SheetHeightInches, 3);
        string offered = string.Join(", ", closest.Select(m => m.DescribeWithName()));

        findings.Add(new PreflightFinding(
            PreflightSeverity.Serious,
            "The printer does not hold this print size",
            $"The strip makes a {size} sheet, and {printer} holds nothing that size, so every " +
            "print comes out scaled or cropped with the cut in the wrong place. " +
            (offered.Length == 0
                ? "Change the size under Photo Strip, or load media that matches."
                : $"It holds {offered}. Change the size under Photo Strip to one of those, or load media that matches.")));
    }

    /// <summary>
    /// A trigger print or design whose printer id is not in the roster falls through to the
    /// default. The installed printers and their media are read only when Windows can be asked.
    /// </summary>
    private static void CheckPrinterRouting(Profile profile, PreflightContext context, List<PreflightFinding> findings)
    {
        // Routing only matters while printing is on.
        if (!profile.PrintOptions.Enabled) return;

        PrinterSet roster = profile.Printers;

        // Only visible screens and visible buttons are checked. Each missing printer id is
        // reported once per screen.
        foreach (var screen in profile.Screens.Where(s => !s.Hidden))
        {
            foreach (string? id in screen.OnEnterActions
                         .Concat(screen.Hotspots.Where(h => !h.Hidden).SelectMany(h => h.Actions))
                         .Concat(screen.Form?.OnSubmitActions ?? new List<BoothAction>())
                         .Where(a => a.Type == ActionType.TriggerPrint && roster.IsDangling(a.Target))
                         .Select(a => a.Target).Distinct())
            {
                findings.Add(new PreflightFinding(
                    PreflightSeverity.Warning,
                    $"A print button on '{ScreenName(screen)}' names a missing printer",
                    $"'{id}' is not under Printers, so those prints go to the default. " +
                    "Point the button at a printer that exists, or leave it on the default."));
            }
        }

        // Every design is checked here, enabled or not. The media check further down looks only at
        // enabled ones.
        foreach (var (name, design) in profile.StripDesigns.Where(d => roster.IsDangling(d.Value.PrinterId)))
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                $"The print design '{name}' names a missing printer",
                $"'{design.PrinterId}' is not under Printers, so it prints on the default. " +
                "Set \"Prints on\" for that design under Photo Strip."));
        }

        // The swap is only judged when it is present and switched on.
        PrinterSwap? swap = roster.Swap;
        if (swap is { Enabled: true })
        {
            BoothPrinter? from = roster.Find(swap.FromPrinterId);
            BoothPrinter? to = roster.Find(swap.ToPrinterId);

            // The first failing reason wins: the source printer missing or off, then the target
            // missing or off, then both being the same printer by id or by name, compared without
            // regard to case. Null means the swap can happen.
            string? why = from is null || !from.Enabled
                ? "the printer it watches is not in use tonight"
                : to is null || !to.Enabled
                    ? "the printer it switches to is not in use tonight"
                    : string.Equals(from.Id, to.Id, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(from.PrinterName, to.PrinterName, StringComparison.OrdinalIgnoreCase)
                        ? "it switches a printer to itself"
                        : null;

            if (why is not null)
            {
                findings.Add(new PreflightFinding(
                    PreflightSeverity.Warning,
                    "The printer swap will not happen",
                    $"Under Printers, {why}, so prints stay where they are when the paper runs low. " +
                    "Choose two printers that are both in use, or turn the swap off."));
            }
        }

        // Null means the installed printers could not be read, so the installation and media
        // checks are skipped. The roster checks above still stand.
        var media = context.PrinterMedia;
        if (media is null) return;

        // Each roster reading not installed on this PC is Serious, whatever routes to it.
        foreach (var reading in media.Where(r => !r.Installed))
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Serious,
                $"The printer '{reading.Label}' is not installed on this PC",
                "Anything routed to it fails. Point it at an installed printer under Printers, " +
                "turn it off for tonight, or install its driver."));
        }

        // Only enabled designs sent to a named printer are compared with that printer's media.
        foreach (var (name, design) in profile.StripDesigns)
        {
            if (!design.Enabled || string.IsNullOrWhiteSpace(design.PrinterId)) continue;

            // The reading is found by printer id, compared without regard to case.
            var printer = media.FirstOrDefault(r =>
                string.Equals(r.PrinterId, design.PrinterId, StringComparison.OrdinalIgnoreCase));

            // Skipped when there is no reading, the printer is not installed (already reported
            // above), or it lists no media, so there is nothing to compare against.
            if (printer is not { Installed: true, Media.Count: > 0 }) continue;
            // The same 0.25 tolerance as the main strip's paper check.
            if (PrintMediaCatalog.MatchSheet(printer.Media, design, 0.25) is not null) continue;

            string size = $"{design.SheetWidthInches:0.##} × {design.SheetHeightInches:0.##} in";
            findings.Add(new PreflightFinding(
                PreflightSeverity.Serious,
                $"'{name}' prints on '{printer.Label}', which does not hold that size",
                $"The design makes a {size} sheet, so every copy comes out scaled or cropped " +
                "with the cut in the wrong place. Load matching media, send the design to a " +
                "printer that holds it, or change its size under Photo Strip."));
        }
    }

    /// <summary>
    /// A schedule that has the booth closed or digital-only right now.
    /// </summary>
    private static void CheckSchedule(Profile profile, PreflightContext context, List<PreflightFinding> findings)
    {
        // With no schedule the booth's mode is not judged here.
        if (!profile.Activity.Enabled) return;

        // The mode is read at the context's clock, so the result holds only for that moment.
        BoothMode mode = profile.Activity.ModeAt(context.Now);
        // Any mode other than PrintAndDigital and Closed gets the "will not print" texts below.
        if (mode == BoothMode.PrintAndDigital) return;

        findings.Add(new PreflightFinding(
            PreflightSeverity.Serious,
            mode == BoothMode.Closed
                ? "The booth is outside its opening hours right now"
                : "The booth will not print right now",
            mode == BoothMode.Closed
                ? "It shows its closed notice instead of trading. Check its events and trading hours under Bookings."
                : "Its schedule puts it in digital-only mode, so nothing prints. Check its events and trading hours under Bookings."));
    }

    /// <summary>
    /// A booth left running for a whole event fills its disk with captures and prints, so a
    /// low reading is the thing that turns a good evening into a dead one.
    /// </summary>
    private static void CheckDisk(PreflightContext context, List<PreflightFinding> findings)
    {
        // A null reading means free space is unknown and nothing is said. Otherwise anything under
        // the 2 GiB limit is reported.
        if (context.FreeDiskBytes is not { } free || free >= LowDiskBytes) return;

        // free is a long, so the division is whole-number. For example, 1,610,612,736 bytes shows
        // as 1536 MB.
        findings.Add(new PreflightFinding(
            PreflightSeverity.Warning,
            "This machine is low on disk space",
            $"About {free / (1024 * 1024)} MB free, and a booth that fills its disk stops " +
            "saving photos. Purge old captures under Media on this PC."));
    }

    /// <summary>
    /// The name every headline in this class uses for a screen: its Name, or its Id when the name
    /// is blank.
    /// </summary>
    private static string ScreenName(Screen screen) =>
        string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;

    /// <summary>
    /// A "Go to screen" step with a blank target, which CheckReferences treats as a step that goes
    /// nowhere.
    /// </summary>
    private static bool IsEmptyNavigation(BoothAction action) =>
        action.Type == ActionType.GoToScreen && string.IsNullOrWhiteSpace(action.Target);

}
