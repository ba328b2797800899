/*
 * Walks every screen of a profile and collects findings wherever an action that charges, sets a
 * print count or saves a value cannot produce a usable amount. Problems builds the value catalog
 * once, then dispatches each action to CheckPrice, CheckPrintAmount or an inline check, and runs
 * CheckChoicesWhileAsking per screen when payments are on. After the screens, it flags saved
 * values whose names collide with built-in text tokens. Every helper appends to one shared list,
 * so findings come out in the order screens and their actions are visited.
 */
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// Reads whether the booth can really work out an amount for every saved value an action
/// charges or prints from, and reports each place where it cannot, naming the button or
/// screen and the value.
///
/// Findings use the prices' own words, so the next person knows what to change under
/// Configure, Payment or Printers.
/// </summary>
public static class SavedValueChecks
{
    /// <summary>
    /// Upper bound of a chargeable amount. It is quoted in the finding text and used directly to
    /// reject price-list rows; the other modes depend on PriceRules.Resolve instead.
    /// </summary>
    private const decimal MaxCharge = 655.35m;

    /// <param name="profile">A valid profile.</param>
    public static IReadOnlyList<SavedValueProblem> Problems(Profile profile)
    {
        // A null profile throws here before any list is built; the catalog and every check below
        // assume a profile is present.
        ArgumentNullException.ThrowIfNull(profile);

        // Reused by the per-action lookups and by the built-in-name pass at the end, so each
        // finding reads the same set of known values.
        var catalog = SessionValueCatalog.For(profile);     // built once; every check reads it
        // Local shorthand so the checks below can look a raw name up in the catalog without
        // passing the catalog around.
        SessionValueInfo? Find(string name) => SessionValueCatalog.Find(catalog, name);

        var problems = new List<SavedValueProblem>();
        // Cleaned names, case-insensitive, of every value an enabled payment prices from, across
        // all screens. The place text is left empty because only the actions are read. With
        // payments off the set is empty, so an over-cap print count is never treated as paid for.
        var pricedFrom = profile.PaymentOptions.Enabled
            ? profile.Screens
                .SelectMany(screen => SessionValueCatalog.ActionsWithPlaces(screen, ""))
                .Where(p => p.Action.Type == ActionType.BeginPaymentSession && p.Action.Price != null)
                .Select(p => SessionValueCatalog.CleanName(p.Action.Price!.ValueName))
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();

        // Whether the booth can be digital-only at some point without a price of its own for that.
        var activity = profile.Activity;
        // True only when there is no digital price and either printing is off entirely, or
        // scheduling is on and some state disallows printing. For example, print on, scheduling
        // on, one trading window with PrintingAllowed false and DigitalPrice null gives true.
        bool digitalOnlyWithoutPrice = activity.DigitalPrice is null
            && (!profile.PrintOptions.Enabled
                || (activity.Enabled
                    && (activity.OutsideWindows == BoothMode.DigitalOnly
                        || activity.TradingWindows.Any(w => !w.PrintingAllowed)
                        || activity.ActiveWeeklyHours.Any(w => !w.PrintingAllowed))));

        foreach (var screen in profile.Screens)
        {
            // A blank screen name falls back to its Id, so every finding still names a place.
            var screenName = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
            foreach (var (action, where) in SessionValueCatalog.ActionsWithPlaces(screen, screenName))
            {
                // Action types other than these three produce no per-action finding.
                switch (action.Type)
                {
                    case ActionType.BeginPaymentSession:
                        // The branches are tried in order: a price rule wins over a custom price
                        // id, which wins over a fixed amount. With payments off, none of them
                        // report anything.
                        if (action.Price is { } rule && profile.PaymentOptions.Enabled)
                        {
                            CheckPrice(rule, where, Find(rule.ValueName), problems);
                            if (digitalOnlyWithoutPrice)
                            {
                                // In this file, the first argument is true where the text says a
                                // guest cannot pay, and false where the booth carries on with a
                                // fallback.
                                problems.Add(new SavedValueProblem(true,
                                    $"The payment on {where} cannot charge while digital-only",
                                    (profile.PrintOptions.Enabled
                                        ? "The booth is digital-only some of the time"
                                        : "Print is off")
                                    + ", and this price comes from '"
                                    + SessionValueCatalog.CleanName(rule.ValueName)
                                    + "', so the booth refuses to charge for prints that never come. "
                                    + "Set a \"Digital session price\" under Bookings.",
                                    "value-price-digital"));
                            }
                        }
                        else if (action.Price is null && action.PriceId is { } pick
                                 && profile.PaymentOptions.Enabled)
                        {
                            // An empty id means nothing was ever picked. A non-empty id that no
                            // longer resolves is reported separately below.
                            if (pick.Length == 0)
                            {
                                problems.Add(new SavedValueProblem(true,
                                    $"The payment on {where} has no custom price picked",
                                    "Guests cannot pay there. Pick a custom price for it under "
                                    + "Configure, or add one under Payment > Prices first.",
                                    "custom-price-unpicked"));
                            }
                            else
                            {
                                var price = profile.PaymentOptions.FindCustomPrice(pick);
                                if (price is null)
                                {
                                    problems.Add(new SavedValueProblem(true,
                                        $"The payment on {where} charges a custom price that was removed",
                                        "Guests cannot pay there. Pick a price for it under Configure, "
                                        + "or add the price back under Payment > Prices.",
                                        "custom-price-missing"));
                                }
                                else if (price.Amount <= 0)
                                {
                                    // A zero or negative custom amount is reported; any positive
                                    // amount passes without an upper-bound check here.
                                    problems.Add(new SavedValueProblem(true,
                                        $"The custom price '{price.DisplayName}' is $0.00",
                                        "The payment on " + where + " charges it, and a card reader "
                                        + "cannot be asked for nothing. Set it under Payment > Prices.",
                                        "custom-price-zero"));
                                }
                            }
                        }
                        else if (action.Price is null && action.Amount is { } fixedAmount
                                 && fixedAmount <= 0 && profile.PaymentOptions.Enabled)
                        {
                            // Only non-positive fixed amounts are flagged. A missing amount with
                            // no price rule and no id reaches no branch at all.
                            problems.Add(new SavedValueProblem(true,
                                $"The payment on {where} asks for $0.00",
                                "A card reader cannot be asked for nothing, so guests cannot pay. "
                                + "Set the amount under Configure.",
                                "value-price-zero"));
                        }
                        break;

                    case ActionType.SetPrintAmount:
                        // The catalog entry is found from the raw target, while CheckPrintAmount
                        // cleans the name itself for its own tests and messages.
                        CheckPrintAmount(profile, action, where, Find(action.Target),
                            pricedFrom, problems);
                        break;

                    case ActionType.SaveValue:
                        // The name is cleaned first, so a target that cleans down to blank counts
                        // as unnamed.
                        if (string.IsNullOrWhiteSpace(
                                SessionValueCatalog.CleanName(action.Target)))
                        {
                            problems.Add(new SavedValueProblem(false,
                                $"A \"Save a value\" on {where} has no name",
                                "It saves nothing. Give it a name under Configure, like prints "
                                + "or price.",
                                "value-save-unnamed"));
                        }
                        break;
                }
            }

            // A button that changes a value while this screen asks for a price from it.
            if (profile.PaymentOptions.Enabled)
            {
                // Only checked when payments are on, since a cancelled card request matters only
                // then.
                CheckChoicesWhileAsking(screen, screenName, problems);
            }
        }

        // A saved value named like a built-in (other than number or price) is shown in its
        // place everywhere that built-in is used.
        foreach (var known in catalog)
        {
            // Number and price are exempt, as are values the booth does not save itself.
            if (known.Name.Equals("number", StringComparison.OrdinalIgnoreCase) ||
                known.Name.Equals("price", StringComparison.OrdinalIgnoreCase)
                || !known.SavedByTheBooth)
            {
                continue;
            }

            // The match ignores case, so a value saved as "Date" would collide with a built-in
            // token "date".
            if (TextTokens.BuiltIn.Any(t => string.Equals(t.Token, known.Name,
                    StringComparison.OrdinalIgnoreCase)))
            {
                problems.Add(new SavedValueProblem(false,
                    $"A saved value is called '{known.Name}', the same as a built-in",
                    "Every {" + known.Name + "} on a screen or the strip shows the saved value "
                    + "instead. Rename it under Configure unless that is what you meant.",
                    "value-shadows-builtin"));
            }
        }

        // Screen findings come first in screen order, followed by any built-in-name collisions.
        return problems;
    }

