namespace GalnoRel.App.Editor;

/// <summary>Receives notice when a colour picker opens and closes.</summary>
internal interface IColorPickerHost
{
    void ColorPickerOpening();

    /// <summary>
    /// Counterpart to ColorPickerOpening; changed carries the picker's own result flag.
    /// </summary>
    void ColorPickerClosed(bool changed);
}
