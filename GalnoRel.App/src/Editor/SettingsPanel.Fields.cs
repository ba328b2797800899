/*
 * Builds the WPF editors for one part of the settings panel: the delivery-service editor, the
 * weekly-hours card, and the collapsible rows that both setups and bookings use. Every control
 * writes straight into the live model objects (`ProviderConfig.Settings`, `WeeklyOpening`,
 * `ActivitySchedule`), raises `ProfileEdited` and sets a status line asking the operator to press
 * Save. Structural changes call `RefreshCurrentCategory`, which redraws the category. The shared
 * `_openRow` field carries the model whose editor is open across that redraw, so
 * `AddCollapsibleRow` can reopen it. Cancel undoes an edit with a restore closure taken when the
 * editor opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GalnoRel.Ai;
using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.Delivery;
using GalnoRel.Payment;
using GalnoRel.Printing;
using Microsoft.Win32;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel : UserControl
{
    void BuildDeliveryEditor(Panel body, ProviderConfig channel, bool compact = false)
    {
        // `options` lists every service offered for the channel's provider, and `current` is the
        // one the channel uses now. The picker, the cost list and the fields below are all built
        // from these two values.
        var options = DeliveryServices.ForChannel(channel.Provider);
        var current = DeliveryServices.Resolve(channel);

        AddLabel(body, "Service", "Which company sends it. Each shows its price and what signing up takes.");
        var picker = compact ? new ComboBox() : new ComboBox { Width = TextFieldWidth, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var service in options) picker.Items.Add(new ComboBoxItem { Content = service.Name, Tag = service.Id });
        // Selects the entry whose Tag matches the current service id. If no entry matches,
        // `FirstOrDefault` yields null and the picker shows no selection.
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, current.Id));
        picker.SelectionChanged += (_, _) =>
        {
            // If the selection is cleared or its Tag is not a string, the id falls back to the
            // current service.
            var id = ((picker.SelectedItem as ComboBoxItem)?.Tag as string) ?? current.Id;
            DeliveryServices.Choose(channel, options.First(o => o.Id == id));
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            // Redraws the category so the cost list, the hint, the links and the fields all follow
            // the newly chosen service.
            RefreshCurrentCategory();
            SetStatus("Changed the delivery service. Press Save to keep it.");
        };
        body.Children.Add(picker);

        var costList = new StackPanel { Margin = new Thickness(0, 8, 0, 4), MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Left };
        // Holds one layout callback per cost row. Each callback switches its row between a
        // two-column layout and a stacked layout.
        var fits = new List<Action<bool>>();
        // Every resize of `body` passes `narrow` = width under 500 to every row. For example, at
        // 420 wide each cost moves under its name. Before the first resize the rows keep the wide
        // layout they were built with.
        body.SizeChanged += (_, _) => { foreach (var fit in fits) fit(body.ActualWidth < 500); };
        foreach (var service in options)
        {
            // The current service gets a check mark, semibold text, accent colours and full
            // opacity. Every other service is dimmed to 0.55 opacity.
            var isCurrent = service.Id == current.Id;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            var name = new TextBlock { Text = (isCurrent ? "✓  " : "") + service.Name, FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                FontSize = 12, VerticalAlignment = VerticalAlignment.Top, TextTrimming = TextTrimming.CharacterEllipsis };
            var cost = new TextBlock { Text = service.Cost, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(cost, 1);
            row.Children.Add(name); row.Children.Add(cost);

            fits.Add(narrow =>
            {
                // Narrow layout: the name column takes all the width, the cost column shrinks to
                // zero, and the cost moves to row 1 of column 0 with a small top margin instead of
                // a left gap.
                row.ColumnDefinitions[0].Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(120);
                row.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                Grid.SetColumn(cost, narrow ? 0 : 1);
                Grid.SetRow(cost, narrow ? 1 : 0);
                cost.Margin = narrow ? new Thickness(0, 2, 0, 0) : new Thickness(8, 0, 0, 0);
            });
            costList.Children.Add(new Border
            {
                Child = row, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(6),
                Background = isCurrent ? (Brush)ThemeResources.Res(this, "Brush.AccentSoft")! : Brushes.Transparent,
                BorderBrush = isCurrent ? (Brush)ThemeResources.Res(this, "Brush.Accent")! : (Brush)ThemeResources.Res(this, "Brush.Border")!,
                BorderThickness = new Thickness(1),
                Opacity = isCurrent ? 1 : .55,
            });
        }
        body.Children.Add(costList);

        // The setup hint, the site link and the guide button describe only the current service,
        // not the other services in the list.
        AddHint(body, current.Setup);
        AddSiteLink(body, current.Site);
        AddGuideButton(body, current.Id);

        foreach (var field in current.Fields)
        {
            // Copies the key into a local so each field's write-back closure stores under its own
            // key.
            var key = field.Key;
            // The stored setting wins. The field's default is used only when the channel has no
            // entry for that key yet.
            var value = channel.Settings.TryGetValue(key, out var existing) ? existing : field.Default;
            switch (field.Kind)
            {
                case DeliveryFieldKind.Secret: AddSecretField(body, field.Label, value, next => channel.Settings[key] = next, field.Info); break;
                // Toggles are stored as the strings "true" and "false". Any value other than
                // "false" (ignoring case) shows as checked: "FALSE" unchecks the box, while "yes"
                // or a missing value checks it.
                case DeliveryFieldKind.Toggle: AddCheckField(body, field.Label, !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase), next => channel.Settings[key] = next ? "true" : "false", field.Info); break;
                // Any kind other than Secret or Toggle falls through to a plain text field, and
                // only this case receives `compact`.
                default: AddTextField(body, field.Label, value, next => channel.Settings[key] = next, field.Info, compact); break;
            }
        }

    }

    // MARK: Booking schedule

    void BuildWeeklyHours(ActivitySchedule schedule)
    {
        var card = AddCard("Regular weekly hours", "Hours this booth keeps every week when nothing is booked. A booked event covering the same hours overrides them.");
        // With no rows, a hint explains that only booked events open the booth; otherwise the bars
        // chart is shown.
        if (schedule.WeeklyHours.Count == 0) AddHint(card, "None set. The booth opens for booked events only.");
        else card.Children.Add(WeeklyHoursBars(schedule));

        BuildWeeklyClashNotice(card, schedule);

        // Loops over a copy of the list, so the live list can change while the rows are built
        // without breaking the loop.
        foreach (var hours in schedule.WeeklyHours.ToList()) BuildWeeklyRow(card, schedule, hours);
        var add = new Button { Content = "Add weekly hours", Style = (Style)ThemeResources.Res(this, "Button.Primary")!, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
        add.Click += (_, _) =>
        {
            // A new row starts as Friday and Saturday, 18:00 to 23:00.
            var hours = new WeeklyOpening { Days = { DayOfWeek.Friday, DayOfWeek.Saturday }, Start = TimeSpan.FromHours(18), End = TimeSpan.FromHours(23) };
            schedule.WeeklyHours.Add(hours);
            // `_openRow` is set before the redraw, so the new row's `AddCollapsibleRow` opens its
            // editor straight away.
            _openRow = hours; ProfileEdited?.Invoke(this, EventArgs.Empty); RefreshCurrentCategory();
            SetStatus("Added weekly hours. Press Save to keep it.");
        };
        card.Children.Add(add);
    }

    /// <summary>Weekly hours are stacked rules with no merging: they can overlap. Says so without blocking a save.</summary>
    void BuildWeeklyClashNotice(StackPanel card, ActivitySchedule schedule)
    {
        // Without any overlap, no notice is added.
        var overlapping = schedule.OverlappingWeeklyHours();
        if (overlapping.Count == 0) return;

        var conflicting = schedule.ConflictingWeeklyHours();
        // Overlaps that agree about printing get the milder warning, because the rule that wins
        // makes no difference to guests.
        if (conflicting.Count == 0)
        {
            AddNotice(card, Warning,
                overlapping.Count == 1 ? "Two sets of hours overlap." : $"{overlapping.Count} pairs of hours overlap.",
                "They agree about printing, so nothing changes for guests. The second rule of each pair does nothing for those hours. The rows are marked below.");
            return;
        }

        // Each disagreeing pair becomes one bullet that names both rules and their printing modes,
        // and states that the first rule wins.
        var pairs = string.Join(Environment.NewLine, conflicting.Select(pair =>
            $"• {pair.First.Describe()} ({PrintingMode(pair.First)}) and {pair.Second.Describe()} ({PrintingMode(pair.Second)})" +
            $". The booth follows the first, so those hours are {PrintingMode(pair.First)}."));
        AddNotice(card, Warning,
            conflicting.Count == 1 ? "Two sets of hours overlap and disagree about printing." : $"{conflicting.Count} pairs of hours overlap and disagree about printing.",
            "The booth follows the first rule in this list that covers the moment, in the order below." +
            Environment.NewLine + Environment.NewLine + pairs +
            Environment.NewLine + Environment.NewLine + "Trim the times so they do not meet, or delete the one you did not mean.");
    }

    /// <summary>
    /// The detail line for a valid row joins its printing mode with "switched off" or "overlaps
    /// another rule", dropping the null part. For example, an enabled, digital-only row that
    /// clashes reads "digital only, overlaps another rule". An invalid row explains why it is
    /// invalid instead, and a missing day is reported before equal times.
    /// </summary>
    void BuildWeeklyRow(StackPanel body, ActivitySchedule schedule, WeeklyOpening hours) => AddCollapsibleRow(body, hours,
        () => hours.Describe(),
        () => hours.IsValid
            ? String.Join(", ", new[] { hours.PrintingAllowed ? "printing" : "digital only",
                !hours.Enabled ? "switched off" : schedule.ClashesWithAnotherWeeklyRule(hours) ? "overlaps another rule" : null }.Where(part => part != null))
            : hours.Days.Count == 0 ? "No days chosen yet" : "Opens and closes at the same time",
        panel => BuildWeeklyEditor(panel, schedule, hours),
        snapshot: () => { var before = hours.Clone(); return () =>
        {
            // Restores the five properties the editor can change. The days are copied into a fresh
            // list, so the row never shares a list with the clone.
            hours.Days = new List<DayOfWeek>(before.Days); hours.Start = before.Start; hours.End = before.End;
            hours.PrintingAllowed = before.PrintingAllowed; hours.Enabled = before.Enabled;
        }; },
        onRemove: () => { schedule.WeeklyHours.Remove(hours); ProfileEdited?.Invoke(this, EventArgs.Empty); RefreshCurrentCategory(); SetStatus("Removed weekly hours. Press Save to keep it."); });

    void BuildWeeklyEditor(StackPanel panel, ActivitySchedule schedule, WeeklyOpening hours)
    {
        // A red hint that stays collapsed while the row is valid.
        var problem = new TextBlock { Style = (Style)ThemeResources.Res(this, "Text.Hint")!, Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger")!,
            TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };
        void Refresh()
        {
            // A missing day is reported first, so it wins even when the open and close times are
            // also equal.
            problem.Text = hours.Days.Count == 0 ? "Pick at least one day." :
                !hours.IsValid ? "Opening and closing must be different times." : null;
            problem.Visibility = problem.Text == null ? Visibility.Collapsed : Visibility.Visible;
        }

        AddLabel(panel, "Days");
        var days = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 10) };
        foreach (var chosen in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday })
        {
            // Each button shows the first three letters of the day's name, and the days run from
            // Monday to Sunday.
            var toggle = new ToggleButton { Content = chosen.ToString()[..3], IsChecked = hours.Days.Contains(chosen), Width = 46, Margin = new Thickness(0, 0, 5, 0), Padding = new Thickness(0, 6, 0, 6) };
            // The guard keeps a day from being added twice.
            toggle.Checked += (_, _) => { if (!hours.Days.Contains(chosen)) hours.Days.Add(chosen); Refresh(); };
            toggle.Unchecked += (_, _) => { hours.Days.Remove(chosen); Refresh(); };
            days.Children.Add(toggle);
        }
        panel.Children.Add(days);

        var timeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        timeRow.Children.Add(new TextBlock { Text = "Open", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        timeRow.Children.Add(BuildTimeOfDayPicker(hours.Start, value => { hours.Start = value; Refresh(); }));
        timeRow.Children.Add(new TextBlock { Text = "until", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0) });
        timeRow.Children.Add(BuildTimeOfDayPicker(hours.End, value => { hours.End = value; Refresh(); }));
        panel.Children.Add(timeRow);
        panel.Children.Add(problem);

        AddCheckField(panel, "Printing allowed during these hours", hours.PrintingAllowed, value => { hours.PrintingAllowed = value; Refresh(); },
            "Off: digital-only hours. Guests still get their photos on their phones, but nothing prints.");
        // Switching a row off does not affect its validity, so this field does not call `Refresh`.
        AddCheckField(panel, "Use these hours", hours.Enabled, value => hours.Enabled = value,
            "Off: keeps the row without applying it, for hours you want back later.");
        // Shows the problem line at once when an existing row is already invalid.
        Refresh();
    }

    /// <summary>Times of day are whole minutes on this screen, so the picker is a list on quarter hours
    /// with typing open.</summary>
    ComboBox BuildTimeOfDayPicker(TimeSpan value, Action<TimeSpan> onChange)
    {
        var picker = new ComboBox { IsEditable = true, Width = 120 };
        // Shows the current value even when it is not on a quarter hour.
        picker.Text = DateTime.Today.Add(value).ToString("h:mm tt");
        // Adds 96 entries, from midnight up to 23:45, in steps of 15 minutes.
        for (var minutes = 0; minutes < 24 * 60; minutes += 15) picker.Items.Add(DateTime.Today.AddMinutes(minutes).ToString("h:mm tt"));
        // The box still holds the old text while SelectionChanged runs.
        picker.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(Commit));
        // Typed text is committed when the box loses focus.
        picker.LostFocus += (_, _) => Commit();
        return picker;

        // Accepts what `TimeOnly.ToString()` writes ("06:00") and the "6:00 PM" the list shows.
        void Commit()
        {
            // Tries the invariant culture first, then the current culture. Text that neither can
            // parse is ignored, and the model keeps its previous time.
            if (!TimeOnly.TryParse(picker.Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) &&
                !TimeOnly.TryParse(picker.Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out time)) return;
            onChange(time.ToTimeSpan());
        }
    }

    /// <summary>A new booking never starts where another already does.</summary>
    static ActivityWindow NextFreeWindow(ActivitySchedule schedule)
    {
        // The proposed booking starts at 19:00 tomorrow unless an existing booking ends later.
        var start = DateTime.Today.AddDays(1).AddHours(19);    // an evening booking
        // Takes the latest end among valid bookings only; with none, the default start is used.
        var latestEnd = schedule.Windows.Where(w => w.IsValid).Select(w => w.End).DefaultIfEmpty(start).Max();
        // Example: a booking ending tomorrow at 21:30 is later than 19:00 and rounds up to 22:00,
        // so the proposal runs from 22:00 to midnight. An end at or before 19:00 tomorrow leaves
        // the start at 19:00.
        var free = latestEnd > start ? RoundUpToHour(latestEnd) : start;

        // Numbering starts at the booking count plus one and counts up until the name matches no
        // existing booking, ignoring case. For example, with two bookings where one is named
        // "booking 3", the new name is "Booking 4".
        var number = schedule.Windows.Count + 1;
        var name = $"Booking {number}";
        while (schedule.Windows.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))) name = $"Booking {++number}";
        return new ActivityWindow { Name = name, Start = free, End = free.AddHours(2) };
    }

    /// <summary>
    /// Exact hours are returned unchanged; anything else moves up to the next whole hour, so 23:30
    /// becomes 00:00 the next day. Sub-second parts are not checked.
    /// </summary>
    static DateTime RoundUpToHour(DateTime value) => value.Minute == 0 && value.Second == 0 ? value : value.Date.AddHours(value.Hour + 1);

    // MARK: Editable rows

    /// <summary>A setup - or a booking - the operator opens to change in place. The summary band stays
    /// one tidy line (the header); the full editor opens below it. The summary is a callback
    /// because it must re-read the live object every time the band is redrawn.</summary>
    /// <param name="summary">A line from the live object, shown in the header band.</param>
    /// <param name="detail">
    /// A second summary line shown <em>below</em> the title. <c>null</c> or empty string hides the second line.
    /// </param>
    /// <param name="onDuplicate">
    /// Optional copy action. When non-null a "Duplicate" button is added between Edit and Remove.
    /// </param>
    /// <param name="snapshot">Returns a restore closure that puts the live model exactly back the way it was.</param>
    void AddCollapsibleRow(StackPanel host, object model, Func<string> summary, Func<string> detail, Action<StackPanel> buildEditor, Func<Action> snapshot, Action onRemove, Action? onDuplicate = null)
    {
        var frame = new Border { BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border")!, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Background = (Brush)ThemeResources.Res(this, "Brush.Card")!, Margin = new Thickness(0, 0, 0, 8) };
        var stack = new StackPanel(); frame.Child = stack;

        // The collapsed band docks the action buttons to the right and lets the title and detail
        // text fill the rest.
        var closed = new DockPanel { LastChildFill = true, Margin = new Thickness(14, 10, 10, 10) };
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var edit = new Button { Content = "Edit", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(8, 0, 0, 0) };
        var remove = new Button { Content = "Remove", Style = (Style)ThemeResources.Res(this, "Button.Danger")!, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
        var title = new TextBlock { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var sub = new TextBlock { Style = (Style)ThemeResources.Res(this, "Text.Hint")!, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        // The editor area starts hidden and is shown only by `ShowEditor`.
        var open = new StackPanel { Margin = new Thickness(14, 12, 14, 12), Visibility = Visibility.Collapsed };
        actions.Children.Add(edit);
        if (onDuplicate != null)
        {
            var dup = new Button { Content = "Duplicate", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
            // After the copy is made, this row's editor collapses.
            dup.Click += (_, _) => { onDuplicate(); HideEditor(); };
            actions.Children.Add(dup);
        }
        actions.Children.Add(remove);
        DockPanel.SetDock(actions, Dock.Right); closed.Children.Add(actions);
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(title); texts.Children.Add(sub); closed.Children.Add(texts);

        var editor = new StackPanel(); open.Children.Add(editor);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
        var done = new Button { Content = "Done", Style = (Style)ThemeResources.Res(this, "Button.Primary")!, Padding = new Thickness(14, 6, 14, 6) };
        buttons.Children.Add(cancel); buttons.Children.Add(done); open.Children.Add(buttons);

        stack.Children.Add(closed); stack.Children.Add(open);
        host.Children.Add(frame);

        // Holds the restore closure from the most recent open. It stays null until the row has
        // been opened once.
        Action? revert = null;

        void Refresh()
        {
            // `summary` is the collapsed title; `detail` is the conditions line under it.
            title.Text = summary(); var info = detail();
            // An empty or null detail hides the second line entirely rather than leaving a blank
            // gap.
            sub.Text = info; sub.Visibility = string.IsNullOrEmpty(info) ? Visibility.Collapsed : Visibility.Visible;
        }

        void ShowEditor()
        {
            // Snapshot the live model once per open: Cancel must leave the object exactly as it
            // was, including anything nested - Done has no work of its own to do.
            revert = snapshot();
            // The caller fills the editor panel each time the row opens.
            buildEditor(editor);
            // Records this model as the open row, so a redraw reopens it.
            closed.Visibility = Visibility.Collapsed; open.Visibility = Visibility.Visible; _openRow = model;
            SetStatus("Editing " + summary() + ".");
        }

        // Clears `_openRow` only while it still points at this model, so closing one row never
        // forgets another row that is open.
        void HideEditor() { closed.Visibility = Visibility.Visible; open.Visibility = Visibility.Collapsed; if (ReferenceEquals(_openRow, model)) _openRow = null; Refresh(); }

        edit.Click += (_, _) => ShowEditor();
        // Done keeps the in-place changes as they are and only collapses the row and redraws.
        done.Click += (_, _) => { HideEditor(); RefreshCurrentCategory(); SetStatus("Updated the setup. Press Save to keep it."); };
        // Cancel restores the snapshot before hiding, so the summary redrawn by `HideEditor` shows
        // the old values.
        cancel.Click += (_, _) => { revert?.Invoke(); HideEditor(); RefreshCurrentCategory(); SetStatus("No changes made."); };
        // Removal is left entirely to the caller, which also triggers the redraw.
        remove.Click += (_, _) => onRemove();

        // Fills the title and detail lines once when the row is built.
        Refresh();
        // Keep the row the operator was working on open across the re-draw a save pass triggers.
        if (ReferenceEquals(_openRow, model)) ShowEditor();
    }
}
