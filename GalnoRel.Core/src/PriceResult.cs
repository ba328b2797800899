using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>The amount to charge, or the problem that stops a charge.</summary>
public sealed record PriceResult(decimal? Amount, string? Problem)
{
    /// <summary>
    /// These factories always set exactly one of Amount and Problem.
    /// </summary>
    public static PriceResult Charge(decimal amount) => new(amount, null);
    public static PriceResult Refuse(string problem) => new(null, problem);
}
