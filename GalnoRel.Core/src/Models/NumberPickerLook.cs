namespace GalnoRel.Core.Models;

/// <summary>
/// How the number panel looks: the panel, its words, its number and its buttons. Blank colours and
/// font keep the booth's own.
/// </summary>
public sealed class NumberPickerLook
{
    public string Font { get; set; } = "";

    /// <summary>How wide the panel is when the screen gives it no region, in pixels.</summary>
    public int Width { get; set; } = 480;

    public string PanelBackground { get; set; } = "";

    /// <summary>A picture behind the panel, relative to the profile folder. Empty for none.</summary>
    public string BackgroundImage { get; set; } = "";

    /// <summary>Fills the rest of the screen; part-transparent shows the screen underneath.</summary>
    public string ScrimBackground { get; set; } = "";

    public string BorderColor { get; set; } = "";
    public int BorderThickness { get; set; } = 1;
    public int CornerRadius { get; set; } = 16;

    public string TitleColor { get; set; } = "";
    public int TitleFontSize { get; set; } = 28;
    public string SubtitleColor { get; set; } = "";
    public int SubtitleFontSize { get; set; } = 18;
    public string NumberColor { get; set; } = "";
    public int NumberFontSize { get; set; } = 72;

    /// <summary>The plus and minus buttons, edge to edge, in pixels.</summary>
    public int StepSize { get; set; } = 72;
    public string StepBackground { get; set; } = "";
    public string StepTextColor { get; set; } = "";
    public string ConfirmBackground { get; set; } = "";
    public string ConfirmTextColor { get; set; } = "";
    public string CancelBackground { get; set; } = "";
    public string CancelTextColor { get; set; } = "";
    public int ButtonFontSize { get; set; } = 22;

    /// <summary>The look on <paramref name="screen"/>: its own when it has one, else the profile's.</summary>
    public static NumberPickerLook For(Screen screen, LookAndFeelSettings lookAndFeel)
        => screen?.NumberPickerStyle ?? lookAndFeel?.NumberPicker ?? new NumberPickerLook();

    public NumberPickerLook Clone() => (NumberPickerLook)MemberwiseClone();
}
