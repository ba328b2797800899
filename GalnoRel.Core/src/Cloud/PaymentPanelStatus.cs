using GalnoRel.Core.Models;

namespace GalnoRel.Core.Cloud;

/// <summary>A discount code's settings together with what it has cost so far.</summary>
/// <param name="Used">How many sales have used the code.</param>
/// <param name="FirstUsedUtc">When the code was first used — <c>null</c> for a code nobody has used yet.</param>
public sealed record DiscountCodeStatus(
    string Code,
    int Percent,
    decimal Amount,
    bool Enabled,
    DateOnly? EndsOn,
    int? LastsDays,
    int? MaxUses,
    int Used,
    DateTime? FirstUsedUtc)
{
    /// <summary>
    /// Takes the code's settings from c and only its use count and first-use time from use. Nothing
    /// here checks that the two belong to the same code, so the caller must pass the use record
    /// kept for c.
    /// </summary>
    public static DiscountCodeStatus Of(DiscountCode c, DiscountUse use)
        => new(c.Code, c.Percent, c.Amount, c.Enabled, c.EndsOn, c.LastsDays, c.MaxUses,
            use.Used, use.FirstUsedUtc);
}

/// <summary>The discount codes offered on the payment screen together with what can be taken away.</summary>
/// <param name="Codes">The codes this booth may offer, each beside how many sales have used it.</param>
/// <param name="CodesBlocked">What is wrong with the codes, as the panel wants it shown — <c>null</c> when nothing is.</param>
/// <param name="BypassBlocked">What stops the 'let this guest through without paying' button from working, as the panel wants it shown.</param>
public sealed record PaymentPanelStatus(
    bool CodesEnabled,
    IReadOnlyList<DiscountCodeStatus> Codes,
    string? CodesBlocked,
    bool AskingNow,
    string? BypassBlocked);

/// <param name="PricesBlocked">
/// What is wrong with <see cref="PriceTexts"/> — <c>null</c> when there is nothing to
/// announce.
/// </param>
public sealed record JalleDorStatus(
    IReadOnlyList<PriceSlot> Prices,
    string? PricesBlocked,
    IReadOnlyList<string> PriceTexts,
    bool PricesPending,
    IReadOnlyList<OverlayDesign>? Strips = null,
    string? StripsBlocked = null,
    bool StripPending = false);
