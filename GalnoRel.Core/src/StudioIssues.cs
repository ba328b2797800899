/*
 * Builds the list of problems in a booth profile that an operator should see, and upgrades stored
 * acknowledgements so they keep matching that list. For runs a fixed series of independent checks
 * over screens, hotspots, keybinds, forms, delivery channels, filters, AI, payment, gallery, cloud
 * and capture modes. Each problem becomes a StudioIssue, appended in the order the checks run, and
 * the issues reported by SavedValueChecks, SessionRecordingFlow and IosChecks are added at the
 * end. Most checks share one pooled list of actions, and two private helpers find the screens
 * reached before the camera and the routes into the gallery. MigrateAcknowledgedKeys uses the
 * LegacyKeys table to turn older category-and-headline keys into category-and-code keys.
 */
using GalnoRel.Core.Ios;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// The problems a profile has that are worth showing an operator, each with a category,
/// a level, a headline, what to do about it and a stable code.
/// </summary>
public static class StudioIssues
{
    /// <summary>
    /// Upgrades acknowledged-issue keys stored as the issue's category and headline joined
    /// with a '|' into the category and the issue's code joined with a '#', so they keep
    /// matching when the wording changes. The headline is matched at the START of the stored
    /// text, and the longest match wins. Keys that end up the same after the rewrite are kept once.
    /// </summary>
    public static bool MigrateAcknowledgedKeys(IList<string> acknowledged)
    {
        // Works in place on the caller's list, so the rewritten keys and any removed duplicates
        // are what the caller goes on to store. The return value only says whether any key was
        // rewritten.
        ArgumentNullException.ThrowIfNull(acknowledged);
        var migrated = false;
        for (var i = 0; i < acknowledged.Count; i++)
        {
            var stored = acknowledged[i];
            // Null entries, and keys without a '|' (such as those already in the category#code
            // form), are left alone. A second run therefore finds nothing new to rewrite.
            if (stored is null || !stored.Contains('|', StringComparison.Ordinal))
                continue;
            // Uses the table entry whose text is the longest prefix of the stored key. Matching a
            // prefix rather than the whole key lets headlines that embedded a name after the quote
            // still find their entry. Example: 'Cloud|Cloud has no public address' matches only
            // its own entry and becomes 'Cloud#cloud-no-public-address'. When nothing matches,
            // FirstOrDefault yields the default tuple, whose Code is null.
            var pair = LegacyKeys
                .Where(k => stored.StartsWith(k.Text, StringComparison.Ordinal))
                .OrderByDescending(k => k.Text.Length)
                .FirstOrDefault();
            // A stored key with no matching entry keeps its old text and does not count as
            // migrated.
            if (pair.Code is not null)
            {
                acknowledged[i] = pair.Category + "#" + pair.Code;
                migrated = true;
            }
        }
        // Returning early leaves the list exactly as it was, including any duplicates it already
        // held.
        if (!migrated) return false;
        // Distinct keeps the first occurrence of each key in order. Example: 'Filters|A button
        // picks the filter 'a'' and 'Filters|A button picks the filter 'b'' both become
        // 'Filters#filter-off', and only the earlier position survives.
        var distinct = acknowledged.Distinct(StringComparer.Ordinal).ToList();
        // The list is rebuilt only when the rewrite produced duplicates. Otherwise the in-place
        // rewrites above are already final.
        if (distinct.Count != acknowledged.Count)
        {
            acknowledged.Clear();
            foreach (var key in distinct) acknowledged.Add(key);
        }
        return true;
    }

    /// <summary>
    /// Every screen a guest could walk to from the start screen BEFORE the booth takes a
    /// photo, or null when no screen takes one.
    /// </summary>
    static HashSet<string>? ReachableBeforeTheCamera(Profile profile)
    {
        // A screen counts as the camera when it fires TriggerCapture on entry or from a visible
        // hotspot. Actions on hidden hotspots are not counted.
        bool Captures(Screen s) => s.OnEnterActions
            .Concat(s.Hotspots.Where(h => !h.Hidden).SelectMany(h => h.Actions))
            .Any(i => i.Type == ActionType.TriggerCapture);

        // Returning null rather than an empty set tells the caller there is no camera at all, and
        // the caller then skips its late-AI check.
        if (!profile.Screens.Any(Captures)) return null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Queue<Screen>();
        // Breadth-first walk from the start screen. When the start screen id is null or names no
        // screen, nothing is queued and the empty set is returned. The caller then reads every
        // screen as coming after the camera.
        if (profile.FindScreen(profile.StartScreenId ?? "") is { } first) pending.Enqueue(first);
        while (pending.Count > 0)
        {
            var screen = pending.Dequeue();
            // Adding to seen doubles as the visited test, so screens linked in a cycle are handled
            // once and the walk ends.
            if (!seen.Add(screen.Id)) continue;
            // The screen that captures is still reachable; what comes after it is not.
            if (Captures(screen)) continue;
            // Link targets whose id finds no screen are dropped rather than recorded.
            foreach (var id in ScreenGraph.NextScreensOf(screen))
                if (profile.FindScreen(id) is { } next) pending.Enqueue(next);
        }
        return seen;
    }

