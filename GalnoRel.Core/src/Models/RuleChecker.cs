/*
 * Decides whether a rule's checks hold against a snapshot of session facts. Holds(rule) combines
 * the result of each check with All or Any. Holds(check) turns the fact named by the check's
 * subject into text through Actual, then compares it with the check's Value, and with Value2 for
 * ranges, using the check's operator. Text that parses as a decimal is compared as a number, and
 * other text is compared case-insensitively after trimming; time-of-day checks take their own path
 * through TimeHolds. OpsFor only lists the operators that suit each subject, and Holds does not
 * check a rule against that list.
 */
using System.Globalization;

namespace GalnoRel.Core.Models;

public static class RuleChecker
{
    /// <summary>
    /// Used both to format in Actual and to parse in Number and Time, so a value such as "2.5"
    /// gives the same result whatever the machine's culture.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>The comparisons that make sense for one kind of check.</summary>
    public static IReadOnlyList<CheckOp> OpsFor(CheckSubject subject) => subject switch
    {
        CheckSubject.PhotoNumber or CheckSubject.PhotosTaken => Numbers,
        CheckSubject.PickedNumber or CheckSubject.AmountAsked => [.. Numbers, CheckOp.IsSet, CheckOp.IsNotSet],
        CheckSubject.SessionKind or CheckSubject.Tonight or CheckSubject.DayOfWeek => Choices,
        CheckSubject.Filter or CheckSubject.AiLook or CheckSubject.StripDesign or CheckSubject.Event => Picks,
        CheckSubject.Value => [CheckOp.Is, CheckOp.IsNot, CheckOp.AtLeast, CheckOp.AtMost, CheckOp.Between,
            CheckOp.IsOneOf, CheckOp.Contains, CheckOp.IsSet, CheckOp.IsNotSet],
        CheckSubject.TimeOfDay => [CheckOp.After, CheckOp.Before, CheckOp.Between],
        CheckSubject.RetakesUsed or CheckSubject.PrintsThisSession => Numbers,
        CheckSubject.GuestNumberToday => [CheckOp.EveryNth, CheckOp.Is, CheckOp.AtLeast, CheckOp.AtMost],
        CheckSubject.PaperLeft => [CheckOp.AtMost, CheckOp.AtLeast, CheckOp.IsNotSet],
        _ => YesNo,
    };

    private static readonly CheckOp[] Numbers = [CheckOp.Is, CheckOp.IsNot, CheckOp.AtLeast, CheckOp.AtMost, CheckOp.Between];
    private static readonly CheckOp[] Choices = [CheckOp.Is, CheckOp.IsNot, CheckOp.IsOneOf];
    private static readonly CheckOp[] Picks = [CheckOp.Is, CheckOp.IsNot, CheckOp.IsOneOf, CheckOp.IsSet, CheckOp.IsNotSet];
    /// <summary>
    /// Fallback for subjects such as Paid or Internet, whose Actual text is "yes"/"no" or
    /// "up"/"down", so only an equality test applies.
    /// </summary>
    private static readonly CheckOp[] YesNo = [CheckOp.Is];

    /// <summary>
    /// Every check has to hold ("when the session kind is Open <i>and</i> PayPal is on"). With no
    /// checks at all it holds — an action nobody restricted still runs.
    ///
    /// "Anything" instead takes the first check that holds.
    /// </summary>
    public static bool Holds(Rule? rule, RuleFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // A null rule counts the same as an empty one.
        if (rule == null || rule.Checks.Count == 0) return true;
        // Any Match value other than Any, including an unrecognised one, falls back to requiring
        // every check.
        return rule.Match != RuleMatch.Any
            ? rule.Checks.All(c => Holds(c, facts))
            : rule.Checks.Any(c => Holds(c, facts));
    }

    public static bool Holds(RuleCheck check, RuleFacts facts)
    {
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(facts);

        // Actual has no case for TimeOfDay and would give null, so the time is compared as a
        // TimeSpan here instead.
        if (check.Subject == CheckSubject.TimeOfDay) return TimeHolds(check, facts.Now.TimeOfDay);

        var actual = Actual(check, facts);
        // Blank or whitespace-only text counts as missing, so IsSet is false for it and IsNot is
        // true.
        if (string.IsNullOrWhiteSpace(actual)) actual = null;

        // The three operators above the null guard are the only ones that can hold for a missing
        // value. Every other operator is false for a missing value or for a number that does not
        // parse. For EveryNth with Value 5, guest 10 holds because 10 % 5 is 0, and guest 7 does
        // not. A step below 1 never holds, which also keeps the modulo off zero.
        return check.Op switch
        {
            CheckOp.IsSet => actual != null,
            CheckOp.IsNotSet => actual == null,
            CheckOp.IsNot => actual == null || !Same(actual, check.Value),
            _ when actual == null => false,
            CheckOp.Is => Same(actual, check.Value),
            CheckOp.IsOneOf => check.Value.Split(',').Any(v => Same(actual, v)),
            CheckOp.Contains => check.Value.Trim().Length > 0
                && actual.Contains(check.Value.Trim(), StringComparison.OrdinalIgnoreCase),
            CheckOp.AtLeast => Number(actual) is { } a && Number(check.Value) is { } b && a >= b,
            CheckOp.AtMost => Number(actual) is { } c && Number(check.Value) is { } d && c <= d,
            // "The 5th guest" — guest 5, guest 10, and no other.
            CheckOp.EveryNth => Number(actual) is { } c && Number(check.Value) is { } d
                && d >= 1 && c >= 1 && c % d == 0,
            // Min and Max order the range whichever way round it was entered.
            CheckOp.Between => Number(actual) is { } c && Number(check.Value) is { } from
                && Number(check.Value2) is { } to && c >= Math.Min(from, to) && c <= Math.Max(from, to),
            _ => false,
        };
    }

