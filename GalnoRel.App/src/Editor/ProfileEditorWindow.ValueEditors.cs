/*
 * Builds the WPF controls that edit a booth action's value-related settings: naming and saving a
 * value, inserting a {name} placeholder into text, setting how many prints a step takes, and
 * choosing where a payment screen's amount comes from. Each builder first fills its controls from
 * the BoothAction's current fields. It then attaches change handlers that write the new choice
 * back to that same action and call MarkEdited. Most handlers write only once IsLoaded is true, so
 * filling the controls at build time does not count as an edit. The payment editor clears and
 * rebuilds an inner panel through the Render helpers whenever its source changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Payment;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaDrawing = System.Windows.Media.Drawing;
using MediaFontFamily = System.Windows.Media.FontFamily;
namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    #region Value wiring shared across the action editors

    /// <summary>
    /// The place a step's "name" goes: an editable pick list of the names the
    /// visit saves values under. The note under it says what the typed name
    /// is saved as.
    /// </summary>
    private FrameworkElement ValueNamePicker(string? current,
        IEnumerable<string> offered, Action<string?> onChange,
        string hintWhenBlank)
    {
        var wrap = new StackPanel();
        ComboBox combo = new()
        {
            IsEditable = true,
            IsTextSearchEnabled = false,
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Names differing only in case are listed once, with the first spelling kept, so a name
        // saved as Prints and prints shows a single entry.
        foreach (var name in offered.Distinct(StringComparer.OrdinalIgnoreCase))
            combo.Items.Add(name);
        // The text is set before the TextChanged handler is attached, so showing the current name
        // does not call onChange.
        combo.Text = current ?? "";
        AutomationProperties.SetName(combo, "Value name");
        wrap.Children.Add(combo);
        var saved = Note("");
        void refresh()
        {
            // The note is based on the cleaned name, but onChange below receives the raw combo
            // text, so cleaning the stored name is left to whoever reads it.
            var clean = SessionValueCatalog.CleanName(combo.Text);
            // A name that cleans to nothing shows the caller's hint; any other name shows the
            // braces form that texts can use.
            saved.Text = clean.Length == 0
                ? hintWhenBlank
                : "Saved as {" + clean + "}, so other steps and texts can use it too.";
        }
        refresh();
        wrap.Children.Add(saved);
        // TextChanged is caught from the combo's inner editable text box, so it fires on each
        // keystroke and not only when a list item is picked.
        combo.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler((_, _) => {
                refresh();
                // Unlike the other editors here, this path does not check IsLoaded, so every text
                // change reaches the caller straight away.
                onChange(combo.Text);
            }));
        return wrap;
    }

    /// <summary>
    /// A "pick a value" list for a place that takes filled-in text: choosing
    /// one drops {name} into the text, so nobody has to remember the names.
    /// </summary>
    private FrameworkElement BuildInsertValuePicker(StyledTextBox target)
    {
        var combo = new ComboBox
        {
            Width = 240,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // The disabled first row acts as a resting prompt; the handler resets to it after each
        // insert, so picking the same value twice still raises SelectionChanged.
        combo.Items.Add(new ComboBoxItem { Content = "Insert a value…", Tag = null, IsEnabled = false });
        // Without a loaded profile the list holds only the prompt row.
        if (_profile is not null)
            foreach (var (name, detail) in TextTokens.Available(_profile, PluginGates.JalleDor))
                combo.Items.Add(new ComboBoxItem { Content = "{" + name + "}", Tag = name, ToolTip = detail });
        combo.SelectedIndex = 0;
        AutomationProperties.SetName(combo, "Insert a value");
        combo.SelectionChanged += (_, _) =>
        {
            // The prompt row has a null Tag, so resetting the selection to it re-enters this
            // handler and returns here without inserting anything.
            if (combo.SelectedItem is not ComboBoxItem { Tag: string name }) return;
            // Goes in where the caret is, or at the end when the box was never clicked, and never
            // over what the user had selected.
            target.Insert("{" + name + "}");
            combo.SelectedIndex = 0;
            target.Focus();
        };
        return combo;
    }

    /// <summary>
    /// Save a value under a name ("prints", "price") that later picks, texts
    /// and pay screens can use: a name, and a typed number or a placeholder
    /// from earlier picks.
    /// </summary>
    private FrameworkElement BuildSaveValueEditor(BoothAction action)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(Label("Save under the name"));
        // Suggestions are every name the value catalog knows; whatever the user types, listed or
        // not, is stored in action.Target.
        panel.Children.Add(ValueNamePicker(action.Target,
            ValueCatalog().Select(v => v.Name),
            v => { action.Target = v; MarkEdited(); },
            "Give it a name, like prints or price. Without one it saves nothing."));
        panel.Children.Add(Label("The value"));
        var value = new TextBox
        {
            Text = action.Value ?? "",
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(value, "Value to save");
        panel.Children.Add(value);
        var valueNote = Note("");
        void refresh()
        {
            // The note checks only the trimmed text; action.Value keeps the text exactly as typed,
            // spaces included.
            var c = value.Text.Trim();
            // Text wrapped in braces counts as a placeholder, for example {prints}, and is not
            // checked as a number.
            var byText = c.StartsWith('{') && c.EndsWith('}');
            // Numbers are tried as an invariant integer, an invariant decimal and then a
            // current-culture decimal. For example, 4.50 passes the invariant decimal test, 4,50
            // can pass under a culture that writes commas as decimals, and abc fails all three and
            // gets the hint.
            valueNote.Text = byText ? "Fills this in at the time each surprise step reaches it."
                : int.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                  || decimal.TryParse(c, NumberStyles.Number, CultureInfo.InvariantCulture, out _)
                  || decimal.TryParse(c, NumberStyles.Number, CultureInfo.CurrentCulture, out _)
                ? "" : "Type a number, like 4 or 4.50; a chance number, like 20; or a name like prints, with curly brackets.";
        }
        refresh();
        panel.Children.Add(valueNote);
        // The value is written back only after the window has loaded; the first refresh above
        // already ran with the starting text.
        value.TextChanged += delegate { refresh(); if (IsLoaded) { action.Value = value.Text; MarkEdited(); } };
        panel.Children.Add(Note("Kept until the visit ends. Three buttons reading 2, 4 and 6 can each save prints and price. One pay screen then charges the price, Set print amount prints that many, and a text shows {prints}."));
        return panel;
    }

    /// <summary>
    /// Set how many prints the next print step takes, from a number typed here
    /// or a whole number saved earlier, counted as prints the guest takes away
    /// or as sheets through the printer.
    /// </summary>
    private FrameworkElement BuildSetPrintAmountEditor(BoothAction action)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        var catalog = ValueCatalog();
        panel.Children.Add(Label("How many"));
        var source = new ComboBox
        {
            Width = 240,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // This tag marks the typed-number choice and is compared below to tell it apart from saved
        // value names.
        source.Items.Add(new ComboBoxItem { Content = "This number", Tag = "\u0001this-number" });
        // Only saved values that are whole numbers and usable for pricing are offered as a source.
        foreach (var v in catalog.Where(v => v.IsNumber && v.CanPrice))
            source.Items.Add(new ComboBoxItem
            {
                Content = "The saved value {" + v.Name + "}",
                Tag = v.Name
            });
        var fromValue = SessionValueCatalog.CleanName(action.Target);
        // When the stored name is missing from the catalog, or is not a priceable whole number, it
        // gets its own row so the current setting stays visible with the reason it is not used.
        if (fromValue.Length > 0 && SessionValueCatalog.Find(catalog, fromValue) is not { IsNumber: true, CanPrice: true })
        {
            var v = SessionValueCatalog.Find(catalog, fromValue);
            // For example, a name no step saves shows "nothing saves this yet", and a value guests
            // type in shows that it is not used.
            var note = v is null ? "nothing saves this yet"
                : !v.CanPrice ? "guests type this in, so it is not used"
                : "not saved as a whole number";
            source.Items.Add(new ComboBoxItem { Content = "{" + fromValue + "}: " + note, Tag = fromValue });
        }
        // A blank target selects the typed-number row; otherwise the name is matched without
        // regard to case, against either a catalog row or the extra row added above.
        source.SelectedItem = source.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(it => string.Equals(it.Tag as string,
                fromValue.Length == 0 ? "\u0001this-number" : fromValue, StringComparison.OrdinalIgnoreCase));
        AutomationProperties.SetName(source, "Print amount source");
        panel.Children.Add(source);

        var number = new TextBox
        {
            Text = action.Value ?? "",
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0)
        };
        AutomationProperties.SetName(number, "Print amount");
        // The number box is shown only when no saved value is chosen; the source handler keeps
        // this in step afterwards.
        number.Visibility = fromValue.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        panel.Children.Add(number);

        panel.Children.Add(Label("Counted as"));
        var unit = new ComboBox
        {
            Width = 240,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        unit.Items.Add(new ComboBoxItem
        {
            Content = "Prints the guest takes away",
            Tag = PrintCountUnit.Prints
        });
        unit.Items.Add(new ComboBoxItem
        {
            Content = "Sheets through the printer",
            Tag = PrintCountUnit.Sheets
        });
        // First throws unless action.PrintUnit is one of the two units listed above.
        unit.SelectedItem = unit.Items.Cast<ComboBoxItem>()
            .First(it => (PrintCountUnit)it.Tag == action.PrintUnit);
        AutomationProperties.SetName(unit, "Print amount unit");
        panel.Children.Add(unit);

        var math = Note("");
        panel.Children.Add(math);

        void refresh()
        {
            // The unit counts only for a typed number: a saved value is always prints.
            unit.Visibility = fromValue.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The explanation text is the same in every case; only the unit list's visibility
            // depends on the current source.
            math.Text = "Whatever this is set to replaces the number everywhere after, until the next time it is set.";
        }
        refresh();
        // fromValue is captured by refresh, so the handler updates it before calling refresh to
        // switch the unit list's visibility.
        source.SelectionChanged += (_, _) =>
        {
            if (source.SelectedItem is ComboBoxItem { Tag: string tag } && tag == "\u0001this-number")
            {
                fromValue = "";
                number.Visibility = Visibility.Visible;
            }
            else
            {
                // A row without a string tag is treated as no saved value.
                fromValue = source.SelectedItem is ComboBoxItem { Tag: string name } ? name : "";
                number.Visibility = Visibility.Collapsed;
                if (fromValue.Length > 0)
                {
                    // Picking a saved value clears the typed number and resets the unit to Prints,
                    // so nothing left from the typed-number choice is stored with it.
                    number.Text = "";
                    action.Value = null;
                    action.PrintUnit = PrintCountUnit.Prints;
                    // Setting this raises the unit list's own SelectionChanged, which writes
                    // action.PrintUnit again.
                    unit.SelectedItem = unit.Items.Cast<ComboBoxItem>()
                        .First(it => (PrintCountUnit)it.Tag == PrintCountUnit.Prints);
                }
            }
            // The local choice always changes, but action.Target, the refresh and the edit mark
            // happen only once the window has loaded.
            if (IsLoaded) { action.Target = fromValue; refresh(); MarkEdited(); }
        };
        // Typed text is stored as is; nothing here checks that it is a number.
        number.TextChanged += delegate { refresh(); if (IsLoaded) { action.Value = number.Text; MarkEdited(); } };
        unit.SelectionChanged += (_, _) =>
        {
            // action.PrintUnit is written even before the window loads; only the refresh and edit
            // mark wait for IsLoaded.
            if (unit.SelectedItem is ComboBoxItem { Tag: PrintCountUnit chosen })
            { action.PrintUnit = chosen; if (IsLoaded) { refresh(); MarkEdited(); } }
        };
        return panel;
    }

    /// <summary>
    /// Set how many a print step should take: the usual number, a number typed
    /// here, the number picked, or a value a picker saved. The usual number is
    /// what a prints picker or Set print amount chose, else the copies per print.
    /// </summary>
    private FrameworkElement BuildPrintHowManyEditor(BoothAction action)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        // A null Value and a blank one both mean the usual number.
        var entered = action.Value?.Trim() ?? "";
        var byToken = entered.StartsWith('{') && entered.EndsWith('}');
        panel.Children.Add(Label("How many"));
        var source = new ComboBox
        {
            Width = 240,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // An empty tag marks the usual number, and howManyStore turns it into a null Value.
        source.Items.Add(new ComboBoxItem { Content = "The usual number", Tag = "" });
        source.Items.Add(new ComboBoxItem { Content = "This number", Tag = "\u0001typed" });
        // {number} is listed once here, which is why the catalog loop skips a saved value of that
        // name.
        source.Items.Add(new ComboBoxItem { Content = "The number picked {number}", Tag = "{number}" });
        foreach (var v in ValueCatalog().Where(v => v.IsNumber && v.CanPrice
            && !string.Equals(v.Name, "number", StringComparison.OrdinalIgnoreCase)))
            source.Items.Add(new ComboBoxItem
            {
                Content = "The saved value {" + v.Name + "}",
                Tag = "{" + v.Name + "}"
            });
        // Three cases map the stored Value to a row. Empty selects the usual number, a braced
        // value selects its own placeholder row, and anything else selects the typed-number row.
        // For example, 3 selects "This number" with 3 in the box, and {prints} selects that saved
        // value's row.
        var selectedTag = entered.Length == 0 ? "" : byToken ? entered : "\u0001typed";
        var chosen = source.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(it => string.Equals(it.Tag as string, selectedTag, StringComparison.OrdinalIgnoreCase));
        // Only a placeholder can fail to match, because the usual-number and typed rows are always
        // listed, so the unknown placeholder gets its own row.
        if (chosen is null)
        {
            chosen = new ComboBoxItem { Content = entered + ": nothing saves this yet", Tag = entered };
            source.Items.Add(chosen);
        }
        source.SelectedItem = chosen;
        AutomationProperties.SetName(source, "How many to print");
        panel.Children.Add(source);

        var number = new TextBox
        {
            Text = byToken ? "" : entered,
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
            Visibility = selectedTag == "\u0001typed" ? Visibility.Visible : Visibility.Collapsed
        };
        AutomationProperties.SetName(number, "Number to print");
        panel.Children.Add(number);

        var unitLabel = Label("Counted as");
        var unit = new ComboBox
        {
            Width = 240,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        unit.Items.Add(new ComboBoxItem
        {
            Content = "Prints the guest takes away",
            Tag = PrintCountUnit.Prints
        });
        unit.Items.Add(new ComboBoxItem
        {
            Content = "Sheets through the printer",
            Tag = PrintCountUnit.Sheets
        });
        unit.SelectedItem = unit.Items.Cast<ComboBoxItem>()
            .First(it => (PrintCountUnit)it.Tag == action.PrintUnit);
        AutomationProperties.SetName(unit, "Print count unit");
        panel.Children.Add(unitLabel);
        panel.Children.Add(unit);
        // The unit counts only for a number the step gives; the usual number brings its own.
        void howManyRefresh() => unitLabel.Visibility = unit.Visibility = selectedTag.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Stored as empty for the usual number, the {name} placeholder, or the typed number.
        void howManyStore()
        {
            // A typed number is stored trimmed; an empty box therefore stores an empty string, not
            // null.
            action.Value = selectedTag == "\u0001typed" ? number.Text.Trim() : selectedTag.Length == 0 ? null : selectedTag;
            howManyRefresh();
            MarkEdited();
        }
        // Runs once at build time so the unit list starts hidden or shown to match the starting
        // source.
        howManyRefresh();

        panel.Children.Add(Note("The usual number is what a prints picker or Set print amount chose, else \"Copies per print\". Every print is capped by \"Maximum copies allowed\" and \"Maximum prints per session\" under Printers."));

        source.SelectionChanged += (_, _) =>
        {
            // selectedTag is shared with howManyRefresh and howManyStore, so it is updated before
            // either runs.
            selectedTag = source.SelectedItem is ComboBoxItem { Tag: string tag } ? tag : "";
            number.Visibility = selectedTag == "\u0001typed" ? Visibility.Visible : Visibility.Collapsed;
            if (IsLoaded) howManyStore();
        };
        number.TextChanged += delegate { if (IsLoaded) howManyStore(); };
        unit.SelectionChanged += (_, _) =>
        {
            // The visibility refresh runs even before load; only the write to PrintUnit waits for
            // IsLoaded.
            howManyRefresh();
            if (IsLoaded && unit.SelectedItem is ComboBoxItem { Tag: PrintCountUnit picked })
            {
                action.PrintUnit = picked;
                MarkEdited();
            }
        };
        return panel;
    }

    /// <summary>
    /// Set this payment screen's amount: the page's own price, this fixed
    /// amount, a named custom price, or one saved earlier.
    /// </summary>
    private FrameworkElement BuildPaymentAmountEditor(BoothAction action)
    {
        var panel = new StackPanel { Children = { Label("Amount") } };
        var source = new ComboBox
        {
            Width = 260,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        source.Items.Add(new ComboBoxItem { Content = "The Payment page's price", Tag = "page" });
        source.Items.Add(new ComboBoxItem { Content = "This amount", Tag = "own" });
        source.Items.Add(new ComboBoxItem { Content = "A custom price", Tag = "custom" });
        source.Items.Add(new ComboBoxItem { Content = "From a saved value", Tag = "value" });
        // The source is inferred in priority order: a Price rule, then a PriceId, then an Amount,
        // else the page's price.
        var current = action.Price is not null ? "value"
            : action.PriceId is not null ? "custom"
            : action.Amount is not null ? "own" : "page";
        source.SelectedItem = source.Items.Cast<ComboBoxItem>()
            .First(it => (string)it.Tag == current);
        AutomationProperties.SetName(source, "Payment amount source");
        panel.Children.Add(source);
        var body = new StackPanel();
        panel.Children.Add(body);
        // The original rule is kept so that moving away from "From a saved value" and back
        // restores it within this editor instead of starting a new rule.
        var stashed = action.Price;
        // Each source keeps only its own field, so the order of priority above reads it back.
        void render(string tag)
        {
            // Each render rebuilds the inner panel from scratch, so controls from the previous
            // source do not remain.
            body.Children.Clear();
            // The fields of the other sources are cleared first. For example, an action opened
            // with both Price and Amount shows "value", and the first render clears Amount.
            if (tag != "value") action.Price = null;
            if (tag != "custom") action.PriceId = null;
            if (tag is not "own") action.Amount = null;
            switch (tag)
            {
                case "page": RenderPagePrice(body); break;
                case "own": RenderOwnAmount(body, action); break;
                case "custom": RenderCustomPrice(body, action); break;
                // The rule is the current Price, else the stashed one, else a new empty PriceRule,
                // and it is assigned to the action before being rendered.
                case "value": RenderValuePrice(body, action.Price ??= stashed ?? new PriceRule()); break;
            }
        }
        // This first render runs before the window is loaded and can clear fields without calling
        // MarkEdited.
        render(current);
        source.SelectionChanged += (_, _) =>
        {
            // Selection changes before load are ignored, so the inner panel is not rebuilt during
            // setup.
            if (!IsLoaded || source.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
            current = tag;
            render(tag);
            MarkEdited();
        };
        return panel;
    }

    /// <summary>
    /// Charge one of the Payment page's named prices. Editing a price there
    /// changes it for every step charging it.
    /// </summary>
    private void RenderCustomPrice(StackPanel body, BoothAction action)
    {
        // Without a profile the list is empty, and the note below says guests cannot pay here.
        var prices = _profile?.PaymentOptions.CustomPrices ?? new();
        var pick = new ComboBox
        {
            Width = 260,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0)
        };
        AutomationProperties.SetName(pick, "Custom price");
        foreach (var cp in prices)
            pick.Items.Add(new ComboBoxItem
            {
                Content = cp.DisplayName + "  ·  $" + SessionValueNumbers.Money(cp.Amount),
                Tag = cp.Id
            });
        // Its row has been deleted since: say so.
        if (!string.IsNullOrEmpty(action.PriceId) && prices.All(cp => cp.Id != action.PriceId))
            pick.Items.Add(new ComboBoxItem
            {
                Content = "A price no longer on the Payment page",
                Tag = action.PriceId
            });
        // The disabled prompt row is added first only when no price has been chosen yet.
        if (string.IsNullOrEmpty(action.PriceId))
            pick.Items.Insert(0, new ComboBoxItem { Content = "(pick a price)", Tag = "", IsEnabled = false });
        // The row whose tag equals the stored PriceId is selected, including the "no longer on the
        // Payment page" row when that price has been deleted.
        pick.SelectedItem = pick.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(it => (string)it.Tag == action.PriceId);
        pick.SelectionChanged += (_, _) =>
        {
            // The prompt row's empty id is never stored, and changes before load are ignored.
            if (!IsLoaded || pick.SelectedItem is not ComboBoxItem { Tag: string id } || id == "")
                return;
            action.PriceId = id;
            MarkEdited();
        };
        body.Children.Add(pick);
        body.Children.Add(Note(prices.Count == 0
            ? "No custom prices yet, so guests cannot pay here. Add one, like Reprint, under Payment > Prices, then pick it here."
            : "Named prices from Payment > Prices, like a reprint. Change the price there and every step charging it follows."));
    }

    /// <summary>
    /// Only shows a note; this source stores nothing, and render has already cleared the other
    /// sources' fields.
    /// </summary>
    private void RenderPagePrice(StackPanel body)
    {
        var prices = _profile?.PaymentOptions.Prices ?? new();
        // Only kinds priced above zero are listed, each as the name CaptureModes.NameOf gives for
        // its key followed by the price with two decimals.
        var listed = string.Join(", ", prices
            .Where(kv => kv.Value > 0m)
            .Select(kv => $"{CaptureModes.NameOf(kv.Key)} ${kv.Value:0.00}"));
        body.Children.Add(Note(listed.Length == 0
            ? "No price is set under Payment yet, so this charges nothing. Set one there or pick another amount above."
            : "Charges the price under Payment for the kind the guest picked (" + listed + ")."));
    }

    /// <summary>
    /// Edits the fixed amount charged by this screen and writes it to action.Amount.
    /// </summary>
    private void RenderOwnAmount(StackPanel body, BoothAction action)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        row.Children.Add(new TextBlock { Text = "$  ", VerticalAlignment = VerticalAlignment.Center });
        var box = new TextBox
        {
            Text = action.Amount is > 0 ? action.Amount.Value.ToString("0.00", CultureInfo.InvariantCulture) : "",
            Width = 100
        };
        AutomationProperties.SetName(box, "Payment amount");
        row.Children.Add(box);
        body.Children.Add(row);
        var note = Note("");
        body.Children.Add(note);
        // Text that does not parse, or parses to zero or less, gives null.
        decimal? Typed() => SessionValueNumbers.TryParse(box.Text, out var amount) && amount > 0m ? amount : null;
        void refresh() => note.Text = Typed() is { } amount ? $"Charges ${SessionValueNumbers.Money(amount)}." : "Type the amount, like 5.00.";
        // A blank or invalid entry therefore clears Amount; on the next build that reads back as
        // the page's price.
        void store() { action.Amount = Typed(); MarkEdited(); }
        refresh();
        // The note updates on every keystroke, but the amount is stored only after the window has
        // loaded.
        box.TextChanged += delegate { refresh(); if (IsLoaded) store(); };
    }
    #endregion
}
