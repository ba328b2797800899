namespace GalnoRel.Core.Models;

/// <summary>
/// Reads a profile's screens as a graph: where each one leads. Pure models
/// work - they raise no events and touch no device - so a page, an editor
/// check and a test all read the same answer.
/// </summary>
public static class ScreenGraph
{
    /// <summary>
    /// Most screens the booth may pass over in one go before it stops and shows
    /// the screen it has reached. Two skip rules sending a guest each other's way
    /// is a mistake this stops.
    /// </summary>
    public const int MaxSkips = 12;

    /// <summary>The flow as it is shown: the screen a visit starts on, the ones it
    /// can reach, then what else is there, in that order, each once.</summary>
    public static IReadOnlyList<ScreenSection> Sections(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var reachable = new List<Screen>();
        // Ids are matched exactly, case included, throughout.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var walk = new Stack<string>();
        walk.Push(profile.StartScreenId);
        while (walk.Count > 0)
        {
            var id = walk.Pop();
            // A blank start id leaves nothing reachable, so the flow section is left out.
            if (string.IsNullOrWhiteSpace(id)) continue;
            var screen = profile.FindScreen(id);
            // An interruption is shown over the flow, never reached off it.
            // A second-screen page is driven from the supervisor session
            // instead; the booth never takes the guest to one either.
            if (screen is null || screen.IsInterruption || screen.SecondScreen || !seen.Add(screen.Id)) continue;
            // seen.Add in the test above lets a flow that loops back list each screen once.
            reachable.Add(screen);
            // Hidden buttons count here, so a screen reached only through one still lists with the
            // flow rather than under "Not in the flow".
            var onward = NextScreensOf(screen).ToList();
            // A screen that opens a countdown leads on to the screen each
            // enabled session goes to once the shots are in.
            if (ScreenElements.CountsDown(screen))
            {
                foreach (var kind in profile.CaptureModes.EnabledKindsFor(profile.Session))
                {
                    var mode = profile.CaptureModes.Resolve(kind, profile.Session);
                    var after = mode.AfterCaptureScreenId;
                    // A session ending on a screen already listed adds nothing, so each screen is
                    // walked once.
                    if (!string.IsNullOrWhiteSpace(after) &&
                        !onward.Contains(after, StringComparer.Ordinal))
                    {
                        onward.Add(after);
                    }
                }
            }
            // Pushed in reverse so the first way on is popped first. The flow then lists screens
            // depth-first in the order a guest meets them.
            foreach (var next in onward.AsEnumerable().Reverse()) walk.Push(next);
        }

        var interruptions = profile.Screens
            .Where(screen => screen.IsInterruption && !screen.SecondScreen).ToList();
        // Interruptions and second-screen pages are left out here, so each screen shows under one
        // heading.
        var unused = profile.Screens
            .Where(screen => !screen.IsInterruption && !screen.SecondScreen && !seen.Contains(screen.Id)).ToList();
        var supervisor = SecondScreen.ScreensOf(profile).ToList();
        // Only ready-made screens the flow does not reach are kept.
        var readyMade = profile.PreConfiguredScreens.Where(screen => !seen.Contains(screen.Id)).ToList();

        var sections = new List<ScreenSection>();
        if (reachable.Count > 0)
        {
            sections.Add(new ScreenSection(ScreenSectionKind.Flow, "Guest flow",
                "In the order a guest meets them, from the start screen.", reachable));
        }
        if (interruptions.Count > 0)
        {
            sections.Add(new ScreenSection(ScreenSectionKind.Status, "Interruptions",
                "Put up over the flow by the booth itself - a device has failed, a card is being read, the booth is closed. Nothing leads to them and they are not a step; design them like any other screen.", interruptions));
        }
        // A ready-made screen the flow already reaches is listed with the flow.
        if (readyMade.Count > 0)
        {
            sections.Add(new ScreenSection(ScreenSectionKind.ReadyMade, "Ready-made",
                "Built by the booth from its own settings, not drawn here. Point a button at one to bring it into the flow; everything it shows is set on that feature's page.", readyMade));
        }
        if (unused.Count > 0)
        {
            sections.Add(new ScreenSection(ScreenSectionKind.Other, "Not in the flow",
                "Nothing leads here and the booth never shows it by itself. Point a button or an auto-advance at one to bring it in, or set it to interrupt under \"Shown when\".", unused));
        }
        // A second-screen page is not a step of the flow - the guest never
        // meets one - so it is taken off the main graph and put here. The
        // heading also shows, empty, when a second monitor is switched on.
        if (supervisor.Count > 0 || profile.Display.SecondScreenEnabled)
        {
            sections.Add(new ScreenSection(ScreenSectionKind.SecondScreen, "Second screen",
                "Shown on the monitor outside the booth, never to the guest. Each one shows while the guest is on the screens it names; one that names none is the idle screen. Looks only: no buttons, payments or prints.", supervisor));
        }
        return sections;
    }

