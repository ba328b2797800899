namespace GalnoRel.Core.Models;

/// <summary>What a print count counts.</summary>
public enum PrintCountUnit
{
    /// <summary>Prints made.</summary>
    Prints,
    /// <summary>Sheets of paper used.</summary>
    Sheets,
}

/// <summary>Reads a <see cref="PrintCountUnit"/>, falling back to <c>Prints</c> for a
/// value it does not know.</summary>
public sealed class PrintCountUnitConverter()
    : TolerantEnumConverter<PrintCountUnit>(PrintCountUnit.Prints);
