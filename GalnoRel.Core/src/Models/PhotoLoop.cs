namespace GalnoRel.Core.Models;

/// <summary>Where the part of a booth's action list that runs once per photo
/// starts and ends.</summary>
public static class PhotoLoop
{
    /// <summary>The first and last index of the actions run for each photo, or null
    /// when the list takes no picture.</summary>
    public static (int First, int Last)? Range(IReadOnlyList<BoothAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        // A list with no TriggerCapture gives null, even when some of its actions are flagged
        // EachPhoto.
        if (!actions.Any(a => a.Type == ActionType.TriggerCapture)) return null;

        // A TriggerCapture always counts as per-photo, so first and last are set by the time the
        // loop ends. Example: [Intro, Countdown, Capture, Review(EachPhoto), Print] gives (1, 3).
        var first = -1;
        var last = -1;
        for (var i = 0; i < actions.Count; i++)
        {
            if (!RunsEachPhoto(actions[i])) continue;
            if (first < 0) first = i;
            last = i;
        }
        return (first, last);
    }

    internal static bool RunsEachPhoto(BoothAction action) =>
        action.Type is ActionType.StartCountdown or ActionType.TriggerCapture || action.EachPhoto;
}