    /// <summary>Where a screen leads: every screen it can be left for, in the
    /// order a guest would meet. The booth reads these the same way; keeping
    /// the answer in one place is what keeps the graph honest.</summary>
    public static IReadOnlyList<string> NextScreensOf(Screen screen) =>
        NextScreensOf(screen, includeTimeout: true);

    /// <summary>Where a screen can lead a guest: everything
    /// <see cref="NextScreensOf(Screen)"/> counts except what only a hidden
    /// button leads to, since a hidden button never shows.</summary>
    public static IReadOnlyList<string> NextScreensAGuestCanReach(Screen screen) =>
        NextScreensOf(screen, includeTimeout: true, includeHidden: false);

    private static IReadOnlyList<string> NextScreensOf(Screen screen, bool includeTimeout, bool includeHidden = true)
    {
        ArgumentNullException.ThrowIfNull(screen);

        var next = new List<string>();
        void Add(string? id)
        {
            // A target named twice keeps the place it was first met in, which keeps the order a
            // guest meets them.
            if (!string.IsNullOrWhiteSpace(id) && !next.Contains(id, StringComparer.Ordinal)) next.Add(id!);
        }

        foreach (var action in screen.OnEnterActions.Where(a => a.Type == ActionType.GoToScreen))
        {
            Add(action.Target);
        }
        Add(screen.AutoAdvanceScreenId);
        Add(screen.CustomCode?.NextScreenId);
        Add(screen.OnPaymentApprovedScreenId);
        Add(screen.OnPaymentDeclinedScreenId);
        // A button left hidden never shows, so when asked, it is left out of
        // the journey.
#pragma warning disable CS0618
        foreach (var hotspot in screen.Hotspots.Where(h => includeHidden || !h.Hidden))
        {
            foreach (var action in hotspot.Actions.Where(a => a.Type == ActionType.GoToScreen))
            {
                Add(action.Target);
            }
        }
#pragma warning restore CS0618
        foreach (var binding in screen.Keybinds)
        {
            foreach (var action in binding.Actions.Where(a => a.Type == ActionType.GoToScreen))
            {
                Add(action.Target);
            }
        }
        var form = screen.Form;
        if (form is not null)
        {
            foreach (var action in form.OnSubmitActions.Where(a => a.Type == ActionType.GoToScreen))
            {
                Add(action.Target);
            }
        }
        // The digital page and the page for when the booth has no
        // connection: a screen that only ever leads to one of them would
        // otherwise go unreached.
        Add(screen.DigitalScreenId);
        Add(screen.OfflineScreenId);
        // The page a skip rule would send the guest to.
#pragma warning disable CS0618
        if (screen.SkipWhen is { Checks.Count: > 0 }) Add(screen.SkipToScreenId);
        // A screen that stays up waiting is one a guest can leave by doing
        // nothing at all.
        if (includeTimeout &&
            screen.IdleTimeoutSeconds is > 0) Add(screen.IdleTimeoutScreenId);
#pragma warning restore CS0618
        return next;
    }

