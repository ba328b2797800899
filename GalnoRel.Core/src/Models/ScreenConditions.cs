/*
 * Decides whether a screen element shows for the running session, and restates those show-when
 * marks in other forms. Applies is the test. Its shorter overloads pass aiPending false and
 * RecordingState.None, so through them AiDoneOnly holds, while AiPendingOnly and the three
 * recording marks never do. An unlisted mark shows. PrintingOnly needs both a print-and-digital
 * night and a capture kind that is not video. AsRule and Describe restate a mark as a rule or a
 * label. Of and Set keep each element's mark in the screen's ElementConditions map, keyed by the
 * element's key.
 */
namespace GalnoRel.Core.Models;

/// <summary>Whether an element appears, given how the booth is running this session: the capture
/// kind, printing or digital only, the AI's progress and the session video.</summary>
public static class ScreenConditions
{
    /// <param name="when">The mark being tested.</param>
    /// <param name="kind">This session's capture.</param>
    /// <param name="mode">Printing, or digital only.</param>
    public static bool Applies(ShowWhen when, SessionKind kind, BoothMode mode) =>
        Applies(when, kind, mode, aiPending: false);

    /// <param name="aiPending">Whether the session's AI has photos still to make.</param>
    public static bool Applies(ShowWhen when, SessionKind kind, BoothMode mode, bool aiPending) =>
        Applies(when, kind, mode, aiPending, RecordingState.None);

    /// <param name="recording">What the booth knows about the current session video. Read by the
    /// <see cref="ShowWhen.RecordingOnly"/>, <see cref="ShowWhen.HasRecordingOnly"/> and
    /// <see cref="ShowWhen.VideoSentOnly"/> marks.</param>
    public static bool Applies(ShowWhen when, SessionKind kind, BoothMode mode, bool aiPending,
        RecordingState recording) => when switch
    {
        ShowWhen.RecordingOnly => recording.Recording,
        ShowWhen.HasRecordingOnly => recording.HasVideo,
        ShowWhen.VideoSentOnly => recording.Sent,
        ShowWhen.AiPendingOnly => aiPending,
        ShowWhen.AiDoneOnly => !aiPending,
        ShowWhen.Always => true,
        ShowWhen.StillsOnly => kind == SessionKind.Stills,
        ShowWhen.GifOnly => kind == SessionKind.Gif,
        ShowWhen.BoomerangOnly => kind == SessionKind.Boomerang,
        ShowWhen.AnimationOnly => CaptureModes.IsAnimation(kind),
        ShowWhen.VideoOnly => CaptureModes.IsVideo(kind),
        ShowWhen.MovingOnly => kind != SessionKind.Stills,
        ShowWhen.PrintingOnly => mode == BoothMode.PrintAndDigital && !CaptureModes.IsVideo(kind),
        ShowWhen.DigitalOnly => mode == BoothMode.DigitalOnly,
        _ => true,
    };

    /// <summary>The condition a mark stands for, as a rule; null for the marks that have no rule
    /// (Always and the AI marks).</summary>
    public static Rule? AsRule(ShowWhen when)
    {
        // Builds one check. Its value is the text the subject is compared with: the enum member's
        // name for session kind and booth mode, or "yes" for the recording subjects.
        RuleCheck Line(CheckSubject subject, CheckOp op, string value) =>
            new() { Subject = subject, Op = op, Value = value };
        // Wraps a single check as a whole rule. PrintingOnly builds its own rule with two checks
        // instead, matching the two conditions Applies tests for that mark.
        Rule One(RuleCheck line) => new() { Checks = { line } };
        // AnimationOnly puts both kinds in one IsOneOf value, separated by a comma. Always,
        // AiPendingOnly, AiDoneOnly and any unlisted value fall through to null.
        return when switch
        {
            ShowWhen.StillsOnly => One(Line(CheckSubject.SessionKind, CheckOp.Is, "Stills")),
            ShowWhen.GifOnly => One(Line(CheckSubject.SessionKind, CheckOp.Is, "Gif")),
            ShowWhen.BoomerangOnly => One(Line(CheckSubject.SessionKind, CheckOp.Is, "Boomerang")),
            ShowWhen.VideoOnly => One(Line(CheckSubject.SessionKind, CheckOp.Is, "Video")),
            ShowWhen.AnimationOnly => One(Line(CheckSubject.SessionKind, CheckOp.IsOneOf, "Gif,Boomerang")),
            ShowWhen.MovingOnly => One(Line(CheckSubject.SessionKind, CheckOp.IsNot, "Stills")),
            ShowWhen.PrintingOnly => new Rule
            {
                Checks =
                {
                    Line(CheckSubject.Tonight, CheckOp.Is, "PrintAndDigital"),
                    Line(CheckSubject.SessionKind, CheckOp.IsNot, "Video"),
                }
            },
            ShowWhen.DigitalOnly => One(Line(CheckSubject.Tonight, CheckOp.Is, "DigitalOnly")),
            ShowWhen.RecordingOnly => One(Line(CheckSubject.Recording, CheckOp.Is, "yes")),
            ShowWhen.HasRecordingOnly => One(Line(CheckSubject.HasRecording, CheckOp.Is, "yes")),
            ShowWhen.VideoSentOnly => One(Line(CheckSubject.VideoSent, CheckOp.Is, "yes")),
            _ => null,
        };
    }

    /// <summary>
    /// An unlisted value falls back to the enum member's name, so a mark with no case here still
    /// gets a label.
    /// </summary>
    public static string Describe(ShowWhen when) => when switch
    {
        ShowWhen.Always => "Always",
        ShowWhen.StillsOnly => "Photo sessions only",
        ShowWhen.GifOnly => "GIF sessions only",
        ShowWhen.BoomerangOnly => "Boomerang sessions only",
        ShowWhen.AnimationOnly => "GIF and boomerang sessions only",
        ShowWhen.VideoOnly => "Video sessions only",
        ShowWhen.MovingOnly => "GIF, boomerang and video sessions",
        ShowWhen.PrintingOnly => "Only when the session prints",
        ShowWhen.DigitalOnly => "Only on a digital-only night",
        ShowWhen.AiPendingOnly => "Only while the AI is still working",
        ShowWhen.AiDoneOnly => "Only once the AI photos are ready",
        ShowWhen.RecordingOnly => "Only while the session is recording",
        ShowWhen.HasRecordingOnly => "Only when there is a session video",
        ShowWhen.VideoSentOnly => "Only once the session video is sent",
        _ => when.ToString(),
    };

    public static ShowWhen Of(Screen screen, string key)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // A key with no entry reads as Always, so an element with no stored mark always shows.
        return screen.ElementConditions.TryGetValue(key, out var when) ? when : ShowWhen.Always;
    }

    public static void Set(Screen screen, string key, ShowWhen when)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Always is stored as the absence of an entry. Setting it removes the key, which Of then
        // reads back as Always, so the map holds only marks that restrict an element.
        if (when == ShowWhen.Always) screen.ElementConditions.Remove(key);
        else screen.ElementConditions[key] = when;
    }
}
