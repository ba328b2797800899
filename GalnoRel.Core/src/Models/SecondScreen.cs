namespace GalnoRel.Core.Models;

/// <summary>
/// What the operator display shows at any moment: the moment you ask the guest for their card is
/// when somebody behind the booth most wants to see how the transaction is going.
///
/// Reuses the ordinary screens rather than adding a kind. A screen's job is already "show the guest
/// what is happening", and designing the payment as a screen means the dwell, the countdown, the
/// gallery and the viewer all already work on it; a second kind of screen would have meant a second
/// renderer and a second designer. What is new is order: more than one screen can run at once, where
/// a session has only ever had one.
///
/// It follows rather than owns its timing. The front screen decides when a payment happens, because
/// a payment is a thing the booth does; the second screen asks where it currently is, and shows what
/// its list says that place is.
/// </summary>
public static class SecondScreen
{
    /// <summary>
    /// The guest screen standing for "the guest is being asked for a card right now".
    ///
    /// Not a screen id: this stands for the payment wherever in the screens it happens.
    /// </summary>
    public const string WhilePaying = "@paying";

    /// <summary>Every screen a picker would offer to use as the second screen.</summary>
    public static IEnumerable<Screen> ScreensOf(Profile profile) => profile.Screens.Where(s => s.SecondScreen);

    /// <summary>
    /// The screen the operator display should be showing for the guest's current screen, or none.
    ///
    /// Null where the second screen is off, or where no screen follows the guest's current screen and
    /// no idle screen is set.
    ///
    /// Among several screens saying the same thing, the one listed first wins, so what shows is a
    /// designer's decision rather than a race.
    /// </summary>
    public static Screen? Pick(Profile profile, string guestScreenId, bool paying)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // When the second screen is off, nothing is picked, even if second screens are designed.
        if (!profile.Display.SecondScreenEnabled)
        {
            return null;
        }

        // A hidden second screen is never picked.
        var candidates = ScreensOf(profile).Where(s => !s.Hidden).ToList();

        // While a card is being asked for, the screen following the payment answers: the guest's own
        // screen almost certainly says nothing about paying.
        var screen = !paying ? null : candidates.FirstOrDefault(s => s.SecondScreenFollows.Contains(WhilePaying));

        // The order is paying first, then the guest's current screen, then an idle screen that
        // follows nothing. A screen that follows both "@paying" and the current screen is found by
        // the first lookup only while paying.
        screen ??= candidates.FirstOrDefault(s => s.SecondScreenFollows.Contains(guestScreenId))
                   ?? candidates.FirstOrDefault(s => s.SecondScreenFollows.Count == 0);

        return screen;
    }

    /// <summary>What the designer picks follows by, for a line of text saying what one is for.</summary>
    public static string CueText(Profile profile, Screen screen)
    {
        if (screen.SecondScreenFollows.Count == 0)
        {
            return "Idle: shows when nothing else matches";
        }

        // An id that names no screen is shown as it stands. A screen with a blank name is shown by
        // its id.
        var names = screen.SecondScreenFollows.Select(id => id == WhilePaying
            ? "a card being asked for"
            : profile.FindScreen(id) is not { } named ? id : !string.IsNullOrWhiteSpace(named.Name) ? named.Name : named.Id);
        return "Shows during: " + string.Join(", ", names);
    }
}