    /// <summary>
    /// Nullable facts such as PickedNumber give null when unset, so IsSet and IsNotSet test them.
    /// PaperLeft is rounded to one decimal, so 12.34 becomes "12.3". A Value check whose name
    /// cleans to empty reads as unset.
    /// </summary>
    private static string? Actual(RuleCheck check, RuleFacts facts) => check.Subject switch
    {
        CheckSubject.PhotoNumber => facts.PhotoNumber.ToString(Invariant),
        CheckSubject.PhotosTaken => facts.PhotosTaken.ToString(Invariant),
        CheckSubject.SessionKind => facts.Kind.ToString(),
        CheckSubject.Filter => facts.FilterId,
        CheckSubject.AiLook => facts.AiLookId,
        CheckSubject.StripDesign => facts.StripDesignId,
        CheckSubject.PickedNumber => facts.PickedNumber?.ToString(Invariant),
        CheckSubject.Value => SessionValueCatalog.CleanName(check.Name) is { Length: > 0 } name
            ? facts.ValueOf(name) : null,
        CheckSubject.Paid => Word(facts.Paid),
        CheckSubject.AmountAsked => facts.AmountAsked?.ToString(Invariant),
        CheckSubject.Tonight => facts.Mode.ToString(),
        CheckSubject.DayOfWeek => facts.Now.DayOfWeek.ToString(),
        CheckSubject.Event => facts.EventName,
        CheckSubject.Internet => facts.InternetUp ? "up" : "down",
        CheckSubject.Recording => Word(facts.Recording.Recording),
        CheckSubject.HasRecording => Word(facts.Recording.HasVideo),
        CheckSubject.VideoSent => Word(facts.Recording.Sent),
        CheckSubject.RetakesUsed => facts.RetakesUsed.ToString(Invariant),
        CheckSubject.PrintsThisSession => facts.PrintsThisSession.ToString(Invariant),
        CheckSubject.GuestNumberToday => facts.GuestNumberToday?.ToString(Invariant),
        CheckSubject.PaperLeft => facts.PaperLeft() is { } percentLeft ? Math.Round(percentLeft, 1).ToString(Invariant) : null,
        CheckSubject.PrinterReady => Word(facts.PrinterReady),
        _ => null,
    };

    private static string Word(bool yes) => yes ? "yes" : "no";

    /// <summary>
    /// Numbers are tried first, so "2" equals "2.00" and " 5" equals "5". Otherwise the text is
    /// trimmed and compared case-insensitively, so "Open" equals "open", and a null wanted value
    /// compares as empty.
    /// </summary>
    private static bool Same(string actual, string wanted)
    {
        // "0" = "0.0".
        if (Number(actual) is { } a && Number(wanted) is { } b) return a == b;
        return string.Equals(actual.Trim(), (wanted ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Float style accepts a sign, a decimal point and an exponent but not a thousands separator,
    /// so "1,5" gives null and the numeric operator fails instead of throwing.
    /// </summary>
    private static decimal? Number(string? text) =>
        decimal.TryParse(text?.Trim(), NumberStyles.Float, Invariant, out var n) ? n : null;

    /// <summary>
    /// Only the time part of the parsed value is kept, so "18:00" gives 18:00:00; text that does
    /// not parse gives null.
    /// </summary>
    public static TimeSpan? Time(string? text) =>
        DateTime.TryParse(text?.Trim(), Invariant, DateTimeStyles.NoCurrentDateDefault, out var t) ? t.TimeOfDay : null;

    private static bool TimeHolds(RuleCheck check, TimeSpan now)
    {
        // If the start time does not parse, every time check is false.
        if (Time(check.Value) is not { } a) return false;
        // After includes its start and Before excludes it, so at exactly 18:00 After 18:00 holds
        // and Before 18:00 does not. For Between 18:00 and 06:00, both 23:00 and 02:00 hold while
        // 07:00 fails. A missing end, or an end equal to the start, falls to the default and is
        // false.
        return check.Op switch
        {
            CheckOp.Before => now < a,
            CheckOp.After => now >= a,
            CheckOp.Between when Time(check.Value2) is { } b && b != a =>
                // A range whose end comes before its start wraps round midnight: 18:00–06:00 means evening and the night.
                a < b ? now >= a && now < b : now >= a || now < b,
            _ => false,
        };
    }
}
