using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// A weekly recurring window of printing + digital trading — for
/// instance "Monday and Tuesday, 6:00 PM to 11:00 PM". This is the usual
/// schedule, applied every week. (A single evening with its own hours is an
/// <see cref="ActivityWindow"/> instead.)
/// </summary>
public sealed class WeeklyOpening
{
    private const int MinutesPerDay = 1440;
    /// <summary>
    /// Seven days of 1440 minutes each. Week offsets from WeekSpans run from 0 up to this value.
    /// </summary>
    private const int MinutesPerWeek = 10080;

    /// <summary>
    /// The days it applies to. Any number of days, and they need not be
    /// next to each other — "Monday and Tuesday" is the example, but it
    /// could just as easily be Wed, Fri, Sat.
    /// </summary>
    public List<DayOfWeek> Days { get; set; } = new();

    /// <summary>What time of day the window opens, e.g. 18:00 for 6 PM.</summary>
    public TimeSpan Start { get; set; } = TimeSpan.FromHours(18);

    /// <summary>Time of day it closes. Earlier than Start means it crosses midnight.</summary>
    public TimeSpan End { get; set; } = TimeSpan.FromHours(23);

    /// <summary>
    /// True: guests can print as well as take digital photos during the window. False:
    /// digital only.
    /// </summary>
    public bool PrintingAllowed { get; set; } = true;

    /// <summary>Off is equivalent to the rule not existing.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How long the window is. A zero length means one that can never happen.</summary>
    [JsonIgnore]
    public TimeSpan Length =>
        End > Start ? End - Start :
        End < Start ? TimeSpan.FromDays(1) - Start + End :
        TimeSpan.Zero;

    /// <summary>Picks at least one day and is not a length-zero window.</summary>
    [JsonIgnore]
    public bool IsValid => Days.Count > 0 && Length > TimeSpan.Zero;

    /// <summary>Is this moment inside the window? A window that crosses midnight counts from the day it opened.</summary>
    public bool Covers(DateTime at)
    {
        // A disabled or invalid rule covers no moment, so the schedule falls through to its next
        // rule.
        if (!Enabled || !IsValid) return false;

        var length = Length;

        // The window that opened yesterday evening may still be running.
        for (var back = 0; back >= -1; back--)
        {
            // Length is always under one day, so only today's and yesterday's openings can reach
            // this moment. For Mon 22:00 to 02:00 and at = Tue 01:00, yesterday's opening started
            // Mon 22:00 and runs until Tue 02:00, so it covers at.
            var day = at.Date.AddDays(back);
            if (!Days.Contains(day.DayOfWeek)) continue;

            var opens = day + Start;
            // The range is half-open, so the closing moment itself is outside and a window ending
            // at 23:00 doesn't cover 23:00.
            if (at >= opens && at < opens + length) return true;
        }

        return false;
    }

    /// <summary>When the opening that covers <paramref name="at"/> began. Null when <paramref name="at"/> is outside the window.</summary>
    public DateTime? OpenedAt(DateTime at)
    {
        if (!Enabled || !IsValid) return null;

        for (var back = 0; back >= -1; back--)
        {
            var day = at.Date.AddDays(back);
            if (!Days.Contains(day.DayOfWeek)) continue;

            var opens = day + Start;
            // Openings are under a day long, so yesterday's closes before today's opens. At most
            // one of the two can match.
            if (at >= opens && at < opens + Length) return opens;
        }

        return null;
    }

    /// <summary>The next time this window opens strictly after <paramref name="at"/>. Null when it is disabled or invalid.</summary>
    public DateTime? NextOpeningAfter(DateTime at)
    {
        if (!Enabled || !IsValid) return null;

        // Days is non-empty here, and every weekday falls within the seven dates after today's. So
        // an opening later than at is found by the seventh step at the latest.
        for (var ahead = 0; ahead <= 8; ahead++)
        {
            var day = at.Date.AddDays(ahead);
            if (!Days.Contains(day.DayOfWeek)) continue;

            var opens = day + Start;
            // This must be strictly later. At the very moment of opening, the result is the
            // following occurrence, not this one.
            if (opens > at) return opens;
        }

        return null;
    }

