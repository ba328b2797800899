namespace GalnoRel.Core.Models;

/// <summary>How a <see cref="PriceRule"/> prices the options of a value.</summary>
public enum PriceMode
{
    /// <summary>
    /// Unknown comes first, so an unset Mode reads as Unknown. It is also the value the converter
    /// falls back to.
    /// </summary>
    Unknown,
    Paid,
}

/// <summary>Reads a <see cref="PriceMode"/>, falling back to <c>Unknown</c> for a
/// value it does not know.</summary>
public sealed class PriceModeConverter()
    : TolerantEnumConverter<PriceMode>(PriceMode.Unknown);