    /// <summary>The problems in this profile.</summary>
    public static IReadOnlyList<StudioIssue> For(Profile profile)
    {
        // Each block below is independent and appends zero or more issues. The returned list
        // follows block order, so moving a block changes where its issues appear. Issues sharing a
        // code, for example two missing filters, are separate entries.
        ArgumentNullException.ThrowIfNull(profile);
        var issues = new List<StudioIssue>();

        // --- A button that asks for a channel that was never set up ---
        var usedActions = profile.Screens
            .SelectMany(s => s.Hotspots.Where(h => !h.Hidden).SelectMany(h => h.Actions)
                .Concat(s.OnEnterActions)
                .Concat(s.Keybinds.SelectMany(k => k.Actions))
                .Concat(s.Form?.OnSubmitActions ?? new List<BoothAction>()))
            .Concat(profile.Keybinds.SelectMany(k => k.Actions))
            .ToList();

        // usedActions, built just above, pools actions from visible hotspots, screen entry,
        // per-screen keybinds, form submission and profile-wide keybinds. It includes hidden
        // screens, because only hotspots are filtered by Hidden. The filter, AI, design, payment,
        // sound, capture-mode and video checks reuse it. Providers are compared
        // case-insensitively, like the targets below, so 'sms' and 'SMS' name one channel.
        var configured = profile.DeliveryChannels.Select(c => c.Provider)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Built-in channels run on this machine, so there is nothing to have configured.
        var used = usedActions
            .Where(a => a.Type == ActionType.TriggerDelivery
                        && !string.IsNullOrWhiteSpace(a.Target))
            .Select(a => a.Target!)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // used is already distinct, so each channel is reported once however many buttons ask for
        // it. A channel is reported only when neither a configured provider nor a built-in service
        // covers it.
        foreach (var channel in used.Where(ch =>
            !configured.Contains(ch) && !DeliveryServices.IsBuiltIn(profile, ch)))
        {
            // AirDrop gets its own issue instead of the generic one, and the continue stops it
            // being reported twice.
            if (string.Equals(channel, "AirDrop", StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new StudioIssue("Delivery",
                    StudioIssueLevel.Serious,
                    "AirDrop only works on iPad and iPhone booths",
                    "A Windows booth can't AirDrop. Hide the AirDrop button, or run " +
                    "this booth on an iPad or iPhone.",
                    "airdrop-on-windows"));
                continue;
            }
            // ChannelLabel turns the raw target into the name shown in both the headline and the
            // advice.
            issues.Add(new StudioIssue("Delivery",
                StudioIssueLevel.Serious,
                $"A {DeliveryServices.ChannelLabel(channel)} button has no " +
                    $"{DeliveryServices.ChannelLabel(channel)} channel",
                "Guests enter their details and the booth has nowhere to send them. " +
                    "Add a " + DeliveryServices.ChannelLabel(channel) + " channel under " +
                    "Delivery, or hide the button.",
                "button-has-no-channel"));
        }
        // Runs for every configured channel, whether or not a button uses it. The labels of the
        // missing fields are lower-cased and joined. Example: missing fields labelled 'Account'
        // and 'Key' produce 'Nothing sends until account, key is filled in under Delivery.'
        foreach (var config in profile.DeliveryChannels)
        {
            var missing = DeliveryServices.Missing(config);
            if (missing.Count > 0)
                issues.Add(new StudioIssue("Delivery",
                    StudioIssueLevel.Warning,
                    $"The {DeliveryServices.ChannelLabel(config.Provider)} channel is not finished",
                    "Nothing sends until " + string.Join(", ", missing.Select(f => f.Label.ToLowerInvariant())) +
                        " is filled in under Delivery.",
                    "channel-unfinished"));
        }

        // --- The retake button points somewhere that is not the capture screen ---
        var captureScreenIds = profile.Screens
            .Where(s => s.OnEnterActions.Any(a => a.Type == ActionType.TriggerCapture))
            .Select(s => s.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Capture screens here are only those that fire TriggerCapture on entry, which is narrower
        // than the rule in ReachableBeforeTheCamera that also counts visible hotspots. Each
        // visible hotspot with a RetakePhotos action is checked once. The tuple pairs it with its
        // screen, but only the hotspot is used.
        foreach (var screen in profile.Screens)
        foreach (var (_, hotspot) in screen.Hotspots.Where(h => !h.Hidden)
                     .Select(h => (screen, h))
                     .Where(p => p.h.Actions.Any(a => a.Type == ActionType.RetakePhotos)))
        {
            // The retake passes when the same hotspot also goes to any capture screen. Where that
            // GoToScreen sits in the action list is not checked.
            if (hotspot.Actions.Any(a => a.Type == ActionType.GoToScreen
                                         && a.Target is not null
                                         && captureScreenIds.Contains(a.Target)))
                continue; // the retake reaches the capture screen
            // A null, empty or whitespace label falls back to the hotspot id, so the headline
            // always names something.
            var name = string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label;
            // The advice depends on whether the profile has any capture-on-entry screen at all,
            // because with none there is no screen to point the retake at.
            issues.Add(new StudioIssue("Screens",
                StudioIssueLevel.Serious,
                $"'{name}' retakes photos and leads nowhere",
                captureScreenIds.Count == 0
                    ? "The photos are thrown away with no way to replace them. Add a " +
                      "screen with a \"Take the photo\" action."
                    : "The photos are thrown away and the guest is left here with " +
                      "nothing to print. Add a \"Go to a screen\" action after the retake, " +
                      "pointing at the capture screen.",
                "retake-goes-nowhere"));
        }

        // --- The start screen names a screen that is not in the profile ---
        // Only when there ARE screens.
        if (profile.Screens.Count > 0 && profile.FindScreen(profile.StartScreenId) is null)
            issues.Add(new StudioIssue("Screens",
                StudioIssueLevel.Serious,
                $"The start screen '{profile.StartScreenId}' is not in this profile",
                "The booth opens on whichever screen is first, and every finished " +
                    "session returns there. Choose the start screen under Screens.",
                "start-screen-missing"));

        // --- Two screens have the same id ---
        foreach (var group in profile.Screens
                     .GroupBy(s => s.Id, StringComparer.Ordinal)
                     .Where(g => g.Count() > 1))
        {
            // Grouping is ordinal, so 'Home' and 'home' are different ids here. Every screen in
            // the group is listed. Example: three screens with id 'a', named 'Start', blank and
            // 'Intro', give 'Start, a, Intro' and the headline '3 screens share the id 'a''.
            var names = string.Join(", ", group.Select(s =>
                string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name));
            issues.Add(new StudioIssue("Screens",
                StudioIssueLevel.Serious,
                $"{group.Count()} screens share the id '{group.Key}'",
                $"Only the first ({names}) is ever shown, and the rest are " +
                    "unreachable. Give each screen its own id.",
                "screen-id-duplicated"));
        }

        // --- A countdown that is never followed by a capture ---
        foreach (var screen in profile.Screens.Where(s =>
                     !s.Hidden
                     && s.OnEnterActions.Any(a => a.Type == ActionType.StartCountdown)
                     && s.OnEnterActions.All(a => a.Type != ActionType.TriggerCapture)))
        {
            // Both the countdown and the capture are looked for only among on-entry actions, so a
            // capture fired from a button on this screen does not clear the issue. Hidden screens
            // are skipped.
            var name = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
            issues.Add(new StudioIssue("Screens",
                StudioIssueLevel.Serious,
                $"'{name}' counts the guest down but never takes the photo",
                "The guest is counted down, nothing is captured, and every screen " +
                    "after this one has no photo to show, send or print. Add a " +
                    "\"Take the photo\" action after the countdown.",
                "countdown-without-capture"));
        }

        // --- An action sitting after the move to the next screen ---
        foreach (var screen in profile.Screens)
        foreach (var hotspot in screen.Hotspots.Where(h => !h.Hidden))
        {
            // For each GoToScreen or ReturnToIdle step, StepBlocks.MayRunAfter yields the later
            // steps that may still run, and the largest count across those moves is kept. With no
            // move at all, DefaultIfEmpty supplies 0, which keeps Max from throwing on an empty
            // sequence.
            var steps = hotspot.Actions;
            // StepBlocks decides which steps may still run after each move.
            var stepsAfterLeaving = Enumerable.Range(0, steps.Count)
                .Where(i => steps[i].Type is ActionType.GoToScreen or ActionType.ReturnToIdle)
                .Select(i => StepBlocks.MayRunAfter(steps, i).Count())
                .DefaultIfEmpty(0)
                .Max();
            if (stepsAfterLeaving == 0) continue;
            // The headline wording follows the count. Example: if the worst move leaves one step
            // it reads 'an action'; with three it reads '3 actions'.
            var name = string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label;
            issues.Add(new StudioIssue("Screens",
                StudioIssueLevel.Warning,
                $"'{name}' has {(stepsAfterLeaving == 1 ? "an action" : $"{stepsAfterLeaving} actions")} after it leaves the screen",
                "They run long after the guest has moved on. Drag them " +
                    "above the \"Go to a screen\" so they run while the guest is still here.",
                "actions-after-leaving"));
        }

        // --- A form whose button never submits it ---
        foreach (var screen in profile.Screens.Where(s => !s.Hidden && s.Form is not null))
        {
            // The null-forgiving operator rests on the Where above, which keeps only visible
            // screens that have a form.
            var form = screen.Form!;
            var name = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
            // A visible button on the screen that submits the form.
            var submitted = screen.Hotspots.Where(h => !h.Hidden).SelectMany(h => h.Actions)
                .Any(a => a.Type == ActionType.SubmitForm);

            // The two outcomes are exclusive. A form that relies on a screen button but has none
            // is serious. A form that draws its own button is only warned about when it has no
            // submit steps and no visible button submits it either.
            if (form.UseAScreenButton && !submitted)
                issues.Add(new StudioIssue("Screens",
                    StudioIssueLevel.Serious,
                    $"The form on '{name}' has no submit button",
                    "Guests fill it in and cannot get past. Add a \"Submit the form\" " +
                        "action to a button, or uncheck \"Let a button on the screen " +
                        "submit it\" so the form draws its own.",
                    "form-has-no-submit-button"));
            else if (!form.UseAScreenButton && form.OnSubmitActions.Count == 0 && !submitted)
                issues.Add(new StudioIssue("Screens",
                    StudioIssueLevel.Warning,
                    $"The form on '{name}' goes nowhere when submitted",
                    "Its button saves the answers and stops, which looks broken. " +
                        "Give the form a \"Go to a screen\" step under what happens " +
                        "when it is submitted, or check \"Let a button on the screen " +
                        "submit it\" and put that action on a button.",
                    "form-submit-goes-nowhere"));
        }

        // --- The guest gallery ---
        // The gallery is shown as the screen "__gallery", which no real screen may use.
        if (profile.GuestGallery.Enabled)
        {
            // These checks run only with the gallery on. The else branch instead looks for routes
            // into a gallery that is off.
            var gallery = profile.GuestGallery;
            var closeOnThis = gallery.CloseScreenId;
            // A blank close id raises nothing. A non-blank one must equal some screen id exactly,
            // compared case-sensitively.
            if (!string.IsNullOrWhiteSpace(closeOnThis)
                && profile.Screens.All(s => s.Id != closeOnThis))
                issues.Add(new StudioIssue("Guest gallery",
                    StudioIssueLevel.Serious,
                    $"The gallery's Done button goes to '{closeOnThis}', which is not a screen",
                    "It ends the visit instead. Choose a screen under Guest gallery, " +
                        "or leave it as the start screen.",
                    "gallery-exit-missing"));

            // Any screen holding the reserved id raises this, hidden or not.
            if (profile.Screens.Any(s => s.Id == "__gallery"))
                issues.Add(new StudioIssue("Guest gallery",
                    StudioIssueLevel.Serious,
                    "A screen uses the id '__gallery', which belongs to the gallery",
                    "The gallery can never be shown while that screen exists. Give " +
                        "that screen a different id.",
                    "gallery-id-taken"));

            // AnyPhotoAction decides whether a guest can do anything with an opened strip.
            if (!gallery.AnyPhotoAction)
                issues.Add(new StudioIssue("Guest gallery",
                    StudioIssueLevel.Warning,
                    "The gallery offers nothing to do with a photo",
                    "A guest can open a strip and only close it again. Turn on text, " +
                        "email, QR or print under Guest gallery, or leave the gallery off.",
                    "gallery-no-actions"));

            // Raised only when deleting is allowed and meant to need a PIN, yet no password is
            // active to check it against.
            if (gallery.AllowDelete && gallery.RequirePinToDelete
                && !profile.Security.PasswordActive)
                issues.Add(new StudioIssue("Guest gallery",
                    StudioIssueLevel.Serious,
                    "No password guards the gallery's delete button",
                    "Any guest can delete any photo. Set a password under Security, " +
                        "or turn the delete button off.",
                    "gallery-delete-unguarded"));
        }
        else
        {
            // Switched off while something still points at the gallery screen.
            var pointers = PointsAtTheGallery(profile);
            // The headline and the pronoun follow the count. With one route it is quoted directly,
            // e.g. ''the button 'Gallery' on 'Home'' leads to the gallery, which is off'. With
            // more it reads '2 places lead to the gallery'. The full list is always appended to
            // the advice.
            if (pointers.Count > 0)
                issues.Add(new StudioIssue("Guest gallery",
                    StudioIssueLevel.Warning,
                    pointers.Count == 1
                        ? $"'{pointers[0]}' leads to the gallery, which is off"
                        : $"{pointers.Count} places lead to the gallery, which is off",
                    "The booth cannot find that screen, so the guest stays put and the button " +
                        "looks broken. Turn the gallery on under Guest gallery, or point " +
                        $"{(pointers.Count == 1 ? "it" : "them")} somewhere else: " +
                        string.Join(", ", pointers) + ".",
                    "gallery-linked-but-off"));
        }

        // --- A capture screen that moves on to itself ---
        foreach (var screen in profile.Screens.Where(s =>
                     !s.Hidden
                     && s.OnEnterActions.Any(a => a.Type == ActionType.TriggerCapture)
                     && string.Equals(s.AutoAdvanceScreenId, s.Id, StringComparison.Ordinal)))
        {
            // Uses ordinal equality between the auto-advance target and the screen's own id. Only
            // a capture on entry counts, and hidden screens are skipped.
            var name = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
            issues.Add(new StudioIssue("Screens",
                StudioIssueLevel.Serious,
                $"'{name}' takes the photos and then moves on to itself",
                "Once the session has its photos the guest has nowhere to go. Point " +
                    "\"move on by itself\" at the screen after the photos.",
                "capture-screen-loops"));
        }

        // --- A screen shows the session video while the recording is still running ---
        if (profile.Screens.Any(s => s.ShowSessionVideo))
        {
            // RecordingInProgressOn runs only when some screen shows the session video, and its
            // result is tested by screen id.
            var running = SessionRecordingFlow.RecordingInProgressOn(profile);
            foreach (var screen in profile.Screens.Where(s =>
                         s.ShowSessionVideo && !s.Hidden && running.Contains(s.Id)))
            {
                var name = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
                // The screen id is appended to the code so each screen gets its own code, and
                // acknowledging one screen does not hide another.
                issues.Add(new StudioIssue("Screens",
                    StudioIssueLevel.Warning,
                    $"'{name}' shows the session video before the recording stops",
                    "Nothing plays until the recording stops. Put \"Stop session " +
                        "recording\" on the way to this screen, or move the video to a " +
                        "screen after the stop.",
                    "session-video-while-recording:" + screen.Id));
            }
        }

        // --- Screens skipped when the internet is down ---
        foreach (var screen in profile.Screens.Where(s =>
                     s.SkipWhenOffline && !s.Hidden))
        {
            // Only visible screens that skip when offline are checked, and one screen can raise up
            // to three issues. The first needs no skip target and is waived for the start screen.
            var name = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
            // A skipped screen with nowhere to skip to, other than the start screen.
            if (GalnoRel.Core.Models.ScreenGraph.OfflineSkipTargetOf(profile, screen) is null
                && !string.Equals(screen.Id, profile.StartScreenId, StringComparison.Ordinal))
                issues.Add(new StudioIssue("Screens",
                    StudioIssueLevel.Warning,
                    $"'{name}' has nowhere to go when the internet is down",
                    "The booth will show it anyway. Choose a screen under " +
                        "\"When the internet is down, go to\" on that screen's Flow tab, or " +
                        "give it a \"No thanks\" button.",
                    "offline-skip-nowhere:" + screen.Id));

            // Skipping lands on the screen an approved payment would lead to.
            var fallback = GalnoRel.Core.Models.ScreenGraph.OfflineSkipTargetOf(profile, screen);
            // OfflineSkipTargetOf is asked again for the same screen. The issue fires when the
            // fallback equals the approved-payment target, so offline the guest lands where a
            // payment would have taken them.
            if (fallback is not null
                && string.Equals(fallback, screen.OnPaymentApprovedScreenId, StringComparison.Ordinal))
            {
                var to = profile.FindScreen(fallback);
                // The pattern match uses the target's name when it is neither null nor empty, and
                // otherwise the fallback id itself, which also covers a fallback that names no
                // screen.
                var target = to?.Name is not (null or { Length: 0 }) ? to.Name : fallback;
                issues.Add(new StudioIssue("Screens",
                    StudioIssueLevel.Warning,
                    $"'{name}' gives away '{target}' when the internet is down",
                    "Offline, every guest gets it for nothing. Choose the screen " +
                        "\"No thanks\" goes to under \"When the internet is down, go to\" " +
                        "on the screen's Flow tab.",
                    "offline-skip-gives-away:" + screen.Id));
            }
            // The screen a guest pays on to reach this one.
            var payingScreen = profile.Screens.FirstOrDefault(s => string.Equals(
                s.OnPaymentApprovedScreenId, screen.Id, StringComparison.Ordinal));
            // payingScreen is the first screen, in profile order, whose approved payment lands on
            // this one. Only that one is reported.
            if (payingScreen is not null)
            {
                // When the paying screen is the start screen, the advice is to stop skipping this
                // screen. Otherwise it is to move the skip onto the paying screen.
                var advice = string.Equals(payingScreen.Id, profile.StartScreenId, StringComparison.Ordinal)
                    ? "Uncheck \"Skip when the internet is down\" on this screen's Flow tab."
                    : $"Check \"Skip when the internet is down\" on '{(string.IsNullOrWhiteSpace(payingScreen.Name) ? payingScreen.Id : payingScreen.Name)}' instead, so nobody is asked to pay.";
                issues.Add(new StudioIssue("Screens",
                    StudioIssueLevel.Warning,
                    $"'{name}' is skipped after the guest pays on '{(string.IsNullOrWhiteSpace(payingScreen.Name) ? payingScreen.Id : payingScreen.Name)}'",
                    $"The payment goes through and what it bought is skipped. {advice}",
                    "offline-skip-after-payment:" + screen.Id));
            }
        }

        // --- A button picks a filter that is off ---
        foreach (var effect in usedActions
                     .Where(a => a.Type == ActionType.SelectFilter && !string.IsNullOrWhiteSpace(a.Target))
                     .Select(a => a.Target!)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .Where(f => !profile.OffersFilter(f)))
        {
            // Targets are de-duplicated case-insensitively before OffersFilter is asked, so
            // 'Sepia' and 'sepia' are reported once under whichever spelling came first.
            issues.Add(new StudioIssue("Filters",
                StudioIssueLevel.Serious,
                $"A button picks the filter '{effect}', which is off",
                "Photos come out untreated. Turn the filter on under Filters / AI, " +
                    "or point the button at one that is on.",
                "filter-off"));
        }

        // --- A button picks an AI filter that is missing or off ---
        foreach (var id in usedActions
                     .Where(a => a.Type == ActionType.SelectAiFilter && !string.IsNullOrWhiteSpace(a.Target))
                     .Select(a => a.Target!)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A filter that does not exist is serious. One that exists but is disabled is a
            // warning. An enabled filter raises nothing.
            var filter = profile.FindAiFilter(id);
            if (filter is null)
            {
                issues.Add(new StudioIssue("Filters",
                    StudioIssueLevel.Serious,
                    $"A button picks the AI filter '{id}', which does not exist",
                    "Guests who tap it get plain photos. Make the filter under Filters / AI, " +
                        "or point the button at another.",
                    "ai-filter-missing"));
            }
            else if (!filter.Enabled)
            {
                issues.Add(new StudioIssue("Filters",
                    StudioIssueLevel.Warning,
                    $"A button picks the AI filter '{filter.Name}', which is off",
                    "Guests who tap it get plain photos. Turn it on under Filters / AI, " +
                        "or hide the button.",
                    "ai-filter-off"));
            }
        }

        // --- An AI effect is offered, with AI off or with nothing to run it ---
        var offersAi = usedActions.Any(a => a.Type == ActionType.SelectAiFilter)
                       || profile.StripDesigns.Values.Any(d => !string.IsNullOrWhiteSpace(d.AiFilterId));
        // offersAi, set just above, is true when any pooled action picks an AI filter, whatever
        // its target, or any strip design links one. The else-if means a profile with AI off never
        // also gets the missing-key issue.
        if (offersAi && !profile.Ai.Enabled)
        {
            issues.Add(new StudioIssue("AI Setup",
                StudioIssueLevel.Serious,
                "AI filters are offered but AI is off",
                "Every photo comes out plain. Turn AI on under AI Setup, or take the AI " +
                    "filter off the screens and designs that offer it.",
                "ai-switched-off"));
        }
        else if (offersAi && !profile.Ai.HasConnection)
        {
            // Missing lists the AI setup fields still empty. Their labels are lower-cased and
            // joined with commas in the advice, as for delivery channels.
            var missing = AiServices.Missing(profile.Ai);
            issues.Add(new StudioIssue("AI Setup",
                StudioIssueLevel.Serious,
                "AI filters are offered without a key",
                "Every photo comes out plain. Fill in " +
                    string.Join(", ", missing.Select(f => f.Label.ToLowerInvariant())) +
                    " under AI Setup.",
                "ai-no-key"));
        }

        // --- A wait for AI photos when no AI filter is offered ---
        if (usedActions.Any(a => a.Type == ActionType.WaitForAi) && !offersAi)
        {
            issues.Add(new StudioIssue("Filters",
                StudioIssueLevel.Warning,
                "A screen waits for AI photos nothing asks for",
                "The wait passes straight through. Add a \"Pick an AI filter\" button, " +
                    "link a filter to a strip design, or take the wait off the screen.",
                "ai-wait-unused"));
        }

        // --- AI filters are offered but nothing waits for them ---
        if (offersAi)
        {
            // This block and the one above are exclusive on offersAi. Without AI on offer a wait
            // is flagged as unused; with it, the lack of any wait is flagged.
            if (!usedActions.Any(a => a.Type == ActionType.WaitForAi))
            {
                issues.Add(new StudioIssue("Filters",
                    StudioIssueLevel.Serious,
                    "No screen waits for the AI photos",
                    "Guests are shown, sent and printed the plain photo because the booth " +
                        "moves on while the AI works. Put a \"Wait for the AI photos\" action " +
                        "on the screen after the pick.",
                    "ai-no-wait"));
            }
        }

        // --- An AI look chosen after the photos were taken has no photo to act on ---
        var aiScreens = profile.Screens
            .Where(s => s.Hotspots
                .Where(h => !h.Hidden)
                .SelectMany(h => h.Actions)
                .Concat(s.OnEnterActions)
                .Concat(s.Keybinds.SelectMany(k => k.Actions))
                .Concat(s.Form?.OnSubmitActions ?? new List<BoothAction>())
                .Any(a => a.Type == ActionType.SelectAiFilter))
            .ToList();
        // aiScreens, built just above, draws on the same action sources as usedActions, minus
        // profile-wide keybinds, but screen by screen. The issue needs every such screen to lie
        // outside the set of screens reached before the camera. One reachable AI screen is enough
        // to suppress it.
        if (aiScreens.Count > 0)
        {
            // A null result, meaning no screen captures at all, skips this check.
            var reachable = ReachableBeforeTheCamera(profile);
            if (reachable is not null && aiScreens.All(s => !reachable.Contains(s.Id)))
            {
                // Names are de-duplicated ordinally, so two screens both called 'Pick' appear once
                // in the headline.
                var where = string.Join(", ", aiScreens
                    .Select(s => string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name)
                    .Distinct(StringComparer.Ordinal));
                issues.Add(new StudioIssue("Filters",
                    StudioIssueLevel.Serious,
                    $"The AI look is picked after the photos (on {where})",
                    "The photos have already gone, so nothing is transformed. Move the pick " +
                        "to a screen the guest reaches before the capture screen.",
                    "ai-picked-too-late"));
            }
        }

        // --- A strip design with an AI look the profile no longer has ---
        foreach (var (designId, design) in profile.StripDesigns)
        {
            // Every design is checked, whether or not a button picks it. A blank link raises
            // nothing.
            if (!string.IsNullOrWhiteSpace(design.AiFilterId)
                && profile.FindAiFilter(design.AiFilterId!) is null)
            {
                issues.Add(new StudioIssue("Photo Strip",
                    StudioIssueLevel.Warning,
                    $"The design '{designId}' links to a missing AI filter",
                    "Guests who pick it get plain photos. Link it to another filter " +
                        "under Photo Strip, or clear the link.",
                    "design-ai-filter-missing"));
            }
        }

        // --- A button picks a print design the profile does not have ---
        var pickedDesigns = usedActions
            .Where(a => a.Type == ActionType.SelectStripDesign && !string.IsNullOrWhiteSpace(a.Target))
            .Select(a => a.Target!)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Targets are de-duplicated case-insensitively before being looked up as keys in
        // StripDesigns.
        foreach (var designId in pickedDesigns.Where(d => !profile.StripDesigns.ContainsKey(d)))
        {
            issues.Add(new StudioIssue("Photo Strip",
                StudioIssueLevel.Serious,
                $"A button picks the missing print design '{designId}'",
                "Guests who tap it get the strip in the builder instead. " +
                    "Save that design again under Photo Strip, or point the button at another.",
                "design-missing"));
        }

        // --- Discount codes ---
        var asksForCode = profile.Screens
            .Where(s => s.Hotspots
                .Where(h => !h.Hidden)
                .SelectMany(h => h.Actions)
                .Concat(s.OnEnterActions)
                .Concat(s.Keybinds.SelectMany(k => k.Actions))
                .Concat(s.Form?.OnSubmitActions ?? new List<BoothAction>())
                .Any(a => a.Type == ActionType.AskForDiscountCode))
            .ToList();
        // acceptedFrom holds every screen id that a BeginPaymentSession names as its discount
        // source. The two loops below check that link from both ends: a screen that asks for a
        // code but feeds no payment, and a payment pointed at a screen that never asks.
        var acceptedFrom = usedActions
            .Where(a => a.Type == ActionType.BeginPaymentSession && !string.IsNullOrWhiteSpace(a.DiscountScreen))
            .Select(a => a.DiscountScreen!)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var screen in asksForCode.Where(s => !acceptedFrom.Contains(s.Id)))
        {
            var name = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
            issues.Add(new StudioIssue("Payment",
                StudioIssueLevel.Warning,
                $"No payment takes codes from '{name}'",
                "Guests type a valid code and pay full price. On the Ask for payment step, " +
                    "set \"Accept discount codes from\" to that screen.",
                "discount-step-unused"));
        }
        // Ids are compared ordinally against the screens that ask for a code. The label falls back
        // to the raw id when the id names no screen at all.
        foreach (var screenId in usedActions
                     .Where(a => a.Type == ActionType.BeginPaymentSession && !string.IsNullOrWhiteSpace(a.DiscountScreen))
                     .Select(a => a.DiscountScreen!)
                     .Distinct(StringComparer.Ordinal)
                     .Where(id => !asksForCode.Any(s => string.Equals(s.Id, id, StringComparison.Ordinal))))
        {
            var target = profile.FindScreen(screenId);
            var name = target is not null
                ? (string.IsNullOrWhiteSpace(target.Name) ? target.Id : target.Name)
                : screenId;
            issues.Add(new StudioIssue("Payment",
                StudioIssueLevel.Warning,
                $"'{name}' asks for no discount code",
                "No code can reach that payment. Put an \"Ask for a discount code\" step on " +
                    "that screen, or pick the screen that asks, under Configure.",
                "discount-screen-no-step"));
        }
        // Only one of these two is raised. Codes switched off outranks codes on with none enabled,
        // and neither is raised when no screen asks for a code.
        if (asksForCode.Count > 0 && !profile.PaymentOptions.DiscountCodesEnabled)
        {
            issues.Add(new StudioIssue("Payment",
                StudioIssueLevel.Warning,
                "A screen asks for a discount code but codes are off",
                "Every code is refused. Check \"Accept discount codes\" under Payment, " +
                    "or take the step off the screen.",
                "discount-codes-off"));
        }
        else if (asksForCode.Count > 0
                 && !profile.PaymentOptions.DiscountCodes.Any(c => c.Enabled))
        {
            issues.Add(new StudioIssue("Payment",
                StudioIssueLevel.Warning,
                "Discount codes are on but none are set",
                "Every code a guest types is refused. Add a code under Payment.",
                "discount-no-codes"));
        }

        // --- Keys ---
        foreach (var screen in profile.Screens)
        {
            // Keybind checks cover every screen, hidden or not. At most one key-unset issue is
            // raised per screen, however many of its keys are blank.
            var name = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
            if (screen.Keybinds.Any(k => string.IsNullOrWhiteSpace(k.Key)))
                issues.Add(new StudioIssue("Screens",
                    StudioIssueLevel.Warning,
                    $"A key on '{name}' has not been recorded",
                    "It does nothing until a key is pressed into its box on the Flow tab.",
                    "key-unset"));
            // A recorded key that names a hotspot is flagged when no visible hotspot on the same
            // screen has that exact id. Keys with no hotspot id, which carry their own steps, are
            // skipped.
            foreach (var keybind in screen.Keybinds.Where(k =>
                         !string.IsNullOrWhiteSpace(k.Key)
                         && !string.IsNullOrWhiteSpace(k.HotspotId)
                         && !screen.Hotspots.Any(h => !h.Hidden
                                                      && string.Equals(h.Id, k.HotspotId, StringComparison.Ordinal))))
            {
                issues.Add(new StudioIssue("Screens",
                    StudioIssueLevel.Warning,
                    $"The {keybind.Key} key on '{name}' taps a button that is not there",
                    "The key does nothing. Pick a button on the Flow tab, or give the key its own steps.",
                    "key-button-missing"));
            }
        }
        // Profile-wide keys get a single issue, however many of them are blank.
        if (profile.Keybinds.Any(k => string.IsNullOrWhiteSpace(k.Key)))
        {
            issues.Add(new StudioIssue("Screens",
                StudioIssueLevel.Warning,
                "A key for every screen has not been recorded",
                "It does nothing until a key is pressed into its box under Screens > Keybinds.",
                "every-key-unset"));
        }

        // --- A step plays a sound file that is not there ---
        if (profile.SourceDirectory is not null)
        {
            // Skipped when the profile has no SourceDirectory. Otherwise each distinct sound
            // target is resolved with ProfileLoader.ResolveAsset and checked on disk with
            // File.Exists, and only the file name is shown in the headline.
            foreach (var sound in usedActions
                         .Where(a => a.Type == ActionType.PlaySound && !string.IsNullOrWhiteSpace(a.Target))
                         .Select(a => a.Target!)
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .Where(t => !File.Exists(ProfileLoader.ResolveAsset(profile, t))))
            {
                issues.Add(new StudioIssue("Screens",
                    StudioIssueLevel.Warning,
                    $"A step plays the missing sound '{Path.GetFileName(sound)}'",
                    "Nothing plays. Choose the sound again under Configure.",
                    "sound-missing"));
            }
        }

        // --- A button offers a capture mode that is switched off ---
        // The effective value, as the session resolves it.
        foreach (var kind in usedActions
                     .Where(a => a.Type == ActionType.SelectCaptureMode)
                     .Select(a => Enum.TryParse<SessionKind>(a.Target, ignoreCase: true, out var parsed)
                         ? parsed : (SessionKind?)null)
                     .Where(k => k.HasValue)
                     .Select(k => k!.Value)
                     .Distinct()
                     .Where(k => !profile.CaptureModes.Resolve(k, profile.Session).Enabled))
        {
            // Targets that do not parse as a SessionKind name, ignoring case, are dropped, so a
            // misspelt target raises no issue here. Each remaining kind is resolved against the
            // current session settings before its Enabled flag is read.
            issues.Add(new StudioIssue("Session",
                StudioIssueLevel.Serious,
                $"A button offers {CaptureModes.NameOf(kind)} but it is off",
                $"Guests who tap it are told it is unavailable. " +
                    $"Turn {CaptureModes.NameOf(kind)} on under Session, or hide the button.",
                "capture-mode-off"));
        }

        // --- A preview box on a screen that cannot show it ---
        foreach (var screen in profile.Screens.Where(s => !s.Hidden))
        {
            // Preview checks skip hidden screens, and one screen can raise all three.
            var name = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
            // Either the strip preview flag or any photo pane marked as a strip counts as showing
            // the strip.
            if (screen.ShowStripPreview
                || screen.PhotoPanes.Any(p => p.IsStrip))
            {
                if (!profile.StripLayout.Enabled)
                {
                    issues.Add(new StudioIssue("Screens",
                        StudioIssueLevel.Warning,
                        $"'{name}' shows the photo strip but the strip is off",
                        "The box fills with the guest's last photo instead. " +
                            "Turn the strip on under Photo Strip, or take the photo strip off this screen.",
                        "strip-preview-without-strip"));
                }
            }
            if (screen.ShowLiveView && !profile.LiveView.Enabled)
            {
                issues.Add(new StudioIssue("Screens",
                    StudioIssueLevel.Warning,
                    $"'{name}' shows live view but live view is off",
                    "The box stays empty on the booth. Turn live view on under Camera & Live View, " +
                        "or take it off this screen.",
                    "live-view-without-live-view"));
            }
            // An animation box shown for GIF and boomerang only, while video is on.
            if (screen.ShowAnimationPreview
                && VideoIsOn(profile)
                && ScreenConditions.Of(screen, "animation") == ShowWhen.AnimationOnly)
            {
                // Raised only when the animation box is set to show for GIF and boomerang sessions
                // alone while some enabled capture mode records video.
                issues.Add(new StudioIssue("Screens",
                    StudioIssueLevel.Warning,
                    $"'{name}' plays GIFs and boomerangs but not videos",
                    "A video session sees nothing there. Set its GIF, boomerang or clip box to " +
                        "show for GIF, boomerang and video sessions.",
                    "video-preview-hidden"));
            }
        }

        // --- Video is on, with nowhere to send the finished clip ---
        if (VideoIsOn(profile) && !usedActions.Any(a => a.Type == ActionType.TriggerDelivery)
            && PointsAtTheGallery(profile).Count == 0)
        {
            // Needs all three: video on, no TriggerDelivery anywhere in the pooled actions, and no
            // route into the gallery. Any one of them clears it.
            issues.Add(new StudioIssue("Session",
                StudioIssueLevel.Warning,
                "Video is on but nothing sends the clip",
                "A video never prints, so guests only get it by text, email or QR. Add a send " +
                    "button to the screen video sessions reach after recording.",
                "video-never-sent"));
        }

        // --- Cloud is switched on without a working connection ---
        if (profile.Cloud.Enabled && !profile.Cloud.HasConnection)
        {
            // Because of the else-if, an unfinished connection hides the missing-public-address
            // warning, which is tested only when IsConnected holds.
            issues.Add(new StudioIssue("Cloud",
                StudioIssueLevel.Warning,
                "Cloud is on but not fully connected",
                "Photos do not upload. Fill in the account, bucket, key and secret under Cloud.",
                "cloud-incomplete"));
        }
        else if (profile.Cloud.IsConnected && string.IsNullOrWhiteSpace(profile.Cloud.PublicBaseUrl))
        {
            issues.Add(new StudioIssue("Cloud",
                StudioIssueLevel.Warning,
                "Cloud has no public address",
                "Photos upload, but guests cannot be given a link. Set a public address under Cloud.",
                "cloud-no-public-address"));
        }

        // --- A guest link pattern no guest link can be built from ---
        var linkProblem = GalnoRel.Core.Cloud.CloudPaths.LinkPatternProblem(
            profile.Cloud.LinkPattern);
        // A non-null result from LinkPatternProblem is inserted into the advice as it stands,
        // between the two fixed sentences.
        if (linkProblem is not null)
        {
            issues.Add(new StudioIssue("Cloud",
                StudioIssueLevel.Warning,
                "Guest link pattern cannot be used",
                $"Guests get the full link instead. {linkProblem} Fix \"Guest link\" under Cloud.",
                "cloud-link-pattern"));
        }

        // --- Screens whose words look at a saved value the booth never fills ---
        foreach (var problem in SavedValueChecks.Problems(profile))
        {
            // Each reported problem's Serious flag becomes Serious or Warning. The category is
            // fixed to Screens here, while the recording problems below carry their own.
            issues.Add(new StudioIssue("Screens",
                problem.Serious ? StudioIssueLevel.Serious : StudioIssueLevel.Warning,
                problem.Headline, problem.Detail, problem.Code));
        }

        // --- Session recordings that are never stopped, or never started ---
        foreach (var problem in SessionRecordingFlow.Problems(profile))
        {
            issues.Add(new StudioIssue(problem.Category,
                problem.Serious ? StudioIssueLevel.Serious : StudioIssueLevel.Warning,
                problem.Headline, problem.Detail, problem.Code));
        }

        // --- Things the device the booth runs on cannot do ---
        issues.AddRange(IosChecks.For(profile));

        // The list is returned in check order, with the IosChecks results last. Nothing sorts it
        // by level or category.
        return issues;
    }

