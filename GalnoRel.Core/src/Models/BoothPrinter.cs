namespace GalnoRel.Core.Models;

/// <summary>One printer in the booth's <see cref="PrinterSet"/>: the Windows queue it prints to and
/// what the booth calls it.</summary>
public sealed class BoothPrinter
{
    /// <summary>Stable once chosen: captures are recorded against it.</summary>
    public string Id { get; set; } = "";

    /// <summary>The printer's name in Windows. Empty for the system default.</summary>
    public string PrinterName { get; set; } = "";

    /// <summary>What the booth calls it, e.g. "Photo printer". Empty to go by the Windows name.</summary>
    public string Label { get; set; } = "";

    /// <summary>A switched-off printer keeps its place and id but prints nothing.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The label, else the Windows name, else the id.</summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Label) ? Label.Trim()
        : !string.IsNullOrWhiteSpace(PrinterName) ? PrinterName
        : string.IsNullOrWhiteSpace(Id) ? "Default printer" : Id;

    public BoothPrinter Clone() => new() { Id = Id, PrinterName = PrinterName, Label = Label, Enabled = Enabled };
}
