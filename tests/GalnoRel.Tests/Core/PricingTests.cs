/*
 * Checks how a payment action's price is worked out from values saved during a session.
 * PriceRules.Resolve turns a PriceRule and a lookup of saved values into an amount or a problem.
 * PaymentQuotes.For builds the quote from the action, the profile's print and digital settings,
 * and that lookup.
 */
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.Core;

public class PricingTests
{
    /// <summary>
    /// Printing is on, so the quote does not switch to the digital-only price.
    /// </summary>
    private static Profile PrintingProfile() => new() { PrintOptions = { Enabled = true } };

    [Fact]
    public void A_session_is_priced_from_the_saved_value_through_the_price_list()
    {
        var pay = new BoothAction
        {
            Type = ActionType.BeginPaymentSession,
            Price = new PriceRule
            {
                ValueName = "package",
                Mode = PriceMode.PriceList,
                Rows = [new PriceRow { Value = "Gold", Price = 15m }, new PriceRow { Value = "2", Price = 8m }],
            },
        };

        // The lookup returns " gold " for the package value, and it still matches the row "Gold",
        // so matching ignores case and surrounding spaces.
        PaymentQuote quote = PaymentQuotes.For(pay, PrintingProfile(), BoothMode.PrintAndDigital,
            laterPayment: false, SessionKind.Stills, name => name == "package" ? " gold " : "");

        Assert.Equal(15m, quote.Price);
        Assert.Null(quote.Problem);
        Assert.Equal("package", quote.PricedFrom);
    }

    [Fact]
    public void Per_unit_prices_multiply_round_and_stay_under_the_card_limit()
    {
        var rule = new PriceRule { ValueName = "prints", Mode = PriceMode.PerUnit, UnitPrice = 2.505m };

        // 3 × 2.505 = 7.515, which rounds to 7.52 at two places.
        Assert.Equal(7.52m, PriceRules.Resolve(rule, _ => "3").Amount);
        // A count of zero, a count far above the card limit, or a value that is not a number each
        // give a problem instead of an amount.
        Assert.NotNull(PriceRules.Resolve(rule, _ => "0").Problem);
        Assert.NotNull(PriceRules.Resolve(rule, _ => "1000").Problem);
        Assert.NotNull(PriceRules.Resolve(rule, _ => "two").Problem);
    }

    [Fact]
    public void Nothing_is_charged_for_an_unsaved_value_or_an_unknown_mode()
    {
        // A blank saved value and an unknown mode both give a problem, so nothing is charged.
        Assert.NotNull(PriceRules.Resolve(new PriceRule { ValueName = "total", Mode = PriceMode.ChargeTheValue }, _ => "  ").Problem);
        Assert.NotNull(PriceRules.Resolve(new PriceRule { ValueName = "total", Mode = PriceMode.Unknown }, _ => "5").Problem);
        Assert.Equal(8.5m, PriceRules.Resolve(new PriceRule { ValueName = "total", Mode = PriceMode.ChargeTheValue }, _ => "8.50").Amount);
    }

    [Fact]
    public void Price_lists_match_numbers_however_they_are_typed()
    {
        var rows = new[] { new PriceRow { Value = "02", Price = 4m } };
        // Rows compare as numbers, so "02" matches "2.00" while "3" matches nothing.
        Assert.Equal(4m, PriceRules.FindRow(rows, "2.00")?.Price);
        Assert.Null(PriceRules.FindRow(rows, "3"));
    }

    [Fact]
    public void A_digital_only_visit_charges_the_digital_price()
    {
        var profile = new Profile { PrintOptions = { Enabled = false } };
        profile.Activity.DigitalPrice = 5m;
        var pay = new BoothAction { Type = ActionType.BeginPaymentSession, Amount = 12m };

        // With printing off, the price is the profile's digital price, although the quote keeps
        // the action's Amount of 12.
        PaymentQuote quote = PaymentQuotes.For(pay, profile, BoothMode.PrintAndDigital, false, SessionKind.Stills, _ => "");

        Assert.Equal(12m, quote.Amount);
        Assert.Equal(5m, quote.Price);
    }
}