    // Whether any capture mode that is on for this session records video.
    static bool VideoIsOn(Profile profile) =>
        profile.CaptureModes.EnabledKindsFor(profile.Session).Any(CaptureModes.IsVideo);

    /// <summary>The screen's name, or its id when it has none.</summary>
    internal static string LabelOf(Screen s)
    {
        // Same fallback the checks in For write inline: a null, empty or whitespace name gives the
        // id.
        return !string.IsNullOrWhiteSpace(s.Name) ? s.Name : s.Id;
    }

    /// <summary>
    /// Every place in the profile that leads a guest to the gallery screen "__gallery",
    /// described for the operator.
    /// </summary>
    static List<string> PointsAtTheGallery(Profile profile)
    {
        // Must equal the reserved id tested in For's gallery checks, or routes would be missed.
        const string id = "__gallery";
        var found = new List<string>();
        foreach (var screen in profile.Screens)
        {
            var label = LabelOf(screen);
            // Each visible hotspot that goes to the gallery adds its own entry, so two such
            // buttons on one screen give two entries.
            foreach (var hotspot in screen.Hotspots.Where(h => !h.Hidden
                         && h.Actions.Any(a => a.Type == ActionType.GoToScreen
                                               && string.Equals(a.Target, id, StringComparison.Ordinal))))
            {
                var name = string.IsNullOrWhiteSpace(hotspot.Label)
                    ? hotspot.Id : hotspot.Label;
                found.Add($"the button '{name}' on '{label}'");
            }
            if (screen.OnEnterActions.Any(a => a.Type == ActionType.GoToScreen
                                               && string.Equals(a.Target, id, StringComparison.Ordinal)))
                found.Add($"'{label}' when it opens");
            var form = screen.Form;
            if (form is not null
                && form.OnSubmitActions.Any(a => a.Type == ActionType.GoToScreen
                                                 && string.Equals(a.Target, id, StringComparison.Ordinal)))
                found.Add($"the form on '{label}'");
            // Number prompts are gathered from every hotspot, hidden ones included. The break
            // keeps it to one entry per screen, however many prompts route to the gallery.
            foreach (var prompt in screen.Hotspots.SelectMany(h => h.Actions).Select(a => a.Number)
                         .OfType<NumberPrompt>())
            {
                if (prompt.Routes.Any(route => string.Equals(route.ScreenId, id, StringComparison.Ordinal)))
                {
                    found.Add($"a number answer on '{label}'");
                    break;
                }
            }
            // The remaining checks each test one route field of the screen and add one entry when
            // it names the gallery.
            if (string.Equals(screen.AutoAdvanceScreenId, id, StringComparison.Ordinal))
                found.Add($"'{label}' moving on by itself");
            if (string.Equals(screen.OnPaymentApprovedScreenId, id, StringComparison.Ordinal))
                found.Add($"'{label}' after an approved payment");
            if (string.Equals(screen.OnPaymentDeclinedScreenId, id, StringComparison.Ordinal))
                found.Add($"'{label}' after a declined payment");
            if (string.Equals(screen.DigitalScreenId, id, StringComparison.Ordinal))
                found.Add($"'{label}' on a digital-only session");
            if (string.Equals(screen.OfflineScreenId, id, StringComparison.Ordinal))
                found.Add($"'{label}' when the internet is down");
            if (string.Equals(screen.SkipToScreenId, id, StringComparison.Ordinal))
                found.Add($"'{label}' when its skip rule holds");
            if (string.Equals(screen.IdleTimeoutScreenId, id, StringComparison.Ordinal))
                found.Add($"'{label}' when nobody touches it");
        }
        // Every capture mode kind is checked, whether or not it is enabled, and video kinds get
        // their own wording.
        foreach (var kind in CaptureModes.AllKinds)
        {
            if (string.Equals(profile.CaptureModes.For(kind).AfterCaptureScreenId,
                              id, StringComparison.Ordinal))
                found.Add(CaptureModes.IsVideo(kind)
                    ? "Video after the clip is recorded"
                    : $"{CaptureModes.NameOf(kind)} after the photos are taken");
        }
        // An empty list means nothing leads to the gallery. For uses the count both for the
        // gallery-off warning and to decide whether video has anywhere to go.
        return found;
    }

