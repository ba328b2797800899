namespace GalnoRel.Core.Models;

/// <summary>
/// Finds everything in a profile that leads to a screen, and points those
/// references somewhere else or removes them.
/// </summary>
public static class ScreenReferences
{
    /// <param name="screenId">The new screen, which belongs to the profile already.</param>
    public static IReadOnlyList<ScreenReference> To(Profile profile, string screenId)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var found = new List<ScreenReference>();

        if (Is(profile.StartScreenId))
        {
            found.Add(new ScreenReference("This booth", "It is the start screen"));
        }

        foreach (var screen in profile.Screens)
        {
            // References a screen makes to itself are not listed.
            if (string.Equals(screen.Id, screenId, StringComparison.Ordinal))
            {
                continue;
            }

            // Unnamed or blank-named screens are shown by their id.
            var named = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;

            if (Is(screen.AutoAdvanceScreenId))
            {
                found.Add(new ScreenReference(named, $"'{named}' moves on to it by itself"));
            }

            if (Is(screen.CustomCode?.NextScreenId))
            {
                found.Add(new ScreenReference(named, $"The page on '{named}' moves on to it"));
            }

            if (Is(screen.OnPaymentApprovedScreenId))
            {
                found.Add(new ScreenReference(named, $"'{named}' goes to it after an approved payment"));
            }
            if (Is(screen.OnPaymentDeclinedScreenId))
            {
                found.Add(new ScreenReference(named, $"'{named}' goes to it after a declined payment"));
            }
            if (Is(screen.DigitalScreenId))
            {
                found.Add(new ScreenReference(named, $"'{named}' swaps to it on a digital-only night"));
            }
            if (Is(screen.OfflineScreenId))
            {
                found.Add(new ScreenReference(named, $"'{named}' goes to it instead when the internet is down"));
            }
            if (Is(screen.SkipToScreenId))
            {
                found.Add(new ScreenReference(named, $"'{named}' goes to it instead when its skip rule holds"));
            }
            if (Is(screen.IdleTimeoutScreenId))
            {
                found.Add(new ScreenReference(named, $"'{named}' goes to it when nobody touches it"));
            }

            // A screen's enter actions run once, on its way in, so there is no
            // button to name.
            if (screen.OnEnterActions.Any(a => a.Type == ActionType.GoToScreen && Is(a.Target)))
            {
                found.Add(new ScreenReference(named, $"'{named}' goes to it when it opens"));
            }

            // One entry is added per button, however many Go actions the button has.
            foreach (var hotspot in screen.Hotspots.Where(h => h.Actions.Any(a => a.Type == ActionType.GoToScreen && Is(a.Target))))
            {
                var button = string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label;
                found.Add(new ScreenReference(named, $"Button '{button}' on '{named}' goes to it"));
            }

            if (screen.Form is { } form
                && form.OnSubmitActions.Any(a => a.Type == ActionType.GoToScreen && Is(a.Target)))
            {
                found.Add(new ScreenReference(named, $"The form on '{named}' goes to it when answered"));
            }

            // One entry is added per key, however many Go actions the key has.
            foreach (var bind in screen.Keybinds.Where(k => k.Actions.Any(a => a.Type == ActionType.GoToScreen && Is(a.Target))))
            {
                found.Add(new ScreenReference(named, $"The {KeyName(bind)} key on '{named}' goes to it"));
            }

            // Where already carries its inner quotes. For example, answering 3 through the "Pay"
            // button on "Home" reads "Answering 3 on 'Pay' on 'Home' goes to it".
            foreach (var answer in NumberRoutesOf(screen).Where(r => Is(r.Route.ScreenId)))
            {
                found.Add(new ScreenReference(named, $"Answering {answer.Route.Value} on '{answer.Where}' goes to it"));
            }
        }

        // Profile-wide keybinds and answers.
        foreach (var bind in profile.Keybinds.Where(k => k.Actions.Any(a => a.Type == ActionType.GoToScreen && Is(a.Target))))
        {
            found.Add(new ScreenReference("Keybinds", $"The {KeyName(bind)} key for every screen goes to it"));
        }

        // One entry is added per matching route, so a key with several routes to the screen is
        // listed several times.
        foreach (var route in ActionListsOfEveryScreenKeys(profile)
                     .SelectMany(l => l.Actions)
                     .Where(a => a.Type == ActionType.AskForNumber && a.Number is not null)
                     .SelectMany(a => a.Number!.Routes)
                     .Where(r => Is(r.ScreenId)))
        {
            found.Add(new ScreenReference("Keybinds", $"Answering {route.Value} on a key for every screen goes to it"));
        }

        // Sessions.
        foreach (var kind in CaptureModes.AllKinds)
        {
            if (Is(profile.CaptureModes.For(kind).AfterCaptureScreenId))
            {
                found.Add(new ScreenReference(
                    "Session",
                    $"{CaptureModes.NameOf(kind)} sessions go to it after the last shot"));
            }
        }

        // The gallery and payment entry points have single screen ids.
        if (Is(profile.GuestGallery.CloseScreenId))
        {
            found.Add(new ScreenReference("Guest gallery", "The gallery's Done button goes to it"));
        }