    /// <summary>
    /// Where a guest going through a flow is sent from a screen, and what on
    /// the screen takes them there. Built from the same fields the booth
    /// reads, so a connection drawn here is one the booth will make, and a
    /// page with no way forward shows as empty.
    /// </summary>
    public static IReadOnlyList<ScreenLink> LinksOf(Profile profile, Screen screen)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);

        var links = new List<ScreenLink>();
        void Add(string? id, string how, ScreenLinkKind kind)
        {
            // Only the first way to a target is kept, so the order of the Add calls below decides
            // its wording. An auto-advance and a button to the same screen show once, as the
            // advance.
            if (!string.IsNullOrWhiteSpace(id) && !links.Any(l => l.Target == id))
            {
                links.Add(new ScreenLink(id!, how, kind));
            }
        }

        foreach (var action in screen.OnEnterActions.Where(a => a.Type == ActionType.GoToScreen))
        {
            Add(action.Target, "right away", ScreenLinkKind.Auto);
        }
        // For example, 2500 ms reads "after 2.5 s" and 3000 ms reads "after 3 s". No delay set
        // reads "by itself".
        Add(screen.AutoAdvanceScreenId,
            screen.AutoAdvanceDelayMs is { } ms ? $"after {ms / 1000.0:0.#} s" : "by itself",
            ScreenLinkKind.Auto);
        Add(screen.CustomCode?.NextScreenId, "page moves on", ScreenLinkKind.Tap);
        Add(screen.OnPaymentApprovedScreenId, "card approved", ScreenLinkKind.Approved);
        Add(screen.OnPaymentDeclinedScreenId, "card declined", ScreenLinkKind.Declined);
        // Hidden buttons are drawn here too, unlike in NextScreensAGuestCanReach.
        foreach (var hotspot in screen.Hotspots)
        {
            foreach (var action in hotspot.Actions.Where(a => a.Type == ActionType.GoToScreen))
            {
                // A button with no label is named by its id, as "tap " followed by the id.
                Add(action.Target, "tap " + (string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label),
                    ScreenLinkKind.Tap);
            }
        }
        foreach (var binding in screen.Keybinds)
        {
            foreach (var action in binding.Actions.Where(a => a.Type == ActionType.GoToScreen))
            {
                Add(action.Target, "key " + binding.Key, ScreenLinkKind.Tap);
            }
        }
        var form = screen.Form;
        if (form is not null)
        {
            foreach (var action in form.OnSubmitActions.Where(a => a.Type == ActionType.GoToScreen))
            {
                Add(action.Target, "form sent", ScreenLinkKind.Tap);
            }
        }
        if (ScreenElements.CountsDown(screen))
        {
            // The exit for every session switched on: a screen that opens
            // a countdown stands for all of them, so where the session
            // ends is read off them all.
            foreach (var kind in profile.CaptureModes.EnabledKindsFor(profile.Session))
            {
                var mode = profile.CaptureModes.Resolve(kind, profile.Session);
                // Sessions that end on the same screen give one link, not one per session.
                Add(mode.AfterCaptureScreenId, "after the shots", ScreenLinkKind.Auto);
            }
        }
        Add(screen.DigitalScreenId, "on digital nights", ScreenLinkKind.Other);
        Add(screen.OfflineScreenId, "when offline", ScreenLinkKind.Other);
#pragma warning disable CS0618
        if (screen.SkipWhen is { Checks.Count: > 0 })
        {
            Add(screen.SkipToScreenId, "skip rule", ScreenLinkKind.Other);
        }
        if (screen.IdleTimeoutSeconds is > 0)
        {
            Add(screen.IdleTimeoutScreenId, $"after {screen.IdleTimeoutSeconds} s untouched", ScreenLinkKind.Other);
        }
