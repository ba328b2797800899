using System.Globalization;

namespace GalnoRel.Core.Models;

/// <summary>
/// Writes a rule out the way the person choosing it reads: "Photo number is 2
/// and session kind is GIF" instead of "PhotoNumber = 2 and SessionKind = Gif".
///
/// This is only how a rule is shown, never what is stored. What rules.json
/// files hold is still the exact saved format, so nothing saved before this
/// changed and nothing this writes back changes how a hand written rule reads.
///
/// <code>string english = RuleText.Describe(rule, profile);</code>
/// </summary>
public static class RuleText
{
    /// <summary>
    /// What a subject is called in a sentence. Plain English, not the field it
    /// was stored under, because nobody looking at a rule knows a field name.
    /// </summary>
    public static string SubjectName(CheckSubject subject) => subject switch
    {
        CheckSubject.PhotoNumber => "Photo number",
        CheckSubject.PhotosTaken => "Photos taken",
        CheckSubject.SessionKind => "Session kind",
        CheckSubject.Filter => "Filter",
        CheckSubject.AiLook => "AI look",
        CheckSubject.StripDesign => "Strip design",
        CheckSubject.PickedNumber => "Number picked",
        CheckSubject.Value => "Saved value",
        CheckSubject.Paid => "Paid this visit",
        CheckSubject.AmountAsked => "Amount asked",
        CheckSubject.Tonight => "Tonight",
        CheckSubject.TimeOfDay => "Time of day",
        CheckSubject.DayOfWeek => "Day of the week",
        CheckSubject.Event => "Event on",
        CheckSubject.Internet => "Internet",
        CheckSubject.Recording => "Recording now",
        CheckSubject.HasRecording => "Has a recording",
        CheckSubject.VideoSent => "Video sent",
        CheckSubject.RetakesUsed => "Retakes used",
        CheckSubject.PrintsThisSession => "Prints this session",
        CheckSubject.GuestNumberToday => "Guest number today",
        CheckSubject.PaperLeft => "Paper left (%)",
        CheckSubject.PrinterReady => "Printer ready",
        _ => "Something this version does not know",
    };

    /// <summary>
    /// Which bit of the booth a subject belongs to. The person picking a check
    /// is usually looking for the right idea, not for the polish of the name,
    /// and the groups in the list are the ideas.
    /// </summary>
    public static string GroupOf(CheckSubject subject) => subject switch
    {
        CheckSubject.PhotoNumber or CheckSubject.PhotosTaken
            or CheckSubject.RetakesUsed or CheckSubject.PrintsThisSession => "The photos",

        CheckSubject.GuestNumberToday or CheckSubject.PaperLeft
            or CheckSubject.PrinterReady => "The booth",

        CheckSubject.SessionKind or CheckSubject.Filter or CheckSubject.AiLook
            or CheckSubject.StripDesign or CheckSubject.PickedNumber
            or CheckSubject.Value => "What the guest picked",

        CheckSubject.Paid or CheckSubject.AmountAsked => "Money",

        CheckSubject.Recording or CheckSubject.HasRecording or CheckSubject.VideoSent => "Recording",

        _ => "Tonight",
    };

    /// <summary>
    /// Which subjects answer yes or no. Shown as one short word rather than as
    /// true or false, because true and false are the face of configuration the
    /// whole item exists to get away from.
    /// </summary>
    public static bool IsYesNo(CheckSubject subject)
        => subject == CheckSubject.Paid
           || subject is CheckSubject.VideoSent or CheckSubject.HasRecording or CheckSubject.Recording
           || subject == CheckSubject.PrinterReady;

    /// <summary>
    /// What an operator is called in a sentence. Says what the check does,
    /// rather than the name it is stored under.
    /// </summary>
    public static string OpName(CheckSubject subject, CheckOp op) => op switch
    {
        CheckOp.Is => "is",
        CheckOp.IsNot => "is not",
        CheckOp.AtLeast => "is at least",
        CheckOp.AtMost => "is at most",
        CheckOp.Between => "is between",
        CheckOp.IsOneOf => "is one of",
        CheckOp.Contains => "contains",
        CheckOp.Before => "is before",
        CheckOp.After => "is after",
        CheckOp.EveryNth => "is every",
        CheckOp.IsSet => subject == CheckSubject.Event ? "is any event"
            : subject == CheckSubject.Value ? "is filled in"
            : subject is CheckSubject.Filter or CheckSubject.AiLook
                or CheckSubject.PickedNumber or CheckSubject.StripDesign ? "is picked"
            : "is set",
        CheckOp.IsNotSet => subject == CheckSubject.Event ? "is no event"
            : subject == CheckSubject.Value ? "is empty"
            : subject is CheckSubject.Filter or CheckSubject.AiLook
                or CheckSubject.PickedNumber or CheckSubject.StripDesign ? "is not picked"
            : "is not set",
        CheckOp.Unsupported => "is compared in a way this version does not know with",
        _ => op.ToString(),
    };