        if (Is(profile.PaymentOptions.BypassScreenId))
        {
            found.Add(new ScreenReference("Payment", "Bypass payment from the idle screen goes to it"));
        }

        return found;

        bool Is(string? id) => string.Equals(id, screenId, StringComparison.Ordinal);
    }

    /// <summary>
    /// A screen's number questions as (where, route) pairs, in the order they
    /// were asked.
    /// </summary>
    private static IEnumerable<(string Where, NumberRoute Route)> NumberRoutesOf(Screen screen)
    {
        foreach (var (where, actions) in ActionListsOf(screen))
        {
            foreach (var action in actions.Where(a => a.Type == ActionType.AskForNumber && a.Number is not null))
            {
                foreach (var route in action.Number!.Routes)
                {
                    yield return (where, route);
                }
            }
        }
    }

    /// <summary>
    /// Every action list belonging to a screen, next to a name to point at.
    /// </summary>
    private static IEnumerable<(string Where, List<BoothAction> Actions)> ActionListsOf(Screen screen)
    {
        var screenName = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;

        yield return (screenName, screen.OnEnterActions);
        foreach (var hotspot in screen.Hotspots)
        {
            var button = string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label;
            // The quotes are left open at both ends on purpose, so that the quotes the caller
            // wraps around this text close them.
            yield return ($"{button}' on '{screenName}", hotspot.Actions);
        }
        if (screen.Form is { } form)
        {
            yield return ($"the form on '{screenName}", form.OnSubmitActions);
        }
        foreach (var key in screen.Keybinds)
        {
            yield return ($"the {KeyName(key)} key on '{screenName}", key.Actions);
        }
    }

    /// <summary>Profile keybinds and every screen's keybinds have the same action shape.</summary>
    private static IEnumerable<(string Where, List<BoothAction> Actions)> ActionListsOfEveryScreenKeys(Profile profile) =>
        profile.Keybinds.Select(k => ($"the {KeyName(k)} key for every screen", k.Actions));

    /// <summary>
    /// A key left blank is shown as "unrecorded".
    /// </summary>
    private static string KeyName(Keybind bind) =>
        string.IsNullOrWhiteSpace(bind.Key) ? "unrecorded" : bind.Key;

    /// <summary>
    /// Points every reference at <paramref name="toId"/>, or removes what has no
    /// destination left.
    /// </summary>
    /// <returns>How many references were changed.</returns>
    public static int Repoint(Profile profile, string fromId, string? toId)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var changed = 0;
        bool Is(string? id) => string.Equals(id, fromId, StringComparison.Ordinal);

        // With no destination, the start screen keeps its old id and is not counted.
        if (Is(profile.StartScreenId) && toId is not null)
        {
            profile.StartScreenId = toId;
            changed++;
        }

        foreach (var screen in profile.Screens)
        {
            // A screen is never pointed at itself: where the new destination is this same screen,
            // the reference is removed instead. For example, repointing "b" to "a" clears the
            // auto-advance on "a" that led to "b" rather than leaving "a" leading to itself.
            var target = string.Equals(toId, screen.Id, StringComparison.Ordinal) ? null : toId;

            if (Is(screen.AutoAdvanceScreenId))
            {
                screen.AutoAdvanceScreenId = target;
                changed++;
            }

            if (screen.CustomCode is { } page && Is(page.NextScreenId))
            {
                // Removal writes an empty string here rather than null, as the gallery's close
                // screen does below.
                page.NextScreenId = target ?? "";
                changed++;
            }

            if (Is(screen.OnPaymentApprovedScreenId))
            {
                screen.OnPaymentApprovedScreenId = target;
                changed++;
            }
            if (Is(screen.OnPaymentDeclinedScreenId))
            {
                screen.OnPaymentDeclinedScreenId = target;
                changed++;
            }
            if (Is(screen.DigitalScreenId))
            {
                screen.DigitalScreenId = target;
                changed++;
            }
            if (Is(screen.OfflineScreenId))
            {
                screen.OfflineScreenId = target;
                changed++;
            }
            if (Is(screen.SkipToScreenId))
            {
                screen.SkipToScreenId = target;
                changed++;
            }
            if (Is(screen.IdleTimeoutScreenId))
            {
                screen.IdleTimeoutScreenId = target;
                changed++;
            }

            foreach (var (_, actions) in ActionListsOf(screen))
            {
                // These lists are all on this screen, so they take the self-checked target.
                changed += RepointSteps(actions, Is, target);
            }
        }

        foreach (var (_, actions) in ActionListsOfEveryScreenKeys(profile))
        {
            // Profile keybinds belong to every screen rather than one, so they take toId as it is,
            // without the per-screen self check.
            changed += RepointSteps(actions, Is, toId);
        }

        // Sessions and the single-screen entry points.
        foreach (var kind in CaptureModes.AllKinds)
        {
            var mode = profile.CaptureModes.For(kind);
            if (Is(mode.AfterCaptureScreenId))
            {
                // Sessions take toId directly, so a null destination clears the after-capture
                // screen.
                mode.AfterCaptureScreenId = toId;
                changed++;
            }
        }

        if (Is(profile.GuestGallery.CloseScreenId))
        {
            profile.GuestGallery.CloseScreenId = toId ?? "";
            changed++;
        }

        if (Is(profile.PaymentOptions.BypassScreenId))
        {
            profile.PaymentOptions.BypassScreenId = toId;
            changed++;
        }

        return changed;
    }

    /// <param name="target">Null to remove the reference.</param>
    private static int RepointSteps(List<BoothAction> actions, Func<string?, bool> Is, string? target)
    {
        var changed = 0;

        // Snapshot the matches first, because removing from the list while enumerating it would
        // throw.
        foreach (var action in actions.Where(a => a.Type == ActionType.GoToScreen && Is(a.Target)).ToList())
        {
            if (target is null)
            {
                actions.Remove(action);
            }
            else
            {
                action.Target = target;
            }
            // Each Go action that is removed or re-aimed counts once.
            changed++;
        }

        foreach (var number in actions
                     .Where(a => a.Type == ActionType.AskForNumber && a.Number is not null)
                     .Select(a => a.Number!))
        {
            // Walk backwards so that RemoveAt never shifts a route that has not been checked yet.
            for (var i = number.Routes.Count - 1; i >= 0; i--)
            {
                if (!Is(number.Routes[i].ScreenId))
                {
                    continue;
                }

                if (target is null)
                {
                    number.Routes.RemoveAt(i);
                }
                else
                {
                    // Each route is swapped for a copy with the new screen, not changed in place.
                    number.Routes[i] = number.Routes[i] with { ScreenId = target };
                }
                changed++;
            }
        }

        return changed;
    }
}

