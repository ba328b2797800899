/*
 * Builds the settings editors for scheduled events, the folded accessory switches, the studio
 * issue banners, secret fields, the microsite's block list and a local microsite preview, all as
 * WPF controls added to panels. Each control writes straight into the loaded `_profile` or the
 * model object handed in, then raises `ProfileEdited`. Where rows depend on list positions or
 * other rows, it then calls `RefreshCurrentCategory` to rebuild the page. Edits stay in memory
 * until the user saves, which is why the status messages ask for Save. The preview writes sample
 * images and an index.html to a fixed temp folder and hands the page to the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using GalnoRel.Ai;
using GalnoRel.App.Studio;
using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Delivery;
using GalnoRel.Payment;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel : UserControl
{
    // ----- Windows -----

    // One planned gathering: what it is called, who booked it, and a summary of it.
    private void BuildWindowRow(StackPanel body, ActivitySchedule schedule, ActivityWindow window)
    {
        // The row title is the name alone when the client is blank, otherwise name and client
        // joined by " - ", for example "Gala - Hotel".
        AddCollapsibleRow(body, window,
            () => string.IsNullOrWhiteSpace(window.Client)
                ? window.Name
                : window.Name + " - " + window.Client,
            () =>
            {
                string summary = window.Describe();
                // A window that ends before it starts gets its bare description, so the finished
                // and overlap notes only ever appear for valid windows.
                if (!window.IsValid) return summary;
                var notes = new List<string>();
                // Example: a valid event that gates trading with printing off, already over and
                // overlapping another reads "summary  ·  sets trading hours, digital only,
                // finished, overlaps another event".
                if (window.GatesTrading)
                    notes.Add(window.PrintingAllowed
                        ? "sets trading hours, printing"
                        : "sets trading hours, digital only");
                else notes.Add("groups photos only");
                // The end is compared with the local clock, so an event counts as finished the
                // moment its end time passes on this machine.
                if (window.End <= DateTime.Now) notes.Add("finished");
                // ReferenceEquals skips only this exact object, so a duplicate with identical
                // times still counts as an overlap.
                if (schedule.Windows.Any(other => !ReferenceEquals(other, window)
                    && window.OverlapsWith(other)))
                    notes.Add("overlaps another event");
                return summary + "  ·  " + string.Join(", ", notes);
            },
            panel => BuildWindowEditor(panel, schedule, window),
            () =>
            {
                // The snapshot is cloned when this callback runs, and the returned action copies
                // back exactly these eight fields; a property added to ActivityWindow is not
                // restored unless it is listed here too.
                var before = window.Clone();
                return () =>
                {
                    window.Name = before.Name;
                    window.Client = before.Client;
                    window.Start = before.Start;
                    window.End = before.End;
                    window.GatesTrading = before.GatesTrading;
                    window.PrintingAllowed = before.PrintingAllowed;
                    window.StripDesign = before.StripDesign;
                    window.StartScreenImage = before.StartScreenImage;
                };
            },
            onRemove: () =>
            {
                // The schedule list is edited in place; the rebuild drops the row, and nothing is
                // written to disk until Save.
                schedule.Windows.Remove(window);
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                RefreshCurrentCategory();
                SetStatus("Removed the event. Press Save to keep it.");
            },
            onDuplicate: () =>
            {
                // Same look and privilege settings, shifted a week, so a
                // recurring gathering does not start from a blank row.
                var copy = window.Clone();
                // Example: a Saturday 18:00 to 23:00 event called "Gala" gives "Gala (copy)" on
                // the next Saturday, same hours.
                copy.Name = window.Name + " (copy)";
                copy.Start = window.Start.AddDays(7);
                copy.End = window.End.AddDays(7);
                // IndexOf gives -1 when the original is no longer in the list; the copy is then
                // appended, otherwise it lands straight after the original.
                int at = schedule.Windows.IndexOf(window);
                schedule.Windows.Insert(at < 0 ? schedule.Windows.Count : at + 1, copy);
                // `_openRow` points at the copy before the rebuild below.
                _openRow = copy;
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                RefreshCurrentCategory();
                SetStatus("Copied the event. Press Save to keep it.");
            });
    }

    // Everything one gathering adds up to: what to call it, who booked it,
    // the span, the look used while it runs, and whether it sets the
    // booth's trading hours and allows printing.
    private void BuildWindowEditor(StackPanel panel, ActivitySchedule schedule, ActivityWindow window)
    {
        // Starts collapsed and is filled by RefreshWindowEditor; it is added right after the Ends
        // field so the warning sits under the times.
        var problem = new TextBlock
        {
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 0, 0, 6)
        };

        AddTextField(panel, "Event name", window.Name, value => window.Name = value);
        AddTextField(panel, "Client", window.Client,
            value => window.Client = value, "Who booked it. A note for you. The booth does nothing with it.");
        // Only the two time fields re-run the check, because name and client cannot change
        // validity or overlap; the local function is callable here even though it is declared
        // further down.
        AddWhenField(panel, "Starts", () => window.Start, value => { window.Start = value; RefreshWindowEditor(); });
        AddWhenField(panel, "Ends", () => window.End, value => { window.End = value; RefreshWindowEditor(); });
        panel.Children.Add(problem);

        // The look this gathering wears while it runs: a strip design and,
        // optionally, its own start screen design.
        panel.Children.Add(new TextBlock
        {
            Text = "This event's look",
            Style = (Style)ThemeResources.Res(this, "Text.FieldLabel"),
            Margin = new Thickness(0, 14, 0, 2)
        });
        // This entry is listed first and saved as null. If the window names a design that is no
        // longer saved, the combo shows this entry while window.StripDesign keeps the old name
        // until the user picks again.
        const string usual = "(the booth's usual strip)";
        // Saved design names follow the usual entry, sorted case-insensitively in the current
        // culture.
        var designNames = new[] { usual }
            .Concat(_profile.StripDesigns.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
            .ToArray();
        AddComboField(panel, "Strip design", designNames,
            window.StripDesign is { Length: > 0 } chosen && _profile.StripDesigns.ContainsKey(chosen)
                ? chosen : designNames[0],
            value => window.StripDesign =
                string.Equals(value, usual, StringComparison.Ordinal) ? null : value,
            "The saved design printed during this event when the guest is not asked to choose. " +
            "Save designs under Photo Strip.");

        AddLabel(panel, "Start screen design for this event",
            "Replaces the start screen's own design while the event runs. A JPG or PNG at the screen's size.");

        var designRow = new StackPanel { Orientation = Orientation.Horizontal };
        var designText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(window.StartScreenImage)
                ? "None - the booth's own start screen"
                : window.StartScreenImage,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary")
        };
        var chooseStartImage = new Button
        {
            Content = "Choose design...",
            Padding = new Thickness(10, 4, 10, 4)
        };
        // Cancelling the picker leaves the stored image unchanged; a chosen file is stored as its
        // full path.
        chooseStartImage.Click += (_, _) =>
        {
            var picker = new OpenFileDialog
            {
                Title = "Start screen design for this event",
                Filter = "Images|*.jpg;*.jpeg;*.png|All files|*.*"
            };
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as cancel.
            if (picker.ShowDialog(Window.GetWindow(this)) != true) return;
            window.StartScreenImage = picker.FileName;
            designText.Text = picker.FileName;
            ProfileEdited?.Invoke(this, EventArgs.Empty);
        };
        var useBooth = new Button
        {
            Content = "Use the booth's own",
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(8, 0, 0, 0)
        };
        useBooth.Click += (_, _) =>
        {
            // Cleared to an empty string rather than null; the label logic above treats both as no
            // design.
            window.StartScreenImage = "";
            designText.Text = "None - the booth's own start screen";
            ProfileEdited?.Invoke(this, EventArgs.Empty);
        };
        designRow.Children.Add(chooseStartImage);
        designRow.Children.Add(useBooth);
        panel.Children.Add(designRow);
        panel.Children.Add(designText);

        // What the event is permitted to do while it runs.
        AddCheckField(panel, "This event also sets the booth's trading hours", window.GatesTrading,
            value => window.GatesTrading = value,
            "The booth is open during this event and follows the out-of-hours rule " +
            "outside it. Off: the event only groups photos and scopes the gallery " +
            "screen. The booth trades as it would anyway.");
        AddCheckField(panel, "Printing allowed during this event", window.PrintingAllowed,
            value => window.PrintingAllowed = value,
            "Off: a digital-only event. Guests still get their photos on their " +
            "phones, but nothing prints. Only applies when this event sets trading hours.");

        // Run once at build time, so an event that is already broken shows its warning as soon as
        // the editor opens.
        RefreshWindowEditor();

        // Says what is wrong with the event's times, if anything: an end before the start, or an
        // overlap with another event.
        void RefreshWindowEditor()
        {
            // The overlap check needs a valid window, so at most one of the two messages is ever
            // added.
            var list = new List<string>();
            if (!window.IsValid)
                list.Add("This event ends before it starts, so the booth never opens for it.");
            // Overlaps are only checked for a valid event.
            if (window.IsValid && schedule.Windows.Any(other => other != window && window.OverlapsWith(other)))
                list.Add("This overlaps another event. The earlier one wins, so the other one's printing setting is ignored.");
            // Hidden when there is nothing to say, so a valid event leaves no blank gap.
            problem.Text = string.Join(" ", list);
            problem.Visibility = list.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    // Two fields, one moment: a date beside an editable time list in
    // quarter-hour steps. Typing "8:15 pm" is free; the list is only a steer.
    private void AddWhenField(Panel body, string label,
        Func<DateTime> read, Action<DateTime> onChange)
    {
        AddLabel(body, label);
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 2, 0, 8)
        };
        // The date picker and the time box each hold half of the moment; every handler re-reads
        // the model through read() so the other half is current, not the value captured at build.
        var date = new DatePicker
        {
            SelectedDate = read().Date,
            Width = 160,
            Margin = new Thickness(0, 0, 8, 0)
        };
        var time = new ComboBox
        {
            IsEditable = true,
            Width = 120,
            Text = read().ToString("h:mm tt")
        };
        // 96 entries from 12:00 AM to 11:45 PM, formatted with the current culture.
        for (int mins = 0; mins < 24 * 60; mins += 15)
            time.Items.Add(DateTime.Today.AddMinutes(mins).ToString("h:mm tt"));

        date.SelectedDateChanged += (_, _) =>
        {
            // A cleared date does nothing, so the model always keeps a full date and time.
            if (date.SelectedDate is not { } day) return;
            var when = read();
            // Example: with 8:15 PM stored, picking another day gives that day at 8:15 PM.
            onChange(day.Date + when.TimeOfDay);
        };
        void CommitTime()
        {
            // Parsing uses the current culture and keeps only the time of day. Text that does not
            // parse is ignored, so the model keeps its old time while the box shows the typed
            // text.
            if (!DateTime.TryParse(time.Text, out var clock)) return;
            var when = read();
            onChange(when.Date + clock.TimeOfDay);
        }
        // The box still holds the old text while SelectionChanged runs.
        time.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(CommitTime));
        // Typed text that never matched a list entry is committed when the box loses focus; both
        // paths can commit the same value, which only sets it again.
        time.LostFocus += (_, _) => CommitTime();

        row.Children.Add(date);
        row.Children.Add(time);
        Place(body, row, fullWidth: false);
    }

    // Flash, remote and standby: saved now, not wired up yet. Folded away so
    // the promise neither reads as working buttons nor as deleted options.
    private void BuildAccessoriesFolded()
    {
        // The switches live inside a collapsed Expander within the card, so they stay hidden until
        // the user opens them.
        var card = AddCard("Accessories",
            "Flash trigger, remote shutter and standby. Saved now, not wired up yet.");
        var fold = new Expander
        {
            Header = "Show the switches (none work yet)",
            IsExpanded = false,
            Margin = new Thickness(0, 4, 0, 0)
        };
        var holder = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        fold.Content = holder;
        card.Children.Add(fold);
        // The check fields write straight into the profile's hardware object held here.
        var hardware = _profile.Hardware;
        AddCheckField(holder, "External flash trigger", hardware.ExternalFlash,
            v => hardware.ExternalFlash = v,
            "Pulses a trigger line for a studio flash at the moment of capture. Not acted on yet.");
        AddCheckField(holder, "Clicker mode (external remote shutter)", hardware.ClickerMode,
            v => hardware.ClickerMode = v,
            "A handheld remote starts the session instead of the guest touching the screen. Not acted on yet.");
        AddCheckField(holder, "Auto standby between guests", hardware.AutoStandby,
            v => hardware.AutoStandby = v,
            "Drops the screen and camera to low power between sessions. Not acted on yet.");
    }

    /// <summary>
    /// Only an explicit Yes counts as consent; closing the box returns false.
    /// </summary>
    private bool ConfirmReplace(string name) =>
        MessageBox.Show(Window.GetWindow(this), $"There is already a design called '{name}'. Replace it?",
            "Save design", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// Returns the trimmed name, so "  Gold  " gives "Gold". Cancelling, or a name that trims to
    /// nothing, gives null.
    /// </summary>
    private string? AskForDesignName(string title, string suggested)
    {
        var prompt = new TextPromptWindow(title, "Name the guest will see", suggested)
        { Owner = Window.GetWindow(this) };
        if (prompt.ShowDialog() != true) return null;
        var name = prompt.Value.Trim();
        return name.Length == 0 ? null : name;
    }

    // ----- Studio guardian -----

    // Put what is wrong on the views it concerns. The banner sits above the
    // settings so it cannot be missed; its link points at the tab that fixes it.
    private void BuildIssuesBanner(string category)
    {
        // Issues are matched to this tab by category, ignoring case; with none, neither banners
        // nor the restore link are added.
        var all = PluginGates.Issues(_profile)
            .Where(i => string.Equals(i.Category, category, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (all.Count == 0) return;
        // Disregarded issues are tracked by key in the profile, so `all` minus `issues` is the
        // count behind the restore link.
        var issues = all.Where(i => !_profile.AcknowledgedIssues.Contains(i.Key)).ToList();

        foreach (var issue in issues)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = issue.Headline,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(SettingLinks.Fill(
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 5, 0, 0),
                    Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
                    FontSize = 12
                },
                issue.Recommendation,
                SettingLinks.NavigatorFor(this)));

            // The studio owner may judge an issue irrelevant to their setup.
            // It leaves every tab that shows it, not just this one, because it
            // is one judgement, not one per tab.
            var ignore = new Button
            {
                Content = "Disregard",
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            ignore.Click += (_, _) =>
            {
                // The Contains check keeps a key from being stored twice and skips ProfileEdited
                // when nothing changed; the page is rebuilt either way so the banner goes.
                if (!_profile.AcknowledgedIssues.Contains(issue.Key))
                {
                    _profile.AcknowledgedIssues.Add(issue.Key);
                    ProfileEdited?.Invoke(this, EventArgs.Empty);
                }
                RefreshCurrentCategory();
            };
            content.Children.Add(ignore);

            CategoryPanel.Children.Add(new Border
            {
                Background = (Brush)ThemeResources.Res(this, "Brush.DangerSoft"),
                BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Danger"),
                BorderThickness = new Thickness(4, 1, 1, 1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 11, 14, 12),
                Margin = new Thickness(0, 0, 0, 12),
                Child = content
            });
        }

        // Example: three issues on this tab with one shown gives 2 and the text "2 disregarded
        // issues on this tab · restore".
        int ignored = all.Count - issues.Count;
        if (ignored <= 0) return;
        var restore = new TextBlock
        {
            Margin = new Thickness(2, 0, 0, 14),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)),
            Cursor = Cursors.Hand,
            ToolTip = "Bring these issues back"
        };
        restore.Inlines.Add(new System.Windows.Documents.Run(
            $"{ignored} disregarded issue{(ignored == 1 ? "" : "s")} on this tab · "));
        restore.Inlines.Add(new System.Windows.Documents.Run("restore")
        {
            TextDecorations = TextDecorations.Underline,
            FontWeight = FontWeights.SemiBold
        });
        // Clicking anywhere on the line restores every disregarded issue of this tab; because
        // acknowledgement is by key, they return on other tabs that show them too.
        restore.MouseLeftButtonUp += (_, _) =>
        {
            foreach (var issue in all) _profile.AcknowledgedIssues.Remove(issue.Key);
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
        };
        CategoryPanel.Children.Add(restore);
    }

    // A secret is saved but never shown. Left untouched it keeps its current value.
    private void AddSecretField(Panel body, string label, string current, Action<string> onChange, string? info = null)
    {
        // With secrets hidden, only the label and an indicator of whether a value is stored
        // appear, and onChange is never called.
        if (HideSecrets)
        {
            AddLabel(body, label, info);
            Place(body, HiddenValue(!string.IsNullOrEmpty(current)));
            return;
        }
        // Wrapped by Counted before any handler captures it, so every handler below calls the
        // wrapped version.
        onChange = this.Counted(onChange);
        AddLabel(body, label, info);
        var box = new PasswordBox { Width = TextFieldWidth, HorizontalAlignment = HorizontalAlignment.Left };
        if (!string.IsNullOrEmpty(current))
        {
            // Always twelve bullets, whatever the stored length, and set before any handler is
            // attached, so it never reaches onChange.
            box.Password = new string('•', 12);
            // The dots are a stand-in for the stored secret, not a new one:
            // leaving them there must not overwrite it with twelve bullets.
            bool touched = false;
            // Only the first focus clears the box. After that every change is forwarded, including
            // deleting back to empty, which passes an empty string.
            box.GotFocus += (_, _) =>
            {
                if (!touched) { box.Clear(); touched = true; }
            };
            // Until the box has been focused, changes are not forwarded, so the stored value stays
            // as it was.
            box.PasswordChanged += (_, _) =>
            {
                if (touched) onChange(box.Password);
            };
            AddHint(body, "A secret is saved. Click and type to replace it, or leave it as is.");
        }
        else box.PasswordChanged += (_, _) => onChange(box.Password);
        Place(body, box);
    }

    // ----- The microsite's blocks -----

    // One block: a header with its label and move/remove controls, then
    // whatever that kind needs.
    private void BuildMicrositeBlockRow(StackPanel host, MicrositeSettings s, int index)
    {
        // The block and its index are captured when the row is built; the handlers below rely on
        // them staying current until the next rebuild.
        var block = s.Blocks[index];
        // Shows the friendly name of the block's kind, falling back to the raw kind string when
        // the lookup yields no name.
        string kindName = MicrositeBlockKinds.FirstOrDefault(k => k.Kind == block.Kind).Name ?? block.Kind;

        var card = new StackPanel();
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 4)
        };
        row.Children.Add(new TextBlock
        {
            Text = kindName,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 80
        });
        // Disabled on the first row and, below, on the last row, so the neighbour swaps never
        // index outside the list.
        var up = new Button
        {
            Content = "▲",
            Width = 30,
            Padding = new Thickness(0),
            FontSize = 10,
            Margin = new Thickness(4, 0, 0, 0),
            IsEnabled = index > 0,
            ToolTip = "Move up"
        };
        // The tuple assignment swaps this block with the one above it in place.
        up.Click += (_, _) =>
        {
            (s.Blocks[index], s.Blocks[index - 1]) = (s.Blocks[index - 1], s.Blocks[index]);
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            // Every row captured its index when built, so the whole page is rebuilt after a move
            // to renumber them.
            RefreshCurrentCategory();
        };
        var down = new Button
        {
            Content = "▼",
            Width = 30,
            Padding = new Thickness(0),
            FontSize = 10,
            Margin = new Thickness(4, 0, 0, 0),
            IsEnabled = index < s.Blocks.Count - 1,
            ToolTip = "Move down"
        };
        down.Click += (_, _) =>
        {
            (s.Blocks[index], s.Blocks[index + 1]) = (s.Blocks[index + 1], s.Blocks[index]);
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
        };
        var remove = new Button { Content = "Remove", Margin = new Thickness(8, 0, 0, 0) };
        remove.Click += (_, _) =>
        {
            // Removes by the captured index; the rebuild renumbers the rows that remain.
            s.Blocks.RemoveAt(index);
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
        };
        row.Children.Add(up);
        row.Children.Add(down);
        row.Children.Add(remove);
        card.Children.Add(row);

        // A kind not listed here gets only its header row with move and remove controls.
        switch (block.Kind)
        {
            case "heading":
            case "text":
                // Heading and text share one styled editor, differing only in label, and it
                // receives the microsite's background and text colours.
                AddStyledTextField(card, block.Kind == "heading" ? "Heading text" : "Text",
                    block.Text, v => { block.Text = v; ProfileEdited?.Invoke(this, EventArgs.Empty); },
                    null, s.BackgroundColor, s.TextColor);
                break;
            case "button":
                // Text edits raise ProfileEdited but do not rebuild the page, so the rows are not
                // recreated while the user types.
                AddTextField(card, "Label", block.Text, v => { block.Text = v; ProfileEdited?.Invoke(this, EventArgs.Empty); },
                    null, false, 60);
                AddTextField(card, "Link (https://...)", block.Url, v => { block.Url = v; ProfileEdited?.Invoke(this, EventArgs.Empty); },
                    null, true);
                AddCheckField(card, "Solid button (off = plain link)", block.Primary,
                    v => { block.Primary = v; ProfileEdited?.Invoke(this, EventArgs.Empty); });
                break;
            case "image":
                AddTextField(card, "Image URL", block.Url, v => { block.Url = v; ProfileEdited?.Invoke(this, EventArgs.Empty); },
                    "A public image link.", true);
                break;
            case "gallery":
                AddHint(card, "The session's photos go here. Choose which under Photos below.");
                break;
            case "divider":
                AddHint(card, "A horizontal line.");
                break;
        }
        // Each block's header and editors are wrapped in a Border using the "Card" style.
        host.Children.Add(new Border { Style = (Style)ThemeResources.Res(this, "Card"), Margin = new Thickness(0, 6, 0, 0), Child = card });
    }

    private void BuildAddMicrositeBlock(StackPanel host, MicrositeSettings s)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var combo = new ComboBox { Width = 160 };
        // Each item shows the kind's name and carries its kind string in Tag.
        foreach (var k in MicrositeBlockKinds)
            combo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = k.Name, Tag = k.Kind });
        // The first kind is preselected so Add works at once; with no kinds, SelectedItem stays
        // null and the click returns early.
        combo.SelectedIndex = 0;
        var add = new Button { Content = "Add block", Margin = new Thickness(8, 0, 0, 0) };
        add.Click += (_, _) =>
        {
            if (combo.SelectedItem is not System.Windows.Controls.ComboBoxItem item) return;
            // A missing Tag falls back to a text block; new blocks always go at the end of the
            // list.
            s.Blocks.Add(MicrositeBlockDefaults.For(item.Tag as string ?? "text"));
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
        };
        row.Children.Add(combo);
        row.Children.Add(add);
        host.Children.Add(row);
    }

    // ----- Preview -----

    // Build the gallery page from sample data and open it, without cutting a
    // session: nothing is uploaded, no code is reserved.
    private void PreviewMicrosite()
    {
        try
        {
            // The same temp folder is reused for every preview.
            string dir = Path.Combine(Path.GetTempPath(), "galnorel-microsite-preview");
            // forceCustom makes the preview show the custom page even when the saved settings have
            // it switched off.
            string file = WriteMicrositePage(dir, forceCustom: true);
            // UseShellExecute lets the shell open the .html file with its default handler; without
            // it, Process.Start would try to run the file as a program.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            SetStatus("Microsite preview opened in your browser.");
        }
        catch (Exception ex)
        {
            // Any failure while writing or opening is shown in the status line instead of escaping
            // the click handler.
            SetStatus("Could not open the preview: " + ex.Message);
        }
    }

    // A real page (so relative URLs work) with stock images standing in for
    // the session: one strip, three square photos and a GIF.
    private string WriteMicrositePage(string dir, bool forceCustom)
    {
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        var items = new (string Name, int Width, int Height, string Label)[]
        {
            ("strip.jpg", 360, 720, "STRIP"),
            ("IMG_1.jpg", 480, 480, "PHOTO 1"),
            ("IMG_2.jpg", 480, 480, "PHOTO 2"),
            ("IMG_3.jpg", 480, 480, "PHOTO 3"),
            ("animation.gif", 480, 480, "GIF")
        };
        foreach (var (name, w, h, label) in items)
        {
            string file = Path.Combine(dir, name);
            // Existing images are kept, so they are drawn only on the first preview, while
            // index.html is rewritten every time.
            if (File.Exists(file)) continue;
            WritePlaceholderImage(file, w, h, label);
        }
        // Photos is 3 to match the three square sample images, and Files lists all five names
        // under "s/PREVIEW/".
        var manifest = new SessionManifest
        {
            Code = "PREVIEW",
            WhenUtc = DateTime.UtcNow,
            Photos = 3,
            Files = items.Select(i => "s/PREVIEW/" + i.Name).ToArray()
        };
        // UseCustom is set on the clone, not on _profile.Microsite, so previewing does not change
        // the saved settings.
        var s = _profile.Microsite.Clone();
        if (forceCustom) s.UseCustom = true;
        string page = Path.Combine(dir, "index.html");
        // WriteAllText replaces any earlier preview page.
        File.WriteAllText(page, GalleryPage.Build(manifest, _profile.Name, s));
        return page;
    }

    // A grey card with its label in the middle, standing in for a session's file in the preview.
    // The extension picks the format, so the GIF stand-in is a real GIF.
    private static void WritePlaceholderImage(string file, int width, int height, string label)
    {
        using var bitmap = new System.Drawing.Bitmap(width, height);
        // Graphics is disposed at the end of this inner block, so drawing is finished before the
        // bitmap is saved.
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.Clear(System.Drawing.Color.FromArgb(120, 130, 150));
            // The font scales with width but never goes below 12, giving 30 for the 360-wide strip
            // and 40 for the 480-wide squares.
            using var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, System.Math.Max(12, width / 12f), System.Drawing.FontStyle.Bold);
            using var centred = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
            g.DrawString(label, font, System.Drawing.Brushes.White, new System.Drawing.RectangleF(0, 0, width, height), centred);
        }
        // A .gif extension in any letter case is saved as GIF; every other extension is saved as
        // JPEG.
        var format = Path.GetExtension(file).Equals(".gif", StringComparison.OrdinalIgnoreCase)
            ? System.Drawing.Imaging.ImageFormat.Gif
            : System.Drawing.Imaging.ImageFormat.Jpeg;
        bitmap.Save(file, format);
    }
}