    /// <summary>
    /// IsSet and IsNotSet are the only operators that read complete without a value.
    /// </summary>
    public static bool NeedsNoValue(CheckOp op)
        => op is CheckOp.IsSet or CheckOp.IsNotSet;

    /// <summary>
    /// The options a check can be set to, each as its saved key and the
    /// English shown for it. Null for a free text number, where there is no
    /// list to give.
    /// </summary>
    public static IReadOnlyList<(string Key, string English)>? Choices(CheckSubject subject, Profile? profile)
    {
        // Subjects that take their list from the profile return an empty list, not null, when
        // there is no profile. Null is kept for free numbers only.
        switch (subject)
        {
            case CheckSubject.SessionKind:
                // The saved name is what is written to the file, so it has to
                // stay the same even if the name shown beside it changes. Gif
                // keeps its name as an old rules.json wrote it.
                return Enum.GetValues<SessionKind>()
                    .Select(k => (Key: k.ToString(), English: KindName(k)))
                    .ToList();

            case CheckSubject.Filter:
                // A filter with a blank display name is shown under its key, so no choice is ever
                // blank.
                return profile?.Filters.Select(f =>
                    (Key: f.Key, English: string.IsNullOrWhiteSpace(f.Value) ? f.Key : f.Value))
                    .ToList() ?? new List<(string Key, string English)>();

            case CheckSubject.AiLook:
                return profile?.AiFilters.Select(f =>
                    (Key: f.Id, English: string.IsNullOrWhiteSpace(f.Name) ? f.Id : f.Name))
                    .ToList() ?? new List<(string Key, string English)>();

            case CheckSubject.StripDesign:
                return profile?.StripDesigns.Keys.Select(k => (Key: k, English: k)).ToList()
                    ?? new List<(string Key, string English)>();

            // Events with the same name in different case collapse to one choice, keeping the
            // first spelling met. Nameless events are left out.
            case CheckSubject.Event:
                return profile?.Activity.AllEvents()
                    .Select(e => e.Name).Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(n => (Key: n, English: n)).ToList()
                    ?? new List<(string Key, string English)>();

            case CheckSubject.Tonight:
                // The saved names stay PrintAndDigital and DigitalOnly, same
                // rule as session kind above: a saved value on disk keeps its name.
                return new List<(string Key, string English)>
                {
                    (Key: "PrintAndDigital", English: "printing"),
                    (Key: "DigitalOnly", English: "digital-only"),
                };

            // Listed Monday first rather than in enum order, where Sunday comes first. So Monday
            // is the first choice, and through DefaultValue it is also the starting value of a new
            // day check.
            case CheckSubject.DayOfWeek:
                return new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                        DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }
                    .Select(d => (Key: d.ToString(), English: d.ToString())).ToList();

            case CheckSubject.Internet:
                return new List<(string Key, string English)> { (Key: "up", English: "up"), (Key: "down", English: "down") };

            default:
                // Yes/no subjects land here. Every other subject without a case above, such as the
                // counts, gets null and is typed as a number.
                if (IsYesNo(subject))
                    return new List<(string Key, string English)> { (Key: "yes", English: "yes"), (Key: "no", English: "no") };
                return null;
        }
    }

    /// <summary>A sensible first value for a subject, for a brand new check.</summary>
    public static string DefaultValue(CheckSubject subject, Profile? profile)
        => subject switch
        {
            CheckSubject.TimeOfDay => "17:00",
            CheckSubject.GuestNumberToday => "25",
            CheckSubject.PaperLeft => "10",
            CheckSubject.RetakesUsed => "1",
            CheckSubject.Value => "",
            _ => Choices(subject, profile) is { Count: > 0 } choices ? choices[0].Key : "1",
        };

    /// <summary>
    /// A kind the way it appears everywhere else, so the word in a sentence is
    /// the word that turns up later on the counters and the accepted list.
    /// The saved name stays the kind's own; only Stills and Gif are shown
    /// under another word.
    /// </summary>
    public static string KindName(SessionKind kind) => kind switch
    {
        SessionKind.Stills => "Photos",
        SessionKind.Gif => "GIF",
        _ => kind.ToString(),
    };

    /// <summary>
    /// The english for a saved key, so a sentence never shows the raw saved
    /// format. A value that is not one of the known keys is shown as typed.
    /// </summary>
    public static string ValueName(CheckSubject subject, string value, Profile? profile)
    {
        // A null value is treated as empty.
        string v = (value ?? "").Trim();
        if (subject == CheckSubject.TimeOfDay)
        {
            // A time that does not parse is shown as typed. One that parses goes through the
            // invariant 12-hour format and is lowercased, so "17:00" reads "5:00 pm".
            TimeSpan? t = RuleChecker.Time(v);
            if (t is null) return v;
            return DateTime.Today.Add(t.Value).ToString("h:mm tt", CultureInfo.InvariantCulture).ToLowerInvariant();
        }
        var choices = Choices(subject, profile);
        (string Key, string English)? hit = choices?.FirstOrDefault(c => string.Equals(c.Key, v, StringComparison.OrdinalIgnoreCase));
        if (hit is { English: { } en }) return en;
        // A value that matches no key is shown as typed. An empty one reads "(nothing)" so the
        // sentence never ends on a blank.
        return v.Length == 0 ? "(nothing)" : v;
    }

    private static string Ordinal(string value)
    {
        string v = (value ?? "").Trim();
        // NumberStyles.None allows digits only. A sign, a thousands separator or a number too big
        // for an int fails to parse and is shown as typed, so "-2" reads "is every -2".
        if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return v.Length == 0 ? "(nothing)" : v;
        // 11, 12 and 13 take "th" at any hundred before the last digit is looked at: 12 becomes
        // "12th", 112 becomes "112th", 21 becomes "21st" and 102 becomes "102nd".
        string suffix = (n % 100) is 11 or 12 or 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return n + suffix;
    }

    /// <summary>One check, written out: "PhotoNumber = 2" becomes "Photo number is 2".</summary>
    public static string Describe(RuleCheck check, Profile? profile)
    {
        ArgumentNullException.ThrowIfNull(check, nameof(check));
        string subject = SubjectName(check.Subject);
        // A saved value is only meaningful with its name, so the name is appended to the subject,
        // or a placeholder when none is given yet.
        if (check.Subject == CheckSubject.Value)
            subject += string.IsNullOrWhiteSpace(check.Name) ? " (no name yet)" : $" \"{check.Name.Trim()}\"";

        // Yes/no subjects leave the operator out of the sentence entirely and show only the value,
        // for example "Paid this visit: yes".
        if (IsYesNo(check.Subject))
            return $"{subject}: {ValueName(check.Subject, check.Value, profile)}";

        // Checked before the general no-value case below, so an event reads as a whole sentence
        // instead of "Event on is any event".
        if (check.Subject == CheckSubject.Event && NeedsNoValue(check.Op))
            return check.Op == CheckOp.IsSet ? "An event is on" : "No event is on";

        if (NeedsNoValue(check.Op))
            return $"{subject} {OpName(check.Subject, check.Op)}";

        // For example, a value of "3" reads "Photo number is every 3rd".
        if (check.Op == CheckOp.EveryNth)
            return $"{subject} is every {Ordinal(check.Value)}";

        // Between shows Value and Value2. IsOneOf splits on commas, trims each part and drops the
        // empty ones, so "Gif, ,Stills" reads "GIF, Photos".
        string vs = check.Op == CheckOp.Between
            ? $"{ValueName(check.Subject, check.Value, profile)} and {ValueName(check.Subject, check.Value2, profile)}"
            : check.Op == CheckOp.IsOneOf
                ? string.Join(", ", check.Value.Split(',').Select(v => v.Trim())
                    .Where(v => v.Length > 0).Select(v => ValueName(check.Subject, v, profile)))
                : ValueName(check.Subject, check.Value, profile);

        return $"{subject} {OpName(check.Subject, check.Op)} {vs}";
    }

    /// <summary>
    /// Every check, joined with and, or with or when any one check is enough.
    /// A rule with no checks reads as always.
    /// </summary>
    public static string Describe(Rule? rule, Profile? profile)
    {
        // A null rule and a rule with no checks both read "always".
        if (rule is null || rule.Checks.Count == 0) return "always";
        var parts = rule.Checks.Select(c => Describe(c, profile)).ToList();
        // A check after the first starts with a subject name, which is how it
        // is meant to read first in its own right. Joined with and, that start
        // would read like a second sentence. So the first letter is lowercased
        // on every check after the first, and only when the second letter is
        // lowercase, so "GIF" stays as it is.
        for (int i = 1; i < parts.Count; i++)
            if (parts[i].Length > 1 && char.IsLower(parts[i][1]))
                parts[i] = LowerFirst(parts[i]);
        // Any joins with "or". Every other match joins with "and".
        return string.Join(rule.Match == RuleMatch.Any ? " or " : " and ", parts);
    }

    /// <summary>
    /// The short version for a chip, which fits where a whole sentence does
    /// not: "photo 2" for a single photo check, just the value for a single
    /// pick, otherwise the full sentence.
    /// </summary>
    public static string Short(Rule? rule, Profile? profile)
    {
        // Only a rule with exactly one check whose operator is Is gets a short form. Anything else
        // falls back to the full sentence.
        if (rule is { Checks.Count: 1 } one && one.Checks[0] is { Op: CheckOp.Is } c)
        {
            // The raw trimmed value, not run through ValueName, so "2" gives "photo 2".
            if (c.Subject == CheckSubject.PhotoNumber) return "photo " + c.Value.Trim();
            if (c.Subject is CheckSubject.SessionKind or CheckSubject.Filter or CheckSubject.AiLook or CheckSubject.StripDesign or CheckSubject.Tonight)
                return ValueName(c.Subject, c.Value, profile);
        }
        return Describe(rule, profile);
    }

    /// <summary>
    /// Lowercases the first letter of a check's English, so it reads as the
    /// rest of the sentence it is joined into.
    /// </summary>
    public static string LowerFirst(string text) =>
        string.IsNullOrEmpty(text) ? text : char.ToLowerInvariant(text[0]) + text[1..];
}
