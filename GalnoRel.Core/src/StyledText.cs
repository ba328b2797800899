using System.Linq;
using System.Text.RegularExpressions;

namespace GalnoRel.Core;

/// <summary>
/// One styled fragment of profile text: its text, whether it is bold, its colour
/// (<c>#RRGGBB</c> or <c>#AARRGGBB</c>, or null), its size as a percentage (100 is normal)
/// and its font name (or null). A pure value type: the parse, the resolve and the
/// plain/styled renderings are identical whatever draws the runs.
/// </summary>
public readonly record struct StyledRun(string Text, bool Bold, string? Color, int Size, string? Font = null);

/// <summary>
/// Profile text that can carry style tags, parsed once into <see cref="StyledRun"/>s.
///
/// The tags are <c>[b]..[/b]</c> for bold,
/// <c>[color=#RRGGBB]..[/color]</c> or <c>[color=red]..[/color]</c> for a small named subset,
/// <c>[size=50..300]..[/size]</c> percent-style, and <c>[font=FontName]..[/font]</c> for
/// font names that pass <see cref="IsFontName"/>. <see cref="TextTokens"/>' tokens are resolved
/// inside each plain fragment after parsing. Unknown brackets are literal text.
/// A closing tag closes the nearest open one of its kind.
/// </summary>
public static partial class StyledText
{
    /// <summary>A tag, open (<c>[color=...]</c>) or close (<c>[/color]</c>), known kinds only. Group 3
    /// is the raw value: a hex colour, a size percentage, or a font name; absent for a bare
    /// <c>[b]</c>.</summary>
    [GeneratedRegex(@"\[(/?)(b|color|size|font)(?:=([^\]]{1,40}))?\]", RegexOptions.IgnoreCase)]
    private static partial Regex TagPattern();

