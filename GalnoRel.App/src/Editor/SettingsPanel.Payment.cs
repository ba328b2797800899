/*
 * Builds the payment cards of the settings panel: a price per session kind, a list of named custom
 * prices, the text and colors of the card-waiting overlay, reader and charging timing, and which
 * delivery buttons show. Each Build method reads _profile, mostly its PaymentOptions and Screens,
 * adds controls through the shared AddCard, AddGrid and field helpers, and writes edits straight
 * back into the profile through setter callbacks. The custom price rows and their add and remove
 * buttons change the CustomPrices list themselves and raise ProfileEdited after each change.
 * Screen actions are scanned to word hints and to warn before a custom price still in use is
 * removed.
 */
using System.Windows;
using System.Windows.Controls;

using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel
{
    private void BuildPrices()
    {
        var options = _profile.PaymentOptions;
        var p = AddCard("Prices", "What each kind of session costs. A button that asks for payment charges the price of the kind the guest picked. A button with its own amount under Configure, a custom price below, or a price from a value the guest chose, wins.");
        var g = AddGrid(p);
        foreach (var kind in CaptureModes.AllKinds)
        {
            // The resolved mode is used only to change the unit text when the kind is turned off,
            // and the field stays editable either way.
            var mode = _profile.CaptureModes.Resolve(kind, _profile.Session);
            var label = _profile.CaptureModes.LabelOf(kind);
            // A kind with no price shows as 0.
            AddDoubleField(g, label + " session", (double)(options.PriceFor(kind) ?? 0m),
                v =>
                {
                    // Zero or a negative entry removes the kind from Prices instead of storing a
                    // non-positive price.
                    if (v <= 0) options.Prices.Remove(kind);
                    else options.Prices[kind] = (decimal)v;
                }, null,
                (mode.Enabled ? "dollars (0 = free)" : "dollars (0 = free)  ·  this kind is turned off under Session"),
                ProfileLimits.Price);
        }
        // A screen already has a button that takes payment. Say so, and say the
        // configured prices only fill buttons that did not name an amount.
        bool charging = _profile.Screens
            .SelectMany(sc => sc.Hotspots.Where(h => !h.Hidden).SelectMany(h => h.Actions))
            .Concat(_profile.Screens.SelectMany(sc => sc.OnEnterActions))
            .Any(a => a.Type == ActionType.BeginPaymentSession);
        // The check covers actions on hotspots that are not hidden and screen entry actions only,
        // not keybinds or form submits.
        AddHint(g, charging
            ? "A screen already asks for payment. Buttons with their own amount, a custom price, or a price from a saved value keep it. The rest use these prices."
            : "No screen asks for payment yet. Give a button an \"Ask for payment\" action under Configure to charge these prices.");
    }

    private void BuildCustomPrices()
    {
        var options = _profile.PaymentOptions;
        var p = AddCard("Custom prices", "Prices for things other than a session, like a reprint or an extra copy. Name one and give it a price, then pick it on an \"Ask for payment\" step under Configure.");
        var list = new StackPanel();
        // Rows are built from a copy of the list.
        foreach (var price in options.CustomPrices.ToList()) list.Children.Add(CustomPriceRow(price, list));
        p.Children.Add(list);
        var add = new Button { Content = "Add a custom price", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        add.Click += (_, _) =>
        {
            // NextId is given both the existing prices and the ids the profile refers to. The
            // first new price is named "Reprint", and after that it is numbered by count: with two
            // prices already present, one showing as "Reprint", the new one is "Price 3". The
            // check uses DisplayName, not Name.
            var custom = new CustomPrice
            {
                Id = CustomPrice.NextId(options.CustomPrices, CustomPrice.ReferencedBy(_profile)),
                Name = options.CustomPrices.Any(c => c.DisplayName == "Reprint") ? $"Price {options.CustomPrices.Count + 1}" : "Reprint",
                Amount = 0m,
            };
            // The price is added to the model before its row is built, so edits in the row change
            // the stored object.
            options.CustomPrices.Add(custom);
            var row = CustomPriceRow(custom, list);
            list.Children.Add(row);
            ProfileEdited?.Invoke(this, EventArgs.Empty);
        };
        p.Children.Add(add);
        AddHint(p, "Renaming one keeps every step that charges it. The monitor page can change these prices too.");
    }

    /// <summary>The screens whose button charges this price, for the delete prompt.</summary>
    private List<string> StepsCharging(CustomPrice price)
    {
        // A screen's name, or its Id when the name is blank, is added at most once. This happens
        // when any entry action, any hotspot action (hidden hotspots included), any screen keybind
        // or the form's submit actions begin a payment with this price's Id. An empty result means
        // the remove button deletes without asking.
        var steps = new List<string>();
        foreach (var screen in _profile.Screens)
        {
            var actions = new List<IEnumerable<BoothAction>> { screen.OnEnterActions };
            actions.AddRange(screen.Hotspots.Select(h => h.Actions));
            actions.AddRange(screen.Keybinds.Select(k => k.Actions));
            if (screen.Form is { } form) actions.Add(form.OnSubmitActions);
            var name = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
            if (actions.SelectMany(a => a).Any(a => a.Type == ActionType.BeginPaymentSession && a.PriceId == price.Id)) steps.Add(name);
        }
        // Profile-wide keybinds add one generic entry rather than one per screen.
        if (_profile.Keybinds.SelectMany(k => k.Actions).Any(a => a.Type == ActionType.BeginPaymentSession && a.PriceId == price.Id))
            steps.Add("a key for every screen");
        return steps;
    }

    /// <summary>
    /// Builds one editable row bound directly to price, with a name box, an amount box, a remove
    /// button and a note from ProfileLimits.PriceText. The row removes itself from list when the
    /// price is deleted.
    /// </summary>
    private FrameworkElement CustomPriceRow(CustomPrice price, Panel list)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        var name = new TextBox { Text = price.Name, Width = 200, VerticalAlignment = VerticalAlignment.Center, MaxLength = 40 };
        System.Windows.Automation.AutomationProperties.SetName(name, "Custom price name");
        // The trimmed name is stored, while the box keeps what was typed.
        name.TextChanged += (_, _) => { price.Name = name.Text.Trim(); ProfileEdited?.Invoke(this, EventArgs.Empty); };
        row.Children.Add(name);
        row.Children.Add(new TextBlock { Text = "$", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0) });
        // An amount of zero shows as an empty box rather than "0.00".
        var amount = new TextBox { Text = price.Amount > 0 ? price.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "", Width = 80, VerticalAlignment = VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetName(amount, "Custom price amount");
        var note = new TextBlock { Style = (Style)ThemeResources.Res(this, "Text.Hint"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

        void Apply()
        {
            // Text that does not parse under the invariant culture, or that is negative, stores 0
            // without rewriting the box while the user types. For example, "abc" stores 0 and
            // "3.5" stores 3.5.
            if (!decimal.TryParse(amount.Text, System.Globalization.CultureInfo.InvariantCulture, out var v) || v < 0) v = 0;
            price.Amount = v;
            note.Text = ProfileLimits.PriceText(price);
            ProfileEdited?.Invoke(this, EventArgs.Empty);
        }

        amount.TextChanged += (_, _) => Apply();
        // On leaving the box the text is rewritten to two decimals, so "3.5" becomes "3.50" and
        // "abc" becomes empty, and then Apply runs again.
        amount.LostFocus += (_, _) => { amount.Text = price.Amount > 0 ? price.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : ""; Apply(); };
        row.Children.Add(amount);
        var remove = new Button { Content = "Remove", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        remove.Click += (_, _) =>
        {
            var charging = StepsCharging(price);
            // The prompt appears only when some step charges this price, and any answer but Yes
            // keeps it.
            if (charging.Count > 0 && MessageBox.Show(Window.GetWindow(this), $"{string.Join(", ", charging)} charge this price.\nRemove it anyway? Those steps will charge nothing.", "Custom prices", MessageBoxButton.YesNo, MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
            _profile.PaymentOptions.CustomPrices.Remove(price);
            list.Children.Remove(row);
            ProfileEdited?.Invoke(this, EventArgs.Empty);
        };
        row.Children.Add(remove);
        row.Children.Add(note);
        // Runs once so the note is filled at build time, which also raises ProfileEdited.
        Apply();
        return row;
    }

    private void BuildWaitingPanel()
    {
        var options = _profile.PaymentOptions;
        var g = AddGrid(AddCard("While the reader waits", "What the guest sees between tapping a priced button and the card being read."));
        AddCheckField(g, "Cover the screen with a \"tap your card\" panel", options.ShowWaitingOverlay, v => options.ShowWaitingOverlay = v,
            "Off: the screen stays as it is while the reader waits. Use that for a design that already says \"tap your card\".");
        // The preview colors are the values read when the panel is built.
        AddStyledTextField(g, "Headline", options.WaitingHeadline, v => options.WaitingHeadline = v,
            "{price} is the amount asked for, like 8.00. A value a button saved works too: \"Tap to pay ${price} for {prints} prints\".",
            options.WaitingBackground, options.WaitingTextColor);
        AddStyledTextField(g, "Second line", options.WaitingDetail, v => options.WaitingDetail = v, null,
            options.WaitingBackground, options.WaitingTextColor);
        AddColorField(g, "Panel color", options.WaitingBackground, v => options.WaitingBackground = v,
            "Part-transparent keeps the design showing through. Set the opacity in the picker.", true);
        AddColorField(g, "Text color", options.WaitingTextColor, v => options.WaitingTextColor = v, null, false);
    }

    private void BuildPaymentBehaviour()
    {
        const int minimum = PaymentSettings.MinimumTapTimeoutSeconds;
        var options = _profile.PaymentOptions;
        var p = AddCard("Taking payment", "When the guest is charged, and how long the reader is live.");
        var g = AddGrid(p);
        // Any value other than WheneverTheBoothIsRunning shows the first choice. The setter
        // compares the chosen string exactly, so the labels here must match the array.
        AddComboField(g, "Card reader is live", new[] { "Only while a screen is asking for payment", "Whenever the booth is running" },
            options.ReaderAvailable == ReaderAvailability.WheneverTheBoothIsRunning ? "Whenever the booth is running" : "Only while a screen is asking for payment",
            v => options.ReaderAvailable = v == "Whenever the booth is running" ? ReaderAvailability.WheneverTheBoothIsRunning : ReaderAvailability.OnlyWhileAskingForPayment,
            "Only while asking: the terminal shows \"out of order\" except while a screen asks for money, so nothing invites a tap the booth cannot honor. Waking the bus takes a few seconds each time. Whenever running: taps register instantly, but the reader looks available on every screen, and stays that way if the booth stops.");
        g = AddGrid(AddAdvanced(p));
        AddComboField(g, "Charge the card", new[] { "When the session finishes", "As soon as the card is approved" },
            options.ChargeOn == ChargeMoment.AsSoonAsItIsApproved ? "As soon as the card is approved" : "When the session finishes",
            v => options.ChargeOn = v == "As soon as the card is approved" ? ChargeMoment.AsSoonAsItIsApproved : ChargeMoment.WhenTheSessionFinishes,
            "At the end: a session that fails part way costs the guest nothing and needs no refund. On approval: the money is taken before the photos, so nobody gets a free strip, but a failure afterwards is refunded by hand. On approval also clears the terminal's own \"select a product\" prompt about a second after the tap. At the end leaves it up until the hold below runs out.");
        // Zero or a negative value stores 0, meaning no timeout. A positive value below the
        // minimum is raised to it, so entering -3 stores 0.
        AddIntField(g, "Give up waiting for a card after", options.TapTimeoutSeconds,
            v => options.TapTimeoutSeconds = v <= 0 ? 0 : Math.Max(minimum, v),
            $"Clears a payment request nobody answered, so the terminal stops asking passers-by for money. Zero waits forever, which suits a booth whose paywall is its idle screen. At least {minimum} s: a card reader authorizes online after the tap, and a refused guest taps again.",
            "s (0 = never)", ProfileLimits.TapTimeoutSeconds, null, true);
        // The stored value can still sit between 1 and the minimum when it was set without this
        // field's setter. The hint reflects the value at build time.
        var timeout = options.TapTimeoutSeconds;
        if (timeout > 0 && timeout < minimum)
            AddHint(g, $"Set to {options.TapTimeoutSeconds} s. The booth raises it to the {minimum} s minimum.");
        if (options.ChargeOn == ChargeMoment.WhenTheSessionFinishes)
        {
            // This field exists only when charging waits for the session to finish.
            AddIntField(g, "Charge a held sale after at most", options.SaleHoldSeconds, v => options.SaleHoldSeconds = v,
                "A terminal holds an approved sale only so long. A Nayax ships set to 40 s (its \"Vend Result Timeout\"). The booth charges at this many seconds whether or not the session has finished. To charge on the Done button instead, raise the reader's own timeout first (Nayax Core, the machine's MDB attributes), then set this a few seconds below it.",
                "s", ProfileLimits.SaleHoldSeconds, null, true);
            // 35 leaves a five second margin under the 40 s default. For example, 38 warns that
            // the reader's timeout must be above 43 s.
            AddHint(g, options.SaleHoldSeconds > 35
                ? $"Longer than a Nayax's default 40 s hold. Only safe if the reader's own vend timeout is above {options.SaleHoldSeconds + 5} s."
                : "Within a Nayax's default 40 s hold. A longer session is charged before it ends.");
        }
        if (options.ChargeOn == ChargeMoment.AsSoonAsItIsApproved)
            AddNotice(g, Muted, "Confirm Vend no longer charges the card.",
                "The charge happens the moment the reader approves. Any Confirm Vend action on a later screen is harmless. The card is charged once per session.");
    }

    /// <summary>
    /// Yields one entry per hotspot for each distinct channel its delivery actions name, ignoring
    /// case and skipping empty targets. Hidden hotspots are included, so a button unchecked below
    /// stays in the list. A non-null channel keeps only matches, ignoring case.
    /// </summary>
    private IEnumerable<(Screen Screen, Hotspot Hotspot, string Channel)> DeliveryButtonsFor(string? channel = null) =>
        _profile.Screens
            .SelectMany(sc => sc.Hotspots.Select(h => (sc, h)))
            .SelectMany(x => x.h.Actions
                .Where(a => a.Type == ActionType.TriggerDelivery && !string.IsNullOrEmpty(a.Target))
                .Select(a => a.Target)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(c => (x.sc, x.h, c)))
            .Where(x => channel == null || string.Equals(x.c, channel, StringComparison.OrdinalIgnoreCase));

    private void BuildDeliveryButtons()
    {
        var buttons = DeliveryButtonsFor().ToList();
        // No card is added when no hotspot triggers a delivery.
        if (buttons.Count == 0) return;
        var p = AddCard("Delivery buttons", "The buttons guests tap to get their photos, and the channel each one uses. The booth hides a button whose channel is not set up. Uncheck one to keep it hidden even when the channel exists.");
        // Providers are compared ignoring case, matching the channel grouping above.
        var configured = _profile.DeliveryChannels.Select(c => c.Provider).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (screen, hotspot, channel) in buttons)
        {
            var label = string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label;
            var screenName = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
            bool live = configured.Contains(channel);
            // The checkbox is the inverse of Hidden. A hotspot naming two channels gets two
            // checkboxes that set the same flag.
            AddCheckField(p, $"Show '{label}' on '{screenName}'  ·  sends by {DeliveryLabel(channel)}", !hotspot.Hidden, v => hotspot.Hidden = !v,
                live
                    ? "Guests see this button. Its channel is set up."
                    : "No " + DeliveryLabel(channel) + " channel is set up, so the booth hides this button whether it is checked or not. Add the channel above to bring it back.");
        }
    }

    /// <summary>
    /// Falls back to the provider string itself when the matched entry's Label is null.
    /// </summary>
    private static string DeliveryLabel(string provider) =>
        DeliveryProviders.FirstOrDefault(p => string.Equals(p.Provider, provider, StringComparison.OrdinalIgnoreCase)).Label ?? provider;
}
