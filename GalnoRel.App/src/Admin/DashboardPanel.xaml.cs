/*
 * Builds an admin dashboard from the local event log. Refresh reads up to 5000 events and 2000
 * session records through EventLogger, refills the booth and event pickers, and filters both lists
 * by the chosen date range and booth into _events and _sessions. It then redraws the summary
 * tiles, the hour chart with its session mix, the choices table and the folded event log. Every
 * renderer calls Range(), so the range buttons, the event picker and the booth picker together
 * decide what each section covers, while the kind toggles only refilter the already loaded _events
 * for the log. Export writes the rows last shown in the log, kept in _rows, to a CSV file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using GalnoRel.Core.Models;
using GalnoRel.Data;

namespace GalnoRel.App.Admin;

/// <summary>
/// What this booth's machine has been doing: counts and a chart from the local event log.
/// </summary>
public partial class DashboardPanel : UserControl
{
    /// <summary>Faults worth telling a shop owner about, others being normal booth operation.</summary>
    private static readonly HashSet<string> FaultEvents = new(StringComparer.Ordinal)
    {
        "Error", "DeviceFault", "DeviceRecovered", "CameraReconnectAttempt",
        "PaymentDeclined", "InternetDown", "InternetBack"
    };

    /// <summary>Event labels for a person rather than for the log file.</summary>
    private static readonly Dictionary<string, string> EventWords = new(StringComparer.Ordinal)
    {
        ["SessionStarted"] = "Guest started a session",
        ["SessionEnded"] = "Session finished",
        ["SessionApproved"] = "Session approved",
        ["PaymentApproved"] = "Payment taken",
        ["PaymentDeclined"] = "Payment declined",
        ["PrintTriggered"] = "Sent to the printer",
        ["DeliveryTriggered"] = "Photos delivered",
        ["ScreenChanged"] = "Screen changed",
        ["Error"] = "Error",
        ["DeviceFault"] = "Hardware fault",
        ["DeviceRecovered"] = "Hardware back",
        ["CameraReconnectAttempt"] = "Reconnecting camera",
        ["MediaRemaining"] = "Paper count",
        ["BoothOpened"] = "Booth opened",
        ["BoothClosed"] = "Booth closed",
        ["TestModeActive"] = "Test mode on",
        ["CapturesPurged"] = "Old photos deleted",
        ["AiFilterSelected"] = "AI filter chosen",
        ["AiSessionUpdated"] = "AI photos updated",
        ["ButtonPressed"] = "Button pressed",
        ["TapIgnored"] = "Tap ignored",
        ["PanelOpened"] = "Panel opened",
        ["PanelClosed"] = "Panel closed",
        ["FormFieldTapped"] = "Form question tapped",
        ["FormButtonPressed"] = "Form submitted",
        ["ExitPasswordRejected"] = "Wrong attendant password",
        ["GalleryDeleteRejected"] = "Gallery delete refused"
    };

    /// <summary>
    /// Known types get the wording from EventWords. Any other type gets a space before each capital
    /// that follows a lowercase letter, and everything after the first character is lowercased:
    /// "RecordingSent" becomes "Recording Sent" and then "Recording sent".
    /// </summary>
    public static string DescribeEvent(string eventType)
    {
        if (EventWords.TryGetValue(eventType, out var known)) return known;
        // PaymentApproved and the like read better split into words.
        var spaced = Regex.Replace(eventType, "(?<=[a-z])([A-Z])", " $1");
        // A result of zero or one character has nothing to lowercase after its first letter, so it
        // is returned unchanged.
        return spaced.Length > 1 ? spaced[0] + spaced[1..].ToLowerInvariant() : spaced;
    }

    /// <summary>
    /// One line of the log grid, possibly standing for several folded events. EventKey keeps the
    /// raw event type for the folding comparison, while EventType and Detail hold display text that
    /// RenderLog rewrites once the final Count is known. FirstUtc is moved to each newly folded
    /// event's time.
    /// </summary>
    private sealed class EventRow
    {
        public required string TimeDisplay { get; init; }
        public required string ProfileId { get; init; }
        public required string EventKey { get; init; }
        /// <summary>
        /// Settable, unlike the fields around it, so RenderLog can append the ×count suffix after
        /// folding.
        /// </summary>
        public required string EventType { get; set; }
        public required string Detail { get; set; }
        public required string AmountDisplay { get; init; }
        public required Brush SeverityBrush { get; init; }
        /// <summary>
        /// Starts at the first event's timestamp and is overwritten by each event folded in, so the
        /// two-minute test always measures from the latest folded one.
        /// </summary>
        public DateTime FirstUtc { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Supplies the activity windows for the event picker. When it is null, that picker only offers
    /// "Any event" and stays hidden.
    /// </summary>
    private readonly Profile? _profile;
    private readonly EventLogger _eventLogger = new();
    /// <summary>
    /// Day count parsed from a range toggle's Tag. Range() reads 0 as all time and 1 as today only,
    /// and reads any other n as today plus the n − 1 days before it.
    /// </summary>
    private int _rangeDays = 7;
    /// <summary>
    /// Must equal one of the Labels in Kinds, because RenderLog looks it up with First.
    /// </summary>
    private string _kind = "All";
    /// <summary>
    /// Set while the pickers are being cleared, refilled or reset in code, so that Filter_Changed
    /// does not start a second Refresh from inside the first.
    /// </summary>
    private bool _loading;
    private List<BoothEvent> _events = [];
    private List<SessionRecord> _sessions = [];
    /// <summary>
    /// The rows last bound to the grid, kept so Export writes exactly what the log shows.
    /// </summary>
    private List<EventRow> _rows = [];

    /// <summary>Name, predicate; the buttons are built from this list so adding a filter is one line.</summary>
    private static readonly (string Label, Func<BoothEvent, bool> Match)[] Kinds =
    [
        ("All", _ => true),
        ("Faults", e => FaultEvents.Contains(e.EventType)),
        ("Sessions", e => e.EventType is "SessionStarted" or "SessionEnded" or "SessionApproved" or "AiFilterSelected" or "ButtonPressed"),
        ("Prints", e => e.EventType is "PrintTriggered" or "MediaRemaining"),
        ("Sending", e => e.EventType == "DeliveryTriggered"),
        ("Cloud", e => e.EventType.Contains("Cloud", StringComparison.OrdinalIgnoreCase) || (e.Detail ?? "").Contains("upload", StringComparison.OrdinalIgnoreCase) || (e.Detail ?? "").Contains("cloud", StringComparison.OrdinalIgnoreCase)),
        ("Payments", e => e.EventType is "PaymentApproved" or "PaymentDeclined")
    ];

    /// <summary>
    /// Creates one segment toggle per entry in Kinds. Only "All" starts checked, matching the
    /// default _kind. A click switches the log filter and redraws only the log, because changing
    /// the kind does not change which events were loaded.
    /// </summary>
    public DashboardPanel(Profile? profile = null)
    {
        InitializeComponent();
        _profile = profile;
        WheelScrollsPage.Attach(PageScroller);
        foreach (var (label, _) in Kinds)
        {
            var toggle = new ToggleButton { Content = label, Style = (Style)FindResource("Segment"), IsChecked = label == "All", Tag = label };
            toggle.Click += (_, _) =>
            {
                _kind = label;
                // A ToggleButton flips its own state on each click, so this loop checks the
                // clicked one again even if it was already on, and unchecks the rest. The toggles
                // then behave like a single-choice group.
                foreach (var child in KindFilters.Children.OfType<ToggleButton>()) child.IsChecked = ReferenceEquals(child, toggle);
                RenderLog();
            };
            KindFilters.Children.Add(toggle);
        }
    }

    /// <summary>"Today", "the last 7 days", or a named event when one is picked.</summary>
    private (DateTime FromUtc, DateTime ToUtc, string Name) Range()
    {
        // A picked activity window overrides the range buttons entirely. Its local Start and End
        // are converted to UTC so they compare with the events' UTC timestamps.
        if (EventPicker.SelectedItem is ComboBoxItem { Tag: ActivityWindow window })
            return (window.Start.ToUniversalTime(), window.End.ToUniversalTime(), window.Name);

        // Local midnight is the anchor. For 7 days, the start is midnight six days ago, converted
        // to UTC. Open ends use DateTime.MinValue or MaxValue so the filters in Refresh pass
        // everything on that side.
        var midnight = DateTime.Today;
        return _rangeDays switch
        {
            0 => (DateTime.MinValue, DateTime.MaxValue, "all time"),
            1 => (midnight.ToUniversalTime(), DateTime.MaxValue, "today"),
            var d => (midnight.AddDays(-(d - 1)).ToUniversalTime(), DateTime.MaxValue, $"the last {d} days")
        };
    }

    /// <summary>
    /// Null when nothing is selected or when the first "This PC"/"All booths" entry is chosen (its
    /// Tag is empty). A null value means no booth filter.
    /// </summary>
    private string? Booth => (BoothPicker.SelectedItem as ComboBoxItem)?.Tag as string is { Length: > 0 } s ? s : null;

    private void Range_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton clicked) return;
        // The range toggles carry their day count as a string Tag, parsed with the invariant
        // culture.
        _rangeDays = int.Parse((string)clicked.Tag, CultureInfo.InvariantCulture);
        foreach (var toggle in new[] { RangeToday, RangeWeek, RangeMonth, RangeAll }) toggle.IsChecked = ReferenceEquals(toggle, clicked);
        // A chosen activity window would keep overriding the new day range, so the picker goes
        // back to "Any event". _loading keeps that selection change from triggering its own
        // Refresh before the one below.
        if (EventPicker.SelectedIndex > 0) { _loading = true; EventPicker.SelectedIndex = 0; _loading = false; }
        Refresh();
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised by FillPickers or Range_Click arrive while _loading is set and
        // are skipped here. A user's own pick refreshes normally.
        if (_loading) return;
        Refresh();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>Reads the local event store again and redraws.</summary>
    public void Refresh()
    {
        // Held for the whole load because FillPickers clears and reselects the combo boxes, which
        // raises selection changes.
        _loading = true;
        try
        {
            List<BoothEvent> all;
            List<SessionRecord> sessionAll;
            // Any failure reading the store leaves both lists empty, so the panel shows its empty
            // states instead of throwing.
            try { all = _eventLogger.GetRecent(5000); sessionAll = _eventLogger.GetRecentSessions(2000); }
            catch (Exception) { all = []; sessionAll = []; }
            // Must run before Range() and Booth below, so that they read the restored selections
            // from the rebuilt pickers.
            FillPickers(all);

            var (from, to, _) = Range();
            var booth = Booth;
            // The lower bound is inclusive and the upper bound exclusive. The booth test uses ==,
            // an exact ordinal match on ProfileId.
            _events = all.Where(e => e.TimestampUtc >= from && e.TimestampUtc < to && (booth is null || e.ProfileId == booth)).ToList();
            _sessions = sessionAll.Where(s => s.StartedUtc >= from && s.StartedUtc < to && (booth is null || s.ProfileId == booth)).ToList();
        }
        finally { _loading = false; }

        // The renderers run after _loading is cleared. RenderLog also uses the current _kind.
        RenderTiles();
        RenderHours();
        RenderChoices();
        RenderLog();
    }

    /// <summary>Fills the booth and event pickers from what was actually recorded here.</summary>
    private void FillPickers(List<BoothEvent> all)
    {
        // The current booth tag is captured before the items are cleared, so it can be selected
        // again afterwards. If that booth is no longer listed, the first entry is selected
        // instead.
        var chosenBooth = Booth ?? "";
        // Booth ids are made distinct case-insensitively and sorted. With none or one booth, the
        // blank entry reads "This PC"; with several, it reads "All booths".
        var booths = all.Select(e => e.ProfileId).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList();
        BoothPicker.Items.Clear();
        BoothPicker.Items.Add(new ComboBoxItem { Content = booths.Count <= 1 ? "This PC" : "All booths", Tag = "" });
        foreach (var b in booths) BoothPicker.Items.Add(new ComboBoxItem { Content = b, Tag = b });
        BoothPicker.SelectedItem = BoothPicker.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == chosenBooth)
            ?? BoothPicker.Items[0];

        // The window is restored by reference equality on Tag, so it only stays selected if the
        // profile still holds the same ActivityWindow instance. A null chosenEvent matches the
        // "Any event" item, whose Tag is null.
        var chosenEvent = (EventPicker.SelectedItem as ComboBoxItem)?.Tag as ActivityWindow;
        EventPicker.Items.Clear();
        EventPicker.Items.Add(new ComboBoxItem { Content = "Any event", Tag = null });
        if (_profile is not null)
            foreach (var window in _profile.Activity.Windows.OrderByDescending(w => w.Start))
                EventPicker.Items.Add(new ComboBoxItem { Content = $"{window.Name} · {window.Start:MMM d}", Tag = window });
        EventPicker.SelectedItem = EventPicker.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag == chosenEvent)
            ?? EventPicker.Items[0];
        // The picker only appears when the profile has at least one activity window to offer.
        EventPicker.Visibility = EventPicker.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds the four summary cards from _sessions and _events, each with a sparkline of when
    /// its events happened.
    /// </summary>
    private void RenderTiles()
    {
        Tiles.Children.Clear();
        var (_, _, range) = Range();
        var sessions = _sessions.Count;
        // Sessions with no Kind count as Stills, here and in RenderHours, and kind names are
        // compared case-insensitively.
        var byKind = _sessions.GroupBy(s => s.Kind ?? "Stills", StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var prints = _events.Count(e => e.EventType == "PrintTriggered");
        var deliveries = _events.Where(e => e.EventType == "DeliveryTriggered").ToList();
        // Deliveries are grouped by their Detail, which is treated as the channel key, and listed
        // with the largest count first. A missing Detail groups under "?".
        var sentBy = deliveries.GroupBy(e => e.Detail ?? "?", StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {DeliveryServices.ChannelLabel(g.Key).ToLowerInvariant()}");
        var faults = _events.Count(e => e.EventType is "Error" or "DeviceFault");
        // This takes the Detail of the first MediaRemaining event in _events order, not a total.
        // It is appended to the Prints detail line.
        var lowPaper = _events.FirstOrDefault(e => e.EventType == "MediaRemaining")?.Detail;
        // Approved payments with no Amount add zero.
        var revenue = _events.Where(e => e.EventType == "PaymentApproved").Sum(e => e.Amount ?? 0);

        // The detail line lists the four known kinds in a fixed order, skipping those with no
        // sessions; 5 stills and 2 GIFs read "5 photos · 2 GIF". If none of the four has sessions,
        // the join is empty and the line falls back to "in" plus the range name.
        Tiles.Children.Add(Tile("Sessions", sessions.ToString("N0"),
            string.Join(" · ", new[] { ("Stills", "photos"), ("Gif", "GIF"), ("Boomerang", "boomerang"), ("Video", "video") }.Where(k => byKind.GetValueOrDefault(k.Item1) > 0).Select(k => $"{byKind[k.Item1]} {k.Item2}")) is { Length: > 0 } kindLine ? kindLine : $"in {range}",
            Sparkline(_sessions.Select(s => s.StartedUtc), "Brush.Accent")));

        // Nine prints over six sessions gives "1.5 per session". The zero-session case avoids a
        // division and shows "none yet".
        Tiles.Children.Add(Tile("Prints", prints.ToString("N0"),
            (sessions > 0 ? $"{(double)prints / sessions:0.0} per session" : "none yet") + (lowPaper is null ? "" : $" · {lowPaper}"),
            Sparkline(_events.Where(e => e.EventType == "PrintTriggered").Select(e => e.TimestampUtc), "Brush.Warning")));

        Tiles.Children.Add(Tile("Sent", deliveries.Count.ToString("N0"),
            deliveries.Count == 0 ? "no photos sent" : string.Join(" · ", sentBy),
            Sparkline(deliveries.Select(e => e.TimestampUtc), "Brush.Success")));

        // The last card shows revenue, formatted as currency in the current culture, whenever any
        // payment was approved, with the fault count as its detail. Otherwise it shows the fault
        // count itself, drawn in the danger colour when above zero, with the two commonest faults
        // named.
        Tiles.Children.Add(Tile(revenue > 0 ? "Revenue" : "Faults",
            revenue > 0 ? revenue.ToString("C") : faults.ToString("N0"),
            revenue > 0 ? $"{faults} fault{(faults == 1 ? "" : "s")}" : faults == 0 ? "nothing went wrong" : DescribeFaults(),
            Sparkline(_events.Where(e => e.EventType is "Error" or "DeviceFault").Select(e => e.TimestampUtc), "Brush.Danger"),
            valueBrush: faults > 0 && revenue == 0 ? "Brush.Danger" : null));
    }

    /// <summary>The two commonest faults by name, because "3" tells an owner less than "2 camera".</summary>
    private string DescribeFaults()
    {
        // Each fault is keyed by its shortened Detail, or by its readable type name when Detail is
        // missing. On a count tie, OrderByDescending keeps first-seen order.
        var top = _events.Where(e => e.EventType is "Error" or "DeviceFault")
            .GroupBy(e => Shorten(e.Detail ?? DescribeEvent(e.EventType))).OrderByDescending(g => g.Count()).Take(2)
            .Select(g => $"{g.Count()} {g.Key}");
        return string.Join(" · ", top);
    }

    /// <summary>Keeps one detail short enough to share a line with the other faults beside it.</summary>
    private static string Shorten(string text)
    {
        // The text is only cut at the first ':', '-' or '(' when that mark lies past the eighth
        // character, so a short prefix is never all that remains; -1 (no mark) keeps the whole
        // text. "Camera not responding: timeout" has its colon at 21 and becomes "Camera not
        // responding".
        var cut = text.IndexOfAny([':', '-', '(']);
        var head = cut > 8 ? text[..cut] : text;
        // Anything still longer than 34 characters is cut to 34 and ends with an ellipsis.
        return head.Length <= 34 ? head.Trim() : head[..34].TrimEnd() + "…";
    }

    /// <summary>A label, a number and a sparkline of when the events happened.</summary>
    private UIElement Tile(string label, string value, string detail, UIElement chart, string? valueBrush = null)
    {
        // Stacks, from top to bottom, the uppercased label, the large value, a one-line detail
        // trimmed with an ellipsis, and the chart, inside a themed Card border. valueBrush is a
        // theme key that replaces the primary text colour.
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary")
        });
        stack.Children.Add(new TextBlock
        {
            Text = value, FontSize = 28, FontWeight = FontWeights.Bold,
            FontFamily = (FontFamily)ThemeResources.Res(this, "Font.Display"),
            Foreground = (Brush)ThemeResources.Res(this, valueBrush ?? "Brush.TextPrimary"),
            Margin = new Thickness(0, 2, 0, 0)
        });
        stack.Children.Add(new TextBlock { Text = detail, Style = (Style)ThemeResources.Res(this, "Text.Hint"), FontSize = 11.5, Margin = new Thickness(0), TextTrimming = TextTrimming.CharacterEllipsis });
        stack.Children.Add(chart);
        return new Border
        {
            Style = (Style)ThemeResources.Res(this, "Card"), Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 12, 18), Child = stack
        };
    }

    /// <summary>A line of counts bucketed by hour of the day when the range is short, by day
    /// otherwise, so a cafe's lunch rush and a Saturday's weekend show up.</summary>
    private UIElement Sparkline(IEnumerable<DateTime> timesUtc, string brushKey)
    {
        // An open end uses now and an open start uses 30 days before that end, so "all time" draws
        // the last 30 days. The span is capped at 60 days.
        var (from, to, _) = Range();
        var end = to == DateTime.MaxValue ? DateTime.UtcNow : to;
        var start = from == DateTime.MinValue ? end.AddDays(-30) : from;
        var span = end - start;
        if (span > TimeSpan.FromDays(60)) span = TimeSpan.FromDays(60);

        // A span of 1.5 days or less gives 24 buckets by local hour of day. Longer spans get one
        // bucket per day, rounded up and clamped to 7–60. Seven days viewed at 3 PM spans about
        // 6.6 days, which gives 7 buckets.
        var hourly = span.TotalDays <= 1.5;
        var buckets = hourly ? 24 : Math.Clamp((int)Math.Ceiling(span.TotalDays), 7, 60);
        var counts = new int[buckets];
        foreach (var t in timesUtc)
        {
            var bucket = hourly ? t.ToLocalTime().Hour : (int)(t - start).TotalDays;
            // Times before start, or past the last bucket, are skipped.
            if (bucket >= 0 && bucket < buckets) counts[bucket]++;
        }
        // A floor of 1 keeps an all-zero chart a flat line at the bottom instead of dividing by
        // zero.
        var peak = Math.Max(1, counts.Max());

        var points = new PointCollection();
        for (var i = 0; i < buckets; i++)
            points.Add(new Point(i * 200.0 / Math.Max(1, buckets - 1), 29 - counts[i] * 26.0 / peak));

        // ClipToBounds hides any part of the round-joined stroke that reaches past the canvas
        // edges.
        var canvas = new Canvas { Height = 32, Margin = new Thickness(0, 6, 0, 0), ClipToBounds = true };
        var line = new Polyline { Points = points, Stroke = (Brush)ThemeResources.Res(this, brushKey), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
        canvas.Children.Add(line);
        // Stretch to the card's width rather than drawing in fixed pixels.
        canvas.SizeChanged += (_, _) => line.RenderTransform = new ScaleTransform(canvas.ActualWidth / 200, 1);
        return canvas;
    }

    /// <summary>When sessions happen by hour of the day, and which kinds of session guests chose.</summary>
    private void RenderHours()
    {
        // Clears the bars, columns and kind rows from the previous render before rebuilding them.
        HoursChart.Children.Clear();
        HoursChart.ColumnDefinitions.Clear();
        KindBars.Children.Clear();

        var sessions = _sessions;
        var (_, _, range) = Range();
        HoursSubtitle.Text = range;

        var byHour = new int[24];
        // Sessions are bucketed by local hour, so the chart matches the booth's wall clock.
        foreach (var s in sessions) byHour[s.StartedUtc.ToLocalTime().Hour]++;
        // A peak of zero means no sessions in range. The chart then shows a hint, and the kind
        // bars stay empty.
        var peak = byHour.Max();
        if (peak == 0)
        {
            HoursNote.Text = "no sessions yet";
            HoursChart.Children.Add(new TextBlock { Text = "Sessions appear here by the hour they started.", Style = (Style)ThemeResources.Res(this, "Text.Hint"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
            return;
        }

        // IndexOf returns the earliest hour among equal peaks. At 23 the note reads "11 PM to 12
        // AM", because Hour treats 24 as midnight.
        var busiest = Array.IndexOf(byHour, peak);
        HoursNote.Text = "busiest " + Hour(busiest) + " to " + Hour(busiest + 1);
        // The hours people actually use, with a little either side, rather than the whole
        // day where half the columns would be nothing.
        var first = Math.Max(0, Array.FindIndex(byHour, c => c > 0) - 1);
        // With sessions only between 11 and 14, the columns run from 10 to 15, one star-width
        // column each.
        var last = Math.Min(23, Array.FindLastIndex(byHour, c => c > 0) + 1);
        for (var h = first; h <= last; h++)
        {
            HoursChart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var cell = new Grid();
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The busiest hour gets the hover accent colour.
            var bar = new Border
            {
                Background = (Brush)ThemeResources.Res(this, h == busiest ? "Brush.AccentHover" : "Brush.Accent"),
                CornerRadius = new CornerRadius(2, 2, 0, 0), Margin = new Thickness(3, 0, 3, 0), VerticalAlignment = VerticalAlignment.Bottom,
                Height = Math.Max(byHour[h] == 0 ? 0 : 3, 118.0 * byHour[h] / peak),
                // An unlabelled bar is a bar you cannot read unless your eye tracks to the axis, which is a lot of effort at fifteen pixels.
                ToolTip = $"{byHour[h]} session{(byHour[h] == 1 ? "" : "s")} between {Hour(h)} and {Hour(h + 1)}",
            };
            cell.Children.Add(bar);
            // Only every third hour is labelled. The negative side margins let a label spill
            // beyond its narrow column.
            var label = new TextBlock { Text = h % 3 == 0 ? Hour(h) : "", FontSize = 10, Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(-24, 3, -24, 0) };
            Grid.SetRow(label, 1);
            cell.Children.Add(label);
            // Columns are numbered from the first shown hour, not from midnight.
            Grid.SetColumn(cell, h - first);
            HoursChart.Children.Add(cell);
        }

        // A bar per kind of session against its share of all sessions.
        var mix = new (string Label, string Words, string Key)[]
        {
            ("Stills", "Photos", "Brush.Accent"),
            ("Gif", "GIF", "#D946EF"),
            ("Boomerang", "Boomerang", "Brush.Success"),
            ("Video", "Video", "#F97316")
        };
        // The floor of 1 only guards the division. Shares use integer division, so 2 of 3 sessions
        // reads 66%. Kinds outside these four are not drawn, so the rows can sum below 100.
        var total = Math.Max(1, sessions.Count);
        foreach (var (kind, words, key) in mix)
        {
            var n = sessions.Count(s => string.Equals(s.Kind ?? "Stills", kind, StringComparison.OrdinalIgnoreCase));
            if (n == 0) continue;
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var name = new TextBlock { Text = $"{words} {100 * n / total}%", FontSize = 11.5, Width = 110, Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(name, Dock.Left);
            row.Children.Add(name);
            var track = new Grid { Height = 8, Background = (Brush)ThemeResources.Res(this, "Brush.Border"), VerticalAlignment = VerticalAlignment.Center };
            // A key starting with '#' is parsed as a literal colour. Any other key is looked up as
            // a theme brush.
            var fill = key.StartsWith('#') ? (Brush)new BrushConverter().ConvertFromString(key)! : (Brush)ThemeResources.Res(this, key);
            var bar = new Border { Background = fill, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(4) };
            // Left alignment, then a width taken from the track, so the bar shows its share of it.
            track.SizeChanged += (_, _) => bar.Width = track.ActualWidth * n / total;
            track.Children.Add(bar);
            row.Children.Add(track);
            KindBars.Children.Add(row);
        }
    }

    /// <summary>An hour of the day as "6 PM"; both 0 and 24 read as midnight.</summary>
    private static string Hour(int h) => h == 0 || h == 24 ? "12 AM" : h == 12 ? "noon" : h < 12 ? $"{h} AM" : $"{h - 12} PM";

    /// <summary>Which of the add-ons guests used: who sent their photos and where
    /// to, which AI looks they chose, whether anyone paid, and whether the session video was sent. A channel or an AI look nobody picks is one to take off.</summary>
    private void RenderChoices()
    {
        // Builds a two-column table of choice and count, rebuilt from nothing on each render.
        ChoicesGrid.Children.Clear();
        ChoicesGrid.RowDefinitions.Clear();
        ChoicesGrid.ColumnDefinitions.Clear();
        ChoicesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ChoicesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var rows = new List<(string Choice, string Name, int Count)>();
        // Each delivery channel in Detail, matched case-insensitively, becomes a "Sent by" row
        // under its channel label.
        foreach (var g in _events.Where(e => e.EventType == "DeliveryTriggered").GroupBy(e => e.Detail ?? "?", StringComparer.OrdinalIgnoreCase))
            rows.Add(("Sent by", DeliveryServices.ChannelLabel(g.Key), g.Count()));
        foreach (var g in _events.Where(e => e.EventType == "AiFilterSelected").GroupBy(e => e.Detail ?? "?", StringComparer.OrdinalIgnoreCase))
            rows.Add(("AI filter", g.Key, g.Count()));
        // Sessions with no Mode are left out. Any mode containing "Digital" reads "Digital only"
        // and every other mode reads "Print and digital", each distinct mode key getting its own
        // row.
        foreach (var g in _sessions.GroupBy(s => s.Mode ?? "", StringComparer.OrdinalIgnoreCase).Where(g => g.Key.Length > 0))
            rows.Add(("Mode", g.Key.Contains("Digital", StringComparison.OrdinalIgnoreCase) ? "Digital only" : "Print and digital", g.Count()));
        var paid = _sessions.Count(s => s.AmountPaid > 0);
        if (paid > 0) rows.Add(("Paid", "sessions", paid));
        // Counts approved payments whose Detail starts with "Payment " (case-sensitive), reported
        // as extras paid for during a visit.
        var extras = _events.Count(e => e.EventType == "PaymentApproved" && (e.Detail?.StartsWith("Payment ", StringComparison.Ordinal) ?? false));
        if (extras > 0) rows.Add(("Paid", "extras in a visit", extras));
        var recordings = _events.Count(e => e.EventType == "RecordingSent");
        if (recordings > 0) rows.Add(("Sent by", "session video", recordings));
        // With nothing to count, the grid stays empty from the clearing above and the note
        // explains what would appear here.
        if (rows.Count == 0)
        {
            ChoicesNote.Text = "Counts how guests sent photos and which AI looks they picked.";
            return;
        }

        var r = 0;
        string? lastChoice = null;
        // Sorting by Choice keeps each group's rows together, which the heading check below
        // depends on. Within a group, the biggest counts come first.
        foreach (var (choice, name, count) in rows.OrderBy(x => x.Choice).ThenByDescending(x => x.Count))
        {
            ChoicesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var nameCell = new TextBlock { FontSize = 12.5, Margin = new Thickness(0, 4, 8, 4), TextTrimming = TextTrimming.CharacterEllipsis };
            if (choice != lastChoice) // Show the heading on the first row of each group only.
            {
                nameCell.Inlines.Add(new System.Windows.Documents.Run(choice + "  ") { Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"), FontSize = 11 });
                lastChoice = choice;
            }
            nameCell.Inlines.Add(new System.Windows.Documents.Run(name));
            var countCell = new TextBlock { Text = count.ToString("N0"), FontSize = 12.5, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Right };
            // Tabular digits keep the right-aligned counts lined up in a column.
            System.Windows.Documents.Typography.SetNumeralAlignment(countCell, System.Windows.FontNumeralAlignment.Tabular);
            Grid.SetRow(nameCell, r); Grid.SetColumn(nameCell, 0);
            Grid.SetRow(countCell, r); Grid.SetColumn(countCell, 1);
            ChoicesGrid.Children.Add(nameCell);
            ChoicesGrid.Children.Add(countCell);
            r++;
        }
        ChoicesNote.Text = "A channel or look nobody picks can be removed.";
    }

    /// <summary>Events for the current filter, folded: the same thing again from the same booth
    /// within two minutes is one event with a count on it.</summary>
    private void RenderLog()
    {
        // Filters the loaded events by the current kind, then folds runs of repeats into single
        // rows.
        var (_, _, range) = Range();
        // First throws if _kind names no entry in Kinds. The constructor only ever sets labels
        // taken from Kinds.
        var filter = Kinds.First(k => k.Label == _kind).Match;
        var events = _events.Where(filter).ToList();

        var rows = new List<EventRow>();
        EventRow? last = null;
        foreach (var item in events)
        {
            // Only the immediately preceding row can absorb an event, so just consecutive items of
            // the filtered list fold. Five "TapIgnored" from one booth, 30 seconds apart, become
            // one row with Count 5. Each gap is compared from the latest folded time, so the whole
            // run may span longer than two minutes.
            if (last is not null && last.EventKey == item.EventType && last.ProfileId == item.ProfileId
                && last.FirstUtc - item.TimestampUtc < TimeSpan.FromMinutes(2) && Foldable(item.EventType))
            {
                last.Count++;
                last.FirstUtc = item.TimestampUtc;
                continue;
            }
            last = new EventRow
            {
                TimeDisplay = item.TimestampUtc.ToLocalTime().ToString("MMM d · h:mm tt"),
                ProfileId = item.ProfileId,
                EventKey = item.EventType,
                EventType = DescribeEvent(item.EventType),
                Detail = item.Detail ?? "",
                AmountDisplay = item.Amount is { } amount ? amount.ToString("C") : "",
                SeverityBrush = (Brush)ThemeResources.Res(this, SeverityKey(item.EventType)),
                FirstUtc = item.TimestampUtc,
                Count = 1
            };
            rows.Add(last);
        }
        // The suffix is added only after the loop, when each count is final. A count of 3 gives
        // "Tap ignored ×3" and a detail ending "(and 2 more like it)".
        foreach (var row in rows.Where(r => r.Count > 1))
        {
            row.EventType = $"{row.EventType} ×{row.Count}";
            row.Detail = $"{row.Detail}  (and {row.Count - 1} more like it)";
        }

        _rows = rows;
        EventsGrid.ItemsSource = rows;
        // The event count is the filtered total before folding. "Folded to" only appears when at
        // least one row absorbed others.
        LogSubtitle.Text = rows.Count == 0
            ? $"nothing in {range}"
            : $"{events.Count:N0} event{(events.Count == 1 ? "" : "s")} in {range}" + (rows.Count < events.Count ? $", folded to {rows.Count:N0} rows" : "");
    }

    /// <summary>Folding the repeated ones keeps one fluttering thread from burying everything else;
    /// other events always show on their own.</summary>
    private static bool Foldable(string eventType) => eventType is "Error" or "ScreenChanged" or "TapIgnored"
        or "CameraReconnectAttempt" or "FormFieldTapped";

    /// <summary>Theme key each event carries its colour under.</summary>
    private static string SeverityKey(string eventType) => eventType switch
    {
        "Error" or "DeviceFault" or "PaymentDeclined" or "ExitPasswordRejected" => "Brush.Danger",
        "DeviceRecovered" or "CameraReconnectAttempt" or "MediaRemaining" or "TestModeActive" => "Brush.Warning",
        "BoothOpened" or "PaymentApproved" or "PrintTriggered" or "SessionEnded" or "DeliveryTriggered" => "Brush.Success",
        _ => "Brush.Accent"
    };

    /// <summary>
    /// Offers a dated file name and writes the current log rows, in their displayed text, as CSV.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export the dashboard log",
            Filter = "CSV (comma separated)|*.csv",
            FileName = $"galnorel-log-{DateTime.Now:yyyy-MM-dd}.csv"
        };
        // ShowDialog returns a nullable bool, so anything but true, including a closed or
        // cancelled dialog, ends here.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            var csv = new StringBuilder();
            csv.AppendLine("When,Booth,What,Detail,Amount,Count");
            foreach (var row in _rows)
                csv.AppendLine(string.Join(",", new[] { row.TimeDisplay, row.ProfileId, row.EventType, row.Detail, row.AmountDisplay, row.Count.ToString() }.Select(Csv)));
            // Encoding.UTF8 writes a byte-order mark ahead of the text.
            File.WriteAllText(dialog.FileName, csv.ToString(), System.Text.Encoding.UTF8);
        }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Could not write the file: " + ex.Message, "Export"); }
    }

    /// <summary>
    /// A field is quoted only when it holds a comma, a double quote or a newline. Inner quotes are
    /// doubled, so He said "hi", then left becomes "He said ""hi"", then left".
    /// </summary>
    private static string Csv(string value) => value.Contains(',') || value.Contains('"') || value.Contains('\n') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
