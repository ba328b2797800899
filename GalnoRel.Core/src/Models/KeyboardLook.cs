namespace GalnoRel.Core.Models;

/// <summary>
/// How the on-screen keyboard looks: its keys, the panel behind them, the prompt and the typed text.
/// Blank colours and font keep the booth's own.
/// </summary>
public sealed class KeyboardLook
{
    public string Font { get; set; } = "";

    /// <summary>One key, edge to edge, in pixels. The whole keyboard scales from it.</summary>
    public int KeySize { get; set; } = 64;
    public int KeyFontSize { get; set; } = 24;
    public int KeyCornerRadius { get; set; } = 10;
    public string KeyBackground { get; set; } = "";
    public string KeyTextColor { get; set; } = "";

    /// <summary>Part-transparent dims the screen underneath instead of hiding it.</summary>
    public string PanelBackground { get; set; } = "";

    /// <summary>A picture behind the keys, relative to the profile folder. Empty for none.</summary>
    public string BackgroundImage { get; set; } = "";

    /// <summary>The line above the keys, like "Enter your phone number".</summary>
    public string PromptColor { get; set; } = "";
    public int PromptFontSize { get; set; } = 32;

    public string EntryBackground { get; set; } = "";
    public string EntryTextColor { get; set; } = "";
}