#pragma warning restore CS0618
        return links;
    }

    /// <summary>
    /// The main path of a booth, in order: from the screen a visit starts
    /// on, each one is followed by the screen it leads on, taking the longest
    /// line when a screen can lead down several at once. The doors off the
    /// line travel with the screen that holds them, in the order they are
    /// reachable from it, so the graph loses nothing by the trip.
    /// </summary>
    public static IReadOnlyList<JourneyStep> Journey(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var start = Usable(profile.StartScreenId);
        // No start screen, or one that is only an interruption, gives an empty journey.
        if (start is null) return [];

        // Where each screen leads - reached the way the booth reaches it,
        // through LinksOf - then the longest way on from each.
        var forward = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var walking = new HashSet<string>(StringComparer.Ordinal);
        // Measure must run before LongestFrom, which reads forward for every id it meets. Dropping
        // links back into the screens the walk is inside leaves forward with no loops, so
        // LongestFrom always ends.
        Measure(start);
        var longest = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        var line = LongestFrom(start.Id);
        var onTheLine = new HashSet<string>(line, StringComparer.Ordinal);
        var steps = new List<JourneyStep>();
        for (var i = 0; i < line.Count; i++)
        {
            // Every id on the line came through Usable during Measure, so the screen is found
            // again.
            var screen = Usable(line[i])!;
            var leads = LinksOf(profile, screen);
            // The link to the next screen is always among these, because the edge was read from
            // this screen's own LinksOf in Measure.
            var leadsOn = i + 1 < line.Count
                ? leads.First(link => link.Target == line[i + 1])
                : null;

            // Everywhere else it can be left for that is not on the line,
            // taken breadth-first so each page is filed under the nearest
            // screen on the line that reaches it.
            var detours = new List<JourneyDetour>();
            // The walk starts from the line screen itself, so its own links are filed before
            // anything further off.
            var queue = new Queue<Screen>([screen]);
            while (queue.Count > 0)
            {
                var nearer = queue.Dequeue();
                foreach (var link in LinksOf(profile, nearer))
                {
                    var reached = Usable(link.Target);
                    // Add both tests and claims the screen. Steps run in line order, so a page
                    // several line screens reach is filed under the first of them. Screens on the
                    // line are never claimed, so a detour never runs through the line.
                    if (reached is not null && onTheLine.Add(reached.Id))
                    {
                        detours.Add(new JourneyDetour(reached, nearer, link));
                        queue.Enqueue(reached);
                    }
                }
            }
            // The last step has no way on along the line, so leadsOn is null.
            steps.Add(new JourneyStep(screen, leadsOn, detours));
        }
        return steps;

        // The screen named by the id, unless it is missing or an
        // interruption the booth shows over the top rather than in course.
        Screen? Usable(string id)
        {
            var screen = profile.FindScreen(id);
            if (screen is null || screen.IsInterruption) return null;
            return screen;
        }

        // Records where a screen can lead, each screen once: a screen the
        // walk is already inside is not followed back.
        void Measure(Screen screen)
        {
            walking.Add(screen.Id);
            var onward = new List<string>();
            forward[screen.Id] = onward;
            foreach (var link in LinksOf(profile, screen))
            {
                var reached = Usable(link.Target);
                if (reached is null || walking.Contains(reached.Id)) continue;
                onward.Add(reached.Id);
                if (!forward.ContainsKey(reached.Id)) Measure(reached);
            }
            walking.Remove(screen.Id);
        }

        // The longest way from a screen on to the end of the flow.
        List<string> LongestFrom(string id)
        {
            if (longest.TryGetValue(id, out var cached)) return cached;
            var beyond = new List<string>();
            foreach (var next in forward[id])
            {
                var deeper = LongestFrom(next);
                // Strictly longer only: on a tie, the way listed first in LinksOf keeps its place
                // on the line.
                if (deeper.Count > beyond.Count) beyond = deeper;
            }
            // Each cached list is new and never changed afterwards, so one screen's line can
            // safely be shared as the tail of another's.
            return longest[id] = [id, .. beyond];
        }
    }

    /// <summary>
    /// A trigger with no wording here shows by its enum name.
    /// </summary>
    public static string TriggerName(ScreenTrigger trigger) => trigger switch
    {
        ScreenTrigger.BoothClosed => "booth closed",
        ScreenTrigger.CameraDisconnected => "camera disconnected",
        ScreenTrigger.PrinterDisconnected => "printer disconnected",
        ScreenTrigger.WaitingForPayment => "waiting for a card",
        ScreenTrigger.PaymentDeclined => "card declined",
        ScreenTrigger.PrintFailed => "print failed",
        _ => trigger.ToString(),
    };

    /// <summary>
    /// Where one screen sits in the flow: the screens that lead to it, the
    /// screens it leads to, whether the booth starts on it, what makes the
    /// booth show it, and where it times out to.
    /// </summary>
    public sealed record ScreenFlow(
        IReadOnlyList<string> From,
        IReadOnlyList<string> To,
        bool IsStart,
        string Trigger,
        string Timeout = "")
    {
        /// <summary>
        /// What the editor shows above a screen's own fields: where the guest
        /// comes from, where they go next, and the one watch on the screen.
        /// The trigger line is the answer to "I built this screen and the booth
        /// never shows it" - the booth shows those pages itself, over the flow,
        /// and nothing in the field below says so.
        /// </summary>
        public string Describe()
        {
            var parts = new List<string>();
            // Only one opening line shows: the start beats a trigger, and a trigger beats the
            // screens that lead here.
            if (IsStart) parts.Add("The booth starts here");
            else if (Trigger.Length > 0) parts.Add("Shown by the booth when " + Trigger);
            else if (From.Count > 0) parts.Add("From " + Join(From));
            else parts.Add("Nothing leads here");
            parts.Add(To.Count > 0 ? "goes to " + Join(To) : "ends the visit");
            if (Timeout.Length > 0) parts.Add(Timeout);
            // For example: "The booth starts here  ·  goes to Pose, Print".
            return string.Join("  ·  ", parts);
        }

        /// <summary>
        /// For example, five names read "A, B, C and 2 more".
        /// </summary>
        static string Join(IReadOnlyList<string> names) => names.Count > 3
            ? string.Join(", ", names.Take(3)) + $" and {names.Count - 3} more"
            : string.Join(", ", names);
    }

    public static ScreenFlow FlowOf(Profile profile, Screen screen)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);

        // Arrivals are listed by name, falling back to id. Two screens with the same name show
        // once. Timeouts and hidden buttons count as ways in.
        var arrivals = profile.AllScreens
            .Where(other => other != screen &&
                NextScreensOf(other).Contains(screen.Id, StringComparer.Ordinal))
            .Select(other => string.IsNullOrWhiteSpace(other.Name) ? other.Id : other.Name)
            .Distinct(StringComparer.Ordinal).ToList();

        // The timeout is shown on its own line, so it is left out of where
        // the screen goes, as is the screen itself.
        var onward = NextScreensOf(screen, includeTimeout: false)
            .Where(id => !string.Equals(id, screen.Id, StringComparison.Ordinal))
            .Select(Named)
            .Distinct(StringComparer.Ordinal).ToList();

        // For example: "untouched 30 s: back to Welcome".
        var timeout = screen.IdleTimeoutSeconds is > 0 && ScreenTimeout.For(profile, screen, false) is { } timed
            ? $"untouched {timed.Seconds} s: back to {Named(timed.ScreenId)}"
            : "";

        return new ScreenFlow(
            From: arrivals,
            To: onward,
            IsStart: string.Equals(profile.StartScreenId, screen.Id, StringComparison.Ordinal),
            Trigger: string.Join(", or ", screen.Triggers.Select(TriggerWords)),
            Timeout: timeout);

        string Named(string id)
        {
            var target = profile.FindScreen(id);
            return target is { } found && !string.IsNullOrWhiteSpace(found.Name)
                ? found.Name
                : id;
        }
    }

    /// <summary>
    /// These finish the "Shown by the booth when" line, so each reads as the rest of that sentence.
    /// </summary>
    static string TriggerWords(ScreenTrigger trigger) => trigger switch
    {
        ScreenTrigger.BoothClosed => "it is outside trading hours",
        ScreenTrigger.CameraDisconnected => "the camera cannot be reached",
        ScreenTrigger.PrinterDisconnected => "the printer cannot be reached",
        ScreenTrigger.WaitingForPayment => "it is waiting for a card",
        ScreenTrigger.PaymentDeclined => "a card is declined",
        ScreenTrigger.PrintFailed => "a print does not come out",
        _ => "",
    };

    public static string? SkipTargetOf(Screen screen)
    {
        // A skipped screen sends the guest on the way it would have sent
        // them itself: its page's own next screen, its advance, what it does
        // on arrival, then its first visible button that leads somewhere.
        if (screen.CustomCode?.NextScreenId is { Length: > 0 } custom) return custom;
        // The advance is tried only when the page names no next screen of its own.
        if (screen.AutoAdvanceScreenId is { Length: > 0 } advance) return advance;
        if (FirstNavigation(screen.OnEnterActions) is { } onEnter) return onEnter;
        // The first button with a way on, taken in the order the buttons
        // are listed, not where they sit on the page.
        foreach (var hotspot in screen.Hotspots.Where(h => !h.Hidden))
        {
            if (FirstNavigation(hotspot.Actions) is { } via) return via;
        }
        return null;
    }

    /// <summary>Where a screen points itself with no connection: its own
    /// offline page, else the lead it would give a guest through
    /// <see cref="OfflineLeadOf"/>.</summary>
    public static string? OfflineSkipTargetOf(Screen screen) =>
        !string.IsNullOrWhiteSpace(screen.OfflineScreenId) ? screen.OfflineScreenId : OfflineLeadOf(screen);

    /// <summary>The screen that decides whether this page is skipped while
    /// there is no connection: the page itself when it has
    /// <see cref="Screen.SkipWhenOffline"/> set, else another screen with it
    /// set whose <see cref="Screen.DigitalScreenId"/> names this page, or
    /// <c>null</c> when there is none.</summary>
    public static Screen? OfflineTickFor(Profile profile, Screen screen)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The page's own tick wins over any screen that points its digital page here.
        if (screen.SkipWhenOffline) return screen;
        return profile.Screens.FirstOrDefault(s =>
            s.SkipWhenOffline && s != screen &&
            string.Equals(s.DigitalScreenId, screen.Id, StringComparison.Ordinal));
    }

    /// <summary>
    /// The start screen is never skipped offline, so a visit always has a screen to begin on.
    /// </summary>
    public static bool SkipsWhenOffline(Profile profile, Screen screen) =>
        !string.Equals(screen.Id, profile.StartScreenId, StringComparison.Ordinal) &&
        OfflineTickFor(profile, screen) is not null;

    /// <summary>Where a guest with no connection is sent past this screen - the
    /// offline page of the screen that decides the skip, else what that screen
    /// leads a guest to. <c>null</c> when neither exists or either sends a
    /// guest right back.</summary>
    public static string? OfflineSkipTargetOf(Profile profile, Screen screen)
    {
        var tick = OfflineTickFor(profile, screen);
        if (tick is null) return null;
        var setHere = tick.OfflineScreenId;
        // The screen's own offline page is taken only when it names a screen that exists;
        // otherwise its lead is used.
        var target = !string.IsNullOrWhiteSpace(setHere) && profile.FindScreen(setHere) is not null
            ? setHere : OfflineLeadOf(tick);
        // A target that is this screen or the deciding screen would send the guest straight back,
        // so neither counts.
        if (target is not null &&
            !string.Equals(target, screen.Id, StringComparison.Ordinal) &&
            !string.Equals(target, tick.Id, StringComparison.Ordinal) &&
            profile.FindScreen(target) is not null) return target;
        return null;
    }

    /// <summary>The way a guest with no connection can still move on from a
    /// screen - the screen it advances to, else the first way on that asks
    /// for no payment; <c>null</c> when there is neither.</summary>
    public static string? OfflineLeadOf(Screen screen)
    {
        // An advance asks for nothing, so it is taken first.
        if (screen.AutoAdvanceScreenId is { Length: > 0 } advance) return advance;
        // Only an ungated lead: a card cannot be paid for on a machine with no
        // connection.
        if (!AsksForPayment(screen.OnEnterActions) && FirstNavigation(screen.OnEnterActions) is { } onEnter) return onEnter;
        // A button that asks for payment is passed over whole, even if it also leads on.
        foreach (var hotspot in screen.Hotspots.Where(h => !h.Hidden && !AsksForPayment(h.Actions)))
        {
            if (FirstNavigation(hotspot.Actions) is { } via) return via;
        }
        return null;
    }

    private static bool AsksForPayment(IEnumerable<BoothAction> actions) =>
        actions.Any(a => a.Type == ActionType.BeginPaymentSession);

    /// <summary>Where a skip rule on the screen takes the guest: the screen
    /// the rule names, else for a screen that asks for a payment on arrival
    /// the screen shown once the card is approved, else - when no visible
    /// button asks for a payment - the way on from <see cref="OfflineLeadOf"/>.
    /// <c>null</c> when there is no way through.</summary>
    public static string? RuleSkipTargetOf(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);

        if (!string.IsNullOrWhiteSpace(screen.SkipToScreenId)) return screen.SkipToScreenId;
        // Past a payment on arrival, the skip goes only where an approved card would. There is no
        // fallback to other ways on.
        if (AsksForPayment(screen.OnEnterActions))
        {
            return !string.IsNullOrWhiteSpace(screen.OnPaymentApprovedScreenId)
                ? screen.OnPaymentApprovedScreenId
                : null;
        }
        // A visible payment button means there is no way through, so the skip stops here.
        if (screen.Hotspots.Any(h => !h.Hidden && AsksForPayment(h.Actions))) return null;
        return OfflineLeadOf(screen);
    }

    static string? FirstNavigation(IReadOnlyList<BoothAction> actions)
    {
        // A step to another screen that always runs wins; otherwise the
        // first one listed is taken.
        string? choice = null;
        for (var i = 0; i < actions.Count; i++)
        {
            if (actions[i].Type != ActionType.GoToScreen ||
                string.IsNullOrWhiteSpace(actions[i].Target)) continue;
            if (StepBlocks.AlwaysRuns(actions, i)) return actions[i].Target;
            choice ??= actions[i].Target;
        }
        return choice;
    }

    /// <summary>What a booth showing <paramref name="screen"/> should really show,
    /// given the screens around it: the screen itself unless it is hidden,
    /// in which case wherever <see cref="SkipTargetOf"/> takes the guest
    /// instead, and past that until it reaches a screen that is not hidden.
    /// <para>
    /// A screen met twice stops the skip, and <paramref name="lookup"/>
    /// answering <c>null</c> (the target deleted out from under it) stops the
    /// skip rather than throwing.
    /// </para></summary>
    public static Screen Resolve(Screen screen, Func<string, Screen?> lookup) =>
        Resolve(screen, lookup, s => s.Hidden);

    /// <inheritdoc cref="Resolve(Screen, Func{string, Screen?})"/>
    public static Screen Resolve(Screen screen, Func<string, Screen?> lookup, Func<Screen, bool> skip) =>
        Resolve(screen, lookup, skip, SkipTargetOf);

    /// <summary>
    /// <see cref="Resolve(Screen, Func{string, Screen?})"/> asked about
    /// something other than whether the screen is hidden: which screens are
    /// passed over, and where the journey goes instead.
    /// </summary>
    public static Screen Resolve(Screen screen, Func<string, Screen?> lookup,
        Func<Screen, bool> skip, Func<Screen, string?> targetOf)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        ArgumentNullException.ThrowIfNull(skip);
        ArgumentNullException.ThrowIfNull(targetOf);

        var passed = new HashSet<string>(StringComparer.Ordinal);
        // The loop stops at the first screen that is not skipped, after MaxSkips moves, or when it
        // would pass the same screen twice. In the last two cases the screen returned may still be
        // one the skip test flags. For example, A and B hidden and pointing at each other: A, then
        // B, then A is met again and A is returned.
        for (var skips = 0; skips < MaxSkips && skip(screen); skips++)
        {
            // A repeated screen ends the skip there rather than going round the loop again.
            if (!passed.Add(screen.Id)) break;
            var next = targetOf(screen);
            if (next is null) break;
            var replacement = lookup(next);
            // A target the lookup cannot find leaves the guest on the current screen.
            if (replacement is null) break;
            screen = replacement;
        }
        return screen;
    }
}
