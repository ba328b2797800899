using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// Whether a screen sits inside a <i>Start Recording … Stop Recording</i> block, and what
/// a profile does with the session video.
///
/// <para>
/// <see cref="Actions"/> lists every action on a profile's screens, buttons and forms, each
/// with the actions that run before it on the same chain.
/// </para>
/// </summary>
public static class SessionRecordingFlow
{
    /// <summary>One action, the screen it sits on, and the actions that run before it.</summary>
    public sealed record Placed(Screen Screen, string Where, BoothAction Action,
        IReadOnlyList<BoothAction> Before);

    /// <summary>Every action the booth might run, with what runs before it.</summary>
    public static IEnumerable<Placed> Actions(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        foreach (var screen in profile.Screens)
        {
            foreach (var placed in Chain(screen, "on entering", screen.OnEnterActions))
                yield return placed;
            // Hidden buttons cannot be tapped, so their actions are left out.
            foreach (var hotspot in screen.Hotspots.Where(h => !h.Hidden))
                foreach (var placed in Chain(screen, $"button '{hotspot.Id}'", hotspot.Actions))
                    yield return placed;
            if (screen.Form is { } form)
                foreach (var placed in Chain(screen, "its form", form.OnSubmitActions))
                    yield return placed;
        }
    }

    private static IEnumerable<Placed> Chain(Screen screen, string where,
        IReadOnlyList<BoothAction> actions)
    {
        // Each action gets its own list of the actions earlier in its chain. The first action gets
        // an empty list.
        for (var i = 0; i < actions.Count; i++)
            yield return new Placed(screen, where, actions[i], actions.Take(i).ToList());
    }

    /// <summary>Whether an action belongs to the recording machinery at all.</summary>
    public static bool Starts(BoothAction a) => a.Type == ActionType.StartRecording;
    public static bool Stops(BoothAction a) => a.Type == ActionType.StopRecording;
    public static bool Uploads(BoothAction a) => a.Type == ActionType.UploadSessionVideo;
    public static bool SendsVideo(BoothAction a) =>
        a.Type == ActionType.TriggerDelivery && a.Send == DeliveryContent.SessionVideo;

    /// <summary>Whether this profile films, uploads or sends a session video.</summary>
    public static bool UsesRecording(Profile profile)
    {
        var actions = Actions(profile).ToList();
        return actions.Any(p => Starts(p.Action) || Stops(p.Action)
                                || Uploads(p.Action) || SendsVideo(p.Action))
               || profile.Screens.Any(s => s.ShowSessionVideo);
    }