/// <summary>
/// A text box on a screen.
/// </summary>
public sealed class ScreenText
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "Welcome to {event}";
    public string FontFamily { get; set; } = "Segoe UI";
    /// <summary>Fraction of the booth's height.</summary>
    public double FontSize { get; set; } = 0.060;
    public string Color { get; set; } = "#FFFFFF";
    public bool Bold { get; set; } = true;
    public TextAlign Align { get; set; } = TextAlign.Center;
    public double X { get; set; } = 0.10;
    public double Y { get; set; } = 0.08;
    public double Width { get; set; } = 0.80;
    public double Height { get; set; } = 0.14;
    public double Rotation { get; set; } = 0.0;
    public bool Hidden { get; set; } = false;

    /// <summary>What the text box is called wherever one is named: the text itself,
    /// else its id.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Name =>
        !string.IsNullOrWhiteSpace(Text) ? Text
        : !string.IsNullOrWhiteSpace(Id) ? Id
        : "Text";

    /// <summary>A copy of this text box.</summary>
    public ScreenText Clone() => new()
    {
        Id = Id, Text = Text, FontFamily = FontFamily, FontSize = FontSize, Color = Color,
        Bold = Bold, Align = Align, X = X, Y = Y, Width = Width, Height = Height, Rotation = Rotation,
        Hidden = Hidden
    };

    /// <summary>
    /// The region carries only position and size, so Rotation and Hidden are not part of it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public LayoutRegion Region => new()
    {
        X = X,
        Y = Y,
        Width = Width,
        Height = Height
    };
}

/// <summary>
/// When a screen gives up on its guest, and where it sends them. A screen's own
/// timer wins over the profile's inactivity timeout when it has one.
/// </summary>
public sealed record ScreenTimeout(int Seconds, string ScreenId)
{
    /// <summary>The least time a guest gets while the card reader is asking.</summary>
    private const int PaymentSeconds = 45;

    /// <returns>
    /// The timeout for this screen, or null when nothing should be running: a timer of
    /// zero, or one aimed at the screen already up.
    /// </returns>
    public static ScreenTimeout? For(Profile profile, Screen screen, bool askingForCard)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);

        // A missing, zero or negative screen timer falls back to the profile's inactivity timeout.
        // It does not switch the timeout off.
        var ownsTimer = screen.IdleTimeoutSeconds is > 0;
        var seconds = ownsTimer ? screen.IdleTimeoutSeconds!.Value : profile.Session.InactivityTimeoutSeconds;
        if (seconds <= 0) return null;

        // The screen's own destination is used only with its own timer. The profile-wide timeout
        // always leads to the start screen.
        var target = ownsTimer && !string.IsNullOrWhiteSpace(screen.IdleTimeoutScreenId)
            ? screen.IdleTimeoutScreenId! : profile.StartScreenId;
        // A timer that would reopen the screen already showing, such as the start screen's own, is
        // not run.
        if (string.Equals(target, screen.Id, StringComparison.Ordinal)) return null;

        // The card-reader minimum is applied only after the zero and same-screen checks, so
        // payment never starts a timer that would otherwise be off. For example, 20 seconds
        // becomes 45, while 90 stays 90.
        if (askingForCard) seconds = Math.Max(seconds, PaymentSeconds);

        return new ScreenTimeout(seconds, target);
    }
}

/// <summary>
/// One warning about a screen, with a key naming what it is about.
/// </summary>
public sealed record ScreenWarning(string Key, string Text);
