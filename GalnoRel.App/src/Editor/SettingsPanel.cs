/*
 * Builds pieces of the settings screen in code as WPF elements, with every brush and text style
 * looked up by key through ThemeResources.Res on this panel. Some helpers return an element for
 * the caller to place (the weekly hours chart, the segmented selector, the test button with its
 * result line). Others append straight to the Panel they are given, in the order they are called,
 * so the caller's call sequence sets the page layout. The alert helper also writes edits back into
 * the MonitoringSettings it receives, creating entries in its Alerts map only when the person
 * changes something.
 */
namespace GalnoRel.App.Editor;

using System; using System.Collections.Generic; using System.Linq;
using System.Windows; using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Media; using System.Windows.Shapes;
using GalnoRel.App.Studio; using GalnoRel.Core.Models;

public partial class SettingsPanel
{
    /// <summary>
    /// The weekly opening hours as a chart: one row per day, with bars where the hours are
    /// open. Days start with the one this Windows is set to, so the chart reads the way the
    /// person's week does.
    /// </summary>
    FrameworkElement WeeklyHoursBars(ActivitySchedule a)
    {
        // The first column holds the day names at a fixed 36 units; the ruler below uses a
        // matching 36-unit left margin so its hour labels line up with the bars.
        Grid chart = new() { Margin = new Thickness(0, 8, 0, 6) };
        chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // This follows the current culture, not a fixed Sunday or Monday, so the row order can
        // differ between machines.
        DayOfWeek first = System.Globalization.CultureInfo.CurrentCulture
            .DateTimeFormat.FirstDayOfWeek;
        // Rules that fail IsValid are dropped here and never drawn.
        List<WeeklyOpening> rules = a.WeeklyHours.Where(h => h.IsValid).ToList();

        // Lays one bar across a day's track as three star columns sized from, to minus from, and 1
        // minus to. For 09:00 to 17:00 that gives 0.375, about 0.333 and about 0.292, so the bar
        // fills the middle share of the width.
        Grid Segment(double from, double to, WeeklyOpening rule)
        {
            Grid cell = new();
            // The clamps keep star widths from going negative, and the 0.001 minimum keeps a
            // zero-length rule just barely present instead of vanishing.
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, from), GridUnitType.Star) });
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, to - from), GridUnitType.Star) });
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 1 - to), GridUnitType.Star) });

            // Colour priority: a disabled rule is drawn in the border colour whatever its printing
            // flag, and enabled rules are accent when printing is allowed and warning otherwise.
            string colour = !rule.Enabled ? "Brush.BorderStrong"
                : rule.PrintingAllowed ? "Brush.Accent" : "Brush.Warning";
            Border bar = new()
            {
                Background = (Brush)ThemeResources.Res(this, colour),
                CornerRadius = new CornerRadius(5),
                ToolTip = rule.Describe()
                          + (rule.PrintingAllowed ? ", printing" : ", digital only")
                          + (rule.Enabled ? "" : ", off"),
            };
            Grid.SetColumn(bar, 1);
            cell.Children.Add(bar);
            return cell;
        }

        // Always builds seven rows, one per weekday, whether or not any rule applies to that day.
        for (int i = 0; i < 7; i++)
        {
            // Rotates from the culture's first day. With Monday (1) first, i = 6 gives (1 + 6) % 7
            // = 0, which is Sunday, so the week wraps back around the enum.
            DayOfWeek day = (DayOfWeek)(((int)first + i) % 7);
            chart.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });

            TextBlock letter = new()
            {
                Text = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat
                    .GetAbbreviatedDayName(day),
                Style = (Style)ThemeResources.Res(this, "Text.Hint"), Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(letter, i);
            chart.Children.Add(letter);

            // Each day's bars and its muted background strip share one Grid cell, so the bars are
            // stacked on top of the strip in the order they are added.
            Grid track = new() { Height = 10, VerticalAlignment = VerticalAlignment.Center };
            // The closed day, as a faint strip the bars sit in.
            track.Children.Add(new Border
            {
                Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted"), CornerRadius = new CornerRadius(5),
            });
            // A rule listing several days is drawn on each of their rows, and overlapping rules on
            // the same day simply layer over each other.
            foreach (WeeklyOpening rule in rules.Where(r => r.Days.Contains(day)))
            {
                // Times become fractions of a day: 18:00 becomes 0.75. When End is not after
                // Start, the bar runs to the end of the row instead, so equal start and end times
                // draw from the start time to the right edge.
                double start = rule.Start.TotalHours / 24, end = rule.End > rule.Start
                    ? rule.End.TotalHours / 24 : 1;   // an end before the start wraps past midnight
                track.Children.Add(Segment(start, end, rule));
                // Only a strictly earlier end adds a second piece. For 22:00 to 02:00, the first
                // bar covers about 0.917 to 1, and this one covers 0 to about 0.083 on the same
                // row.
                if (rule.End < rule.Start)
                {
                    track.Children.Add(Segment(0, rule.End.TotalHours / 24, rule));   // the tail into the next day
                }
            }
            Grid.SetRow(track, i);
            Grid.SetColumn(track, 1);
            chart.Children.Add(track);
        }

        // Hour labels under the right columns, so the scale is readable.
        Grid ruler = new() { Margin = new Thickness(36, 0, 0, 0) };
        // Five labels over four equal columns: 0, 6, 12 and 18 fall in columns 0 to 3 (mark / 6),
        // and 24 shares column 3, right-aligned so it sits at the far edge.
        foreach (int mark in new[] { 0, 6, 12, 18, 24 })
        {
            // Labels are fixed English am/pm text and do not follow the culture used for the day
            // names. For example, 6 becomes "6am" and 18 becomes "6pm".
            TextBlock tick = new()
            {
                Text = mark == 24 ? "12am" : mark == 12 ? "noon" : mark == 0 ? "12am"
                    : $"{mark % 12}{(mark < 12 ? "am" : "pm")}",
                Style = (Style)ThemeResources.Res(this, "Text.Hint"), FontSize = 10,
                Margin = new Thickness(0),
                HorizontalAlignment = mark == 24 ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            // The fifth column exists but has zero star width, so the ruler's real width splits
            // into four quarters that match the 6-hour steps.
            ruler.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = mark == 24 ? new GridLength(0, GridUnitType.Star) : new GridLength(1, GridUnitType.Star),
            });
            Grid.SetColumn(tick, mark == 24 ? 3 : mark / 6);
            ruler.Children.Add(tick);
        }

        // The chart and the ruler are stacked vertically; the ruler's alignment depends only on
        // its margin matching the chart's first column.
        return new StackPanel { Children = { chart, ruler } };
    }

    /// <summary>
    /// A segmented control: one flush row with a single border, where the chosen option
    /// is filled and the rest simply sit on the page. This is the look of a selector, not
    /// a row of separate buttons.
    /// </summary>
    Border Segmented(string[] options, int selected, Action<int> pick)
    {
        // Cells are laid end to end with no spacing; the border and corner rules below make them
        // look like a single outlined strip.
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        for (int i = 0; i < options.Length; i++)
        {
            // The loop variable is copied so each click handler keeps its own index instead of the
            // value the loop ends with.
            int index = i;
            bool on = i == selected;
            // Only the first cell draws a left edge, so neighbours share one line instead of
            // doubling it. Corners are rounded only on the outer ends, and a single option gets
            // all four. A selected value outside the range highlights nothing and leaves every
            // cell clickable.
            Border cell = new()
            {
                Background = on ? (Brush)ThemeResources.Res(this, "Brush.AccentSoft") : (Brush)ThemeResources.Res(this, "Brush.Card"),
                BorderBrush = (Brush)ThemeResources.Res(this, "Brush.BorderStrong"),
                BorderThickness = new Thickness(i == 0 ? 1 : 0, 1, 1, 1),
                CornerRadius = new CornerRadius(i == 0 ? 7 : 0, i == options.Length - 1 ? 7 : 0,
                                                i == options.Length - 1 ? 7 : 0, i == 0 ? 7 : 0),
                Padding = new Thickness(12, 5, 12, 5), Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = options[i], FontSize = 12, FontWeight = FontWeights.Medium,
                    Foreground = (Brush)ThemeResources.Res(this, on ? "Brush.AccentHover" : "Brush.TextSecondary"),
                },
            };
            // The chosen option is not clickable, so it cannot be picked again.
            row.Children.Add(on ? cell : FlatButton.Wrap(cell, () => pick(index), options[i]));
        }
        // Returns the wrapper Border; it has no border of its own, so the outline comes only from
        // the cells.
        return new Border { Child = row, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// Appends a status and powers line, then a numbered step track, then an optional hint, each
    /// added to body in that order. stateBrush is a theme resource key, not a colour value.
    /// </summary>
    void AddConnectionHeader(Panel body, string state, string stateBrush,
        IEnumerable<string> powers, IReadOnlyList<(string Step, bool Done)> steps, string? note = null)
    {
        // Where the booth stands and what powers it.
        WrapPanel header = new() { Margin = new Thickness(0, 2, 0, 8) };

        StackPanel status = new()
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 6),
        };
        status.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = (Brush)ThemeResources.Res(this, stateBrush), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
        status.Children.Add(new TextBlock { Text = state, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(status);

        WrapPanel pows = new() { VerticalAlignment = VerticalAlignment.Center };
        pows.Children.Add(new TextBlock
        {
            Text = "Powers:", Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Margin = new Thickness(0, 0, 6, 6), VerticalAlignment = VerticalAlignment.Center,
        });
        // Each power name becomes a badge; an empty sequence leaves only the label.
        foreach (string name in powers)
        {
            pows.Children.Add(Badge(name, "Badge", "Brush.TextSecondary"));
        }
        header.Children.Add(pows);
        body.Children.Add(header);

        // The setup steps: where this sits now and what comes next.
        WrapPanel journey = new() { Margin = new Thickness(0, 0, 0, 4) };
        // Tracks whether the first unfinished step has been seen, so only one step is marked as
        // next.
        bool firstLeft = false;
        for (int i = 0; i < steps.Count; i++)
        {
            (string step, bool done) = steps[i];
            // Only the earliest step that is not done becomes next. For done, not done, not done,
            // step 2 is highlighted and step 3 stays muted. A done step that comes after an
            // unfinished one still shows its tick.
            bool isNext = !done && !firstLeft;
            if (isNext)
            {
                firstLeft = true;
            }

            StackPanel one = new()
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 14, 6),
            };
            // A dot that becomes a tick when the step is done, so the state is read at a glance.
            Border dot = new()
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                Background = (Brush)ThemeResources.Res(this, done ? "Brush.SuccessSoft" : isNext ? "Brush.AccentSoft" : "Brush.CardMuted"),
                BorderBrush = (Brush)ThemeResources.Res(this, done ? "Brush.Success" : isNext ? "Brush.Accent" : "Brush.Border"),
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0),
                Child = new TextBlock
                {
                    Text = done ? "✓" : (i + 1).ToString(), FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)ThemeResources.Res(this, done ? "Brush.SuccessText" : isNext ? "Brush.AccentHover" : "Brush.TextMuted"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            one.Children.Add(dot);
            one.Children.Add(new TextBlock
            {
                Text = step, FontSize = 12,
                FontWeight = isNext ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = (Brush)ThemeResources.Res(this, done || isNext ? "Brush.TextPrimary" : "Brush.TextMuted"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            journey.Children.Add(one);
        }
        body.Children.Add(journey);

        // With no note, nothing follows the step track.
        if (note is not null)
        {
            AddHint(body, note);
        }
    }

    /// <summary>
    /// The copy controls are built by AddIntegrationCopy into their own panel first and then tucked
    /// under an expander. The expander is left collapsed, so the option stays out of the way until
    /// it is opened.
    /// </summary>
    void AddCopyFromProfile(Panel body, IReadOnlyList<string> keys, string what)
    {
        StackPanel more = new() { Margin = new Thickness(0, 6, 0, 0) };
        AddIntegrationCopy(more, keys, what);
        body.Children.Add(new Expander
        {
            Header = new TextBlock { Text = "Already set up on another booth? Copy it from there", Style = (Style)ThemeResources.Res(this, "Text.Hint"), Margin = new Thickness(0) },
            Content = more, Margin = new Thickness(0, 8, 0, 0),
        });
    }

    /// <summary>
    /// Each step is a sentence plus an optional field name. When the field name is present it is
    /// appended in accent bold after a space and closed with a period, so text ending in "into"
    /// reads as "into Bucket name."
    /// </summary>
    void AddR2FindSteps(Panel body, bool expanded)
    {
        (string Text, string? Strong)[] steps =
        [
            ("Sign in at dash.cloudflare.com (the Open button above) and choose R2 Object Storage " +
             "in the left menu. The first time, Cloudflare asks for a card to turn R2 on. The free 10 GB stays free.", null),
            ("Press Create bucket, give it a name such as galnorel-photos, and press Create. Type that name into",
             "Bucket name"),
            ("Back on the R2 overview page, look on the right under Account details and copy the Account ID " +
             "(32 letters and digits) into", "Account ID"),
            ("On the same page press Manage API tokens (in some layouts it is under an API menu), then " +
             "Create API token.", null),
            ("Set Permissions to Object Read & Write, choose Apply to specific buckets only and pick your " +
             "bucket, leave TTL at Forever so it never expires, and press Create API Token.", null),
            ("The next page shows your keys. Copy the Access Key ID into", "Access Key ID"),
            ("Copy the Secret Access Key now. Cloudflare never shows it again. If you miss it, delete the " +
             "token and make another. Skip the \"Token value\" at the top, which is not used here. Paste it " +
             "into", "Secret Access Key"),
            ("To share photo links: open your bucket, then Settings, and under Public Development URL " +
             "press Enable (type allow to confirm). Copy the address ending in r2.dev into",
             "Public address"),
            ("Press Test connection below. When it passes, check \"Send photos and status to the cloud\" above.", null),
        ];

        StackPanel list = new() { Margin = new Thickness(0, 2, 0, 0) };
        // Each row is a two-column grid with a fixed 26-unit number column, so wrapped lines keep
        // their indent under the text rather than under the number.
        for (int i = 0; i < steps.Length; i++)
        {
            Grid row = new() { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock number = new()
            {
                Text = $"{i + 1}.", FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)ThemeResources.Res(this, "Brush.Accent"),
            };
            TextBlock line = new()
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
            };
            line.Inlines.Add(new Run(steps[i].Text));
            if (steps[i].Strong is { } strong)
            {
                line.Inlines.Add(new Run(" "));
                line.Inlines.Add(new Run(strong) { FontWeight = FontWeights.SemiBold, Foreground = (Brush)ThemeResources.Res(this, "Brush.Accent") });
                line.Inlines.Add(new Run("."));
            }
            Grid.SetColumn(number, 0);
            Grid.SetColumn(line, 1);
            row.Children.Add(number);
            row.Children.Add(line);
            list.Children.Add(row);
        }

        Border panel = new()
        {
            Background = (Brush)ThemeResources.Res(this, "Brush.AccentSoft"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8, 14, 12),
            Margin = new Thickness(0, 6, 0, 0),
            Child = list,
        };
        // The caller decides through expanded whether the guide starts open.
        body.Children.Add(new Expander
        {
            Header = new TextBlock
            {
                Text = "Where to find each value, step by step", FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0),
            },
            Content = panel, IsExpanded = expanded, Margin = new Thickness(0, 10, 0, 6),
        });
    }

    /// <summary>
    /// A button with room for words after it. Returned as the button, with a line beside
    /// it for whatever it shows, so the caller can fill that line in while it works.
    /// </summary>
    (Button Button, TextBlock Result) AddTestRow(Panel body, string label)
    {
        // In a DockPanel the last child fills what is left, so the result line takes all the width
        // after the left-docked button and wraps there.
        DockPanel row = new() { Margin = new Thickness(0, 12, 0, 0) };
        Button button = new()
        {
            Content = label, Padding = new Thickness(12, 5, 12, 5),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(button, Dock.Left);
        TextBlock result = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0), TextWrapping = TextWrapping.Wrap,
        };
        row.Children.Add(button);
        row.Children.Add(result);
        Place(body, row, true);
        // The caller gets both controls so it can wire the click and write progress or outcomes
        // into the result line.
        return (button, result);
    }

    /// <summary>An alert with its own checkbox and its own message, and a preview of that message.</summary>
    void AddAlertRule(Panel body, MonitoringSettings m, AlertKind kind, string boothName)
    {
        StackPanel block = new() { Margin = new Thickness(0, 10, 0, 0) };
        StackPanel head = new() { Orientation = Orientation.Horizontal };
        // The checkbox and the message start from AlertKinds' view of the settings, which covers
        // kinds with no stored rule yet.
        CheckBox on = new()
        {
            Content = kind.Title,
            IsChecked = AlertKinds.IsOn(m, kind.Id),
            VerticalAlignment = VerticalAlignment.Center,
        };
        head.Children.Add(on);
        // A kind that says what went wrong shows an example of it.
        if (kind.Sample is not null) head.Children.Add(InfoIcon("For example: " + kind.Sample));
        if (kind.Urgent)
        {
            head.Children.Add(new TextBlock
            {
                Text = "rings through silent", Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Sent at high priority. Most phones sound it even on silent.",
            });
        }
        block.Children.Add(head);

        // The kind's rule, made on the first edit with the state and words the booth already uses.
        AlertRule Rule()
        {
            // A missing entry is seeded from the current on state and message before the edit is
            // applied. Without this, changing only the text could create a rule with default
            // Enabled, silently switching the alert's state.
            if (!m.Alerts.TryGetValue(kind.Id, out var rule))
                m.Alerts[kind.Id] = rule = new AlertRule { Enabled = AlertKinds.IsOn(m, kind.Id), Message = AlertKinds.MessageFor(m, kind.Id) };
            return rule;
        }

        // The box starts enabled and dimmed to match the checkbox; later toggles change IsEnabled
        // only, leaving the opacity set here.
        TextBox box = new()
        {
            Text = AlertKinds.MessageFor(m, kind.Id),
            Margin = new Thickness(24, 4, 0, 0), TextWrapping = TextWrapping.Wrap, AcceptsReturn = false,
            MaxLength = 300, IsEnabled = on.IsChecked == true, Opacity = on.IsChecked == true ? 1 : 0.55,
            ToolTip = kind.Sample is not null
                ? "{booth} is this booth's name, {detail} what went wrong."
                : "{booth} is this booth's name.",
        };
        // Each keystroke stores the whole box text as the rule's message, creating the rule on the
        // first change.
        Action<string> onMessage = Counted<string>(text =>
        {
            Rule().Message = text;
        });
        box.TextChanged += (_, _) => onMessage(box.Text);
        block.Children.Add(box);

        // The same words, but with this booth's name in, so the person can see it read.
        TextBlock preview = new()
        {
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Margin = new Thickness(24, 3, 0, 0), TextWrapping = TextWrapping.Wrap,
        };
        // The preview reads the stored message rather than the box. It fills detail with the
        // kind's own sample, for kinds that have one.
        void showPreview() => preview.Text = "\"" + AlertKinds.Render(AlertKinds.MessageFor(m, kind.Id), boothName, kind.Sample) + "\"";
        // Subscribed after the storing handler, and WPF runs handlers in subscription order, so
        // the preview reads the message just stored rather than the old one.
        box.TextChanged += (_, _) => showPreview();
        showPreview();
        block.Children.Add(preview);

        // Checking or unchecking writes Enabled into the rule, creating it if needed, and turns
        // the message box on or off to match.
        Action<bool> onEnabled = Counted<bool>(checkedNow =>
        {
            Rule().Enabled = checkedNow;
            box.IsEnabled = checkedNow;
        });
        on.Checked += (_, _) => onEnabled(true);
        on.Unchecked += (_, _) => onEnabled(false);

        // The block is added last, after all its handlers are wired.
        Place(body, block, true);
    }
}
