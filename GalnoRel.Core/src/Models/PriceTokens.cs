namespace GalnoRel.Core.Models;

public static class PriceTokens
{
    /// <summary>What a <c>{price_*}</c> token is for, shown wherever pricing can be
    /// edited - so "7.50" on the Payment page's price box and 7.50 typed into a
    /// message are the same kind of thing, and a designer can work out why a token
    /// is blank (the thing is free).</summary>
    public const string PriceMeaning =
        "On a screen: its price, like 8.00 - or 8.00-12.00 while the guest still "
        + "has a choice to make - and once asked, the amount asked. On the strip "
        + "and in messages: the amount asked. Write $ in front yourself";

    /// <summary>
    /// Adds the five price tokens to tokens. Throws ArgumentNullException for a null tokens or
    /// profile before anything is added.
    /// </summary>
    public static void AddTo(IDictionary<string, string> tokens, Profile profile)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(profile);

        // Null, zero and negative amounts all give an empty token, because a null fails the "is >
        // 0" pattern. This is why a free type shows blank.
        static string Of(decimal? amount) =>
            amount is > 0 ? SessionValueNumbers.Money(amount.Value) : "";

        // A token the caller has already set is left as it is. A type with no
        // price - free, or not priced at all - gives an empty token.
        tokens.TryAdd("price_photos", Of(profile.PaymentOptions.PriceFor(SessionKind.Stills)));
        tokens.TryAdd("price_gif", Of(profile.PaymentOptions.PriceFor(SessionKind.Gif)));
        tokens.TryAdd("price_boomerang", Of(profile.PaymentOptions.PriceFor(SessionKind.Boomerang)));
        tokens.TryAdd("price_video", Of(profile.PaymentOptions.PriceFor(SessionKind.Video)));
        // The digital price comes from profile.Activity, not from PaymentOptions. It is not part
        // of the Prices dictionary, so PriceFor never returns it.
        tokens.TryAdd("price_digital", Of(profile.Activity.DigitalPrice));
    }

    /// <summary>Every price token a layout reads, with the plain words for what each
    /// one is.</summary>
    public static readonly IReadOnlyList<(string Token, string Description)> All =
    [
        ("price_photos", "The photo session price on the Payment page, like 10.00"),
        ("price_gif", "The GIF session price on the Payment page"),
        ("price_boomerang", "The boomerang session price on the Payment page"),
        ("price_video", "The video session price on the Payment page"),
        ("price_digital", "The digital-only session price under Bookings"),
    ];
}
