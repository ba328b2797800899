namespace GalnoRel.Core.Models;

/// <summary>
/// What a payment action charges: the price that was resolved, whether it resolved at all, and where the number came
/// from.
/// </summary>
/// <param name="Amount">The resolved price, or null when <see cref="Problem"/> says why there is none.</param>
/// <param name="Price">The same price with a digital-only visit's digital price in its place, unless a custom price was picked.</param>
/// <param name="Problem">Why a price could not be worked out, worded for whoever built the action.</param>
/// <param name="PricedFrom">The name of the capture value a formula read its base from, or null when no formula did.</param>
public sealed record PaymentQuote(
    decimal? Amount,
    decimal? Price,
    string? Problem,
    string? PricedFrom);

/// <summary>
/// Works out what the booth would charge, so a screen can show it before the guest has typed any details.
/// </summary>
public static class PaymentQuotes
{
    /// <summary>
    /// With prints off, every mode but Closed reads as DigitalOnly. With prints on, the scheduled mode
    /// is kept.
    /// </summary>
    public static BoothMode Effective(Profile profile, BoothMode scheduled) =>
        profile.PrintOptions.Enabled
            ? scheduled
            : scheduled == BoothMode.Closed ? BoothMode.Closed : BoothMode.DigitalOnly;

    /// <summary>
    /// What <paramref name="action"/> would charge in this booth's current state. <paramref name="mode"/> is the
    /// scheduled mode, which counts as digital-only while prints are off; <paramref name="laterPayment"/> is for a
    /// payment that settles after printing. <paramref name="valueOf"/> answers for a value named on a custom price.
    /// </summary>
    public static PaymentQuote For(BoothAction action, Profile profile, BoothMode mode, bool laterPayment, SessionKind kind, Func<string, string?> valueOf)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(profile);
        var effective = Effective(profile, mode);
        decimal? amount;
        string? problem = null;
        string? pricedFrom = null;
        // A formula price wins over a picked custom price, which wins over a flat amount.
        if (action.Price is { } price)
        {
            // A digital price is ignored here even when set. The quote stays empty and carries a
            // problem.
            if (laterPayment && effective == BoothMode.DigitalOnly)
            {
                amount = null;
                problem = "This visit is digital-only, and an extra priced from '" + SessionValueCatalog.CleanName(price.ValueName) +
                    "' could be charging for prints that never come. Give that button an amount of its own.";
            }
            else if (effective == BoothMode.DigitalOnly)
            {
                // The digital price stands in and valueOf is never asked, so pricedFrom stays
                // null.
                amount = profile.Activity.DigitalPrice;
                if (!amount.HasValue)
                {
                    problem = "Prints are off right now and its price is worked out from '" + SessionValueCatalog.CleanName(price.ValueName) + "', which would charge for prints that never come. Set a \"Digital session price\" under Bookings.";
                }
            }
            else
            {
                // Only a formula that actually ran records where its base came from.
                var resolved = PriceRules.Resolve(price, valueOf);
                amount = resolved.Amount;
                problem = resolved.Problem;
                pricedFrom = SessionValueCatalog.CleanName(price.ValueName);
            }
        }
        else if (action.PriceId is { } priceId)
        {
            var custom = profile.PaymentOptions.FindCustomPrice(priceId);
            // A custom price of zero or less counts as no price.
            amount = custom is { Amount: > 0 } ? custom.Amount : null;
            // Problems are checked in this order, so an empty id reports "not picked" whatever the
            // lookup found.
            if (priceId.Length == 0)
            {
                problem = "No custom price is picked for it. Pick one under Configure.";
            }
            else if (custom is null)
            {
                problem = "Its custom price is no longer on the Payment page. Pick a price for it under Configure.";
            }
            else if (!amount.HasValue)
            {
                problem = "The custom price '" + custom.DisplayName + "' is $0.00. Set it under Payment > Prices.";
            }
        }
        else
        {
            // The action's own amount wins over the profile's price for the capture mode.
            amount = action.Amount ?? profile.PaymentOptions.PriceFor(kind);
        }
        // A digital visit has no prints to charge for. Unless a custom price is picked, a resolved price is swapped
        // for the digital price when there is one.
        decimal? quoted = (amount.HasValue && !laterPayment && action.PriceId is null && effective == BoothMode.DigitalOnly)
            ? profile.Activity.DigitalPrice ?? amount : amount;
        // Amount and Price differ only on a digital-only visit paid now without a custom price.
        // For example, amount 12 with digital price 5 gives Price 5 while Amount stays 12. With no
        // digital price, Price is 12.
        return new PaymentQuote(amount, quoted, problem, pricedFrom);
    }

    /// <summary>
    /// Every payment action <paramref name="screen"/> runs from its enter actions, visible hotspots, keys, and form
    /// submit, with the capture mode an earlier action in the same list picked. A mode that cannot be picked ends
    /// that list.
    /// </summary>
    public static IEnumerable<(BoothAction Ask, SessionKind? Kind)> AsksOn(Screen screen, Profile profile)
    {
        // This is an iterator, so these checks run when enumeration starts, not at the call.
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(profile);
        // The lists are scanned in this order: enter actions, visible hotspots, keys, then form
        // submit.
        var owners = new List<IEnumerable<BoothAction>> { screen.OnEnterActions };
        owners.AddRange(screen.Hotspots.Where(h => !h.Hidden).Select(h => h.Actions));
        owners.AddRange(screen.Keybinds.Select(k => k.Actions));
        if (screen.Form is { } form)
        {
            owners.Add(form.OnSubmitActions);
        }
        foreach (var owned in owners)
        {
            // The capture mode resets for each list, so a pick in one list never carries into
            // another.
            SessionKind? kind = null;
            foreach (var action in owned)
            {
                if (action.Type == ActionType.SelectCaptureMode)
                {
                    // Parsing is case-insensitive, and numeric strings parse too. An unknown or
                    // disabled mode stops this list, so payments after it are not returned.
                    if (!Enum.TryParse<SessionKind>(action.Target, true, out var parsed) || !profile.CaptureModes.Resolve(parsed, profile.Session).Enabled)
                    {
                        break;
                    }
                    kind = parsed;
                }
                else if (action.Type == ActionType.BeginPaymentSession)
                {
                    yield return (action, kind);
                }
            }
        }
    }

    /// <summary>
    /// The payment actions a guest can reach from <paramref name="screen"/>, each with the capture mode picked before
    /// it. The screen's own first, then the screens its buttons lead to, up to eight hops out; the first hop that
    /// holds any is the answer.
    ///
    /// Hidden screens past the first are left out. With <paramref name="nothingPrints"/> on, print-only screens are
    /// left out too and a screen's digital counterpart stands in for it.
    /// </summary>
    /// <remarks>
    /// <paramref name="ruleSkipsTo"/> reports where a rule-skipped screen hands forward to instead of the id it was
    /// opened at, so a payment linked at the screen the rule runs through is the one the guest is on. With the default
    /// null, a transition is a transition.
    /// </remarks>
    public static IReadOnlyList<(BoothAction Ask, SessionKind? Kind)> AsksFrom(Profile profile, Screen screen, bool nothingPrints, Func<Screen, string?>? ruleSkipsTo = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);
        // The start screen is marked seen so a link back to it is not followed.
        var seen = new HashSet<string>(StringComparer.Ordinal) { screen.Id };
        var level = new List<Screen> { screen };
        // Eight levels are checked with the start screen as the first, so the farthest screens
        // examined are seven transitions away.
        for (var hop = 0; hop < 8 && level.Count > 0; hop++)
        {
            // The start screen counts even when it is hidden or print-only.
            var asks = level.Where(s => hop == 0 || (!s.Hidden && !(nothingPrints && s.PrintOnly)))
                .SelectMany(s => AsksOn(s, profile)).ToList();
            if (asks.Count > 0)
            {
                // The nearest level with any payment wins, and farther levels are never looked at.
                return asks;
            }
            // With nothingPrints off, a link to a screen's own digital counterpart is skipped.
            // With it on, each reached screen is replaced by its counterpart when that id
            // resolves. Ids already seen or not found are dropped.
            level = [.. level.SelectMany(s => ScreenGraph.NextScreensAGuestCanReach(s)
                    .Where(id => nothingPrints || !string.Equals(id, s.DigitalScreenId, StringComparison.Ordinal)))
                .Where(seen.Add).Select(profile.FindScreen).OfType<Screen>()
                .Select(s => nothingPrints && s.DigitalScreenId is { } digitalId
                    && !string.Equals(digitalId, s.Id, StringComparison.Ordinal)
                    ? profile.FindScreen(digitalId) ?? s : s)
                .Select(s =>
                {
                    // At most four forwards are followed. The chain stops at a missing id or at
                    // one pointing back to the same screen, so a cycle cannot spin forever.
                    for (var guard = 0; guard < 4 && ruleSkipsTo?.Invoke(s) is { } forward && profile.FindScreen(forward) is { } next && !ReferenceEquals(next, s); guard++)
                    {
                        s = next;
                    }
                    return s;
                })
                .DistinctBy(s => s.Id)];
            // Ids after substitution and forwarding are marked too, so later levels do not come
            // back to them.
            foreach (var reached in level)
            {
                seen.Add(reached.Id);
            }
        }
        return [];
    }

    /// <summary>
    /// What the payments reachable from <paramref name="screen"/> charge: the lowest and highest of the prices they
    /// would take, one amount when they all agree. Empty when payment is off or no price can be worked out.
    /// </summary>
    /// <remarks>
    /// <paramref name="adjust"/> reformats every price before the lowest and highest are taken, so they travel
    /// together: a screen that floors its price at one dollar quotes "$1-$7", never "$0.25-$7".
    /// </remarks>
    public static string ScreenPriceText(Screen screen, Profile profile, BoothMode mode, bool laterPayment, SessionKind? picked, Func<string, string?> valueOf, Func<Screen, string?>? ruleSkipsTo = null, Func<BoothAction, decimal, decimal>? adjust = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (!profile.PaymentOptions.Enabled)
        {
            return "";
        }
        // && binds before ||, so the visit counts as digital when the effective mode is
        // digital-only or the picked capture mode is video.
        var digital = Effective(profile, mode) == BoothMode.DigitalOnly || picked is { } chose && CaptureModes.IsVideo(chose);
        var modeDefault = profile.CaptureModes.EffectiveDefaultFor(profile.Session);
        var amounts = new List<decimal>();
        IReadOnlyList<SessionValueInfo>? known = null;
        foreach (var (ask, asked) in AsksFrom(profile, screen, digital, ruleSkipsTo))
        {
            // The mode picked on the path wins, then the one passed in, then the profile's
            // default.
            var kind = asked ?? picked ?? modeDefault;
            // When nothing fixes the mode and the action has neither its own amount nor a formula,
            // every enabled mode is quoted. For example, photo at 10 and video at 15 give a range
            // from 10 to 15.
            var reached = asked is not null || picked is not null || ask.Amount is not null || ask.Price is not null ? [kind] : OfferedKinds(profile, modeDefault);
            var quoted = reached.Select(k => For(ask, profile, mode, laterPayment, k, valueOf).Price)
                .OfType<decimal>().Select(p => adjust?.Invoke(ask, p) ?? p).ToList();
            if (quoted.Count > 0)
            {
                amounts.AddRange(quoted);
            }
            else if (ask.Price is { } rule)
            {
                // The catalog is built once per call, and only when needed.
                known ??= SessionValueCatalog.For(profile);
                var named = SessionValueCatalog.CleanName(rule.ValueName);
                // An unknown name, or one with no known values, adds nothing.
                foreach (var value in SessionValueCatalog.Find(known, named)?.KnownValues ?? [])
                {
                    if (For(ask, profile, mode, laterPayment, kind, key => SessionValueCatalog.CleanName(key) == named ? value : valueOf(key)).Price is { } charge)
                    {
                        amounts.Add(adjust?.Invoke(ask, charge) ?? charge);
                    }
                }
            }
        }
        if (amounts.Count == 0)
        {
            return "";
        }
        var low = amounts.Min();
        var high = amounts.Max();
        return low == high ? SessionValueNumbers.Money(low) : SessionValueNumbers.Money(low) + "-" + SessionValueNumbers.Money(high);
    }

    private static SessionKind[] OfferedKinds(Profile profile, SessionKind fallback)
    {
        var offered = Enum.GetValues<SessionKind>().Where(k => profile.CaptureModes.Resolve(k, profile.Session).Enabled).ToArray();
        // With no mode enabled, only the fallback is quoted.
        return offered.Length == 0 ? [fallback] : offered;
    }
}
