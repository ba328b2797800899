using System.Linq;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>Payment is optional per deployment - photo booths that don't need
/// cards just disable it.</summary>
public sealed class PaymentSettings
{
    /// <summary>
    /// A settings file that leaves this key out keeps the initializer's true when System.Text.Json
    /// reads it. Payment stays on unless it is switched off.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// When left unset, this is the ChargeMoment whose numeric value is 0.
    /// </summary>
    public ChargeMoment ChargeOn { get; set; }
    /// <summary>
    /// When left unset, this is the ReaderAvailability whose numeric value is 0.
    /// </summary>
    public ReaderAvailability ReaderAvailable { get; set; }

    /// <summary>How long the guest has to get their card down before the booth stops
    /// waiting. 0 (the default) waits forever; any other value is raised to at least
    /// <see cref="MinimumTapTimeoutSeconds"/>.</summary>
    public int TapTimeoutSeconds { get; set; }

    /// <summary>Whether a guest may type a code at checkout to change what they pay.
    /// Off by default.</summary>
    public bool DiscountCodesEnabled { get; set; }

    /// <summary>The codes the operator has given out.</summary>
    public List<DiscountCode> DiscountCodes { get; set; } = new();

    /// <summary>Whether the booth says what a code did, once it has taken the
    /// payment. On by default.</summary>
    public bool ShowDiscountAccepted { get; set; } = true;

    /// <summary>What the receipt line says, with <c>{discount}</c> in it for what was
    /// taken off.</summary>
    public string DiscountAcceptedMessage { get; set; } = "Code accepted: {discount}";

    /// <summary>How long the guest has to make up their mind after the Payment page
    /// shows up, before the booth stops waiting - 30 seconds by default.</summary>
    public int SaleHoldSeconds { get; set; } = 30;

    /// <summary>What each session type costs. Unset or 0 is free.</summary>
    public Dictionary<SessionKind, decimal> Prices { get; set; } = new();

    /// <summary>The custom price with the given <see cref="CustomPrice.Id"/>, or null
    /// when the id is unset or matches none of them.</summary>
    public CustomPrice FindCustomPrice(string id) =>
        string.IsNullOrWhiteSpace(id)
            ? null
            : CustomPrices.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// FindCustomPrice matches Id ordinally, so the match is case-sensitive. With duplicate ids,
    /// the first entry in the list wins. Clone copies each entry through CustomPrice.Clone.
    /// </summary>
    public List<CustomPrice> CustomPrices { get; set; } = new();

    /// <summary>The screen Bypass charges the guest past; empty when there is
    /// none.</summary>
    public string BypassScreenId { get; set; }

    // What the booth shows while it waits for the guest to tap the card reader.

    /// <summary>Whether the booth puts the reader prompt on screen while it
    /// waits.</summary>
    public bool ShowWaitingOverlay { get; set; } = true;
    /// <summary>
    /// These prompt texts and colours are plain strings that Clone copies as they are. A settings
    /// file that omits any of them keeps the default shown here.
    /// </summary>
    public string WaitingHeadline { get; set; } = "Tap your card";
    public string WaitingDetail { get; set; } = "Hold it on the reader until it beeps";
    public string WaitingBackground { get; set; } = "#E6101828";
    public string WaitingTextColor { get; set; } = "#FFFFFF";

    /// <summary>The least a tap timeout that is switched on can be.</summary>
    public const int MinimumTapTimeoutSeconds = 45;

    /// <summary>What the timer means once resolved: off stays off, on respects its
    /// own floor no matter what the settings file says.</summary>
    [JsonIgnore]
    public int EffectiveTapTimeoutSeconds => TapTimeoutSeconds <= 0
        ? 0
        : Math.Max(MinimumTapTimeoutSeconds, TapTimeoutSeconds);

    /// <summary>The stored price for a session type, or null when there is none.</summary>
    public decimal? PriceFor(SessionKind kind) =>
        Prices.TryGetValue(kind, out var price) && price > 0 ? price : null;

    /// <summary>A copy that shares no list or dictionary with this one.</summary>
    public PaymentSettings Clone() => new()
    {
        Enabled = Enabled,
        ChargeOn = ChargeOn,
        ReaderAvailable = ReaderAvailable,
        TapTimeoutSeconds = TapTimeoutSeconds,
        SaleHoldSeconds = SaleHoldSeconds,
        Prices = new Dictionary<SessionKind, decimal>(Prices),
        CustomPrices = CustomPrices.Select(p => p.Clone()).ToList(),
        DiscountCodesEnabled = DiscountCodesEnabled,
        DiscountCodes = DiscountCodes.Select(c => c.Clone()).ToList(),
        ShowDiscountAccepted = ShowDiscountAccepted,
        DiscountAcceptedMessage = DiscountAcceptedMessage,
        BypassScreenId = BypassScreenId,
        ShowWaitingOverlay = ShowWaitingOverlay,
        WaitingHeadline = WaitingHeadline,
        WaitingDetail = WaitingDetail,
        WaitingBackground = WaitingBackground,
        WaitingTextColor = WaitingTextColor,
    };
}
