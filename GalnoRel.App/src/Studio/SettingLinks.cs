using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GalnoRel.App.Studio;

/// <summary>
/// Turns "…, under This booth" in a setting's note into a link that opens that screen.
///
/// Several settings say which screen or tab you turn them on in. Older notes
/// name screens that have since been renamed or merged.
/// </summary>
internal static class SettingLinks
{
    private static readonly Dictionary<string, string> PageKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Filters / AI"] = "Filters",
        ["Printers"] = "Print",
        ["Media on this PC"] = "Gallery",
        ["JalleDor Features"] = "Session Recording",
    };

    // The names notes use first, then the rail's own labels.
    private static readonly string[] Pages = new[] { "This booth", "Session", "JalleDor Features", "Payment", "Delivery", "Cloud",
            "AI Setup", "Bookings", "Media on this PC", "Dashboard", "Screens", "Guest gallery",
            "Photo Strip", "Filters / AI", "Look & feel", "Microsite", "Display & Booth", "Camera & Live View",
            "Sound", "Printers", "Hardware check", "Monitoring", "Testing", "License", "Updates", "Security", "Plugins" }
        .Concat(StudioPages
            .All(jalleDor: true)
            .Select(p => p.Label))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    // An optional quoted label, then " under ", then a page. Longer page names
    // are tried first, so the longer one is not taken for the shorter.
    private static readonly Regex Pattern = new(
        "(?:\"(?<label>[^\"]{1,80})\"\\s+)?under\\s+(?<page>" +
            string.Join("|", Pages.OrderByDescending(p => p.Length).Select(Regex.Escape)) +
            ")(?![A-Za-z])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// The screen the studio opens on, and the setting within it.
    private static string KeyFor(string pageName, string? label)
    {
        // A renamed page goes straight to its key with no tab lookup. Find still checks the label
        // against that key.
        if (PageKeys.TryGetValue(pageName, out var key))
        {
            return key;
        }

        // "Hardware check" now belongs to Testing, "This booth" to Settings, and
        // a note that has not been re-worded still says where they used to live.
        var page = StudioPages.All(jalleDor: true)
            .FirstOrDefault(p => p.Label.Equals(pageName, StringComparison.OrdinalIgnoreCase));
        // A name that is not a rail label is used as the key exactly as Pages spells it.
        if (page is null)
        {
            return pageName;
        }

        if (label is not null)
        {
            var tab = page.Tabs.FirstOrDefault(t => Has(t.Destination, label));
            if (tab is not null)
            {
                return tab.Destination;
            }
        }

        // page.Tabs[0] throws when a rail page has no tabs, so every page reaching this line needs
        // at least one tab.
        return page.Tabs.Any(t => t.Destination.Equals(pageName, StringComparison.OrdinalIgnoreCase))
            ? pageName
            : page.Tabs[0].Destination;
    }

    private static bool Has(string pageKey, string label)
        => SettingsIndex.LabelsByPage.TryGetValue(pageKey, out var labels)
            && labels.Any(l => l.Equals(label, StringComparison.OrdinalIgnoreCase));

    public sealed record Link(int Start, int Length, string PageKey, string? Label);

    /// The places in a line of text that name another screen.
    public static IReadOnlyList<Link> Find(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<Link>();
        }

        var links = new List<Link>();
        foreach (Match m in Pattern.Matches(text))
        {
            // The pattern is built from Pages, so First always finds this match. It also swaps the
            // note's casing for the listed spelling, which is the spelling KeyFor and PageKeys
            // look up.
            var page = Pages.First(p => p.Equals(m.Groups["page"].Value, StringComparison.OrdinalIgnoreCase));
            var label = m.Groups["label"].Success ? m.Groups["label"].Value : null;
            var key = KeyFor(page, label);

            // The quoted label is the path's middle step, not a setting on the
            // landing screen, and a quote can wear any name anyway. Opened as a
            // setting, it would find nothing and say so. Just open the screen.
            if (label is not null && !Has(key, label))
            {
                label = null;
            }

            // The link covers only the label, without its quotes, or only the page name, never the
            // word "under". For example, "AI filters" under Filters / AI gets the key Filters and
            // keeps its label, since Filters lists AI filters. The link then spans those 10
            // characters.
            var part = label is null ? m.Groups["page"] : m.Groups["label"];
            links.Add(new Link(part.Index, part.Length, key, label));
        }

        return links;
    }

    /// Fills a text block in place, making each named screen a live link.
    public static TextBlock Fill(TextBlock block, string text, Action<string, string?>? navigate)
    {
        // Clearing first lets the same block be filled again without keeping the previous inlines.
        block.Inlines.Clear();
        text ??= "";

        // With no navigator, nothing becomes a link and the note shows as plain text.
        var links = navigate is null ? Array.Empty<Link>() : Find(text);
        if (links.Count == 0)
        {
            block.Text = text;
            return block;
        }

        var at = 0;

        // Matches come left to right and never overlap, so each gap slice runs forward from the
        // end of the last link.
        foreach (var link in links)
        {
            if (link.Start > at)
            {
                block.Inlines.Add(new Run(text[at..link.Start]));
            }

            var label = text.Substring(link.Start, link.Length);
            var hyperlink = new Hyperlink(new Run(label))
            {
                ToolTip = link.Label is null
                    ? $"Open {PageLabelFor(link.PageKey)}"
                    : $"Open {PageLabelFor(link.PageKey)} and show this setting",
            };

            // navigate is non-null here, because Find only runs when a navigator was given.
            hyperlink.Click += (_, _) => navigate!(link.PageKey, link.Label);

            block.Inlines.Add(hyperlink);
            at = link.Start + link.Length;
        }

        if (at < text.Length)
        {
            block.Inlines.Add(new Run(text[at..]));
        }

        return block;
    }

    /// <summary>
    /// A dialog owned by the studio window navigates through its owner. Any other window, or no
    /// window at all, gives null and leaves the notes as plain text.
    /// </summary>
    public static Action<string, string?>? NavigatorFor(DependencyObject element)
        => Window.GetWindow(element) switch
        {
            StudioWindow studio => studio.GoToSetting,
            { Owner: StudioWindow parent } => parent.GoToSetting,
            _ => null,
        };

    private static string PageLabelFor(string key) => StudioPages.LabelFor(key) ?? key;
}
