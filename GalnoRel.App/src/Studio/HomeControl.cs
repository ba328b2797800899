using System.Windows;
using System.Windows.Controls;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Data;

namespace GalnoRel.App.Studio;

/// <summary>
/// The landing page: whether this booth is ready to run, how its hardware stands, what is booked
/// and what happened today, with the run and pre-flight buttons at the top.
/// </summary>
public sealed class HomeControl : UserControl
{
    private readonly Profile _profile;
    private readonly StackPanel _issues = new();
    private readonly TextBlock _readyTitle = new();
    private readonly WrapPanel _connections = new();
    private readonly StackPanel _booked = new();
    private readonly StackPanel _today = new();

    public HomeControl(Profile profile)
    {
        _profile = profile;

        var run = Button("Run Booth", primary: true);
        run.Click += (_, _) => RunBoothRequested?.Invoke(this, EventArgs.Empty);
        RunButton = run;
        var preflight = Button("Pre-flight check");
        preflight.ToolTip = "Checks the booth as Run Booth would, without opening it.";
        preflight.Click += (_, _) => PreflightRequested?.Invoke(this, EventArgs.Empty);
        PreflightButton = preflight;

        var page = new StackPanel { MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(Card(Styled(_readyTitle, "Text.SectionHeader"), _issues, Row(run, preflight)));
        page.Children.Add(Card(Header("Hardware and connections"), _connections,
            Link("Run a hardware check", "Hardware check")));
        page.Children.Add(Card(Header("Booked"), _booked, Link("Bookings", "Bookings")));
        page.Children.Add(Card(Header("Today"), _today, Link("Activity", "Dashboard")));
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page };
    }

    /// <summary>The Run Booth button, which an iOS profile relabels as Run demo.</summary>
    public ContentControl RunButton { get; }

    /// <summary>Hidden for an iOS profile, which has no hardware to check.</summary>
    public UIElement PreflightButton { get; }

    public event EventHandler? RunBoothRequested;
    public event EventHandler? PreflightRequested;

    /// <summary>A page to open, named as the rail's destinations are.</summary>
    public event EventHandler<string>? PageRequested;

    /// <summary>
    /// Hands this page the window's connection readings, now or when the next check lands. False
    /// means none will come, and the page reads them itself.
    /// </summary>
    public Func<Action<IReadOnlyList<ConnectionReading>>, bool>? SharedReadings { private get; set; }

    /// <summary>Reads the profile, the log and the connections again.</summary>
    public void Refresh()
    {
        ShowIssues();
        ShowBooked();
        ShowToday();

        if (SharedReadings?.Invoke(ShowReadings) == true) return;
        // Read off the UI thread, since a device query can be slow.
        var profile = _profile;
        _ = Task.Run(() =>
        {
            IReadOnlyList<ConnectionReading> readings;
            try { readings = ConnectionStatus.Read(profile); }
            catch (Exception ex) { readings = ConnectionStatus.Unreadable(ex); }
            Dispatcher.BeginInvoke(new Action(() => ShowReadings(readings)));
        });
    }

    /// <summary>One pill per connection, each telling its detail on hover.</summary>
    public void ShowReadings(IReadOnlyList<ConnectionReading> readings)
    {
        _connections.Children.Clear();
        foreach (var reading in readings)
        {
            var pill = StatusPill.Pill(StatusPill.KindOf(reading.State), reading.Label);
            pill.Margin = new Thickness(0, 4, 8, 4);
            pill.ToolTip = reading.Detail;
            _connections.Children.Add(pill);
        }
    }

    private void ShowIssues()
    {
        // Issues the owner has acknowledged stay on their pages but no longer count here.
        var open = PluginGates.Issues(_profile)
            .Where(i => !_profile.AcknowledgedIssues.Contains(i.Key))
            .OrderByDescending(i => i.Level)
            .ToList();
        _readyTitle.Text = open.Count switch
        {
            0 => "Ready to run",
            1 => "1 thing to look at before the event",
            var n => $"{n} things to look at before the event",
        };

        _issues.Children.Clear();
        // The first five; the rail's dots show where the rest are.
        foreach (var issue in open.Take(5))
        {
            var kind = issue.Level == StudioIssueLevel.Serious ? StatusKind.Problem : StatusKind.Attention;
            var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            text.Children.Add(new TextBlock { Text = issue.Headline, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(Hint(issue.Recommendation));
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            var go = Link(issue.Category, issue.Category);
            DockPanel.SetDock(go, Dock.Right);
            row.Children.Add(go);
            var badge = StatusPill.Badge(kind, 20);
            badge.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(badge);
            row.Children.Add(text);
            _issues.Children.Add(row);
        }
        if (open.Count > 5) _issues.Children.Add(Hint($"and {open.Count - 5} more, marked on the rail."));
    }

    private void ShowBooked()
    {
        _booked.Children.Clear();
        var schedule = _profile.Activity;
        var now = DateTime.Now;
        var current = schedule.EventAt(now);
        var next = schedule.AllEvents().FirstOrDefault(w => w.IsValid && w.Start > now);
        if (current is not null) _booked.Children.Add(Line("On now", current));
        if (next is not null) _booked.Children.Add(Line("Next", next));
        if (current is null && next is null) _booked.Children.Add(Hint("Nothing booked."));
        // Outside its booked events and hours the booth shows its closed screen.
        if (schedule.ModeAt(now) == BoothMode.Closed) _booked.Children.Add(Hint(schedule.DescribeClosed(now)));

        static TextBlock Line(string when, ActivityWindow window) => new()
        {
            Text = $"{when}: {(window.Name.Length > 0 ? window.Name : "Event")}, {window.Describe()}",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
        };
    }

    private void ShowToday()
    {
        _today.Children.Clear();
        try
        {
            var (sessions, prints, payments, gross, declined) =
                new EventLogger().GetDayTotals(_profile.Id, DateTime.Today.ToUniversalTime());
            _today.Children.Add(new TextBlock
            {
                Text = $"{sessions} session{(sessions == 1 ? "" : "s")} · {prints} print{(prints == 1 ? "" : "s")}"
                    + (payments > 0 ? $" · {payments} paid, {gross:C}" : "")
                    + (declined > 0 ? $" · {declined} declined" : ""),
                FontWeight = FontWeights.SemiBold,
            });
        }
        catch (Exception ex)
        {
            _today.Children.Add(Hint("The activity log could not be read: " + ex.Message));
        }
    }

    private Button Link(string text, string page)
    {
        var link = Button(text);
        link.Click += (_, _) => PageRequested?.Invoke(this, page);
        return link;
    }

    private static Border Card(params UIElement[] children)
    {
        var content = new StackPanel();
        foreach (var child in children) content.Children.Add(child);
        var card = new Border { Child = content, Margin = new Thickness(0, 0, 0, 16) };
        card.SetResourceReference(StyleProperty, "Card");
        return card;
    }

    private static TextBlock Header(string text) => Styled(new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 6) }, "Text.SectionHeader");

    private static TextBlock Hint(string text) => Styled(new TextBlock { Text = text, Margin = new Thickness(0, 2, 0, 0) }, "Text.Hint");

    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    private static Button Button(string text, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 10, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        if (primary) button.SetResourceReference(StyleProperty, "Button.Primary");
        return button;
    }

    private static T Styled<T>(T element, string style) where T : FrameworkElement
    {
        element.SetResourceReference(StyleProperty, style);
        if (element is TextBlock block) block.TextWrapping = TextWrapping.Wrap;
        return element;
    }
}
