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
            MaxLength = DiscountCodeRules.MaxCodeLength, CharacterCasing = CharacterCasing.Upper
        };
        AutomationProperties.SetName(text, "Code");
        text.ToolTip = "The code a guest types. Letters and digits; upper or lower case both work.";
        Grid.SetColumn(text, 0);
        grid.Children.Add(text);

        // How it takes off: a percent of the mat, or a fixed amount in dollars. Chosen once, so the entry is one figure
        // and the right label beside it. The picker dispatches to the handler, so the fields are wired after it is built.
        var kind = new ComboBox { Width = 86, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        kind.Items.Add("Percent");
        kind.Items.Add("Dollars");
        // Dollars is chosen only when Percent is 0 and Amount is above 0; a code with neither set
        // opens as Percent. This is set before SelectionChanged is wired below, so loading a row
        // never rewrites the discount.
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

        var enabled = new CheckBox { Content = "On", IsChecked = code.Enabled, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(enabled, 3);
        grid.Children.Add(enabled);

        var remove = new Button { Content = "Remove", Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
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

        // The row's editor reads every box back into the code and reports the edit. Its handlers
        // are wired after the boxes are filled, so loading a row edits nothing.
        var editor = new DiscountCodeEditor
        {
            Panel = this, Code = code, Uses = uses, Options = options, List = list, Entry = entry, Text = text, Used = used,
            Kind = kind, Value = figure, Prefix = prefix, Suffix = suffix, EndsOn = endsOn, Lasts = lasts, Days = days,
            DaysText = daysText, Cap = cap,
        };
        text.TextChanged += editor.CodeChanged;
        text.LostFocus += editor.CodeLostFocus;
        kind.SelectionChanged += editor.KindChanged;
        figure.TextChanged += editor.ValueChanged;
        figure.LostFocus += editor.ValueLostFocus;
        enabled.Checked += editor.Enable;
        enabled.Unchecked += editor.Disable;
        remove.Click += editor.Remove;
        lasts.SelectionChanged += editor.LastsChanged;
        endsOn.SelectedDateChanged += editor.EndsOnChanged;
        days.TextChanged += editor.DaysChanged;
        days.LostFocus += editor.DaysLostFocus;
        cap.TextChanged += editor.CapChanged;
        cap.LostFocus += editor.CapLostFocus;
        // The lasts index was set before its handler was wired, so this call is needed to match
        // the initial visibility to the loaded choice.
        editor.ShowLimits();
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
