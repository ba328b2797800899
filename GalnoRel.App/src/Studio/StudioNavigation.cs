using System;
using System.Linq;

namespace GalnoRel.App.Studio;

/// <summary>One tab inside a page.</summary>
internal sealed record PageTab(
    string Name,
    string Detail,
    string Destination,
    string? Tab = null,
    bool Advanced = false);

/// <summary>One destination on the left rail: a screen, or a folder of screens.</summary>
internal sealed record RailPage(
    string Label,
    string Group,
    string Subtitle,
    PageTab[] Tabs,
    bool ThisPc = false)
{
    /// <summary>True when the page has a tab that navigates to <paramref name="destination"/>.</summary>
    public bool Has(string destination)
        => Tabs.Any(t => string.Equals(t.Destination, destination, StringComparison.OrdinalIgnoreCase));

    /// <summary>The rail's little picture for this page.</summary>
    public string Icon => StudioIcons.ForPage(Label);

    /// <summary>The coarse filing area shown next to the label in the rail list.</summary>
    public string Area => Group switch
    {
        "Design" => "Design",
        "Hardware" => "Hardware",
        "Booth" => "Booth",
        _ => "System"
    };
}