    /// <summary>
    /// Reports a visible button that changes a value this screen's on-enter payment prices from,
    /// unless a later step on that button moves on or asks again.
    /// </summary>
    private static void CheckChoicesWhileAsking(Screen screen, string screenName,
        List<SavedValueProblem> problems)
    {
        // Only on-enter payments are read. Blank names are dropped, so the empty string the switch
        // below yields for unrelated actions can never match.
        var askedFrom = screen.OnEnterActions
            .Where(a => a.Type == ActionType.BeginPaymentSession && a.Price != null)
            .Select(a => SessionValueCatalog.CleanName(a.Price!.ValueName))
            .Where(n => n.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Without a priced on-enter payment there is nothing to cancel, so the screen is skipped.
        if (askedFrom.Count == 0)
        {
            return;
        }

        // Hidden hotspots are skipped.
        foreach (var hotspot in screen.Hotspots.Where(h => !h.Hidden))
        {
            var actions = hotspot.Actions;
            for (int index = 0; index < actions.Count; index++)
            {
                // Only number prompts and saved values change a value; any other step maps to the
                // empty string and is skipped.
                string changed = actions[index].Type switch
                {
                    ActionType.AskForNumber => SessionValueCatalog.CleanName(actions[index].Number?.SaveAs),
                    ActionType.SaveValue => SessionValueCatalog.CleanName(actions[index].Target),
                    _ => "",
                };
                if (!askedFrom.Contains(changed))
                {
                    continue;
                }

                // If any step that AlwaysAfter returns after this one goes to a screen, starts a
                // payment or returns to idle, the change is treated as handled.
                bool handledAfter = StepBlocks.AlwaysAfter(actions, index).Any(a =>
                    a.Type is ActionType.GoToScreen or ActionType.BeginPaymentSession
                        or ActionType.ReturnToIdle);
                if (handledAfter)
                {
                    continue;
                }

                var label = string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label;
                problems.Add(new SavedValueProblem(false,
                    $"'{label}' changes '{changed}' while '{screenName}' asks a price from it",
                    "Tapping it cancels the card request and nothing asks again. Add an \"Ask for "
                    + "payment\" after it on the same button, or put the choice on the screen before.",
                    "value-changed-while-asking"));
                // At most one finding per button: its first unhandled change.
                break;
            }
        }
    }

    /// <summary>
    /// Tests run in a fixed order. A blank name, an unknown value or a guest-typed value each
    /// report once and stop, so mode-specific checks only see values the booth saves with fixed
    /// options.
    /// </summary>
    private static void CheckPrice(PriceRule rule, string where, SessionValueInfo? known,
        List<SavedValueProblem> problems)
    {
        var name = SessionValueCatalog.CleanName(rule.ValueName);
        if (name.Length == 0)
        {
            problems.Add(new SavedValueProblem(true,
                $"The payment on {where} has no saved value to price from",
                "The booth refuses to charge, so guests cannot pay. Choose the value under "
                + "Configure, or give the payment an amount of its own.",
                "value-price-no-value"));
            return;
        }

        if (known is null)
        {
            problems.Add(new SavedValueProblem(true,
                $"The payment on {where} is priced from '{name}', which nothing saves",
                "The booth refuses to charge, so guests cannot pay. Give the buttons before it a "
                + "\"Save a value\" named " + name + ", or pick a value that is saved.",
                "value-price-unsaved"));
            return;
        }

        if (!known.CanPrice)
        {
            problems.Add(new SavedValueProblem(true,
                $"The payment on {where} is priced from '{name}', which guests type in",
                "The booth refuses to price from a typed answer, so guests cannot pay. Save '"
                + name + "' with a button, a number picker or a choice question instead.",
                "value-price-guest-typed"));
            return;
        }

        switch (rule.Mode)
        {
            case PriceMode.ChargeTheValue:
            {
                // Each known value is fed to Resolve through a lookup that ignores the name and
                // returns that value. Any value that yields no amount is listed, for example
                // "8,00" if Resolve cannot read it.
                var unreadable = known.KnownValues
                    .Where(v => !PriceRules.Resolve(rule, _ => v).Amount.HasValue)
                    .ToList();
                if (unreadable.Count > 0)
                {
                    problems.Add(new SavedValueProblem(true,
                        $"'{name}' is saved as {Quoted(unreadable)}, which {where} cannot charge",
                        "A guest who picks that cannot pay. Save amounts as plain numbers between "
                        + "$0.01 and $" + SessionValueNumbers.Money(MaxCharge)
                        + ", like 8.00, with no commas.",
                        "value-price-unreadable"));
                }
                break;
            }

            case PriceMode.PerUnit:
            {
                // A missing or non-positive unit price stops here, because every value would fail
                // the range check below for the same reason.
                if (rule.UnitPrice <= 0)
                {
                    problems.Add(new SavedValueProblem(true,
                        $"The payment on {where} charges per '{name}' with no unit price",
                        "The booth refuses to charge, so guests cannot pay. Set the price per unit "
                        + "under Configure.",
                        "value-price-no-unit"));
                    return;
                }

                // Same resolve-per-value test as charging the value, but the finding explains it
                // as a whole count times the unit price.
                var outOfRange = known.KnownValues
                    .Where(v => !PriceRules.Resolve(rule, _ => v).Amount.HasValue)
                    .ToList();
                if (outOfRange.Count > 0)
                {
                    problems.Add(new SavedValueProblem(true,
                        $"The payment on {where} cannot price '{name}' = {Quoted(outOfRange)}",
                        $"A guest who picks one cannot pay. Each has to be a whole number that comes "
                        + $"to between $0.01 and ${SessionValueNumbers.Money(MaxCharge)} at "
                        + $"${SessionValueNumbers.Money(rule.UnitPrice)} each.",
                        "value-price-per-unit-out-of-range"));
                }
                break;
            }

            case PriceMode.PriceList:
            {
                // Null rows are treated like an empty list.
                var rows = rule.Rows ?? new List<PriceRow>();
                if (rows.Count == 0)
                {
                    problems.Add(new SavedValueProblem(true,
                        $"The price list on {where} for '{name}' is empty",
                        "The booth refuses to charge, so guests cannot pay. Add a price for each "
                        + "value under Configure.",
                        "value-price-list-empty"));
                    return;
                }

                // The range is exclusive of zero and inclusive of MaxCharge, so 0.00 and 700.00
                // are reported while 655.35 is not.
                var badPrices = rows.Where(r => r.Price <= 0 || r.Price > MaxCharge).ToList();
                if (badPrices.Count > 0)
                {
                    problems.Add(new SavedValueProblem(true,
                        $"The price list on {where} has a price that cannot be charged",
                        $"{Quoted(badPrices.Select(r => r.Value))} is priced at "
                        + $"{string.Join(", ", badPrices.Select(r => "$" + SessionValueNumbers.Money(r.Price)))}"
                        + ", and a guest who picks it cannot pay. Set each price between $0.01 and "
                        + $"${SessionValueNumbers.Money(MaxCharge)} under Configure.",
                        "value-price-list-bad-price"));
                }

                // A row counts as a duplicate when FindRow, given its value, returns a different
                // row. If a value appears three times, two rows are listed. Blank values are
                // ignored.
                var duplicates = rows
                    .Where(r => !string.IsNullOrWhiteSpace(r.Value)
                                && !ReferenceEquals(PriceRules.FindRow(rows, r.Value), r))
                    .ToList();
                if (duplicates.Count > 0)
                {
                    problems.Add(new SavedValueProblem(false,
                        $"The price list on {where} lists {Quoted(duplicates.Select(r => r.Value))} more than once",
                        "Only the first row for a value is charged. Remove the other row under Configure.",
                        "value-price-list-duplicate"));
                }

                // Known values that FindRow cannot match are gaps, and a guest picking one would
                // have no price.
                var gaps = known.KnownValues.Where(v => PriceRules.FindRow(rows, v) == null).ToList();
                if (gaps.Count > 0)
                {
                    problems.Add(new SavedValueProblem(true,
                        $"The price list on {where} has no price for '{name}' = {Quoted(gaps)}",
                        "A guest who picks that cannot pay. Add a row for it under Configure.",
                        "value-price-list-gap"));
                }
                break;
            }

            default:
                // Any mode this switch does not list lands here.
                problems.Add(new SavedValueProblem(true,
                    $"The payment on {where} was priced by a newer version",
                    "This booth cannot work that price out and refuses to charge. Update GalnoRel, "
                    + "or set the price again under Configure.",
                    "value-price-newer"));
                break;
        }
    }

    /// <summary>
    /// Checks that a print-count action resolves to a whole count of at least one and stays within
    /// the copy limit. An over-limit finding blocks payment only when a payment prices from the
    /// same value.
    /// </summary>
    private static void CheckPrintAmount(Profile profile, BoothAction action, string where,
        SessionValueInfo? known, IReadOnlySet<string> priced, List<SavedValueProblem> problems)
    {
        var name = SessionValueCatalog.CleanName(action.Target);
        if (name.Length == 0)
        {
            // With no value name, the action's own Value must parse as a whole number of at least
            // 1, so "0", "-2" and "two" are all reported.
            if (!SessionValueNumbers.TryParseWhole(action.Value, out int fixedCount) || fixedCount < 1)
            {
                problems.Add(new SavedValueProblem(false,
                    $"The \"Set print amount\" on {where} is not a whole number",
                    "It changes nothing, so the usual number prints. Give it a whole number, or "
                    + "pick a saved value.",
                    "value-print-amount-not-whole"));
            }
            return;
        }

        if (known is null)
        {
            problems.Add(new SavedValueProblem(false,
                $"The \"Set print amount\" on {where} reads '{name}', which nothing saves",
                "The usual number prints instead. Give the buttons before it a \"Save a value\" named "
                + name + ".",
                "value-print-amount-unsaved"));
            return;
        }

        if (!known.CanPrice)
        {
            problems.Add(new SavedValueProblem(false,
                $"The \"Set print amount\" on {where} reads '{name}', which guests type in",
                "The booth never prints a number a guest typed, so the usual number prints. Save it "
                + "with a button, a number picker or a choice question.",
                "value-print-amount-guest-typed"));
            return;
        }

        // Zero and negative counts are listed along with unparsable ones.
        var notWhole = known.KnownValues
            .Where(v => !SessionValueNumbers.TryParseWhole(v, out int count) || count < 1)
            .ToList();
        if (notWhole.Count > 0)
        {
            problems.Add(new SavedValueProblem(false,
                $"'{name}' is saved as {Quoted(notWhole)}, which is not a whole number of prints",
                "A guest who picks that gets the usual number of prints. Save whole numbers like "
                + "2, 4 or 6.",
                "value-print-amount-unreadable"));
        }

        // The limit is at least 1, even if MaxCopies is zero or negative.
        int cap = Math.Max(1, profile.PrintOptions.MaxCopies);
        var strip = profile.StripLayout;
        // Strips are packed several to a sheet only when counting strips with the strip layout on;
        // otherwise one count is one sheet.
        int perSheet = action.PrintUnit == PrintCountUnit.Sheets || !strip.Enabled
            ? 1
            : Math.Max(1, strip.StripsPerSheet);
        // Ceiling division gives the sheets needed. Count 5 with 2 strips per sheet gives (5+1)/2
        // = 3 sheets, which exceeds a limit of 2, so "5" is listed.
        var overCap = known.KnownValues
            .Where(v => SessionValueNumbers.TryParseWhole(v, out int count) && count > 0
                        && (count + perSheet - 1) / perSheet > cap)
            .ToList();
        if (overCap.Count > 0)
        {
            // A value that some payment prices from makes this finding block payment, because the
            // guest pays for more than prints.
            bool paidFor = priced.Contains(name);
            // Chooses singular or plural, giving "1 sheet" or "3 sheets".
            var sheets = $"{cap} sheet{(cap == 1 ? "" : "s")}";
            problems.Add(new SavedValueProblem(paidFor,
                $"'{name}' = {Quoted(overCap)} is over \"Maximum copies allowed\" ({cap})",
                paidFor
                    ? $"A guest who pays for that gets {sheets}. Raise \"Maximum copies allowed\" under Printers, or offer less."
                    : $"A guest who picks that gets {sheets}. Raise \"Maximum copies allowed\" under Printers to offer more.",
                "value-print-amount-over-cap"));
        }
    }

    /// <summary>
    /// Wraps each value in double quotes and joins with ", ", so 2 and x become "2", "x". Empty
    /// input gives an empty string.
    /// </summary>
    private static string Quoted(IEnumerable<string> values) =>
        string.Join(", ", values.Select(v => "\"" + v + "\""));
}
