namespace GalnoRel.Core.Models;

/// <summary>
/// The settings the print step uses.
/// </summary>
public sealed class PrintOptions
{
    /// <summary>Master switch. A booth that should not print at all can turn this off here.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How many copies of each ticket to print.</summary>
    public int Copies { get; set; } = 1;

    /// <summary>The most copies that can be set for one image.</summary>
    public int MaxCopies { get; set; } = 10;

    /// <summary>The most prints one session may make.</summary>
    public int MaxPrintsPerSession { get; set; }

    /// <summary>Send both strips as one job rather than two. Off by default.</summary>
    public bool Duplex { get; set; }

    /// <summary>Ask for confirmation before a session prints. Off by default.</summary>
    public bool ConfirmBeforePrint { get; set; }

    /// <summary>How long the confirm screen waits, in seconds.</summary>
    public int ConfirmTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Overrides for the confirm screen's wording. Empty means the default text.
    /// </summary>
    public string ConfirmTitle { get; set; } = "";
    /// <summary>
    /// As with ConfirmTitle, an empty string here and in the next two means the confirm screen's
    /// default wording. All three start empty.
    /// </summary>
    public string ConfirmSubtitle { get; set; } = "";
    public string ConfirmYesText { get; set; } = "";
    public string ConfirmNoText { get; set; } = "";

    /// <summary>How long, in hours, a reprint stays available.</summary>
    public int ReprintWindowHours { get; set; } = 12;

    /// <summary>Whether reprints are allowed.</summary>
    public bool AllowReprints { get; set; }

    /// <summary>How much sharpening to add to a print.</summary>
    public int SharpenAmount { get; set; }
}
