using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

/// <summary>The Settings tab.</summary>
public partial class SettingsPanel : UserControl
{
    // A code row. Captions, percent with a dollars option, an optional lifetime (a fixed number of days from its first use,
    // or a last day on the booth's clock), an optional cap on uses, a switch.
    FrameworkElement DiscountRow(DiscountCode code, PaymentSettings options, Panel list, DiscountUses uses)
    {
        var entry = new StackPanel();
        var used = new TextBlock { Style = (Style)ThemeResources.Res(this, "Text.Hint"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        foreach (var w in new double[] { 160, 96, 130, 60, 90 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });

        var text = new TextBox
        {
            Text = code.Code, Width = 150, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            MaxLength = 20, CharacterCasing = CharacterCasing.Upper
        };
        AutomationProperties.SetName(text, "Code");
        text.ToolTip = "The code a guest types. Letters and digits; upper or lower case both work.";
        // Only a notice while typing; code.Code changes on LostFocus, after the text goes through
        // SafeCode.
        text.TextChanged += delegate
        {
            CodeEdited();
        };
        text.LostFocus += delegate { SetText(text, Save.DiscountCodes.SafeCode(text.Text), code.Code, v => code.Code = v); SaveDiscounts(); };
        Grid.SetColumn(text, 0);
        grid.Children.Add(text);

        // How it takes off: a percent of the mat, or a fixed amount in dollars. Chosen once, so the entry is one figure
        // and the right label beside it. The picker dispatches to the handler, so the fields are wired after it is built.
        var kind = new ComboBox { Width = 86, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        kind.Items.Add("Percent");
        kind.Items.Add("Dollars");
        // Dollars is chosen only when Percent is 0 and Amount is above 0; a code with neither set
        // opens as Percent. This is set before SelectionChanged is wired below, so loading a row
        // never runs DiscountKindChanged.
        kind.SelectedIndex = code.Percent > 0 || code.Amount <= 0 ? 0 : 1;
        AutomationProperties.SetName(kind, "Takes off");
        Grid.SetColumn(kind, 1);
        grid.Children.Add(kind);

        // How much comes off: the number and its unit, read together ("10% off" or "$10 off"). The parts are wired after the
        // entry is built, because the picker dispatches to the handler once it is wired.
        var value = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var prefix = new TextBlock
        {
            Text = kind.SelectedIndex == 0 ? "" : "$",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0)
        };
        // Percent is shown as stored and Amount with two decimals (5 shows as "5.00"). With
        // neither set, the box starts at "10", which is not written to the code until the value is
        // committed.
        var figure = new TextBox { Width = 72, VerticalAlignment = VerticalAlignment.Center, Text = code.Percent > 0 ? code.Percent.ToString(System.Globalization.CultureInfo.InvariantCulture) : code.Amount > 0 ? code.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "10" };
        var suffix = new TextBlock
        {
            Text = kind.SelectedIndex == 0 ? "% off" : "off",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0)
        };
        AutomationProperties.SetName(figure, "How much");
        value.Children.Add(prefix);
        value.Children.Add(figure);
        value.Children.Add(suffix);
        Grid.SetColumn(value, 2);
        grid.Children.Add(value);

        kind.SelectionChanged += delegate
        {
            prefix.Text = kind.SelectedIndex == 0 ? "" : "$";
            suffix.Text = kind.SelectedIndex == 0 ? "% off" : "off";
            DiscountKindChanged(kind, prefix, suffix);
        };
        figure.TextChanged += delegate { DiscountValueEdited(kind, figure); };
        figure.LostFocus += delegate { DiscountValueCommitted(kind, figure, code); };

        var enabled = new CheckBox { Content = "On", IsChecked = code.Enabled, VerticalAlignment = VerticalAlignment.Center };
        enabled.Checked += delegate { code.Enabled = true; SaveDiscounts(); CodesRevised(); };
        enabled.Unchecked += delegate { code.Enabled = false; SaveDiscounts(); CodesRevised(); };
        Grid.SetColumn(enabled, 3);
        grid.Children.Add(enabled);

        var remove = new Button { Content = "Remove", Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        remove.Click += delegate
        {
            list.Children.Remove(entry);
            // The code leaves the settings list before SaveDiscounts, so the saved list no longer
            // holds it.
            options.DiscountCodes.Remove(code);
            uses.CountUsesFor(code.Code, 0);
            SaveDiscounts(); CodesRevised();
        };
        Grid.SetColumn(remove, 4);
        grid.Children.Add(remove);

        entry.Children.Add(grid);

        // The second row settles the life of the code, in two independent parts: how long it lasts (days from its first use,
        // or a last day), then whether there is a cap on the uses.
        var life = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var lasts = new ComboBox { Width = 170, VerticalAlignment = VerticalAlignment.Center };
        lasts.Items.Add("Never expires");
        lasts.Items.Add("Ends on a date");
        lasts.Items.Add("Lasts a number of days");
        // If a loaded code carries both fields, EndsOn wins and the row opens on "Ends on a date".
        lasts.SelectedIndex = code.EndsOn != null ? 1 : code.LastsDays != null ? 2 : 0;
        AutomationProperties.SetName(lasts, "How long it lasts");

        var endsOn = new DatePicker { Width = 130, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        endsOn.SelectedDate = (code.EndsOn ?? DateOnly.FromDateTime(DateTime.Today.AddDays(30))).ToDateTime(TimeOnly.MinValue);
        endsOn.ToolTip = "The last day the code works, on the booth's clock. From the next day it is turned away.";
        AutomationProperties.SetName(endsOn, "Last day it works");

        var days = new TextBox
        {
            Width = 72, Margin = new Thickness(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
            Text = (code.LastsDays ?? 30).ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        AutomationProperties.SetName(days, "Days from its first use");
        var daysText = new TextBlock { Text = "days from its first use", VerticalAlignment = VerticalAlignment.Center };
        daysText.ToolTip = days.ToolTip = "The days start when a guest first uses the code on this booth, not when it was made, so a code handed out early still gets all of them.";

        var cap = new TextBox
        {
            Width = 80, Margin = new Thickness(16, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
            Text = code.MaxUses?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""
        };
        AutomationProperties.SetName(cap, "Most uses");
        var capText = new TextBlock { Text = "uses at most", VerticalAlignment = VerticalAlignment.Center };
        capText.ToolTip = cap.ToolTip = "How many sessions this code may ever discount on this booth. Leave it blank for no limit.";

        // How long the code lasts is at most one of two things at once: a last day, or a number of days from its first use.
        // Choosing one clears the other, because a code is asked the question either way and never needs both.
        void LifeChanged()
        {
            endsOn.Visibility = lasts.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            days.Visibility = daysText.Visibility = lasts.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        }
        lasts.SelectionChanged += delegate
        {
            LifeChanged();
            // Every branch stores at most one of EndsOn and LastsDays, so a saved code never
            // carries both.
            if (lasts.SelectedIndex == 0) { code.EndsOn = null; code.LastsDays = null; WriteDates(code, entry, life, used); SaveDiscounts(); CodesRevised(); }
            else if (lasts.SelectedIndex == 1) { code.LastsDays = null; code.EndsOn = DateOnly.FromDateTime(endsOn.SelectedDate ?? DateTime.Today.AddDays(30)); WriteDates(code, entry, life, used); SaveDiscounts(); CodesRevised(); }
            else { code.EndsOn = null; code.LastsDays = (int.TryParse(days.Text, out int d) && d > 0 ? d : 30); WriteDates(code, entry, life, used); SaveDiscounts(); CodesRevised(); }
        };
        endsOn.SelectedDateChanged += delegate
        {
            // Dates picked while another option is chosen stay in the picker only, and are read
            // again if the operator switches to "Ends on a date".
            if (lasts.SelectedIndex == 1) { code.EndsOn = DateOnly.FromDateTime(endsOn.SelectedDate ?? DateTime.Today.AddDays(30)); WriteDates(code, entry, life, used); SaveDiscounts(); CodesRevised(); }
        };
        days.TextChanged += delegate
        {
            // Partial or invalid text ("", "0", "-") changes nothing here; the stored value stays
            // until a valid one is typed.
            if (lasts.SelectedIndex == 2 && int.TryParse(days.Text, out int d) && d > 0) { code.LastsDays = d; WriteDates(code, entry, life, used); SaveDiscounts(); CodesRevised(); }
        };
        // On leaving, any text that was not stored is replaced by the stored length, or 30 if none
        // is stored, so the box never shows a figure the code does not have.
        days.LostFocus += delegate { if (lasts.SelectedIndex != 2 || !int.TryParse(days.Text, out int d) || d < 1) days.Text = (code.LastsDays ?? 30).ToString(System.Globalization.CultureInfo.InvariantCulture); };
        cap.TextChanged += delegate
        {
            // A blank box means no cap. Text that is not a positive whole number leaves MaxUses as
            // it was, and LostFocus puts the stored value back.
            if (string.IsNullOrWhiteSpace(cap.Text)) { code.MaxUses = null; WriteDates(code, entry, life, used); SaveDiscounts(); CodesRevised(); }
            else if (int.TryParse(cap.Text, out int n) && n > 0) { code.MaxUses = n; WriteDates(code, entry, life, used); SaveDiscounts(); CodesRevised(); uses.CountUsesFor(code.Code, 0); }
        };
        cap.LostFocus += delegate
        {
            // A blank box is a valid "no limit", so it is kept as typed.
            if (string.IsNullOrWhiteSpace(cap.Text)) return;
            if (!int.TryParse(cap.Text, out int n) || n < 1) cap.Text = code.MaxUses?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        };

        // The lasts index was set before its handler was wired, so this call is needed to match
        // the initial visibility to the loaded choice.
        LifeChanged();
        foreach (FrameworkElement part in new FrameworkElement[] { lasts, endsOn, days, daysText, cap, capText, used })
            life.Children.Add(part);
        entry.Children.Add(life);
        return entry;
    }

    void BuildFilters()
    {
        // The "AI looks" tab gets its own layout, and neither filter card is built on it.
        if (OnTab("AI looks")) { BuildAiFilters(); return; }

        var card = AddCard("Filters", "Turn on the looks this booth offers, then point a button at each with a \"Pick a filter\" action under Screens.");

        // A filter counts as on when its Id has an entry in _profile.Filters, for built-in and
        // custom filters alike.
        var onCount = PhotoFilters.All.Count(f => _profile.Filters.ContainsKey(f.Id)) + _profile.CustomFilters.Count(f => _profile.Filters.ContainsKey(f.Id));
        var pickers = _profile.Screens
            .SelectMany(s => s.Hotspots.Select(h => (Screen: s, Hotspot: h)))
            .Where(b => b.Hotspot.Actions.Any(a => a.Type == ActionType.SelectFilter))
            .ToList();
        // A screen with no name is shown by its Id. Distinct lists a screen once even if several
        // of its buttons pick a filter. For example, 3 buttons on 2 screens read "used by 3
        // buttons on A, B".
        var pickerNames = pickers.Select(b => string.IsNullOrWhiteSpace(b.Screen.Name) ? b.Screen.Id : b.Screen.Name).Distinct().ToList();

        LoadFilterSample();
        // What the tiles are shown on sits at the right end; how many looks are on, and which buttons pick one, keeps the left.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var note = new TextBlock { Text = _filterSampleIsReal ? "Sample: this booth's last photo" : "Sample: a stand-in scene until the booth takes a photo", Style = (Style)ThemeResources.Res(this, "Text.Hint"), Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(note, Dock.Right);
        row.Children.Add(note);
        var onNote = new TextBlock { Text = onCount == 0 ? "None on yet" : $"{onCount} on · " + (pickers.Count > 0 ? "used by " + pickers.Count + " button" + (pickers.Count == 1 ? "" : "s") + " on " + string.Join(", ", pickerNames) : "no button picks one yet") };
        onNote.Style = (Style)ThemeResources.Res(this, "Text.Hint");
        onNote.Margin = new Thickness(0);
        onNote.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(onNote);
        card.Children.Add(row);

        var tiles = new WrapPanel { Margin = new Thickness(0, 0, -12, 0) };
        foreach (var f in PhotoFilters.All) tiles.Children.Add(FilterTile(f, pickers, null));
        card.Children.Add(tiles);
        AddHint(card, "Applied as each photo is taken, so the strip, the print and the guest's copy all carry the look. A filter on no button is flagged.");

        BuildCustomFilters(pickers);
    }

    void BuildCustomFilters(List<(Screen Screen, Hotspot Hotspot)> buttons)
    {
        var card = AddCard("Your filters", "Make your own look with sliders. Guests pick it like any other filter.");

        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var newButton = new Button { Content = "New filter", Style = (Style)ThemeResources.Res(this, "Button.Primary"), Padding = new Thickness(12, 5, 12, 5) };
        newButton.Click += (_, _) => OpenFilterMaker(null, startNew: true);
        DockPanel.SetDock(newButton, Dock.Right);
        row.Children.Add(newButton);
        row.Children.Add(new TextBlock { Text = _profile.CustomFilters.Count == 0 ? "None yet" : $"{_profile.CustomFilters.Count} made", Style = (Style)ThemeResources.Res(this, "Text.Hint"), Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center });
        card.Children.Add(row);

        if (_profile.CustomFilters.Count == 0)
        {
            AddHint(card, "Exposure, contrast, color, fade, grain, vignette and more, with a live preview on a sample photo.");
            return;
        }

        var tiles = new WrapPanel { Margin = new Thickness(0, 0, -12, 0) };
        // The tile's open action keeps this filter's id, so each tile reopens the maker on its own
        // filter.
        foreach (var cf in _profile.CustomFilters.ToList())
        {
            var id = cf.Id;
            // A custom filter with no name shows its id as the title.
            tiles.Children.Add(FilterTile(new PhotoFilter(id, string.IsNullOrWhiteSpace(cf.Name) ? id : cf.Name, "Made in the filter maker."),
                buttons, () => OpenFilterMaker(id, startNew: false)));
        }
        card.Children.Add(tiles);
    }

    void OpenFilterMaker(string? id, bool startNew)
    {
        // ShowDialog blocks until the maker closes, so EditCount is read only after the operator
        // finishes.
        var w = new FilterMakerWindow(_profile, id, startNew) { Owner = Window.GetWindow(this) };
        w.ShowDialog();
        // Edits are reported and the status line changes only when something changed. The tab is
        // rebuilt either way.
        if (w.EditCount > 0)
        {
            ProfileEditedTimes?.Invoke(this, w.EditCount);
            SetStatus("Filters changed. Press Save to keep them.");
        }
        RefreshCurrentCategory();
    }
}