    /// <summary>
    /// The half-open [from, to) ranges this window covers, in minutes
    /// since the start of a week — Monday 00:00 local. Wraps past 7 * 1440 at most
    /// once: a window can't span a whole day or more, or it would be its
    /// own overlap.
    /// </summary>
    internal IEnumerable<(int From, int To)> WeekSpans()
    {
        // Enabled isn't checked here; OverlapsWith checks it before calling.
        if (!IsValid) yield break;

        // Only whole minutes count, so any seconds in Start or End are dropped.
        var length = (int)Length.TotalMinutes;

        // Distinct keeps a day listed twice from yielding the same span twice.
        foreach (var day in Days.Distinct())
        {
            // This shifts DayOfWeek so Monday is 0 and Sunday is 6. For Sunday 22:00 lasting 4
            // hours, from = 6 * 1440 + 1320 = 9960 and to = 10200.
            var from = ((int)day + 6) % 7 * MinutesPerDay + (int)Start.TotalMinutes;
            var to = from + length;

            // A span ending exactly at 10080 stays whole. Past that point, the rest wraps to
            // Monday, so 10200 becomes (9960, 10080) and (0, 120).
            if (to <= MinutesPerWeek) yield return (from, to);
            else
            {
                yield return (from, MinutesPerWeek);
                yield return (0, to - MinutesPerWeek);
            }
        }
    }

    /// <summary>
    /// True when this window and <paramref name="other"/> are both live and
    /// can both claim the same hour. Disabled or incomplete windows
    /// overlap nothing — they don't set the rules until the admin
    /// finishes them.
    /// </summary>
    public bool OverlapsWith(WeeklyOpening other)
    {
        ArgumentNullException.ThrowIfNull(other);

        if (!Enabled || !other.Enabled || !IsValid || !other.IsValid) return false;
        // A rule never clashes with itself, so one rule can be tested against a list that includes
        // it.
        if (ReferenceEquals(this, other)) return false;

        // This is a half-open intersection test. A rule ending at 23:00 and another starting at
        // 23:00 don't overlap.
        return WeekSpans().Any(mine => other.WeekSpans().Any(theirs =>
            mine.From < theirs.To && theirs.From < mine.To));
    }

    /// <summary>A plain-English line: "Mon, Tue - 6:00 PM to 11:00 PM".</summary>
    public string Describe()
    {
        if (Days.Count == 0) return "No days chosen";
        // Length is never negative, so this catches only Start equal to End.
        if (Length <= TimeSpan.Zero) return "Opens and closes at the same time";

        // Days are listed Monday first, each cut to its first three letters, e.g. "Wed".
        var days = string.Join(", ", Days.OrderBy(d => ((int)d + 6) % 7).Select(d => d.ToString()[..3]));
        // Today's date only carries the time of day into the format. The AM/PM text follows the
        // current culture.
        var from = DateTime.Today.Add(Start).ToString("h:mm tt");
        var to = DateTime.Today.Add(End).ToString("h:mm tt");
        // Start equal to End has already returned above, so this marks only windows that cross
        // midnight.
        var wrap = End <= Start ? " (next day)" : "";

        return $"{days} - {from} to {to}{wrap}";
    }

    /// <summary>
    /// Days gets a new list, so editing the clone's days leaves this rule unchanged.
    /// </summary>
    public WeeklyOpening Clone() => new()
    {
        Days = new List<DayOfWeek>(Days),
        Start = Start,
        End = End,
        PrintingAllowed = PrintingAllowed,
        Enabled = Enabled
    };
}

/// <summary>
/// A photo filter a guest can put on a photo after it is taken — "Ghibli",
/// "Old Timey", anything.
/// </summary>
public sealed class AiFilter
{
    /// <summary>Max reference images sent with a request.</summary>
    public const int MaxReferences = 4;

