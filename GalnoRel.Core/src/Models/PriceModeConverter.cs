namespace GalnoRel.Core.Models;

/// <summary>Reads a <see cref="PriceMode"/>, falling back to <c>Unknown</c> for a
/// value it does not know.</summary>
public sealed class PriceModeConverter()
    : TolerantEnumConverter<PriceMode>(PriceMode.Unknown);
