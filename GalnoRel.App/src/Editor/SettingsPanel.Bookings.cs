/*
 * Builds the Bookings page of the settings panel. A top card switches the booth between always
 * trading and trading only during bookings, and reports what the booth is doing now and what comes
 * next. In booking mode it also edits the out-of-hours behavior, the digital price and the closed
 * headline. Below that, a two-column layout pairs the list of events, with add and remove-finished
 * actions, against a month calendar, and weekly hours are added last. Edits write straight into
 * the profile's activity schedule, and most then call RefreshCurrentCategory so the whole page is
 * rebuilt from the changed schedule.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using GalnoRel.App.Admin;
using GalnoRel.App.Kiosk;
using GalnoRel.App.Studio;
using GalnoRel.Data;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Delivery;
using GalnoRel.Payment;
using GalnoRel.Printing;
using GalnoRel.Core.Abstractions;
using GalnoRel.Camera.Sony;


namespace GalnoRel.App.Editor;

public partial class SettingsPanel : UserControl
{
    private bool _cloudTestPassed;
    private bool _aiTestPassed;
    private byte[] _filterSample;
    private bool _filterSampleIsReal;
    private AiFilter _aiFilterEditing;
    private AiFilter _aiFilterBefore;
    private CaptureFramingEditor _framingEditor;
    private StackPanel _framingReadout;
    private long _lastFramingFrameTicks;
    private LiveFrameDecoder _framingFrames;
    private const string EveryScreen = "Every screen";
    private ContentControl _livePreview;
    private EventHandler _livePreviewHook;
    private const string PhoneHost = "microsite.preview";
    private const string PhoneOrigin = "https://microsite.preview/";
    private const double PhoneZoom = 0.6;
    private WebView2CompositionControl _phoneView;
    private Border _phoneFrame;
    private DispatcherTimer _phoneReload;
    private double _phoneScroll;
    private bool _phoneUnavailable;
    private const string MediaFilter = "Pictures, GIFs and videos|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.mp4|All files|*.*";
    private const string PictureFilter = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.gif|All files|*.*";
    private static CancellationTokenSource _phoneSync;
    private TextBlock _phoneSyncLabel;
    private static PairPhoneWindow _pairWindow;
    private MediaCounter _media;
    private SessionKind? _sessionTab;
    private Panel _sessionRun;
    private TextBlock _sessionRunNote;
    private TextBlock _sessionRunAdvice;
    private SessionKind _sessionRunKind;
    private CaptureModeSettings _sessionRunMode;
    private const string PhotoCameraChoice = "The photo camera";
    private const string DefaultMicrophoneChoice = "Default microphone";
    private bool _recordingTestRunning;
    private const string DefaultSpeakerChoice = "Default speaker";
    private bool _soundTestRunning;
    private const string PaymentTutorial = "https://www.boothmaker.example/tutorials/photo-booth-card-payment-mdb-setup/";
    private const string CanonTutorial = "https://www.boothmaker.example/tutorials/set-up-tethered-canon-camera/";
    private const string CloudTutorial = "https://www.boothmaker.example/tutorials/photo-booth-cloud-storage-setup/";
    private const string TestModeTutorial = "https://www.boothmaker.example/tutorials/photo-booth-test-mode-checklist/";
    private const double DesignCardWidth = 252;
    private readonly Profile _profile;
    private readonly string _profileDirectory;
    private string _currentCategory;
    private bool _building;
    private bool _cameraAutoConnectTried;
    private double _stickyWidth;
    private int _pageGeneration;
    private int _saveCount;
    private ICameraProvider _liveCamera;
    private Image _previewImage;
    private bool _previewShowsPhoto;
    private byte[] _previewRawPhoto;
    private bool _previewShowsOriginal;
    private long _lastPreviewRenderTicks;
    private bool _takingPreviewPhoto;
    private bool _previewRefreshQueued;
    private LiveFrameDecoder _previewFrames;
    private bool _openingCamera;
    private const string Warning = "Warning";
    private const string Muted = "Muted";
    private const int CastlesCardWaitSeconds = 60;
    /// <summary>
    /// These two labels serve as the combo box items and as the values compared when mapping a pick
    /// back to a BoothMode, so changing the text changes both.
    /// </summary>
    private const string ClosedLabel = "Booth is closed";
    private const string DigitalLabel = "Digital only - no printing";
    /// <summary>
    /// Holds the event that was just added or clicked in the calendar, so the page rebuilt by
    /// RefreshCurrentCategory can refer to it.
    /// </summary>
    private object _openRow;
    internal const string CostDisclaimer = "Costs shown here are estimates from GalnoRel's catalog prices. They can lag current pricing and leave out taxes, minimums and free tiers. The service's own billing page is the figure that counts.";
    private const double TextFieldWidth = 440;

    /// <summary>
    /// When the booth trades, and the events booked on it.
    /// </summary>
    void BuildBookings()
    {
        // An alias, not a copy: every handler below changes the profile's schedule directly.
        var a = _profile.Activity;
        // Taken once so the status dot, the current event and the next event are all judged at the
        // same instant.
        DateTime now = DateTime.Now;

        var run = AddCard("Bookings",
            "Each event is a real date and time, like a wedding or a party. " +
            "Photos taken during it belong to it, so a client can be sent only their own evening's pictures.");

        var status = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Index 1 is "Only during bookings" and matches Enabled = true. Picking raises
        // ProfileEdited and rebuilds the page, so the booking-only fields below appear or vanish
        // at once.
        var modeSwitch = Segmented(new[] { "Always trading", "Only during bookings" },
            a.Enabled ? 1 : 0,
            picked =>
            {
                a.Enabled = picked == 1;
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                RefreshCurrentCategory();
            });
        modeSwitch.ToolTip = "Only during bookings: the booth trades only inside booked hours. " +
            "Always trading: it trades whenever it is on, and events only group photos.";
        DockPanel.SetDock(modeSwitch, Dock.Right);
        status.Children.Add(modeSwitch);

        (string Text, string BrushKey) states = a.ModeAt(now) switch
        {
            BoothMode.Closed => ("Closed", "Brush.Danger"),
            BoothMode.DigitalOnly => ("Open, digital only", "Brush.Warning"),
            _ => ("Open, printing and digital", "Brush.Success"),
        };
        var summary = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var dot = new StackPanel { Orientation = Orientation.Horizontal };
        // The dot's color comes from the brush key chosen by ModeAt(now) above: Danger when
        // closed, Warning for digital only, and Success otherwise.
        dot.Children.Add(new Ellipse
        {
            Width = 9, Height = 9,
            Fill = (Brush)ThemeResources.Res(this, states.BrushKey),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0),
        });
        dot.Children.Add(new TextBlock
        {
            Text = "Right now: " + states.Text,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        summary.Children.Add(dot);

        var detail = new List<string>();
        // When an event is running, its end time and its client are shown, and the client is added
        // only when it is not blank. For example, this gives "in Gala until 11:30 PM".
        ActivityWindow? current = a.EventAt(now);
        if (current != null)
        {
            detail.Add($"in {current.Name} until {current.End:h:mm tt}" +
                (string.IsNullOrWhiteSpace(current.Client) ? "" : $" (for {current.Client})"));
        }

        // The next booked window comes first. Only when none exists, and the booth trades by
        // bookings, does it fall back to the next opening time, and only when NextOpeningAfter
        // returns a value.
        ActivityWindow? after = a.NextWindowAfter(now);
        if (after != null)
        {
            detail.Add($"next: {after.Name}, {after.Start:ddd MMM d, h:mm tt}");
        }
        else if (a.Enabled && a.NextOpeningAfter(now) is DateTime opens)
        {
            detail.Add($"next opens {opens:ddd MMM d, h:mm tt}");
        }

        // With no details, the text depends on the mode; otherwise the parts are joined with
        // spaced middle dots, as in "in Gala until 11:30 PM  ·  next: Party, Sat Jun 7, 6:00 PM".
        summary.Children.Add(new TextBlock
        {
            Text = detail.Count == 0
                ? (a.Enabled ? "Nothing booked ahead." : "Trades whenever it is on. Events only group photos.")
                : string.Join("  ·  ", detail),
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Margin = new Thickness(16, 2, 0, 0),
        });
        status.Children.Add(summary);
        run.Children.Add(status);

        if (a.Enabled)
        {
            // Trading windows and active weekly hours together are what open the booth. A total of
            // zero means nothing opens it, and the warning then explains the outcome for the
            // current out-of-hours mode.
            int hours = a.TradingWindows.Count() +
                a.ActiveWeeklyHours.Count();
            if (hours == 0)
            {
                AddNotice(run, Warning, "Nothing sets trading hours.",
                    a.OutsideWindows == BoothMode.Closed
                        ? "The booth will not trade at all. Check \"This event also sets the booth's " +
                          "trading hours\" on an event, add weekly hours below, or switch to Always trading."
                        : "Every session runs digital-only until an event or weekly hours say otherwise.");
            }

            FieldGrid grid = AddGrid(run);
            // Any pick other than DigitalLabel maps to Closed. The rebuild is needed because the
            // closed headline field below exists only in Closed mode.
            AddComboField(grid, "Outside every booking",
                new[] { ClosedLabel, DigitalLabel },
                a.OutsideWindows == BoothMode.DigitalOnly ? DigitalLabel : ClosedLabel,
                v =>
                {
                    a.OutsideWindows = v == DigitalLabel ? BoothMode.DigitalOnly : BoothMode.Closed;
                    RefreshCurrentCategory();
                },
                "Closed shows a notice and takes no money. Digital only keeps trading but " +
                "sends photos to phones instead of printing.");

            // A null price shows as 0, and any value of 0 or below is stored as null. For example,
            // entering 5 stores 5m, and entering 0 clears it back to "same as printed".
            AddDoubleField(grid, "Digital session price", (double)(a.DigitalPrice ?? 0), v =>
                    a.DigitalPrice = v > 0 ? (decimal)v : null,
                "What a session costs while digital-only. Zero charges the ordinary price, " +
                    "except a payment priced by print count, which takes no money while digital-only " +
                    "until this is set.",
                "(0 = same as printed)", ProfileLimits.Price);

            // Shown only while outside hours mean Closed, because the headline is the text of the
            // closed screen.
            if (a.OutsideWindows == BoothMode.Closed)
            {
                AddTextField(grid, "Closed headline", a.ClosedHeadline, v => a.ClosedHeadline = v,
                    "The large text guests see when the booth is closed. " +
                    "The next opening time is added underneath.", wide: true);
            }
        }

        // The columns are 3* and 2* with an 18-pixel spacer, and the calendar column never drops
        // below 280. At 700 pixels wide, 682 would split 409/273, so the calendar takes 280 and
        // the list takes 402.
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 280 });
        CategoryPanel.Children.Add(layout);

        StackPanel list = CardIn(layout, 0, "Booked events", "Earliest first. A session already running when an event ends is allowed to finish.");

        if (a.Windows.Count == 0)
        {
            AddHint(list, "No events yet. The booth treats every session the same, " +
                "and the gallery screen shows the last few hours.");
        }

        // The warning is shown above the rows, and the clashing rows themselves are marked by
        // BuildWindowRow.
        if (a.OverlappingWindows().Count > 0)
        {
            AddNotice(list, Warning, "Some events overlap.",
                "Photos in the overlap count toward the earlier event, and the later event's " +
                "printing setting is ignored. The clashing events are marked below.");
        }

        // One row per event, each built against the whole schedule so a row can show its relation
        // to the others.
        foreach (ActivityWindow window in a.AllEvents())
        {
            BuildWindowRow(list, a, window);
        }

        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        var add = new Button
        {
            Content = "Add event",
            Style = (Style)ThemeResources.Res(this, "Button.Primary"),
            Margin = new Thickness(0, 0, 8, 6),
        };
        add.Click += (_, _) =>
        {
            // NextFreeWindow picks the new event's times from the existing schedule. The event is
            // then added only in memory and marked as the open row, and the status line tells the
            // user that Save is still needed.
            ActivityWindow fresh = NextFreeWindow(a);
            a.Windows.Add(fresh);
            _openRow = fresh;
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
            SetStatus("Event added. Press Save to keep it.");
        };
        actions.Children.Add(add);

        var clear = new Button
        {
            Content = "Remove finished events",
            Margin = new Thickness(0, 0, 8, 6),
        };
        clear.Click += (_, _) =>
        {
            // The count is taken first for the status message. The loop then walks a ToList copy,
            // so removing from a.Windows does not change the sequence being iterated.
            int removed = a.PastWindows(DateTime.Now).Count;

            foreach (ActivityWindow past in a.PastWindows(DateTime.Now).ToList())
            {
                a.Windows.Remove(past);
            }

            // ProfileEdited is raised only when something was removed, while the rebuild and the
            // status message happen in every case.
            if (removed > 0) ProfileEdited?.Invoke(this, EventArgs.Empty);

            RefreshCurrentCategory();
            SetStatus(removed == 0 ? "No finished events to remove."
                : $"Removed {removed} finished event(s). Press Save to keep it.");
        };
        actions.Children.Add(clear);
        list.Children.Add(actions);
        AddHint(list, "Removing an event does not delete photos. " +
            "It only stops grouping them under its name.");

        // The calendar fills column 2, to the right of the spacer.
        CardIn(layout, 2, "Calendar", null).Children.Add(BuildBookingsCalendar(a));

        // Weekly hours are built after the two-column layout, so they appear below both cards.
        BuildWeeklyHours(a);
    }

    /// <summary>
    /// A month grid, with each day's bookings behind a tooltip.
    /// </summary>
    FrameworkElement BuildBookingsCalendar(ActivitySchedule a)
    {
        var calendar = new StackPanel();
        var host = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

        var back = new Button { Content = "‹", Width = 28, Padding = new Thickness(0, 2, 0, 2) };
        var next = new Button { Content = "›", Width = 28, Padding = new Thickness(0, 2, 0, 2) };
        // The arrows only move _bookingsMonth and rebuild the page. The calendar reads that field
        // on every build and treats it as the first day of the month it shows.
        back.Click += (_, _) => { _bookingsMonth = _bookingsMonth.AddMonths(-1); RefreshCurrentCategory(); };
        next.Click += (_, _) => { _bookingsMonth = _bookingsMonth.AddMonths(1); RefreshCurrentCategory(); };
        // Builds one legend entry: a small swatch in the given theme brush, followed by its label.
        StackPanel KeySwatch(string brush, string label)
        {
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 14, 0),
            };
            stack.Children.Add(new Border
            {
                Width = 12, Height = 12,
                CornerRadius = new CornerRadius(3),
                Background = (Brush)ThemeResources.Res(this, brush),
                BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
            });
            stack.Children.Add(new TextBlock
            {
                Text = label,
                Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            return stack;
        }

        DockPanel.SetDock(back, Dock.Left);
        DockPanel.SetDock(next, Dock.Right);
        host.Children.Add(back);
        host.Children.Add(next);
        host.Children.Add(new TextBlock
        {
            Text = _bookingsMonth.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        calendar.Children.Add(host);

        var grid = new UniformGrid { Columns = 7 };
        // The header and the day grid both start at the current culture's first day of the week.
        DayOfWeek first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        for (int i = 0; i < 7; i++)
        {
            // This wraps around the week: with Monday (1) first, i = 6 gives 7 % 7 = 0, which is
            // Sunday.
            DayOfWeek which = (DayOfWeek)(((int)first + i) % 7);
            string dayName = CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(which);
            // Abbreviated day names are cut to two characters so all seven fit in the narrow
            // columns.
            grid.Children.Add(new TextBlock
            {
                Text = dayName.Length > 2 ? dayName.Substring(0, 2) : dayName,
                Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
            });
        }

        // Blank cells push day 1 under its weekday. A month starting on Wednesday (3) with Monday
        // (1) first gives (3 - 1 + 7) % 7 = 2 blanks, and a Sunday start gives 6.
        int gap = ((int)_bookingsMonth.DayOfWeek - (int)first + 7) % 7;
        for (int i = 0; i < gap; i++) grid.Children.Add(new Border());

        // The events are fetched once and then filtered for each day of the month.
        int days = DateTime.DaysInMonth(_bookingsMonth.Year, _bookingsMonth.Month);
        IReadOnlyList<ActivityWindow> windows = a.AllEvents();
        for (int day = 1; day <= days; day++)
        {
            // Adding days to the first of the month gives each cell a midnight date, which the
            // overlap test and the today check both rely on.
            DateTime date = _bookingsMonth.AddDays(day - 1);

            // An overnight booking belongs to both its evening and the next day.
            List<ActivityWindow> hits = windows.Where(w => w.IsValid && w.Start.Date <= date && w.End > date).ToList();

            // A day counts as weekly when any active weekly-hours entry lists its weekday,
            // whatever the actual hours are.
            bool weekly = a.ActiveWeeklyHours.Any(h => h.Days.Contains(date.DayOfWeek));
            bool today = date == DateTime.Today;

            // A booking wins over weekly hours for the background, and today only adds an accent
            // border, so a day can show both.
            var cell = new Border
            {
                Height = 34,
                Margin = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Background = hits.Count > 0
                    ? (Brush)ThemeResources.Res(this, "Brush.AccentSoft")
                    : (weekly
                        ? (Brush)ThemeResources.Res(this, "Brush.CardMuted")
                        : Brushes.Transparent),
                BorderBrush = today ? (Brush)ThemeResources.Res(this, "Brush.Accent") : Brushes.Transparent,
                BorderThickness = new Thickness(today ? 1.5 : 0),
                Child = new TextBlock
                {
                    Text = day.ToString(CultureInfo.CurrentCulture),
                    FontSize = 12,
                    FontWeight = hits.Count > 0 || today ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = (Brush)ThemeResources.Res(this, hits.Count > 0
                        ? "Brush.AccentHover" : "Brush.TextSecondary"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };

            if (hits.Count > 0)
            {
                // The tooltip lists every event that touches the day, but a click opens only the
                // first one, through FlatButton.Wrap.
                cell.ToolTip = string.Join("\n", hits.Select(w => w.Name + ": " + w.Describe()));

                ActivityWindow target = hits[0];
                grid.Children.Add(FlatButton.Wrap(cell, () => { _openRow = target; RefreshCurrentCategory(); },
                        $"{date:MMMM d}: {target.Name}"));
            }
            else
            {
                // Days that are not booked stay plain cells without a click action, and only
                // weekly days get a tooltip.
                if (weekly) cell.ToolTip = "Regular weekly hours";
                grid.Children.Add(cell);
            }
        }

        calendar.Children.Add(grid);

        // The legend names the two backgrounds used above. Today's border has no entry.
        var key = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        key.Children.Add(KeySwatch("Brush.AccentSoft", "booked"));
        key.Children.Add(KeySwatch("Brush.CardMuted", "weekly hours"));
        calendar.Children.Add(key);

        return calendar;
    }
}
