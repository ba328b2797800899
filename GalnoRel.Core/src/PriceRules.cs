using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// Works out what a payment screen charges, from a value the guest already gave the booth.
///
/// The menus, offers and services a booth sells each have their own screen. Rather than a
/// separate copy of each amount, a payment screen can price itself off a value the booth has
/// saved - the total, the number of units chosen, the package that was taken.
///
/// What the guest sees should always match what their card is charged. So the screen shows the
/// amount this resolves to, and the same screen resolves that same amount when it charges. Both
/// come from here, so a rule typed into the editor - which is only a preview - never disagrees
/// with the booth it is running on.
/// </summary>
public static class PriceRules
{
    /// <summary>A card cannot be charged more than this in one sale.</summary>
    public static readonly decimal MaximumCharge = 655.35m;

    /// <summary>
    /// The amount a priced screen charges, or a notice that it cannot, from the value the booth
    /// has saved under the rule's name.
    ///
    /// <paramref name="lookup"/> reads the booth's saved state and is whatever it is in that
    /// process - a captured profile in the editor's preview, the real session in the booth. An
    /// unsaved value reads as an empty string, and nothing is charged for it.
    /// </summary>
    public static PriceResult Resolve(PriceRule rule, Func<string, string> lookup)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(lookup);

        // The rule's name is cleaned the way an action stores one, so the lookup asks for the same
        // key a save_value wrote.
        var name = SessionValueCatalog.CleanName(rule.ValueName);
        if (name.Length == 0)
            return PriceResult.Refuse("No saved value is chosen to price it from.");

        var saved = lookup(name);
        // A value that is only spaces counts as unsaved, the same as an empty one.
        if (string.IsNullOrWhiteSpace(saved))
            return PriceResult.Refuse($"Nothing saved '{name}' before this screen.");

        decimal amount;
        switch (rule.Mode)
        {
            case PriceMode.ChargeTheValue:
                if (!SessionValueNumbers.TryParse(saved, out amount))
                    return PriceResult.Refuse($"'{name}' is \"{saved}\", which is not an amount. Save it as a number like 8.00.");
                break;

            case PriceMode.PerUnit:
                if (!SessionValueNumbers.TryParseWhole(saved, out var units))
                    return PriceResult.Refuse($"'{name}' is \"{saved}\", which is not a whole number to multiply.");
                if (units < 1)
                    return PriceResult.Refuse($"'{name}' is {units}, and it has to be at least 1.");
                if (rule.UnitPrice <= 0)
                    return PriceResult.Refuse($"The price per unit for '{name}' is not set.");
                // Bounded before it is multiplied, so a large number cannot turn into a wrong total.
                if (rule.UnitPrice > MaximumCharge || units > MaximumCharge / rule.UnitPrice)
                    return PriceResult.Refuse($"'{name}' = {units} at ${SessionValueNumbers.Money(rule.UnitPrice)} each is more than the ${SessionValueNumbers.Money(MaximumCharge)} limit for one sale.");
                amount = units * rule.UnitPrice;
                break;

            case PriceMode.PriceList:
                // A list with no rows is read as empty, so it refuses the sale instead of
                // throwing.
                var row = FindRow(rule.Rows ?? new List<PriceRow>(), saved);
                if (row == null)
                    return PriceResult.Refuse($"The price list has no price for '{name}' = \"{saved}\".");
                amount = row.Price;
                break;

            default:
                // Any mode this switch does not name is refused rather than charged.
                return PriceResult.Refuse("This payment's price was set up by a newer version of GalnoRel. Update the booth.");
        }

        // Rounding comes before the limit checks, so they judge the amount that is charged. For
        // example, 8.005 becomes 8.01, and 655.355 becomes 655.36 and is refused.
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        // A zero or negative result is refused, such as a price-list row priced 0 or a saved "0".
        if (amount <= 0)
            return PriceResult.Refuse($"'{name}' works out at ${SessionValueNumbers.Money(amount)}, and a card cannot be charged that.");
        if (amount > MaximumCharge)
            return PriceResult.Refuse($"'{name}' works out at ${SessionValueNumbers.Money(amount)}, more than the ${SessionValueNumbers.Money(MaximumCharge)} limit for one sale.");

        return PriceResult.Charge(amount);
    }

    /// <summary>
    /// The row of a price list that matches what was saved.
    ///
    /// A number matches the same number, however it was typed - 2, 02 and 2.00 are one option.
    /// Anything else matches when it reads the same, ignoring case and surrounding spaces; the
    /// first row that matches is the one taken.
    /// </summary>
    public static PriceRow? FindRow(IEnumerable<PriceRow> rows, string saved)
    {
        ArgumentNullException.ThrowIfNull(rows);
        if (string.IsNullOrWhiteSpace(saved))
            return null;

        // The saved text is parsed once. When it is a number, each row that is also a number is
        // compared by value only.
        var parsed = SessionValueNumbers.TryParse(saved, out var value);
        foreach (var row in rows)
        {
            if (parsed && SessionValueNumbers.TryParse(row.Value, out var rowValue))
            {
                // A number that does not match skips the text comparison, so "2" never matches a
                // row "2.5" by its text.
                if (rowValue != value)
                    continue;
                return row;
            }

            // This is reached only when the saved text or this row's value is not a number.
            if (string.Equals(row.Value?.Trim(), saved.Trim(), StringComparison.OrdinalIgnoreCase))
                return row;
        }

        return null;
    }

    /// <summary>
    /// One line on a screen's card that explains its price - how a payment is charged.
    ///
    /// <paramref name="known"/> is the set of values a screen could be handed, which lets the same
    /// function answer with a range ('$8.00-$20.00 from menu_choice') instead of one number.
    /// </summary>
    public static string Describe(PriceRule rule, SessionValueInfo? known)
    {
        ArgumentNullException.ThrowIfNull(rule);

        var name = string.IsNullOrWhiteSpace(rule.ValueName)
            ? "a saved value"
            : SessionValueCatalog.CleanName(rule.ValueName);

        // Every amount this screen could take for the values Studio knows it is given.
        var amounts = new List<decimal>();
        foreach (var value in known?.KnownValues ?? Array.Empty<string>())
        {
            // Each known value is fed through the real Resolve, and values it refuses are left
            // out. With 8.00 per unit, the values 1, 2 and 3 give "$8.00-$24.00 from ...".
            if (Resolve(rule, _ => value) is { Amount: { } amount })
                amounts.Add(amount);
        }

        // When no known value resolves, this describes the rule itself rather than an amount.
        if (amounts.Count == 0)
        {
            return rule.Mode switch
            {
                PriceMode.PerUnit => "$" + SessionValueNumbers.Money(rule.UnitPrice) + " per " + name,
                PriceMode.PriceList => "price list on " + name,
                _ => "from " + name,
            };
        }

        var lowest = amounts.Min();
        var highest = amounts.Max();
        return lowest == highest
            ? "$" + SessionValueNumbers.Money(lowest) + " from " + name
            : "$" + SessionValueNumbers.Money(lowest) + "-$" + SessionValueNumbers.Money(highest) + " from " + name;
    }
}