    /// <summary>
    /// Maps each older key prefix to the category and code that For now gives the same problem.
    /// Array order does not matter, because the migration takes the longest matching prefix and no
    /// two entries share a text. In every entry the category equals the text before the '|', so
    /// migration only swaps the separator and the suffix.
    /// </summary>
    static readonly (string Text, string Category, string Code)[] LegacyKeys = new[]
    {
        ("Delivery|A button sends photos by ", "Delivery", "button-has-no-channel"),
        ("Delivery|The ", "Delivery", "channel-unfinished"),
        ("Filters|A button picks the AI filter '", "Filters", "ai-filter-missing"),
        ("Filters|A button picks the filter '", "Filters", "filter-off"),
        ("Filters|A screen waits for AI photos", "Filters", "ai-wait-unused"),
        ("AI Setup|AI filters are offered, but AI is switched off", "AI Setup", "ai-switched-off"),
        ("AI Setup|AI filters are offered, but the service has no key", "AI Setup", "ai-no-key"),
        ("Photo Strip|The design '", "Photo Strip", "design-ai-filter-missing"),
        ("Photo Strip|A button picks the print design '", "Photo Strip", "design-missing"),
        ("Session|A button offers ", "Session", "capture-mode-off"),
        ("Cloud|Cloud is on but not fully connected", "Cloud", "cloud-incomplete"),
        ("Cloud|Cloud has no public address", "Cloud", "cloud-no-public-address"),
    };
}
