namespace GalnoRel.Core.Models;

/// <summary>A code that was applied, with the price before and after it.</summary>
public sealed record DiscountApplied(string Code, decimal Before, decimal After);