    /// <summary>
    /// The screens a <i>Start Recording … Stop Recording</i> block covers — the screens a guest
    /// can be looking at while the recording runs.
    ///
    /// <para>
    /// The walk starts at the start screen and follows every way on from a screen: its skips,
    /// its auto-advance and idle timeout, the screens after a capture, and the screens its
    /// actions lead to, carrying whether the recording is running.
    /// </para>
    /// </summary>
    public static IReadOnlySet<string> RecordingInProgressOn(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var result = new HashSet<string>(StringComparer.Ordinal);
        // With no Start Recording action anywhere, no screen can be recording, so the walk is
        // skipped and the empty set is returned.
        if (!Actions(profile).Any(p => Starts(p.Action))) return result;

        // Screens are marked seen together with the recording state they were reached in. A screen
        // reached both while recording and while not is walked once for each state. This bounds
        // the walk at two visits per screen and ends it on looping routes.
        var seen = new HashSet<(string, bool)>();
        var queue = new Queue<(string screenId, bool recording)>();
        void Enqueue(string? id, bool running)
        {
            // A blank target means there is no way on, so it is dropped here rather than looked
            // up.
            if (string.IsNullOrWhiteSpace(id)) return;
            if (!seen.Add((id, running))) return;
            queue.Enqueue((id, running));
        }

        // A visit always begins at the start screen with nothing recording.
        Enqueue(profile.StartScreenId, false);
        while (queue.Count > 0)
        {
            var (screenId, running) = queue.Dequeue();
            var screen = profile.FindScreen(screenId);
            // An id that names no screen is a dead end, not an error.
            if (screen is null) continue;
            // A hidden screen is skipped: anything sent to it goes on to the screen it skips to.
            if (screen.Hidden)
            {
                Enqueue(ScreenGraph.SkipTargetOf(screen), running);
                continue;
            }
            // A print-friendly screen can skip on to where it skips to.
            if (screen.PrintOnly) Enqueue(ScreenGraph.SkipTargetOf(screen), running);
            // Skip-if-offline can send the guest on as well.
            Enqueue(ScreenGraph.OfflineSkipTargetOf(profile, screen), running);
            // And so can skip-when.
            if (screen.SkipWhen?.Checks is { Count: > 0 })
                Enqueue(ScreenGraph.RuleSkipTargetOf(screen), running);
            // The digital screen is reached in the state the guest arrived in, before this
            // screen's on-enter actions run.
            Enqueue(screen.DigitalScreenId, running);
            // A screen counts as recorded when recording runs once its on-enter actions finish. A
            // screen that starts recording on entering counts; one that stops it on entering does
            // not.
            var recordingAfterEntry = ActionsState(screen, screen.OnEnterActions, running);
            if (recordingAfterEntry) result.Add(screen.Id);
            // onAutoAdvance fires only when the delay runs out without a tap, so where it goes
            // is where the machine is when it says so.
            Enqueue(screen.AutoAdvanceScreenId, recordingAfterEntry);
            // And so is the idle clock.
            if (screen.IdleTimeoutSeconds is > 0
                && screen.IdleTimeoutScreenId is { Length: > 0 } idle
                && !string.Equals(idle, profile.StartScreenId, StringComparison.Ordinal))
                Enqueue(idle, recordingAfterEntry);
            // And so does the end of a countdown — each kind's own tail.
            if (screen.OnEnterActions.Any(a => a.Type == ActionType.TriggerCapture))
                foreach (var kind in CaptureModes.AllKinds)
                    Enqueue(profile.CaptureModes.For(kind).AfterCaptureScreenId, recordingAfterEntry);
            // A button carries its own actions.
            foreach (var hotspot in screen.Hotspots.Where(h => !h.Hidden))
                ActionsState(screen, hotspot.Actions, recordingAfterEntry);
            // A screen's form submits the same way a button does.
            if (screen.Form is { } form)
                ActionsState(screen, form.OnSubmitActions, recordingAfterEntry);
        }
        return result;

        // Walks a chain of actions, carrying whether recording runs past each one and following
        // the screens it leads to. An action under an If or a When can start the recording but
        // never stops it, and a screen change under one does not end the chain.
        bool ActionsState(Screen screen, IEnumerable<BoothAction> actions, bool running)
        {
            var depth = 0;
            foreach (var a in actions)
            {
                // Nesting depth of If blocks: any action inside one is conditional.
                if (a.Type == ActionType.If) { depth++; continue; }
                // An unmatched EndIf is ignored rather than making the depth negative.
                if (a.Type == ActionType.EndIf) { depth = Math.Max(0, depth - 1); continue; }
                if (StepBlocks.IsMarker(a.Type)) continue;
                var conditional = depth > 0 || a.When is not null;
                // A start counts even under a condition, so a screen that might be filmed is
                // reported as filmed.
                if (Starts(a))
                {
                    running = true;
                    continue;
                }
                // An upload or a send ends the recording just as a stop does. Under a condition
                // none of them does, because the recording may still be running.
                if (Stops(a) || Uploads(a) || SendsVideo(a))
                {
                    if (!conditional) running = false;
                    continue;
                }
                if (a.Type == ActionType.GoToScreen)
                {
                    Enqueue(a.Target, running);
                    if (conditional) continue;
                    // An unconditional jump leaves the screen, so later actions in the chain never
                    // run.
                    return running;
                }
                if (a.Type == ActionType.ReturnToIdle)
                {
                    // Returning to idle always lands on the start screen with nothing recording.
                    Enqueue(profile.StartScreenId, false);
                    if (conditional) continue;
                    return false;
                }
                if (a.Type == ActionType.AskForNumber && a.Number is { } number)
                {
                    foreach (var route in number.Routes)
                        Enqueue(route.ScreenId, running);
                    continue;
                }
                // Both payment outcomes carry the current state, and the chain goes on because the
                // reader only arms here.
                if (a.Type == ActionType.BeginPaymentSession)
                {
                    Enqueue(screen.OnPaymentApprovedScreenId, running);
                    Enqueue(screen.OnPaymentDeclinedScreenId, running);
                }
            }
            return running;
        }
    }

