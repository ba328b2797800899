namespace GalnoRel.Core.Models;

/// <summary>The look of the panels the booth draws over its screens: the keyboard and the number panel.</summary>
public sealed class LookAndFeelSettings
{
    public KeyboardLook Keyboard { get; set; } = new();

    /// <summary>The number panel on every screen that has no look of its own.</summary>
    public NumberPickerLook NumberPicker { get; set; } = new();
}
