namespace GalnoRel.Core.Models;

/// <summary>Reads a <see cref="PrintCountUnit"/>, falling back to <c>Prints</c> for a
/// value it does not know.</summary>
public sealed class PrintCountUnitConverter()
    : TolerantEnumConverter<PrintCountUnit>(PrintCountUnit.Prints);