    /// <summary>
    /// A one-line summary of the screens where the recording starts, stops, is uploaded and
    /// is sent.
    /// </summary>
    public static string Describe(Profile profile)
    {
        var all = Actions(profile).ToList();
        // Screens are listed once each, in the order their actions first appear. For example,
        // starting on "Welcome" and stopping on "Thanks" gives "Starts on Welcome · stops on
        // Thanks".
        string On(Func<BoothAction, bool> which) =>
            string.Join(", ", all.Where(p => which(p.Action)).Select(p => Name(p.Screen)).Distinct());

        var parts = new List<string>();
        var start = On(Starts);
        if (start.Length > 0) parts.Add($"starts on {start}");
        var stop = On(Stops);
        if (stop.Length > 0) parts.Add($"stops on {stop}");
        var upload = On(Uploads);
        if (upload.Length > 0)
            parts.Add($"uploaded on {upload}{(PaidFor(profile, Uploads) ? ", after a payment" : "")}");
        var send = On(SendsVideo);
        if (send.Length > 0)
            parts.Add($"sent on {send}{(PaidFor(profile, SendsVideo) ? ", after a payment" : "")}");

        // A profile with no recording actions gets an empty summary. Past this point the text is
        // never empty, so indexing its first character is sound.
        if (parts.Count == 0) return "";
        var text = string.Join(" · ", parts);
        return char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// Whether the session video is uploaded or sent on a screen a guest is sent to once
    /// their payment is approved.
    /// </summary>
    public static bool Sold(Profile profile) =>
        PaidFor(profile, Uploads) || PaidFor(profile, SendsVideo);

    private static bool PaidFor(Profile profile, Func<BoothAction, bool> which)
    {
        // A screen counts as paid for if any screen names it as its payment-approved target. An
        // action anywhere on it counts, including on its buttons and its form.
        var approvedTargets = profile.Screens
            .Select(s => s.OnPaymentApprovedScreenId).OfType<string>().ToHashSet();
        return Actions(profile).Any(p => which(p.Action) && approvedTargets.Contains(p.Screen.Id));
    }

    private static string Name(Screen screen) =>
        string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;

    /// <summary>
    /// The things that will be wrong with the session recording on the booth, each with a
    /// key that names its problem.
    /// </summary>
    public static IReadOnlyList<SessionRecordingProblem> Problems(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var problems = new List<SessionRecordingProblem>();
        var actions = Actions(profile).ToList();
        var recording = profile.SessionRecording;
        var controls = actions.Where(p => Starts(p.Action) || Stops(p.Action)
            || Uploads(p.Action) || SendsVideo(p.Action)).ToList();
        var videoScreen = profile.Screens.FirstOrDefault(s => s.ShowSessionVideo);
        if (controls.Count > 0 || videoScreen is not null)
        {
            // This problem carries true. It names the first screen with a recording action, or,
            // failing that, the first screen that shows the video.
            if (!recording.Enabled)
                problems.Add(new("Session Recording", true,
                    "Screens use the session recording but it is off",
                    Name(controls.Count > 0 ? controls[0].Screen : videoScreen!)
                        + (controls.Count > 0 ? " has a recording action" : " shows the session video")
                        + ", and a guest offered their video gets none. Turn Session Recording "
                        + "on under JalleDor Features, or take it off the screens.",
                    "recording-off"));
        }
        if (recording.Enabled && !actions.Any(p => Starts(p.Action)))
            problems.Add(new("Session Recording", false,
                "Session Recording is on but nothing starts it",
                "No visit is filmed. Put \"Start session recording\" on the button or screen "
                    + "that leads to the first countdown.",
                "recording-never-started"));
        var upload = actions.FirstOrDefault(p => Uploads(p.Action));
        if (upload is not null && !profile.Cloud.IsConnected)
            problems.Add(new("Session Recording", true,
                "The session video uploads with no cloud set up",
                $"{Name(upload.Screen)} uploads the video to the guest's cloud page, and nothing "
                    + "goes up. Set up the cloud under Cloud, or send the video with \"Send the photos\" "
                    + "set to the session video.",
                "recording-upload-no-cloud"));

        // Every action that acts on somebody's photos must run where they are going: with a
        // payment attached, that is on the screen a guest is sent to once approved.
        if (profile.PaymentOptions.Enabled)
            foreach (var placed in actions.Where(p =>
                (Uploads(p.Action) || SendsVideo(p.Action) || p.Action.Type == ActionType.TriggerPrint)
                && p.Before.Any(b => b.Type == ActionType.BeginPaymentSession)))
            {
                var what = placed.Action.Type == ActionType.TriggerPrint ? "prints"
                    : Uploads(placed.Action) ? "uploads the session video" : "sends the session video";
                // The key holds the screen id and the chain's place, so each offending chain gets
                // its own key.
                problems.Add(new("Screens", false,
                    $"{Name(placed.Screen)}: {placed.Where} {what} before the card is tapped",
                    "\"Ask for payment\" arms the reader and the rest of " + placed.Where + " runs "
                        + "at once, so this happens whether or not the guest pays. Put it on the "
                        + "screen under \"If the payment is approved, go to\".",
                    $"{(placed.Action.Type == ActionType.TriggerPrint ? PrintBeforeCard : "runs-before-card")}:{placed.Screen.Id}:{placed.Where}"));
            }

        var email = actions.FirstOrDefault(p =>
            SendsVideo(p.Action) && string.Equals(p.Action.Target, "Email", StringComparison.OrdinalIgnoreCase));
        if (email is not null && !profile.Cloud.IsConnected)
            problems.Add(new("Session Recording", false,
                "Most session videos are too big to email",
                $"{Name(email.Screen)} emails the session video as an attachment, and anything "
                    + "over 18 MB fails, so the guest is asked to try another way. Set up the cloud "
                    + "under Cloud so emails carry a link, or send the video by QR or text.",
                "recording-email-too-big"));
        // Only raised when the profile actually controls the recording, so a profile that merely
        // has the feature on is not warned twice.
        if (recording.Enabled && recording.DeleteIfNeverSent && controls.Count > 0
            && !actions.Any(p => Uploads(p.Action) || SendsVideo(p.Action)))
            problems.Add(new("Session Recording", false,
                "Every video will be deleted",
                "Nothing uploads or sends the session video, so every recording is deleted when "
                    + "its visit ends. Uncheck \"Delete videos that were never uploaded or sent\" "
                    + "under JalleDor Features, or add an upload or a send.",
                "recording-delete-everything"));
        return problems;
    }

    // The key prefix of a print that runs before the card is tapped.
    public const string PrintBeforeCard = "print-before-card";
}
