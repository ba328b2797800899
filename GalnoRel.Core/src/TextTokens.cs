using System.Text.RegularExpressions;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// The <c>{name}</c> placeholders a text on a screen, on the strip or in a message can hold: the
/// booth's own (date, time, event, code, number, price), a question's answer under its id, and a
/// value a step saved. A placeholder with nothing to fill it is left as written, so a typo shows.
/// </summary>
public static partial class TextTokens
{
    /// <summary>The placeholders the booth fills itself, with what each one shows.</summary>
    public static readonly IReadOnlyList<(string Token, string Description)> BuiltIn =
    [
        ("event", "The name of the booking running now, or nothing outside one"),
        ("date", "Today's date"),
        ("time", "The time now"),
        ("code", "The session's code, like 5WX9RVAN"),
        ("number", "The number the guest picked"),
        ("price", PriceTokens.PriceMeaning),
    ];

    /// <summary>The session code <see cref="Sample"/> shows.</summary>
    private const string SampleCode = "5WX9RVAN";

    /// <summary>A placeholder: a name of letters, digits and underscores in braces.</summary>
    [GeneratedRegex(@"\{([\p{L}\p{N}_]+)\}")]
    private static partial Regex Token();

    /// <summary>
    /// The booth's own values at <paramref name="now"/>, and the guest's answers under their own
    /// names (an answer named like a built-in takes its place). Names ignore case.
    /// </summary>
    public static Dictionary<string, string> For(DateTime now, ActivityWindow? activeEvent, string? code,
        IReadOnlyDictionary<string, string>? answers)
    {
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["event"] = activeEvent?.Name ?? "",
            ["date"] = now.ToString("d"),
            ["time"] = now.ToString("t"),
            ["code"] = code ?? "",
        };
        foreach (var (name, value) in answers ?? new Dictionary<string, string>())
            tokens[name] = value ?? "";
        return tokens;
    }

    /// <summary>
    /// The text with each placeholder that <paramref name="tokens"/> names replaced by its value,
    /// matched without regard to case. Null text gives "".
    /// </summary>
    public static string Resolve(string? text, IReadOnlyDictionary<string, string>? tokens)
    {
        if (string.IsNullOrEmpty(text) || tokens is null || tokens.Count == 0) return text ?? "";
        return Token().Replace(text, match =>
        {
            var name = match.Groups[1].Value;
            if (tokens.TryGetValue(name, out var value)) return value ?? "";
            var other = tokens.FirstOrDefault(t => string.Equals(t.Key, name, StringComparison.OrdinalIgnoreCase));
            return other.Key is null ? match.Value : other.Value ?? "";
        });
    }

    /// <summary>Where each placeholder sits in <paramref name="text"/>, braces included.</summary>
    public static IReadOnlyList<(int Start, int Length)> Spans(string? text)
        => string.IsNullOrEmpty(text)
            ? []
            : Token().Matches(text).Select(m => (m.Index, m.Length)).ToList();

    /// <summary>
    /// Every placeholder the profile can fill, with what it shows: the booth's own, each question's
    /// id, each saved value, and the price placeholders when <paramref name="showPremiumText"/>.
    /// </summary>
    public static IReadOnlyList<(string Name, string Detail)> Available(Profile profile, bool showPremiumText)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var list = new List<(string Name, string Detail)>(BuiltIn);
        void Add(string name, string detail)
        {
            if (name.Length > 0 && !list.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                list.Add((name, detail));
        }
        foreach (var field in Fields(profile, null))
            Add(field.Id, $"The guest's answer to \"{StyledText.Plain(field.Label)}\"");
        foreach (var value in SessionValueCatalog.For(profile))
            Add(value.Name, "A value saved during the visit" + (value.SetBy.Count > 0 ? ": " + string.Join(", ", value.SetBy) : ""));
        if (showPremiumText)
            foreach (var (token, description) in PriceTokens.All)
                Add(token, description);
        return list;
    }

    /// <summary>
    /// Values to preview a design with at <paramref name="now"/>: a made-up code, each question's
    /// label as its answer (only <paramref name="screen"/>'s questions when one is given), a
    /// number and a price, and the price placeholders when <paramref name="showPremiumText"/>.
    /// </summary>
    public static Dictionary<string, string> Sample(Profile profile, DateTime now, Screen? screen, bool showPremiumText)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var answers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in Fields(profile, screen))
            answers.TryAdd(field.Id, StyledText.Plain(field.Label));
        var tokens = For(now, profile.Activity.EventAt(now), SampleCode, answers);
        tokens.TryAdd("number", "2");
        tokens.TryAdd("price", SessionValueNumbers.Money(8m));
        if (showPremiumText) PriceTokens.AddTo(tokens, profile);
        return tokens;
    }

    /// <summary>Whether any text in the profile holds <c>{name}</c>, in any case.</summary>
    public static bool IsUsed(Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The name is escaped the way the profile's JSON escapes it, so a name with accents still matches.
        return !string.IsNullOrEmpty(name)
            && ProfileLoader.ToJson(profile).Contains("{" + System.Text.Json.JsonEncodedText.Encode(name) + "}",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A value as one CSV cell: quoted, with its quotes doubled, when it holds a comma, a quote or
    /// a line break; otherwise as it is.
    /// </summary>
    public static string CsvEscape(string? value)
    {
        value ??= "";
        return value.IndexOfAny([',', '"', '\r', '\n']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private static IEnumerable<FormField> Fields(Profile profile, Screen? screen)
        => (screen is null ? profile.Screens : [screen])
            .Where(s => s.Form is not null)
            .SelectMany(s => s.Form!.Fields)
            .Where(f => !string.IsNullOrWhiteSpace(f.Id));
}
