namespace GalnoRel.Core.Models;

/// <summary>One price in a profile - where it is shown to the person at the booth,
/// what they call it, and the amount.</summary>
public sealed record PriceSlot(string Id, string Where, string What, decimal Value);

/// <summary>A change of the price in one slot, from one amount to another.</summary>
public sealed record PriceChange(string Slot, decimal From, decimal To);