    // A small named subset; hex is always accepted. Anything else isn't a colour at all.
    private static readonly Dictionary<string, string> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["white"] = "#FFFFFF", ["black"] = "#000000", ["red"] = "#FF0000", ["pink"] = "#FFC0CB",
        ["hotpink"] = "#FF69B4", ["orange"] = "#FFA500", ["yellow"] = "#FFFF00", ["green"] = "#008000",
        ["blue"] = "#0000FF", ["purple"] = "#800080", ["gray"] = "#808080", ["grey"] = "#808080",
    };

    /// <summary>
    /// The range a size tag's percentage is clamped to.
    /// </summary>
    public const int MinSize = 50, MaxSize = 300;

    /// <summary>Parses <c>template</c> into its styled fragments. Total; never throws.</summary>
    public static IReadOnlyList<StyledRun> Parse(string? template)
    {
        // An empty or null template gives an empty list, never null.
        var runs = new List<StyledRun>();
        if (string.IsNullOrEmpty(template))
            return runs;
        // Stack of open tags in the order they were opened, each with its normalized value. A
        // later entry of the same kind overrides an earlier one.
        var open = new List<(string Kind, string? Value)>();
        var text = new System.Text.StringBuilder();

        void Flush()
        {
            if (text.Length == 0) return;
            var plain = text.ToString();
            // One open [b] is enough, so nested bold stays bold until every [b] is closed.
            bool bold = open.Any(t => t.Kind == "b");
            // The innermost open colour, size and font win: [color=red]a[color=blue]b[/color]c
            // gives red, blue, red.
            string? color = open.LastOrDefault(t => t.Kind == "color").Value;
            string? size = open.LastOrDefault(t => t.Kind == "size").Value;
            // Size already clamped this value to a whole number, so this parse cannot throw.
            var run = new StyledRun(plain, bold, color, size is null ? 100 : int.Parse(size, System.Globalization.CultureInfo.InvariantCulture),
                open.LastOrDefault(t => t.Kind == "font").Value);
            text.Clear();
            // Consecutive fragments that end up identical in styling merge into one run.
            if (runs.Count > 0 && runs[^1] with { Text = "" } == run with { Text = "" })
                runs[^1] = runs[^1] with { Text = runs[^1].Text + run.Text };
            else
                runs.Add(run);
        }

        int at = 0;
        foreach (Match match in TagPattern().Matches(template))
        {
            bool close = match.Groups[1].Value == "/";
            string kind = match.Groups[2].Value.ToLowerInvariant();
            string? val = match.Groups[3].Success ? match.Groups[3].Value : null;
            string? norm = null;
            // Closing tags and [b] must carry no value. A tag that breaks this, or whose value
            // fails to normalize, stays in the text as literal characters.
            bool known = close ? val is null
                : kind switch
            {
                "b" => val is null,
                "color" => (norm = Color(val)) is not null,
                "size" => (norm = Size(val)) is not null,
                "font" => (norm = Font(val)) is not null,
                _ => false,
            };
            // Text since the previous tag is copied before this tag is handled, so a literal tag
            // keeps its place in the text.
            text.Append(template, at, match.Index - at);
            at = match.Index + match.Length;
            if (!known)
            {
                text.Append(match.Value);
                continue;
            }
            // Flush before the stack changes, so the pending text gets the styling that was in
            // force before this tag.
            Flush();
            if (!close) open.Add((kind, norm));
            else
            {
                // Closes the latest open tag of this kind, even across other kinds: in
                // [b][color=red]x[/b]y[/color], y is red but not bold. A close with nothing open
                // is consumed and changes nothing.
                int i = open.FindLastIndex(t => t.Kind == kind);
                if (i >= 0) open.RemoveAt(i);
            }
        }
        // Tags still open at the end apply to the rest of the text.
        text.Append(template, at, template.Length - at);
        Flush();
        return runs;
    }

    /// <summary>
    /// Parses <c>template</c> and resolves its <see cref="TextTokens"/> tokens in each plain
    /// fragment afterwards, so a substituted value carries none of the template's styling.
    /// Runs left empty are dropped.
    /// </summary>
    public static IReadOnlyList<StyledRun> Resolve(string? template, IReadOnlyDictionary<string, string>? tokens) =>
        Parse(template).Select(r => r with { Text = TextTokens.Resolve(r.Text, tokens) })
            .Where(r => r.Text.Length > 0).ToList();

    /// <summary>The template with every styling tag removed.</summary>
    public static string Plain(string? template) =>
        string.Concat(Parse(template).Select(r => r.Text));

    /// <summary>
    /// <see cref="Plain"/> with tokens resolved afterwards.
    /// </summary>
    public static string Plain(string? template, IReadOnlyDictionary<string, string>? tokens) =>
        TextTokens.Resolve(Plain(template), tokens);

    /// <summary>
    /// The tag language written back from runs: empty runs are skipped, neighbouring runs
    /// identical in every styling merge into one, and each run is written with its own
    /// colour, font, bold and size tags, so plain text stays plain text.
    /// </summary>
    public static string Write(IEnumerable<StyledRun> runs)
    {
        // Merging first gives each styling a single set of tags, not a fresh open/close pair per
        // fragment.
        var merged = new List<StyledRun>();
        foreach (var run in runs.Where(r => r.Text.Length > 0))
        {
            if (merged.Count > 0)
            {
                var last = merged[^1];
                if (last with { Text = "" } == run with { Text = "" })
                {
                    merged[^1] = last with { Text = last.Text + run.Text };
                    continue;
                }
            }
            merged.Add(run);
        }
        var sb = new System.Text.StringBuilder();
        foreach (var fragment in merged)
        {
            // Tags open in the order colour, font, bold, size. Each closer is prepended, so they
            // close in reverse: a bold red run becomes [color=#FF0000][b]x[/b][/color].
            string close = "";
            if (fragment.Color is { } c) { sb.Append("[color=").Append(c).Append(']'); close = "[/color]" + close; }
            if (fragment.Font is { } f) { sb.Append("[font=").Append(f).Append(']'); close = "[/font]" + close; }
            if (fragment.Bold) { sb.Append("[b]"); close = "[/b]" + close; }
            // 100 is the default size and gets no tag.
            if (fragment.Size != 100)
            {
                sb.Append("[size=").Append(fragment.Size.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(']');
                close = "[/size]" + close;
            }
            sb.Append(fragment.Text).Append(close);
        }
        return sb.ToString();
    }

    /// <summary>True when the template's styling departs from all-defaults: any bold, colour,
    /// size or font tag.</summary>
    public static bool HasStyle(string? template) =>
        Parse(template).Any(r => r.Bold || r.Color is not null || r.Size != 100 || r.Font is not null);

    /// <summary>
    /// The template as HTML: each run HTML-encoded, and wrapped in a styled span when it carries
    /// any styling. Tokens are resolved first when <paramref name="tokens"/> is given.
    /// </summary>
    public static string Html(string? template, IReadOnlyDictionary<string, string>? tokens)
    {
        var sb = new System.Text.StringBuilder();
        // Without tokens the runs come straight from Parse. With tokens, runs that token
        // resolution leaves empty are dropped.
        foreach (var run in tokens is null ? Parse(template) : Resolve(template, tokens))
        {
            // Encoding each run's text means characters like < and & show as text, not markup.
            string encoded = System.Net.WebUtility.HtmlEncode(run.Text);
            // Colours from Parse are upper case, and #AARRGGBB is reordered: #80FF0000 becomes
            // #FF000080, while #RRGGBB passes through unchanged.
            var styles = new List<string>();
            // CSS wants the alpha of an #AARRGGBB colour last.
            if (run.Color is { } c)
                styles.Add("color:" + (c.Length == 9 ? "#" + c[3..] + c[1..3] : c));
            if (run.Font is { } f)
                styles.Add("font-family:'" + f + "',sans-serif");
            if (run.Bold)
                styles.Add("font-weight:700");
            // Percent becomes em with at most two decimals: 150 gives 1.5em, 133 gives 1.33em.
            if (run.Size != 100)
                styles.Add("font-size:" + (run.Size / 100d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "em");
            // A run with no styling is written with no span.
            sb.Append(styles.Count == 0 ? encoded : $"<span style=\"{string.Join(";", styles)}\">{encoded}</span>");
        }
        return sb.ToString();
    }

    /// <summary>One colour tag value → an upper-case #RRGGBB (or #AARRGGBB), or null if
    /// unrecognised.</summary>
    private static string? Color(string? raw)
    {
        if (raw is null) return null;
        raw = raw.Trim();
        if (Named.TryGetValue(raw, out var hex)) return hex;
        // Accepts #RGB, #RRGGBB and #AARRGGBB. Named colours are looked up first.
        if ((raw.Length == 7 || raw.Length == 4 || raw.Length == 9) && raw[0] == '#' && raw.Skip(1).All(System.Uri.IsHexDigit))
        {
            // The short form doubles each digit, so #f0a becomes #FF00AA.
            string argb = raw.Length == 4
                ? string.Concat(raw.Skip(1).Select(ch => $"{ch}{ch}")) : raw[1..];
            return "#" + argb.ToUpperInvariant();
        }
        return null;
    }

    /// <summary>One size tag value → the clamped type-size percentage (50–300), or null when it
    /// isn't a whole number.</summary>
    private static string? Size(string? raw)
    {
        // NumberStyles.None rejects signs, spaces and separators, and numbers beyond int range
        // fail, so such tags stay literal. Trailing percent signs are allowed, as in 150%.
        if (raw is null || !int.TryParse(raw.Trim().TrimEnd('%'), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int percent))
            return null;
        // Whole numbers outside the range clamp instead of failing: 20 becomes 50, 500 becomes
        // 300.
        return Math.Clamp(percent, MinSize, MaxSize).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Whether <paramref name="name"/> is a safe font name to put inside a
    /// <c>[font=..]</c> tag: 1–40 ASCII letters, digits, spaces or hyphens, with no leading or
    /// trailing space. Not a catalogue check.</summary>
    public static bool IsFontName(string? name)
    {
        // Trim removes any whitespace, so a tab or newline at either end also rejects the name.
        if (name is not { Length: > 0 and <= 40 } || name.Trim() != name) return false;
        // Only letters, digits, spaces and hyphens pass, so a name never holds a bracket or a
        // quote.
        return name.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is ' ' or '-');
    }

    private static string? Font(string? raw)
    {
        // The tag value is trimmed first, so [font= Mono ] is accepted as Mono.
        var name = raw?.Trim();
        return name is not null && IsFontName(name) ? name : null;
    }
}
