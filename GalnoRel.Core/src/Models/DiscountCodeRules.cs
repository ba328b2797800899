using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// How a typed code is read, applied and described.
/// </summary>
public static class DiscountCodeRules
{
    /// <summary>
    /// Limits enforced by Check.
    /// </summary>
    public const int MaxCodes = 40, MaxCodeLength = 20, MaxDays = 3650, MaxUseCap = 100000;

    /// <summary>
    /// The code a guest has typed, reduced to its letters and digits upper-cased. "summer 20" and
    /// "Summer-20" are the same code, so this is what two fields mean by equal.
    /// </summary>
    public static string Normalize(string? typed) =>
        new((typed ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// The code the guest's entry names, but only when the box lets one be used at all and the
    /// code is enabled. A disabled code reads the same as a code that was never listed.
    /// </summary>
    public static DiscountCode? Find(PaymentSettings payment, string? typed)
    {
        ArgumentNullException.ThrowIfNull(payment);
        if (!payment.DiscountCodesEnabled)
            return null;
        var code = Normalize(typed);
        // Input with no letters or digits, such as "--", never matches any code.
        return code.Length == 0
            ? null
            : payment.DiscountCodes.FirstOrDefault(
                c => c.Enabled && string.Equals(Normalize(c.Code), code, StringComparison.Ordinal));
    }

    /// <summary>
    /// Why one applicable code may not be used now, as the words to show, or null.
    /// </summary>
    public static string? Refusal(DiscountCode code, DiscountUse use, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(use);
        // Used is the count before this use: with a limit of 3, the fourth attempt is refused.
        if (code.MaxUses is { } max && use.Used >= max)
            return "That code has been used up.";
        // The end date is inclusive, so the code works all through that day. It uses now's own
        // date, whatever its kind.
        if (code.EndsOn is { } ends && DateOnly.FromDateTime(now) > ends)
            return "That code has expired.";
        // Counted from the first use in UTC, so an unused code never expires this way. First used
        // 1 June 10:00 UTC with 2 days, it is refused from 3 June 10:00 UTC.
        if (code.LastsDays is { } days && use.FirstUsedUtc is { } first
            && now.ToUniversalTime() >= first.AddDays(days))
            return "That code has expired.";
        return null;
    }

    /// <summary>
    /// Whether the typed list is one Apply would accept, as the problem to show, or null. Case-
    /// and punctuation-insensitive duplicates count: "sum-2" and "SUM 2" are the one code.
    /// </summary>
    public static string? Check(IReadOnlyList<DiscountCode> codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        // The count is checked before any item.
        if (codes.Count > MaxCodes)
            return $"more than {MaxCodes} codes.";
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var code in codes)
        {
            var normalized = Normalize(code.Code);
            if (normalized.Length == 0)
                return "a code is empty.";
            if (normalized.Length > MaxCodeLength)
                return $"'{normalized}' is longer than {MaxCodeLength} characters.";
            if (!seen.Add(normalized))
                return $"'{normalized}' is listed twice.";
            // Zero is allowed here because an amount-only code carries percent 0. The both-zero
            // case is refused below.
            if (code.Percent is < 0 or > 100)
                return $"'{normalized}': percent off is 1 to 100.";
            // The amount must be whole cents: 1.005 is refused, 1.50 passes.
            if (code.Amount is < 0 or > 655.35m || decimal.Round(code.Amount, 2) != code.Amount)
                return $"'{normalized}': dollars off is 0.01 to {SessionValueNumbers.Money(655.35m)}, "
                    + "to the cent.";
            if (code.Percent == 0 && code.Amount <= 0)
                return $"'{normalized}' takes nothing off. Give it a percent or an amount.";
            if (code.EndsOn is not null && code.LastsDays is not null)
                return $"'{normalized}': pick an end date or a number of days, not both.";
            if (code.LastsDays is { } days && days is < 1 or > MaxDays)
                return $"'{normalized}': lasts 1 to {MaxDays} days.";
            if (code.MaxUses is { } uses && uses is < 1 or > MaxUseCap)
                return $"'{normalized}': a use limit is 1 to {MaxUseCap}.";
        }
        return null;
    }

    /// <summary>
    /// The list the editor sends: a JSON object whose "codes" is an array of objects, null for
    /// anything else, so the caller refuses.
    /// </summary>
    public static IReadOnlyList<DiscountCode>? Parse(string? args)
    {
        if (string.IsNullOrWhiteSpace(args))
            return null;
        try
        {
            using var document = JsonDocument.Parse(args);
            JsonElement codes;
            // Anything other than an object with a "codes" array refuses the whole input.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("codes", out codes)
                || codes.ValueKind != JsonValueKind.Array)
                return null;
            var parsed = new List<DiscountCode>();
            foreach (var item in codes.EnumerateArray())
            {
                // One non-object item refuses the whole list rather than being skipped.
                if (item.ValueKind != JsonValueKind.Object)
                    return null;
                // A missing or non-string code becomes empty, which Check then refuses. A
                // non-integer percent such as 12.5 quietly becomes 0. Only a literal false turns a
                // code off; a missing or any other value leaves it on.
                var code = new DiscountCode
                {
                    Code = Normalize(
                        item.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String
                            ? c.GetString() : null),
                    Percent = item.TryGetProperty("percent", out var p) && p.ValueKind == JsonValueKind.Number
                        && p.TryGetInt32(out var pct) ? pct : 0,
                    Amount = item.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number
                        && a.TryGetDecimal(out var amt) ? amt : 0m,
                    Enabled = !item.TryGetProperty("enabled", out var e)
                        || e.ValueKind != JsonValueKind.False,
                };
                // A present limit that is not a whole number refuses the list. Its range is left
                // to Check.
                if (!TryLimit(item, "lastsDays", out var days) || !TryLimit(item, "maxUses", out var uses))
                    return null;
                code.LastsDays = days;
                code.MaxUses = uses;
                // The end date must be a "yyyy-MM-dd" string. Null or missing means no date.
                if (item.TryGetProperty("endsOn", out var ends) && ends.ValueKind != JsonValueKind.Null)
                {
                    if (ends.ValueKind != JsonValueKind.String
                        || !DateOnly.TryParseExact(ends.GetString(), "yyyy-MM-dd",
                               CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                        return null;
                    code.EndsOn = date;
                }
                parsed.Add(code);
            }
            return parsed;
        }
        catch (JsonException)
        {
            // Malformed JSON refuses instead of throwing.
            return null;
        }
    }

    /// <summary>An optional whole-number limit: null and missing both mean no limit; anything else
    /// that is not a whole number refuses the list.</summary>
    private static bool TryLimit(JsonElement item, string name, out int? value)
    {
        value = null;
        if (!item.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
            return true;
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var n))
            return false;
        value = n;
        return true;
    }

    /// <summary>
    /// Replaces the profile's codes with a checked list: normalized, one mode per code, so a code
    /// that carries both a percent and an amount keeps the percent.
    /// </summary>
    public static string? Apply(Profile profile, IReadOnlyList<DiscountCode> codes)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Nothing is changed until the whole list passes, so a refused list leaves the profile's
        // codes as they were.
        var refusal = Check(codes);
        if (refusal is not null)
            return refusal;
        profile.PaymentOptions.DiscountCodes = codes.Select(c =>
        {
            var copy = c.Clone();
            copy.Code = Normalize(c.Code);
            // Percent wins: percent 10 with amount 5 is stored with amount 0.
            copy.Amount = c.Percent > 0 ? 0 : c.Amount;
            return copy;
        }).ToList();
        return null;
    }

    /// <summary>
    /// Every code in one line, limits and an off switch included, so a venue can read their whole
    /// list without opening each row.
    /// </summary>
    public static string Summarize(IEnumerable<DiscountCode> codes) => string.Join(", ",
        codes.Select(c =>
        {
            var limits = c.DescribeLimits();
            // 100 percent reads as "free" instead of Describe's wording.
            return Normalize(c.Code) + " " + (c.Percent >= 100 ? "free" : c.Describe())
                + (limits is { Length: > 0 } ? " (" + limits + ")" : "")
                + (c.Enabled ? "" : " (off)");
        }));
}
