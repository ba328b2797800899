/*
 * Builds the rows of the settings editor. Each Add helper makes a WPF control, wires its edit
 * callback and passes it to Place, which hands it to a FieldGrid or appends it to a plain panel.
 * AddCard puts a themed card into CategoryPanel and returns the card's inner panel, so callers go
 * AddCard, then optionally AddGrid or AddSwitched, then the field helpers. Number fields check
 * every keystroke, either marking the box red or clearing the mark and passing on a value that
 * parses and fits the range. Changes to the static HideSecrets flag, the AI count reset and the
 * second-screen switch then call RefreshCurrentCategory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GalnoRel.App.Kiosk;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel
{
    /// <summary>
    /// Fills the AI usage card with counts read from the stored usage on this PC, shown against the
    /// profile's caps, plus a button that zeroes only the event count.
    /// </summary>
    private void BuildAiUsage()
    {
        // Loaded once per build; the reset handler below zeroes and saves this same instance.
        AiUsage usage = AiUsage.Load();
        DateTime now = DateTime.Now;
        // Null when no booked event window covers the current time, which switches the first
        // readout's title and what CountFor is asked about.
        ActivityWindow live = _profile.Activity.EventAt(now);

        string title = live == null ? "Today (no event booked)" : "This event (" + live.Name + ")";
        StackPanel counts = AddCard("Used so far on this PC",
            "Counted on this PC, which is what the limits check against. The cost is an estimate from the catalog price. The service's own dashboard is the number that matters.");
        AddReadout(counts, title,
            $"{usage.CountFor(live, now):N0} photo(s)" + (_profile.Ai.EventCap > 0 ? $" of {_profile.Ai.EventCap:N0}" : ""));
        AddReadout(counts, "Today",
            $"{usage.CountToday(now):N0} photo(s)" + (_profile.Ai.DailyCap > 0 ? $" of {_profile.Ai.DailyCap:N0}" : ""));
        AddReadout(counts, "This month",
            $"{usage.MonthCount:N0} photo(s)" + $"  ·  about ${usage.MonthEstimatedCost:0.00}" + (usage.MonthRefusals > 0 ? $"  ·  {usage.MonthRefusals} refused" : ""));
        AddReadout(counts, "A photo typically takes",
            usage.TypicalSeconds is double seconds ? $"{seconds:0.#} seconds" : "not known yet");
        AddReadout(counts, "Ever", $"{usage.TotalCount:N0} photo(s)");

        StackPanel resetRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        Button reset = new() { Content = "Start this event's count again", Padding = new Thickness(12, 5, 12, 5) };
        // The handler zeroes the event count, saves, reports it, then calls
        // RefreshCurrentCategory, since the readouts above are plain strings fixed at build time.
        reset.Click += (_, _) =>
        {
            usage.ResetEvent();
            usage.SaveQuietly();
            SetStatus("This event's AI photo count is back at zero.");
            RefreshCurrentCategory();
        };
        resetRow.Children.Add(reset);
        counts.Children.Add(resetRow);
        AddHint(counts, "For when you have agreed a top-up with the client. The daily count is not touched.");
        AddHint(counts, CostDisclaimer);
    }

    // A small grey test image with a white square in the middle, as JPEG bytes.
    private static byte[] TestCardJpeg()
    {
        using System.Drawing.Bitmap bitmap = new(256, 192);
        // The Graphics object is disposed in its own block before Save, so all drawing is finished
        // before the bitmap is encoded.
        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.Clear(System.Drawing.Color.FromArgb(120, 130, 150));
            // The square is centred: (256 − 80) / 2 = 88 across and (192 − 80) / 2 = 56 down.
            g.FillRectangle(System.Drawing.Brushes.White, 88, 56, 80, 80);
        }
        using MemoryStream stream = new();
        // ToArray returns the written JPEG bytes whatever the stream's position after Save.
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
        return stream.ToArray();
    }

    // ----- Field helpers (shared cards as lines, native WPF controls) -----

    private StackPanel AddCard(string title, string subtitle = null)
    {
        // The returned body is the card's inner panel; callers add their rows here, not to the
        // Border.
        StackPanel body = new();
        body.Children.Add(new TextBlock
        {
            Text = title,
            Style = (Style)ThemeResources.Res(this, "Text.SectionHeader")
        });
        // A null or empty subtitle adds no second line, so the header stands alone.
        if (!string.IsNullOrEmpty(subtitle))
        {
            body.Children.Add(new TextBlock
            {
                Text = subtitle,
                Style = (Style)ThemeResources.Res(this, "Text.SectionSubtitle")
            });
        }
        // Each call appends a new card to CategoryPanel, so cards appear in the order they are
        // built.
        Border card = new() { Style = (Style)ThemeResources.Res(this, "Card"), Child = body };
        CategoryPanel.Children.Add(card);
        return body;
    }

    /// <summary>
    /// Hints always take the full width in a field grid, so they are not squeezed into the field
    /// column.
    /// </summary>
    private void AddHint(Panel body, string text) =>
        Place(body, new TextBlock { Text = text, Style = (Style)ThemeResources.Res(this, "Text.Hint") }, fullWidth: true);

    /// <summary>
    /// A tinted box with a bold headline and a line of detail. Warning is amber, Info is the
    /// accent, and Muted is a plain grey aside.
    /// </summary>
    private void AddNotice(Panel body, string kind, string headline, string detail)
    {
        (string fill, string edge, string ink) = kind switch
        {
            Warning => ("Brush.WarningSoft", "Brush.Warning", "Brush.WarningText"),
            "Info" => ("Brush.AccentSoft", "Brush.Accent", "Brush.TextPrimary"),
            _ => ("Brush.CardMuted", "Brush.Border", "Brush.TextSecondary"),
        };
        // Any kind other than the two matched falls to the grey set. Headline and detail share the
        // same ink brush.
        StackPanel text = new();
        text.Children.Add(new TextBlock
        {
            Text = headline, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)ThemeResources.Res(this, ink),
        });
        // An empty detail leaves the headline on its own.
        if (!string.IsNullOrEmpty(detail))
            text.Children.Add(new TextBlock
            {
                Text = detail, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
                Foreground = (Brush)ThemeResources.Res(this, ink),
            });
        // The tinted box spans the full width in a field grid, so a notice is never squeezed into
        // the field column.
        Place(body, new Border
        {
            Child = text,
            Background = (Brush)ThemeResources.Res(this, fill),
            BorderBrush = (Brush)ThemeResources.Res(this, edge),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 8, 0, 4),
        }, fullWidth: true);
    }

    // A button that opens the step-by-step setup guide with the given id.
    private void AddGuideButton(Panel body, string guideId)
    {
        // An id with no guide returns null, and then no button is added at all.
        SetupGuide guide = GalnoRel.App.Studio.SetupGuides.Get(guideId);
        if (guide == null) return;
        Button button = new()
        {
            Content = "Step-by-step help",
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = "How to get set up on " + guide.Title + ", step by step."
        };
        button.Click += (_, _) =>
        {
            // Owning the dialog by the editor's window keeps it tied to that window while
            // ShowDialog blocks until it is closed.
            SetupGuideWindow window = new(guide) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
        };
        Place(body, button, fullWidth: true);
    }

    // An inline "Visit site" link that opens the given address in the default browser.
    private void AddSiteLink(Panel body, string url)
    {
        // A blank address adds nothing, so cards without a site simply have no link.
        if (string.IsNullOrWhiteSpace(url)) return;
        Hyperlink link = new(new Run("Visit site")) { NavigateUri = new Uri(url) };
        // The link only raises RequestNavigate, which this handler answers by opening the address
        // through the shell.
        link.RequestNavigate += (_, e) =>
        {
            try
            {
                // With UseShellExecute the address goes to the default browser; a failure is
                // reported in the status line and does not throw out of the click.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex) { SetStatus("Could not open the browser: " + ex.Message); }
            // Marking it handled stops the event from routing further, whether or not the browser
            // opened.
            e.Handled = true;
        };
        Place(body, new TextBlock(link)
        {
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip = url
        }, fullWidth: true);
    }

    private void AddLabel(Panel body, string text, string info = null)
    {
        // AddLabel either queues the label on a FieldGrid, which pairs it with the next placed
        // control, or adds it to a plain panel above the field.
        TextBlock label = new() { Text = text, Style = (Style)ThemeResources.Res(this, "Text.FieldLabel") };
        // Grid-wired settings panels put the label in the left column and the field in
        // the right one, so every input starts on the same column edge.
        if (body is FieldGrid grid)
        {
            // In the grid the column does the spacing, so the style's margin is dropped and long
            // labels wrap.
            label.Margin = new Thickness(0);
            label.TextWrapping = TextWrapping.Wrap;
            if (info == null)
            {
                // A queued label waits for the next control that Place puts into the same grid.
                grid.QueueLabel(label);
                return;
            }
            // Two auto columns keep the info mark right beside the label's text rather than at the
            // far edge of the label column.
            Grid pair = new();
            pair.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pair.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The 180 limit makes a long label wrap so the mark stays close to the text.
            label.MaxWidth = 180;
            pair.Children.Add(label);
            ContentControl mark = InfoIcon(info);
            mark.Margin = new Thickness(6, 0, 0, 0);
            mark.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(mark, 1);
            pair.Children.Add(mark);
            grid.QueueLabel(pair);
            return;
        }
        // Outside a grid, a label with no info text goes in alone, above its field.
        if (info == null)
        {
            body.Children.Add(label);
            return;
        }
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        row.Children.Add(label);
        ContentControl icon = InfoIcon(info);
        // The top margin of 14 lines the icon up with the label's text in the horizontal row.
        icon.Margin = new Thickness(6, 14, 0, 5);
        row.Children.Add(icon);
        body.Children.Add(row);
    }

    // In a field grid the grid places the control; elsewhere it is added to the panel.
    private static void Place(Panel body, UIElement control, bool fullWidth = false)
    {
        // A FieldGrid decides column and span itself; fullWidth matters only on this path.
        if (body is FieldGrid grid)
        {
            grid.Place(control, fullWidth);
            return;
        }
        // A left-aligned text box with a fixed width goes into a column that is at most
        // that wide, so the box keeps its width but can still shrink with a narrow card.
        if (control is System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox)
        {
            // Only a left-aligned box with a set Width is wrapped; NaN means Auto, and such a box
            // is added as it is.
            if (control is Control sized && sized.HorizontalAlignment == HorizontalAlignment.Left && !double.IsNaN(sized.Width))
            {
                Grid wrap = new();
                wrap.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star),
                    MaxWidth = sized.Width
                });
                // The box's own width is moved onto the column's MaxWidth, so a field set to
                // TextFieldWidth stays that wide until the card is narrower and then shrinks.
                sized.Width = double.NaN;
                sized.HorizontalAlignment = HorizontalAlignment.Stretch;
                wrap.Children.Add(sized);
                body.Children.Add(wrap);
                return;
            }
            body.Children.Add(control);
            return;
        }
        body.Children.Add(control);
    }

    /// <summary>
    /// Rows placed into the returned grid line up by column; the grid itself is appended after
    /// whatever the card already holds.
    /// </summary>
    private static FieldGrid AddGrid(Panel card)
    {
        FieldGrid grid = new();
        card.Children.Add(grid);
        return grid;
    }

    /// <summary>
    /// Children of a disabled panel are disabled with it, so one flag greys out and locks a whole
    /// group at half opacity while keeping it visible.
    /// </summary>
    private static StackPanel AddSwitched(Panel card, bool on)
    {
        StackPanel body = new()
        {
            IsEnabled = on,
            Opacity = on ? 1 : 0.5,
            Margin = new Thickness(0, 4, 0, 0)
        };
        card.Children.Add(body);
        return body;
    }

    /// <summary>
    /// Each call makes a new help mark; the info text is shown only as its tooltip.
    /// </summary>
    private ContentControl InfoIcon(string info) =>
        new()
        {
            Style = (Style)ThemeResources.Res(this, "Help"),
            ToolTip = info
        };

    // Kept for the session only; switching it does not edit the profile.
    internal static bool HideSecrets { get; set; }

    /// <summary>
    /// Both handlers set the flag and refresh the page, so sensitive text fields are redrawn hidden
    /// or shown at once.
    /// </summary>
    private void AddHideKeysToggle(Panel body)
    {
        CheckBox box = new()
        {
            Content = "Hide keys, ids and addresses on this page (for a recording or a demo)",
            IsChecked = HideSecrets,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 12
        };
        box.Checked += (_, _) => { HideSecrets = true; RefreshCurrentCategory(); };
        box.Unchecked += (_, _) => { HideSecrets = false; RefreshCurrentCategory(); };
        Place(body, box, fullWidth: true);
    }

    /// <summary>
    /// The dots are a fixed length, so the placeholder tells only whether a value exists, not how
    /// long it is.
    /// </summary>
    private FrameworkElement HiddenValue(bool hasValue) =>
        new Border
        {
            Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted"),
            BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(11, 8, 11, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ToolTip = "Hidden. Uncheck \"Hide keys\" at the top of the page to see or edit it.",
            Child = new TextBlock
            {
                Text = hasValue ? "••••••••••••" : "(empty) · hidden",
                Foreground = (Brush)ThemeResources.Res(this, "Brush.TextMuted"),
                FontSize = 13
            }
        };

    private void AddStyledTextField(
        Panel body,
        string label,
        string value,
        Action<string> onChange,
        string info = null,
        string background = null,
        string ink = null)
    {
        onChange = Counted(onChange);
        AddLabel(body, label, info);
        // The styled box gets the wrapped callback and the label text, and always spans the full
        // width.
        Place(body, new StyledTextBox(value, onChange, label, multiLine: false, background: background, ink: ink, profile: _profile), fullWidth: true);
    }

    // A plain styled single-line text field. Optional normalize runs when the field loses
    // focus, so the stored value is cleaned without fighting the user while they type.
    private void AddTextField(
        Panel body,
        string label,
        string value,
        Action<string> onChange,
        string info = null,
        bool wide = false,
        int maxLength = 0,
        Func<string, string> normalize = null,
        bool sensitive = false)
    {
        // When hidden, a placeholder stands in for the box and onChange is never wired, so the
        // value cannot be edited until the flag is cleared.
        if (sensitive && HideSecrets)
        {
            AddLabel(body, label, info);
            Place(body, HiddenValue(!string.IsNullOrWhiteSpace(value)), wide);
            return;
        }
        onChange = Counted(onChange);
        AddLabel(body, label, info);
        // A MaxLength of 0 leaves the length unlimited.
        TextBox box = new() { Text = value, MaxLength = maxLength };
        if (normalize != null)
        {
            box.LostFocus += (_, _) =>
            {
                string cleaned = normalize(box.Text);
                // Text is written back only when cleaning changed it, since each write raises
                // TextChanged and sends the value to onChange again.
                if (!string.Equals(cleaned, box.Text, StringComparison.Ordinal)) box.Text = cleaned;
            };
        }
        // A field that is not wide keeps a fixed width, aligned to the left.
        if (!wide)
        {
            box.Width = TextFieldWidth;
            box.HorizontalAlignment = HorizontalAlignment.Left;
        }
        // While typing, the stored value is the normalized text even though the box still shows
        // the raw text until focus leaves.
        box.TextChanged += (_, _) => onChange(normalize == null ? box.Text : normalize(box.Text));
        Place(body, box, fullWidth: wide);
    }

    // Invalid fields get a red border and a red fill, so the problem
    // shows at the field, not only as a message at the bottom of the page.
    private void MarkInvalid(System.Windows.Controls.TextBox box, string expected)
    {
        // Border, fill, tooltip and help text are set together so the reason is visible, hoverable
        // and readable by assistive tools.
        box.BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Danger");
        box.BorderThickness = new Thickness(2);
        box.Background = (Brush)ThemeResources.Res(this, "Brush.DangerSoft");
        box.ToolTip = expected;
        System.Windows.Automation.AutomationProperties.SetHelpText(box, "Invalid: " + expected);
    }

    private static void MarkValid(System.Windows.Controls.TextBox box)
    {
        // ClearValue rather than assigning new values, so the theme's style values for border and
        // fill come back.
        box.ClearValue(Control.BorderBrushProperty);
        box.ClearValue(Control.BorderThicknessProperty);
        box.ClearValue(Control.BackgroundProperty);
        box.ToolTip = null;
        System.Windows.Automation.AutomationProperties.SetHelpText(box, "");
    }

    private void AddIntField(Panel body, string label, int value, Action<int> onChange, string info = null, string unit = null, NumberRange range = null, Action onCommit = null, bool counted = true)
    {
        // counted false skips the Counted wrapper and passes onChange on unchanged.
        if (counted) { onChange = Counted(onChange); }
        AddLabel(body, label, info);
        TextBox box = NumberBox(value.ToString());
        // With a range the tooltip names it through range.Describe().
        string expected = range is null ? "Enter a whole number." : "Enter a whole number from " + range.Describe() + ".";
        bool changed = false;
        box.TextChanged += (_, _) =>
        {
            // Only a whole number inside the range reaches onChange; any other text keeps the last
            // good value stored and only marks the box.
            if (int.TryParse(box.Text, out int parsed) && (range is null || range.Contains(parsed)))
            {
                MarkValid(box);
                onChange(parsed);
                // changed records that a good value was sent since the last commit, and it stays
                // set until CommitOnLeave takes it.
                changed = true;
            }
            else
            {
                MarkInvalid(box, expected);
            }
        };
        // The lambda reads and resets changed in one go, so each edit commits once and leaving an
        // untouched field commits nothing.
        CommitOnLeave(box, onCommit, () => { bool c = changed; changed = false; return c; });
        Place(body, WithUnit(box, unit));
    }

    // A changing list (rules, results) rebuilds the page, and rebuilding on every
    // keystroke would move the caret out of the field being typed. The edit is
    // applied while typing; the rebuild happens when the field is left, and only
    // if its value changed.
    private void CommitOnLeave(TextBox box, Action onCommit, Func<bool> takeChanged)
    {
        // Without a commit action the box gets no extra handlers.
        if (onCommit is null) { return; }
        box.LostKeyboardFocus += (_, _) => { if (takeChanged()) { onCommit(); } };
        box.KeyDown += (_, e) =>
        {
            // Enter moves focus to the next control, which raises LostKeyboardFocus and so runs
            // the same commit as tabbing away.
            if (e.Key == System.Windows.Input.Key.Enter) { box.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next)); }
        };
    }
    /// <summary>
    /// The profile stores milliseconds, while the box shows and takes seconds.
    /// </summary>
    private void AddSecondsField(Panel body, string label, int valueMs, Action<int> onChangeMs, string info = null, NumberRange range = null)
    {
        onChangeMs = Counted(onChangeMs);
        AddLabel(body, label, info);
        // The value is shown with at most two decimals, for example 1500 ms appears as "1.5".
        TextBox box = NumberBox((valueMs / 1000.0).ToString("0.##"));
        string expected = range is null ? "Enter a number of seconds." : "Enter a number of seconds from " + range.Describe() + ".";
        box.TextChanged += (_, _) =>
        {
            // Negative numbers are refused even when no range is given.
            if (double.TryParse(box.Text, out double parsed) && parsed >= 0 && (range is null || range.Contains(parsed)))
            {
                MarkValid(box);
                // Seconds are rounded to the nearest millisecond: "2.25" gives 2250, and "0.0004"
                // rounds to 0.
                onChangeMs((int)System.Math.Round(parsed * 1000));
            }
            else
            {
                MarkInvalid(box, expected);
            }
        };
        Place(body, WithUnit(box, "s"));
    }

    /// <summary>
    /// Width 110 with left alignment lets Place wrap a lone number box in a column capped at that
    /// width.
    /// </summary>
    private static System.Windows.Controls.TextBox NumberBox(string text)
    {
        TextBox box = new()
        {
            Text = text,
            Width = 110,
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 6, 10, 6)
        };
        // Tabular numerals give every digit the same width, so right-aligned numbers line up down
        // the page.
        Typography.SetNumeralAlignment(box, FontNumeralAlignment.Tabular);
        return box;
    }
    private UIElement WithUnit(TextBox box, string unit)
    {
        // Without a unit the box is returned on its own; with one, Place gets a StackPanel and the
        // text-box wrapping in Place no longer applies.
        if (string.IsNullOrWhiteSpace(unit))
        {
            return box;
        }
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
                {
                    box,
                    new TextBlock
                    {
                        Text = unit,
                        Foreground = (Brush)ThemeResources.Res(this,"Brush.TextSecondary"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8,0,0,0)
                    }
                }
        };
    }
    /// <summary>
    /// Shows a value read-only in the mono style, wrapped across the full width.
    /// </summary>
    private void AddWrapped(Panel body, string value) => Place(body, new TextBlock
    {
        Text = value,
        Style = (Style)ThemeResources.Res(this, "Text.Mono"),
        Foreground = (Brush)ThemeResources.Res(this, "Brush.TextPrimary"),
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 19
    }, fullWidth: true);

    /// <summary>
    /// A label on the left and a value on the right, on one row that spans the full width.
    /// </summary>
    private void AddReadout(Panel body, string label, string value)
    {
        Grid row = new() { Margin = new Thickness(0, 9, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The star column takes the free space, so the auto-sized value sits at the row's right
        // edge.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock name = new() { Text = label, Style = (Style)ThemeResources.Res(this, "Text.FieldLabel"), Margin = new Thickness(0) };
        TextBlock amount = new()
        { Text = value, Style = (Style)ThemeResources.Res(this, "Text.Mono"), VerticalAlignment = VerticalAlignment.Center }; amount.Foreground = (Brush)ThemeResources.Res(this, "Brush.TextPrimary");
        Grid.SetColumn(name, 0); Grid.SetColumn(amount, 1);
        row.Children.Add(name); row.Children.Add(amount);
        Place(body, row, fullWidth: true);
    }

    private void AddDoubleField(Panel body, string label, double value, Action<double> onChange, string info = null, string unit = null, NumberRange range = null, Action onCommit = null)
    {
        onChange = Counted(onChange);
        AddLabel(body, label, info);
        TextBox box = NumberBox(value.ToString("0.##"));
        // With no range the tooltip still asks for zero or more, since negatives are refused
        // below.
        string expected = range is null ? "Enter a number of zero or more." : "Enter a number from " + range.Describe() + ".";
        bool changed = false;
        // Registering the commit before TextChanged has no effect on order; the two handlers run
        // on different events.
        CommitOnLeave(box, onCommit, () => { bool c = changed; changed = false; return c; });
        box.TextChanged += (_, _) =>
        {
            if (double.TryParse(box.Text, out double parsed) && parsed >= 0 && (range is null || range.Contains(parsed)))
            {
                MarkValid(box);
                onChange(parsed);
                changed = true;
            }
            else
            {
                MarkInvalid(box, expected);
            }
        };
        Place(body, WithUnit(box, unit));
    }

    private void AddFontField(
        Panel body,
        string label,
        string value,
        Action<string> onChange,
        string info = null)
    {
        onChange = Counted(onChange);
        AddLabel(body, label, info);
        // The picker gets the profile as well as the value, and the wrapped callback for changes.
        Place(body, FontPicker.Create(_profile, value, onChange, 300), fullWidth: false);
    }

    private void AddColorField(
        Panel body,
        string label,
        string value,
        Action<string> onChange,
        string info = null,
        bool alpha = false)
    {
        onChange = Counted(onChange);
        AddLabel(body, label, info);
        // alpha lets the colour field accept a colour with transparency.
        Place(body, ColorField.Create(value, onChange, allowAlpha: alpha), fullWidth: false);
    }

    // The brush for a stored colour, or null to draw nothing. A badge with no
    // fill reads as absent, not as a broken control.
    private static System.Windows.Media.Brush BrushFor(string colour)
    {
        try
        {
            // BrushConverter takes the stored text; a string it cannot read throws, and the catch
            // turns that into null.
            System.Windows.Media.Brush brush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                .ConvertFromString(colour);
            // A frozen brush cannot change and can be shared by more than one element.
            brush.Freeze();
            return brush;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // The second-screen switch, and which monitor shows it (the monitor choice is
    // kept on this PC, not in the profile).
    private void BuildSecondScreenFields(Panel body, DisplaySettings d, IReadOnlyList<GalnoRel.App.Kiosk.BoothMonitors.Monitor> monitors)
    {
        // Switching redraws the page so the monitor picker below appears or disappears.
        AddCheckField(body, "Use a second screen", d.SecondScreenEnabled,
            v => { d.SecondScreenEnabled = v; RefreshCurrentCategory(); },
            "A monitor outside the booth that shows its own designs and follows what the guest is doing inside: an idle loop, then a different design while they pay. It is for looks only and cannot be tapped. Design its screens under Screens > Second screen.");
        // With the second screen off, no monitor choice is offered.
        if (!d.SecondScreenEnabled)
        {
            return;
        }
        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 6) };
        row.Children.Add(new TextBlock { Text = "Open it on", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        ComboBox picker = new() { MinWidth = 240 };
        // The saved choice is a device name from editor preferences on this PC, not part of
        // DisplaySettings.
        string current = EditorPreferences.Load().SecondScreenMonitor;
        // The empty tag stands for no monitor, and it is the fallback selection.
        picker.Items.Add(new ComboBoxItem { Content = "Not on this PC", Tag = "" });
        for (int i = 0; i < monitors.Count; i++)
        {
            // Monitors are numbered from 1 for display, and each item's tag carries the device
            // name that gets saved.
            picker.Items.Add(new ComboBoxItem { Content = BoothMonitors.Describe(monitors[i], i + 1), Tag = monitors[i].DeviceName });
        }
        // The chosen monitor may be unplugged at the moment: keep it in the list
        // so re-opening the editor does not silently drop the choice.
        if (!string.IsNullOrWhiteSpace(current) && monitors.All(m => !string.Equals(m.DeviceName, current, StringComparison.OrdinalIgnoreCase)))
        {
            // The saved device name stays in the list under a generic label, so selecting it below
            // keeps the choice.
            picker.Items.Add(new ComboBoxItem { Content = "A monitor not plugged in now (skipped)", Tag = current });
        }
        // Matching ignores case; if nothing matches, the "Not on this PC" item is selected.
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>()
                   .FirstOrDefault(i => string.Equals((string)i.Tag, current, StringComparison.OrdinalIgnoreCase))
               ?? picker.Items[0];
        // The handler is attached after the first selection is set, so building the list does not
        // save the preferences.
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is not ComboBoxItem choice || choice.Tag is not string device)
                return;
            // Preferences are loaded fresh on each change, so other saved settings are not
            // overwritten with values from when the page was built.
            EditorPreferences prefs = EditorPreferences.Load();
            prefs.SecondScreenMonitor = device;
            prefs.Save();
            // Three outcomes: empty tag means none; the same device as the booth monitor (case
            // ignored) is warned about; anything else is confirmed.
            SetStatus(device.Length == 0
                ? "No second screen on this PC."
                : string.Equals(device, prefs.BoothMonitor, StringComparison.OrdinalIgnoreCase)
                    ? "That is the monitor the booth opens on, so the second screen will be skipped. Pick another."
                    : "The second screen opens on that monitor on this PC.");
        };
        row.Children.Add(picker);
        row.Children.Add(InfoIcon("Which monitor shows the second screen when the booth runs. It must be a different one from \"Open the booth on\". If it is unplugged, the booth runs without it. Only affects this PC, and is not saved in the profile."));
        Place(body, row, fullWidth: true);
        // With fewer than two monitors there is nothing to choose besides the booth's, so a hint
        // explains why.
        if (monitors.Count < 2)
        {
            AddHint(body, "Only one monitor is plugged in now. Plug in the outside one to choose it.");
        }
    }
}
