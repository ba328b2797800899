/*
 * Gathers every editable price in a booth profile into flat slots, each paired with a setter that
 * writes a new amount back into the live profile objects. Entries walks the payment-page session
 * and custom prices, the digital price, then every action list on every screen and every
 * booth-wide key, picking out payment actions and the saved values they charge. Of exposes the
 * slots; Apply rebuilds the entries, runs the same Check callers can run beforehand, and writes
 * only when every change passes. ParseChanges turns a JSON body into change records, and
 * FixedPriceTexts lists texts holding hard-coded dollar amounts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalnoRel.Core.Models;

public static class PriceSlots
{
    public const int MaxChanges = 50;

    /// <summary>
    /// DistinctBy keeps the first slot for each id, and GroupBy then pulls slots with the same
    /// Where together in order of first appearance, so a screen's save slots, which Entries adds
    /// after all payment-action slots, end up beside that screen's other slots.
    /// </summary>
    public static IReadOnlyList<PriceSlot> Of(Profile profile)
        => Entries(profile).Select(e => e.Slot)
            .DistinctBy(s => s.Id).GroupBy(s => s.Where).SelectMany(g => g).ToList();

    public static string Check(Profile profile, IReadOnlyList<PriceChange> changes)
        => Check(Entries(profile), changes);

    public static string Apply(Profile profile, IReadOnlyList<PriceChange> changes)
    {
        var entries = Entries(profile);
        // Check returns null on success and an error message otherwise, so any single bad change
        // stops the whole batch before a setter runs.
        if (Check(entries, changes) is { } unchanged) return unchanged;
        foreach (var change in changes)
            entries.First(e => e.Slot.Id == change.Slot).Set(change.To);
        return null;
    }

    static string Check(List<Entry> entries, IReadOnlyList<PriceChange> changes)
    {
        if (changes.Count == 0) return "no prices were changed.";
        if (changes.Count > MaxChanges) return $"more than {MaxChanges} prices at once.";
        // Slot ids are compared ordinally, so ids differing only in case count as different slots.
        if (changes.Select(c => c.Slot).Distinct(StringComparer.Ordinal).Count() != changes.Count)
            return "the same price was listed twice.";

        foreach (var change in changes)
        {
            if (entries.FirstOrDefault(e => e.Slot.Id == change.Slot) is not { } current)
                return "a price on the page is no longer on the booth - reload the page and try again.";
            var what = $"{current.Slot.What} ({current.Slot.Where})";
            // The stored value is rounded to cents away from zero before comparing, so a stored
            // 4.995 matches a From of 5.00; any other difference means the page is stale.
            if (decimal.Round(current.Slot.Value, 2, MidpointRounding.AwayFromZero) != change.From)
                return $"{what} is now {SessionValueNumbers.Money(current.Slot.Value)}, not {SessionValueNumbers.Money(change.From)} - "
                     + "it changed since the page loaded. Reload and try again.";
            // A new price must be above zero, at most MaximumCharge, and have no more than two
            // decimals: 2.50 passes, while 2.505 rounds to 2.50 and is rejected.
            if (change.To <= 0m || change.To > PriceRules.MaximumCharge || decimal.Round(change.To, 2) != change.To)
                return $"{what} can't be {change.To.ToString(CultureInfo.InvariantCulture)} - "
                     + $"a price is between 0.01 and {SessionValueNumbers.Money(PriceRules.MaximumCharge)}, to the cent.";
        }
        return null;
    }

    public static IReadOnlyList<PriceChange> ParseChanges(string args)
    {
        // Returns null for blank input or for any malformed item, never a partial list.
        if (string.IsNullOrWhiteSpace(args)) return null;
        try
        {
            using var doc = JsonDocument.Parse(args);
            if (!doc.RootElement.TryGetProperty("changes", out var list) || list.ValueKind != JsonValueKind.Array)
                return null;
            var result = new List<PriceChange>();
            foreach (var item in list.EnumerateArray())
            {
                // TryGetDecimal throws InvalidOperationException when the element is not a JSON
                // number, which is why that exception is caught alongside JsonException.
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("slot", out var slot) || slot.ValueKind != JsonValueKind.String
                    || !item.TryGetProperty("from", out var from) || !from.TryGetDecimal(out var f)
                    || !item.TryGetProperty("to", out var to) || !to.TryGetDecimal(out var t)) return null;
                result.Add(new PriceChange(slot.GetString(), f, t));
            }
            return result;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    public static IReadOnlyList<string> FixedPriceTexts(Profile profile)
    {
        // Matches a dollar sign, an optional whitespace character, then a digit, in every screen
        // text and in the two waiting texts of the payment options.
        var found = profile.Screens.SelectMany(s => s.Texts.Where(t => FixedPrice.IsMatch(t.Text ?? ""))
            .Select(t => $"{ScreenName(s)}: \"{t.Text}\""))
            .Concat(new[] { profile.PaymentOptions.WaitingHeadline, profile.PaymentOptions.WaitingDetail }
                .Where(t => FixedPrice.IsMatch(t ?? "")).Select(t => $"The card panel (Payment page): \"{t}\""));
        // At most twenty hits are reported.
        return found.Take(20).ToList();
    }

    /// <summary>
    /// Falls back to the screen id when the name is blank.
    /// </summary>
    static string ScreenName(Screen screen)
        => $"Screen '{(string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name)}'";

    /// A price and how to write a new one back.
    sealed record Entry(PriceSlot Slot, System.Action<decimal> Set);

    /// <summary>
    /// Slot ids are prefixed by source (kind/, custom/, digital, ask/, save/), and the list order
    /// is the order Of presents before grouping.
    /// </summary>
    static List<Entry> Entries(Profile profile)
    {
        var list = new List<Entry>();

        // Only session kinds that currently have a price get a slot.
        foreach (SessionKind kind in System.Enum.GetValues<SessionKind>())
            if (profile.PaymentOptions.PriceFor(kind) is { } kindPrice)
                list.Add(new Entry(new PriceSlot($"kind/{kind}", "Payment page",
                              $"{profile.CaptureModes.LabelOf(kind)} session", kindPrice),
                          v => profile.PaymentOptions.Prices[kind] = v));
        // Custom prices of zero or less are not offered for editing.
        foreach (var custom in profile.PaymentOptions.CustomPrices.Where(p => p.Amount > 0m))
            list.Add(new Entry(new PriceSlot($"custom/{custom.Id}", "Payment page",
                          custom.DisplayName, custom.Amount),
                      v => custom.Amount = v));

        if (profile.Activity.DigitalPrice is { } digital && digital > 0m)
            list.Add(new Entry(new PriceSlot("digital", "Bookings", "Digital session price", digital),
                      v => profile.Activity.DigitalPrice = v));

        // Every list of actions, with the screen it's on.
        var sites = profile.Screens
            .SelectMany(screen => new[] { (screen, Id: $"{screen.Id}/enter", What: "As the screen opens",
                                    Actions: (System.Collections.Generic.IList<BoothAction>)screen.OnEnterActions) }
                .Concat(screen.Hotspots.Select(h => (screen, Id: $"{screen.Id}/button/{h.Id}",
                                        What: $"'{(string.IsNullOrWhiteSpace(h.Label) ? h.Id : h.Label)}' button",
                                        Actions: (System.Collections.Generic.IList<BoothAction>)h.Actions)))
                .Concat(screen.Keybinds.Select((k, i) => (screen, Id: $"{screen.Id}/key/{i}",
                                        What: $"'{k.Key}' key",
                                        Actions: (System.Collections.Generic.IList<BoothAction>)k.Actions)))
                .Concat(screen.Form is { } form
                    ? new[] { (screen, Id: $"{screen.Id}/form", What: "The form's Submit", Actions: (System.Collections.Generic.IList<BoothAction>)form.OnSubmitActions) }
                    : System.Array.Empty<(Screen screen, string Id, string What, System.Collections.Generic.IList<BoothAction> Actions)>()))
            .ToList();

        // A key can be bound once for the whole booth instead of on every screen, so those have to be checked too.
        var everyScreen = new Screen { Id = "every", Name = "Every screen" };
        // The synthetic screen's site ids start with a star, so booth-wide key 0 gets
        // "*every/key/0" and cannot clash with key 0 on a real screen whose id is "every".
        sites.AddRange(profile.Keybinds.Select((k, i) => (everyScreen, Id: $"*every/key/{i}",
            What: $"'{k.Key}' key", Actions: (System.Collections.Generic.IList<BoothAction>)k.Actions)));

        // Holds the cleaned names of values that payment actions charge directly; the second pass
        // below needs it fully built from every site first.
        var priced = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var (screen, id, what, actions) in sites)
            for (var i = 0; i < actions.Count; i++)
            {
                var action = actions[i];
                if (action.Type != ActionType.BeginPaymentSession) continue;
                var screenName = ScreenName(screen);
                // The id is built from the site and the action's position in its list, so
                // reordering actions changes ids and Check then reports the slot as gone.
                var askId = $"ask/{id}/{i}";

                // What gets charged here is set by a price rule on the action itself.
                switch (action.Price)
                {
                    // No slot here: the charge is whatever the named value holds, which the second
                    // pass finds.
                    case { Mode: PriceMode.ChargeTheValue }:
                        priced.Add(SessionValueCatalog.CleanName(action.Price.ValueName));
                        break;
                    // Only a positive unit price becomes a slot.
                    case { Mode: PriceMode.PerUnit } perUnit when perUnit.UnitPrice > 0m:
                        list.Add(new Entry(new PriceSlot($"{askId}/unit", screenName,
                                $"{what} - price per {SessionValueCatalog.CleanName(perUnit.ValueName)}", perUnit.UnitPrice),
                            v => perUnit.UnitPrice = v));
                        break;
                    // Each positive row gets its own slot, keyed by the row's value.
                    case { Mode: PriceMode.PriceList } pick:
                        foreach (var row in pick.Rows.Where(r => r.Price > 0m))
                            list.Add(new Entry(new PriceSlot(
                                    $"{askId}/row/{row.Value}", screenName,
                                    $"{what} - {row.Value} {SessionValueCatalog.CleanName(pick.ValueName)}", row.Price),
                                v => row.Price = v));
                        break;
                    // Any other price rule is skipped.
                    case not null:
                        continue;
                    // An action pointing at a price id takes its amount from elsewhere, so it gets
                    // no slot.
                    case null when action.PriceId is not null:
                        continue;
                    default:
                        // With no price rule, the action's own positive Amount is the price.
                        if (action.Amount is not { } cash || cash <= 0m) continue;
                        list.Add(new Entry(new PriceSlot(askId, screenName, $"{what} - Ask for payment", cash),
                            v => action.Amount = v));
                        break;
                }
            }

        // And where one of those saves a value that's later charged - a flat rate kept in a value, say - the amount
        // written lives in that save instead.
        foreach (var (screen, id, what, actions) in sites)
            for (var i = 0; i < actions.Count; i++)
            {
                var action = actions[i];
                if (action.Type != ActionType.SaveValue) continue;
                // Only saves into a value that some payment action charges count, matched by
                // cleaned name, so a save on one screen feeding a charge on another is found.
                if (!priced.Contains(SessionValueCatalog.CleanName(action.Target ?? ""))) continue;
                // The saved text must parse as a positive amount; the setter writes the new price
                // back as a formatted money string.
                if (!SessionValueNumbers.TryParse(action.Value, out var amount) || amount <= 0m) continue;
                list.Add(new Entry(new PriceSlot($"save/{id}/{i}", ScreenName(screen),
                        $"{what} - saves {SessionValueCatalog.CleanName(action.Target ?? "")}", amount),
                    v => action.Value = SessionValueNumbers.Money(v)));
            }

        return list;
    }

    /// <summary>
    /// A dollar sign, optionally one whitespace character, then a digit.
    /// </summary>
    static readonly Regex FixedPrice = new(@"\$\s?\d", RegexOptions.CultureInvariant);
}