    /// <summary>
    /// The token whose value holds the guest's own words. When set and filled in, the words
    /// are quoted into the prompt after "The guest asked for:".
    /// </summary>
    public string? GuestPromptFieldId { get; set; }

    /// <summary>
    /// Path of a photo already processed by this filter, shown in the organizer's editor.
    /// Empty means there is no sample for this filter yet.
    /// </summary>
    public string? SampleImage { get; set; }

    /// <summary>
    /// Reference images sent alongside the booth photo, as paths.
    /// </summary>
    public List<string> ReferenceImages { get; set; } = new();

    /// <summary>
    /// The organizer's own instructions for the filter. Tokens in it are resolved before
    /// it is sent.
    /// </summary>
    public string Prompt { get; set; } = "";

    /// <summary>
    /// A short description of the filter.
    /// </summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// When true (the default), the keep-faces clause passed to <see cref="BuildPrompt"/> is
    /// added to the prompt.
    /// </summary>
    public bool KeepFaces { get; set; } = true;

    /// <summary>
    /// True when this filter is offered on a photo. Defaults to true.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// A filter-specific model, e.g. "gpt-image-2" or "chatgpt-image-latest".
    /// Blank means no override.
    /// </summary>
    public string? ModelOverride { get; set; }

    /// <summary>
    /// The id of this filter.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// The name of the filter.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Builds the prompt: the organizer's prompt with its tokens resolved, then the guest's own
    /// words if any, then the keep-faces clause, then which picture each reference is.
    /// </summary>
    public string BuildPrompt(IReadOnlyDictionary<string, string>? tokens, string? keepFacesClause)
    {
        var parts = new List<string>();

        // Tokens are substituted before trimming. A prompt that comes out blank adds no part.
        var user = TextTokens.Resolve(Prompt, tokens).Trim();
        if (user.Length > 0) parts.Add(user);

        // The guest's own words, flattened to one line and capped.
        if (GuestPromptFieldId is { Length: > 0 } fid && tokens is not null &&
            tokens.TryGetValue(fid, out var fromGuest) && !string.IsNullOrWhiteSpace(fromGuest))
        {
            // Line breaks become spaces so the guest's text stays on one quoted line.
            var text = fromGuest.Trim().Replace('\r', ' ').Replace('\n', ' ');
            // The cut happens after trimming, so a 450-character request keeps its first 300
            // characters.
            if (text.Length > MaxGuestPromptLength) text = text[..MaxGuestPromptLength];
            parts.Add("The guest asked for: \"" + text + "\"");
        }

        // The clause is added only when KeepFaces is on and the caller passed a non-blank clause.
        if (KeepFaces && !string.IsNullOrWhiteSpace(keepFacesClause))
            parts.Add(keepFacesClause.Trim());

        // The model sees the photo first and the references in the order they were sent.
        // Say so, or "use the picture I sent along" is a coin flip as to which reference is meant.
        var references = ReferenceImages.Count(r => !string.IsNullOrWhiteSpace(r));
        // Blank reference entries aren't counted, so numbering follows the non-blank ones. Two
        // references give "Reference 1 is picture 2. Reference 2 is picture 3."
        if (references > 0)
            parts.Add("The first picture is the guest's photo to transform. " +
                      string.Join(" ", Enumerable.Range(1, references).Select(n => $"Reference {n} is picture {n + 1}.")));

        // Parts are separated by a blank line.
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// The id a name gives a filter, the same way a form field's id is made.
    /// </summary>
    public static string IdFrom(string name) => FormField.IdFrom(name);

    /// <summary>The longest guest line folded into the prompt.</summary>
    public const int MaxGuestPromptLength = 300;

    /// <summary>
    /// A copy with its own reference list.
    /// </summary>
    public AiFilter Clone() => new()
    {
        Id = Id,
        Name = Name,
        Prompt = Prompt,
        Description = Description,
        KeepFaces = KeepFaces,
        GuestPromptFieldId = GuestPromptFieldId,
        SampleImage = SampleImage,
        ReferenceImages = new List<string>(ReferenceImages),
        ModelOverride = ModelOverride,
        Enabled = Enabled
    };
}
