namespace GalnoRel.Core.Abstractions;

/// <summary>What a payment reports while it is under way.</summary>
public interface IPaymentProgress
{
    event EventHandler CardPresented;

    event Action<string> Notice;

    /// <summary>
    /// Nullable: a payment may report no maximum hold.
    /// </summary>
    TimeSpan? MaximumSaleHold { get; }
}
