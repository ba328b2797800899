using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalnoRel.App.Cloud;
using GalnoRel.App.Editor;
using GalnoRel.App.Kiosk;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Data;

namespace GalnoRel.App.Studio;

/// <summary>
/// The photo library: every session and photo the booth has saved on this PC, with the controls for
/// reprinting, saving copies and deleting what is no longer wanted.
///
/// Every filesystem call sits inside a try. The library is nothing but paths on disk, and
/// one locked file or one missing folder must not take the whole tab down.
/// </summary>
public partial class GalleryControl : UserControl
{
    public event EventHandler? ProfileEdited;

    /// <summary>Decode width for a thumbnail. Roughly twice the displayed width, for sharpness.</summary>
    private const int ThumbnailDecodeWidth = 220;

    /// <summary>Displayed width of a thumbnail card.</summary>
    private const double ThumbnailWidth = 176;

    /// <summary>Most photos, or sessions per booth, read from disk for one view.</summary>
    private const int DisplayLimit = 300;

    /// <summary>Last known counts, so a refresh keeps showing them while the new total is worked out.</summary>
    private (int Photos, int Animations, long Bytes)? _counts;
    /// <summary>Newest summarize request; only the newest is allowed to write its result.</summary>
    private int _countGeneration;

    /// <summary>Photos currently on screen, so the truncated notice does not force another directory walk.</summary>
    private int _shownPhotos;

    /// <summary>
    /// With no profile, the naming card is hidden, and reprint, upload and export are refused.
    /// </summary>
    private readonly Profile? _profile;
    private readonly EventLogger _log = new();
    private bool _loading;
    /// <summary>Set when Refresh ran before Loaded, so the Loaded handler does not refresh a second time.</summary>
    private bool _refreshedBeforeLoad;
    private bool _namingBuilt;

    // The browser's current state.
    /// <summary>"sessions" or "photos".</summary>
    private string _view = "sessions";

    /// <summary>The folder's booth, or null for every booth at once.</summary>
    private string? _boothFilter;

    /// <summary>The event being shown, or null for the whole archive.</summary>
    private ActivityWindow? _event;

    /// <summary>Only sessions started inside the last this-many days; zero means any time.</summary>
    private int _daysFilter;

    /// <summary>How many sessions are currently rendered.</summary>
    private int _visibleSessions = SessionPageSize;
    private const int SessionPageSize = 12;

    /// <summary>How many photos the grid is currently showing.</summary>
    private int _visibleCount = PageSize;

    /// <summary>Photo cards added per page of the grid.</summary>
    private const int PageSize = 24;

    /// <summary>The selected photos, by path.</summary>
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loaded once per control. Refresh shows these in-memory values again and does not reread the
    /// file.
    /// </summary>
    private readonly StorageSettings _settings = StorageSettings.Load();
    private AnimatedGifPlayer? _preview;
    private System.Windows.Controls.Image? _previewTarget;
    private ImageSource? _previewStill;

    public GalleryControl(Profile? profile = null)
    {
        InitializeComponent();
        WheelScrollsPage.Attach(PhotosScroller);
        _profile = profile;

        Loaded += (_, _) => RefreshOnLoad();
    }

    /// <summary>Refreshes at Loaded unless Refresh already ran before it.</summary>
    private void RefreshOnLoad()
    {
        if (_refreshedBeforeLoad)
        {
            // Cleared once used. WPF raises Loaded again each time the control is put back into a
            // visual tree, and those later loads should refresh.
            _refreshedBeforeLoad = false;
            return;
        }

        Refresh();
    }

    /// <summary>Shows one of the workspace's two sections. Both trees are filled at Refresh; this only switches between them.</summary>
    public void ShowSection(string tab)
    {
        // Keyed on the chosen tab's name rather than two bool parameters. Two bools at a call site read as
        // ShowSection(true, false), which is a coin flip to anyone who has not memorised the signature.
        bool files = string.Equals(tab, "Storage & files", System.StringComparison.OrdinalIgnoreCase);
        // Only Visibility and column widths change. The trees themselves are not rebuilt.
        PhotosPane.Visibility = files ? Visibility.Collapsed : Visibility.Visible;
        FilesPane.Visibility = files ? Visibility.Visible : Visibility.Collapsed;

        // Both columns stay; the hidden one is only narrowed to nothing.
        PhotosColumn.MinWidth = files ? 0 : 420;
        // MinWidth is cleared first, since a zero-width column would otherwise still be held at
        // 420.
        PhotosColumn.Width    = files ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        FilesColumn.Width     = files ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
    }

    public void Refresh()
    {
        // A refresh before Loaded stands in for the one Loaded would otherwise do.
        _refreshedBeforeLoad = !IsLoaded;

        // Setting IsChecked and the slider Value below raises PurgeEnabled_Changed and
        // RetentionSlider_ValueChanged. The flag makes them return early, so showing the stored
        // settings does not save them back or overwrite the status line.
        _loading = true;

        // Only offered where session recording is enabled.
        DeleteUnsentVideosButton.Visibility = PluginGates.SessionRecording ? Visibility.Visible : Visibility.Collapsed;

        PurgeEnabledCheck.IsChecked = _settings.PurgeAutomatically;
        // A stored zero or negative falls back to 30, and the result is kept inside the slider's
        // 1..365 range. For example, 0 shows 30 and 500 shows 365.
        RetentionSlider.Value = Math.Clamp(_settings.RetentionDays <= 0 ? 30 : _settings.RetentionDays, 1, 365);
        UpdateRetentionLabel();
        // Set here directly because PurgeEnabled_Changed returns early while _loading is true.
        RetentionRow.IsEnabled = _settings.PurgeAutomatically;
        _loading = false;

        if (!_namingBuilt)
        {
            // Built once; its controls write straight to the profile.
            BuildNamingCard();
            _namingBuilt = true;
        }

        // Shown only while advanced options are on.
        if (_profile != null)
            NamingCard.Visibility = SettingsPanel.ShowAdvanced ? Visibility.Visible : Visibility.Collapsed;

        // A refresh starts both views again from their first page.
        _visibleCount = PageSize;
        _visibleSessions = SessionPageSize;

        RenderSummary();
        RenderEventFilter();
        RenderView();
    }

    private void RenderSummary()
    {
        SummaryDetail.Text = CaptureLibrary.Root;

        if (_counts is null)
            // Until the first count arrives. Later refreshes keep the previous total on screen meanwhile.
            SummaryHeadline.Text = "Counting the photos…";

        // Generation-checked: a stale total must not paint over a newer result.
        var generation = ++_countGeneration;
        // Summarize walks the whole library, so it runs on the thread pool. The continuation is
        // scheduled on the UI synchronization context, so RenderSummary must be called from the UI
        // thread.
        _ = Task.Run(() => CaptureLibrary.Summarize(null))
            .ContinueWith(counted =>
            {
                // A faulted or cancelled count changes nothing: the previous total, or the
                // "Counting" text, stays on screen.
                if (generation != _countGeneration || !counted.IsCompletedSuccessfully)
                    return;

                _counts = counted.Result;
                ShowSummary(counted.Result);
                // The truncated notice needs the total, so the photo view redraws it now that the
                // total is known.
                if (_view == "photos")
                    RenderTruncatedMessage();
            }, System.Threading.CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void ShowSummary((int Photos, int Animations, long Bytes) counted)
    {
        var (photos, animations, bytes) = counted;

        // For example, 3 photos and 1 animation read "3 photos and 1 animation".
        var detail = photos switch
        {
            0 when animations == 0 => "No photos saved yet",
            0 => $"{animations:N0} animation" + (animations == 1 ? "" : "s"),
            _ when animations == 0 => $"{photos:N0} photo" + (photos == 1 ? "" : "s"),
            _ => $"{photos:N0} photo" + (photos == 1 ? "" : "s") + $" and {animations:N0} animation" + (animations == 1 ? "" : "s"),
        };

        // With nothing saved, the size on disk is left out.
        SummaryHeadline.Text = photos == 0 && animations == 0
            ? detail
            : detail + " · " + CaptureLibrary.FormatBytes(bytes) + " on disk";

        SummaryDetail.Text = CaptureLibrary.Root;
    }

    private void RenderTruncatedMessage()
    {
        if (_counts is not { } counted)
        {
            // Total not known yet; the count's arrival calls this again.
            TruncatedMessage.Visibility = Visibility.Collapsed;
            return;
        }
        // The total covers the whole library, photos plus animations, and is compared with the
        // number of items RenderPhotos listed after filtering. For example, with 300 listed out of
        // 1,250 the notice appears.
        var total = counted.Photos + counted.Animations;
        if (total > _shownPhotos)
        {
            TruncatedMessage.Text = $"Showing the {_shownPhotos:N0} most recent of {total:N0} photos. Press Open photos folder to see them all.";
            TruncatedMessage.Visibility = Visibility.Visible;
        }
        else
        {
            TruncatedMessage.Visibility = Visibility.Collapsed;
        }
    }

    // ------------------------------------------------------------------
    // The two views
    // ------------------------------------------------------------------
    private void View_Click(object sender, RoutedEventArgs e)
    {
        // A sender without a string Tag falls back to the sessions view.
        _view = (sender as System.Windows.Controls.Primitives.ToggleButton)?.Tag as string ?? "sessions";
        // Both toggles are set explicitly. A ToggleButton flips itself on click, so clicking the
        // one already checked would otherwise leave neither checked.
        ViewSessions.IsChecked = _view == "sessions";
        ViewPhotos.IsChecked = _view == "photos";

        _visibleCount = PageSize;
        _visibleSessions = SessionPageSize;
        RenderView();
    }

    private void RenderView()
    {
        if (_view == "sessions")
        {
            // Leaving the photo grid drops its cards, any playing preview and the photo selection.
            // The selection bar acts only on photos, and the session cards have no selection
            // boxes.
            PhotosPanel.Children.Clear();
            PhotosPanel.Visibility = Visibility.Collapsed;
            SessionsPanel.Visibility = Visibility.Visible;
            StopAnimationPreview();
            _selected.Clear();
            RefreshSelectionBar();
            RenderSessions();
            return;
        }

        SessionsPanel.Children.Clear();
        SessionsPanel.Visibility = Visibility.Collapsed;
        PhotosPanel.Visibility = Visibility.Visible;
        RenderPhotos();
    }

    private void RenderPhotos()
    {
        // Report, Purge and Clear call RenderPhotos whatever the view, so in the sessions view
        // this redraws the sessions instead.
        if (_view != "photos")
        {
            RenderSessions();
            return;
        }

        // Stopped before the cards are cleared, so the player is disposed and does not keep a card
        // that is being removed.
        StopAnimationPreview();
        PhotosPanel.Children.Clear();

        // The cap is applied before the filters, so a filtered grid draws only from the first
        // DisplayLimit items Enumerate returns.
        var items = CaptureLibrary.Enumerate(DisplayLimit)
            .Where(item => PassesFilters(item.TakenUtc, item.ProfileId))
            .ToList();

        EmptyMessage.Text = "No photos yet. They appear here as soon as the booth takes some.";
        EmptyMessage.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DeleteAllButton.IsEnabled = items.Count > 0;

        // A selection only survives while its photo is still listed.
        _selected.IntersectWith(items.Select(item => item.Path));

        // Paging example: with _visibleCount 48 and 60 items, 48 cards are drawn and the button
        // reads "Show more (12 more)".
        var shown = Math.Min(_visibleCount, items.Count);
        for (var i = 0; i < shown; i++)
        {
            PhotosPanel.Children.Add(BuildCard(items[i]));
        }

        if (items.Count > shown)
        {
            var remaining = items.Count - shown;
            ShowMoreButton.Content = $"Show more ({remaining:N0} more)";
            ShowMoreButton.Visibility = Visibility.Visible;
        }
        else
        {
            ShowMoreButton.Visibility = Visibility.Collapsed;
        }

        RefreshSelectionBar();
        // This counts every listed item, not only the cards drawn so far, so paging does not
        // change the truncated notice.
        _shownPhotos = items.Count;
        RenderTruncatedMessage();
    }

    private void ShowMoreButton_Click(object sender, RoutedEventArgs e)
    {
        // One button serves both views, so both counters grow. Only the current view's counter
        // affects what is drawn.
        _visibleCount += PageSize;
        _visibleSessions += SessionPageSize;

        // Rebuilding the list resets the scroll position; put it back once layout has run.
        var offset = PhotosScroller.VerticalOffset;
        RenderView();
        // DispatcherPriority.Loaded runs after layout, when the rebuilt content has a height to
        // scroll within.
        Dispatcher.BeginInvoke(new Action(() => PhotosScroller.ScrollToVerticalOffset(offset)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>The filter row: which booth, which event, and how far back.</summary>
    private void RenderEventFilter()
    {
        EventFilterRow.Children.Clear();

        void ApplyFilters()
        {
            // A filter change can hide selected photos, so the selection is dropped instead of
            // acting on photos no longer on screen.
            _selected.Clear();
            _visibleCount = PageSize;
            _visibleSessions = SessionPageSize;
            RenderView();
        }

        var booths = BoothFolders();
        // The booth picker appears only when there is more than one booth folder. With one booth,
        // _boothFilter keeps whatever value it already had.
        if (booths.Count > 1)
        {
            var boothPicker = new ComboBox
            {
                MinWidth = 140,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            boothPicker.Items.Add(new ComboBoxItem { Content = "All booths", Tag = null });
            foreach (var booth in booths)
                boothPicker.Items.Add(new ComboBoxItem { Content = booth, Tag = booth });

            // Equals also matches the null Tag of "All booths". If the filtered booth's folder has
            // gone, the picker falls back to the first item. The handler is attached only after
            // this, so the initial selection does not fire ApplyFilters.
            boothPicker.SelectedItem = boothPicker.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, _boothFilter))
                ?? boothPicker.Items[0];
            boothPicker.SelectionChanged += (_, _) =>
            {
                _boothFilter = (boothPicker.SelectedItem as ComboBoxItem)?.Tag as string;
                ApplyFilters();
            };
            EventFilterRow.Children.Add(boothPicker);
        }

        IReadOnlyList<ActivityWindow> events = _profile?.Activity.AllEvents() ?? Array.Empty<ActivityWindow>();
        if (events.Count > 0)
        {
            var picker = new ComboBox
            {
                MinWidth = 220,
                MaxWidth = 360,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            picker.Items.Add(new ComboBoxItem { Content = "All events", Tag = null });
            foreach (var window in events)
            {
                var label = string.IsNullOrWhiteSpace(window.Client)
                    ? window.Name + " - " + window.Describe()
                    : $"{window.Name} ({window.Client}) - {window.Describe()}";
                picker.Items.Add(new ComboBoxItem { Content = label, Tag = window });
            }

            // Matched by object identity with _event, not by name or times.
            picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(item => ReferenceEquals(item.Tag, _event))
                ?? picker.Items[0];
            picker.SelectionChanged += (_, _) =>
            {
                _event = (picker.SelectedItem as ComboBoxItem)?.Tag as ActivityWindow;
                ApplyFilters();
            };
            EventFilterRow.Children.Add(picker);
        }

        var time = new ComboBox { MinWidth = 120, VerticalAlignment = VerticalAlignment.Center };
        // The Tag holds the day count for PassesFilters. "Today" means the last 24 hours, not
        // since midnight: at 09:00 it also includes yesterday after 09:00.
        foreach (var (label, days) in new[] { ("Any time", 0), ("Today", 1), ("Last 7 days", 7), ("Last 30 days", 30) })
            time.Items.Add(new ComboBoxItem { Content = label, Tag = days });

        time.SelectedItem = time.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag is int d && d == _daysFilter)
            ?? time.Items[0];
        time.SelectionChanged += (_, _) =>
        {
            // A missing or non-int Tag means no date limit.
            _daysFilter = (time.SelectedItem as ComboBoxItem)?.Tag is int days ? days : 0;
            ApplyFilters();
        };
        EventFilterRow.Children.Add(time);
    }

    /// <summary>The booths with their own folder under the captures root.</summary>
    private static IReadOnlyList<string> BoothFolders()
    {
        try
        {
            if (!Directory.Exists(CaptureLibrary.Root))
                return Array.Empty<string>();

            // Each folder name under the root is used as a booth id. PassesFilters and the session
            // reads match it against a profile id without regard to case.
            return Directory.EnumerateDirectories(CaptureLibrary.Root)
                .Select(Path.GetFileName)
                .Where(n => n != null)
                .Select(n => n!)
                .OrderBy(n => n)
                .ToList();
        }
        catch (Exception)
        {
            // Any IO error yields no booths. That hides the booth picker and makes ReadSessions
            // find nothing when no booth is chosen.
            return Array.Empty<string>();
        }
    }

    /// <summary>The event filter: which booth, which event, and how far back.</summary>
    private bool PassesFilters(DateTime takenUtc, string profileId)
    {
        if (_boothFilter != null && !string.Equals(_boothFilter, profileId, StringComparison.OrdinalIgnoreCase))
            return false;

        // For example, with 7 days, anything taken before the current UTC time minus 7 days is
        // dropped. Zero skips the check entirely.
        if (_daysFilter > 0 && takenUtc < DateTime.UtcNow.AddDays(-_daysFilter))
            return false;

        // The window is start-inclusive and end-exclusive. ToUniversalTime treats Start and End as
        // local times unless their Kind is already UTC.
        if (_event is { } window)
        {
            // An invalid window matches nothing.
            if (!window.IsValid || takenUtc < window.Start.ToUniversalTime() || takenUtc >= window.End.ToUniversalTime())
                return false;
        }

        return true;
    }

    private async void RenderSessions()
    {
        SessionsPanel.Children.Clear();
        ShowMoreButton.Visibility = Visibility.Collapsed;
        TruncatedMessage.Visibility = Visibility.Collapsed;
        EmptyMessage.Visibility = Visibility.Collapsed;

        var loading = new TextBlock { Text = "Reading the sessions…", Style = (Style)ThemeResources.Res(this, "Text.Hint") };
        SessionsPanel.Children.Add(loading);

        // The folder walk and the session.json reads are blocking file IO, so they run off the UI thread.
        var boothFilter = _boothFilter;
        List<SessionEntry> all;
        try
        {
            all = await Task.Run(() => ReadSessions(boothFilter));
        }
        catch (Exception ex)
        {
            loading.Text = "Could not read the sessions: " + ex.Message;
            return;
        }

        // A view change or refresh may have replaced this panel while the read ran.
        if (_view != "sessions" || !SessionsPanel.Children.Contains(loading))
            return;
        SessionsPanel.Children.Clear();

        var filtered = all.Where(entry => PassesFilters(entry.Session.WhenUtc, entry.ProfileId)).ToList();
        // Based on the unfiltered list, because Delete all ignores the filters.
        DeleteAllButton.IsEnabled = all.Count > 0;

        if (filtered.Count == 0)
        {
            EmptyMessage.Text = all.Count == 0
                ? "No sessions yet. They appear here as soon as the booth finishes one."
                : "No sessions match the filters.";
            EmptyMessage.Visibility = Visibility.Visible;
            return;
        }

        var shown = Math.Min(_visibleSessions, filtered.Count);
        for (var i = 0; i < shown; i++)
        {
            SessionsPanel.Children.Add(SessionCard(filtered[i]));
        }

        if (filtered.Count > shown)
        {
            ShowMoreButton.Content = $"Show more ({filtered.Count - shown:N0} more)";
            ShowMoreButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>The blocking archive + decision-log read behind RenderSessions, kept off the UI thread.</summary>
    private List<SessionEntry> ReadSessions(string? boothFilter)
    {
        // A chosen booth is read directly, even if its folder is not among BoothFolders.
        IReadOnlyList<string> booths = boothFilter != null ? new[] { boothFilter } : BoothFolders();
        var found = new List<(ArchivedSession Session, string ProfileId)>();

        foreach (var booth in booths)
        {
            // At most DisplayLimit sessions from each booth.
            foreach (var session in SessionArchive.Enumerate(booth, DisplayLimit))
                found.Add((session, booth));
        }

        var records = new Dictionary<string, SessionRecord>(StringComparer.OrdinalIgnoreCase);
        var channels = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var prints = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // This asks for at least 200 session rows, and twice the session count when that is
            // larger. For example, 40 sessions ask for 200 rows and 150 ask for 300.
            foreach (var record in _log.GetRecentSessions(Math.Max(200, found.Count * 2)))
                records[record.Code] = record;

            // Only the newest 4000 events are scanned. Sessions whose events fall outside them
            // show no channels, and only the row's print count.
            foreach (var ev in _log.GetRecent(4000))
            {
                if (ev.SessionId is not { } sessionId)
                    continue;

                if (ev.EventType == "DeliveryTriggered")
                {
                    if (!channels.TryGetValue(sessionId, out var list))
                        channels[sessionId] = list = new List<string>();
                    // An empty detail counts as "sent". Each label is kept once per session,
                    // however many times it was triggered.
                    var label = string.IsNullOrWhiteSpace(ev.Detail) ? "sent" : ev.Detail;
                    if (!list.Contains(label))
                        list.Add(label);
                }
                else if (ev.EventType == "PrintTriggered")
                {
                    // GetValueOrDefault starts a session at zero, so its first print event counts
                    // as 1.
                    prints[sessionId] = prints.GetValueOrDefault(sessionId) + 1;
                }
            }
        }
        catch (Exception)
        {
            // No log, no numbers. The sessions themselves are still there.
        }

        // Newest first across all booths, which is the order the paging takes.
        return found
            .OrderByDescending(s => s.Session.WhenUtc)
            .Select(s =>
            {
                records.TryGetValue(s.Session.Code, out var record);
                channels.TryGetValue(s.Session.Code, out var sent);

                // The session row's print count when it has one, else the print events counted from the log.
                var printCount = record is { PrintCount: > 0 } ? record.PrintCount : prints.GetValueOrDefault(s.Session.Code);

                long bytes = 0;
                // The sum stops at the first file it cannot measure, and the card then shows zero
                // bytes for the whole session.
                try
                {
                    // Bytes on disk for everything the session saved.
                    bytes = s.Session.PhotoPaths.Concat(s.Session.AiPhotoPaths)
                        .Concat(new[] { s.Session.StripPath, s.Session.AnimationPath, s.Session.VideoPath, s.Session.RecordingPath }
                            .Where(p => p != null).Select(p => p!))
                        .Sum(p => new FileInfo(p).Length);
                }
                catch (Exception)
                {
                }

                // Channels is never null, so the card can loop over it and count it directly.
                return new SessionEntry(s.Session, s.ProfileId, record, sent ?? new List<string>(), printCount, bytes);
            })
            .ToList();
    }

    private FrameworkElement SessionCard(SessionEntry entry)
    {
        var session = entry.Session;

        var card = new Grid();
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The thumbnails: the strip first, then the raw photos.
        var thumbs = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 16, 0),
        };

        if (session.StripPath != null)
            thumbs.Children.Add(Thumb(session.StripPath, 120, 60, session.IsVideo
                ? "A frame from the clip"
                : "The strip as printed and sent"));

        var sources = new WrapPanel { MaxWidth = 156, VerticalAlignment = VerticalAlignment.Top };
        // A video session shows no raw photos. Other sessions show at most four.
        foreach (var photo in session.PhotoPaths.Take(session.IsVideo ? 0 : 4))
            sources.Children.Add(Thumb(photo, 54, 72, photo));
        if (session.AnimationPath != null)
            sources.Children.Add(Thumb(session.AnimationPath, 54, 72, "The GIF or boomerang"));
        thumbs.Children.Add(sources);
        card.Children.Add(thumbs);

        // The account of what happened.
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(body, 1);

        var line = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        line.Children.Add(new TextBlock
        {
            Text = session.Code,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var facts = new List<string>
        {
            session.WhenUtc.ToLocalTime().ToString("MMM d, h:mm tt"),
            entry.ProfileId,
        };
        var kind = entry.Record?.Kind;
        if (!string.IsNullOrEmpty(kind))
            facts.Add(kind == "Stills" ? "Photos" : kind);
        if (session.HasAi)
            facts.Add("AI");
        // This shows only a paid amount above zero, formatted in the current culture's currency.
        if (entry.Record?.AmountPaid is { } paid and > 0)
            facts.Add(paid.ToString("C"));

        line.Children.Add(new TextBlock
        {
            Text = "  ·  " + string.Join("  ·  ", facts),
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        });

        body.Children.Add(line);

        // The outcome, as coloured chips.
        var badges = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };

        if (entry.Prints > 0)
            badges.Children.Add(Chip(entry.Prints == 1
                ? "Printed"
                : $"Printed ×{entry.Prints}",
                "Badge.Success", "Brush.Success"));
        else
            badges.Children.Add(Chip(
                entry.Record?.Mode is { } mode && mode.Contains("Digital", StringComparison.OrdinalIgnoreCase)
                    ? "Not printed · digital"
                    : "Not printed",
                "Badge", "Brush.TextSecondary"));

        foreach (var channel in entry.Channels)
        {
            // Any channel other than sms, email or qr shows as plain "Sent".
            var label = channel.ToLowerInvariant() switch
            {
                "sms" => "Sent by text",
                "email" => "Sent by email",
                "qr" => "Sent by QR",
                _ => "Sent",
            };

            // The recipient is masked so the card never shows a guest's full contact.
            if (entry.Record?.DeliveryRecipient is { Length: > 0 } recipient
                && (channel.ToLowerInvariant() is "sms" or "email"))
            {
                label += " · " + Masked(recipient);
            }

            badges.Children.Add(Chip(label, "Badge.Accent", "Brush.AccentHover"));
        }

        if (entry.Channels.Count == 0)
            badges.Children.Add(Chip("Not sent", "Badge", "Brush.TextSecondary"));

        // How the guest answered the form, when a form was in the session. "OK to repost" gets its own chip
        // because it says what may be done with the image; the other answers are only counted.
        if (session.Answers?.FirstOrDefault(a => a.Key.Equals("OK to repost", StringComparison.OrdinalIgnoreCase)).Value is { Length: > 0 } repost)
            badges.Children.Add(repost.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                ? Chip("OK to repost", "Badge.Success", "Brush.Success")
                : Chip("Not OK to repost", "Badge", "Brush.TextSecondary"));

        // The repost answer has its own chip, so it is left out of the count.
        var answerCount = session.Answers?.Count(a => !a.Key.Equals("OK to repost", StringComparison.OrdinalIgnoreCase)) ?? 0;
        if (answerCount > 0)
            badges.Children.Add(Chip($"{answerCount} form answer{(answerCount == 1 ? "" : "s")}", "Badge", "Brush.TextSecondary"));

        // What became of the session video, when there is one.
        if (session.RecordingPath != null && PluginGates.SessionRecording)
            badges.Children.Add(session.RecordingSent
                ? Chip("Session video sent", "Badge.Accent", "Brush.AccentHover")
                : Chip("Session video · not sent", "Badge", "Brush.TextSecondary"));

        body.Children.Add(badges);

        // What is still on disk, and the ways to act on it.
        var photoCount = session.PhotoPaths.Count;
        body.Children.Add(new TextBlock
        {
            Text = (session.IsVideo
                ? "Video clip"
                : $"{photoCount} photo{(photoCount == 1 ? "" : "s")}") +
                (session.AnimationPath == null ? "" : " · animation")
                + (session.RecordingPath == null || !PluginGates.SessionRecording ? "" : " · session video")
                + " · " + CaptureLibrary.FormatBytes(entry.Bytes),
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Margin = new Thickness(0, 6, 0, 0),
        });

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };

        var openButton = new Button
        {
            Content = "Open",
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
            Margin = new Thickness(0, 0, 6, 4),
            ToolTip = "Open this session's folder",
        };
        openButton.Click += (_, _) => OpenPath(session.Directory);
        actions.Children.Add(openButton);

        // No strip and no photos means there is nothing here that could reach a printer.
        var reprint = new Button
        {
            Content = "Reprint",
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
            Margin = new Thickness(0, 0, 6, 4),
        };
        reprint.IsEnabled = CanReprint(entry, out var whyNot);
        reprint.ToolTip = reprint.IsEnabled
            ? "Prints this session's strip again on the printer under Printers. Uses one sheet."
            : whyNot;
        reprint.Click += async (_, _) => await ReprintAsync(entry, reprint);
        actions.Children.Add(reprint);

        if (session.RecordingPath is { } recording && PluginGates.SessionRecording)
        {
            var play = new Button
            {
                Content = "Play video",
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 12,
                Margin = new Thickness(0, 0, 6, 4),
                ToolTip = "Plays the session video in your default player",
            };
            play.Click += (_, _) => OpenPath(recording);
            actions.Children.Add(play);

            // Upload is offered only for an unsent video from the open profile's own booth,
            // because the upload uses that profile's cloud settings.
            if (!session.RecordingSent && _profile is { } owner
                && string.Equals(owner.Id, entry.ProfileId, StringComparison.OrdinalIgnoreCase))
            {
                var upload = new Button
                {
                    Content = "Upload to guest page",
                    Padding = new Thickness(10, 4, 10, 4),
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 6, 4),
                    ToolTip = owner.Cloud.IsConnected
                        ? "Uploads the session video to this guest's page, beside their photos."
                        : "Set up the cloud under Cloud first.",
                };
                upload.IsEnabled = owner.Cloud.IsConnected;
                upload.Click += (_, _) => UploadSessionVideo(entry, owner, upload);
                actions.Children.Add(upload);
            }
        }

        // The same file set that was summed for the card's size. Missing optional paths are left
        // out.
        var all = session.PhotoPaths
            .Concat(session.AiPhotoPaths)
            .Concat(new[] { session.StripPath, session.AnimationPath, session.VideoPath, session.RecordingPath }
                .Where(p => p != null).Select(p => p!))
            .ToList();
        var saveButton = new Button
        {
            Content = "Save…",
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
            Margin = new Thickness(0, 0, 6, 4),
            ToolTip = "Save a copy of the strip and its photos somewhere else",
        };
        saveButton.Click += (_, _) => SaveCopies(all);
        actions.Children.Add(saveButton);

        var deleteButton = new Button
        {
            Content = "Delete",
            Style = (Style)ThemeResources.Res(this, "Button.Danger"),
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 4),
            ToolTip = "Delete this session's photos from this PC",
        };
        deleteButton.Click += (_, _) =>
        {
            // Listed at click time, so the count in the prompt matches what is in the folder now.
            // Only files directly in the folder are included.
            var files = SessionFiles(session.Directory);
            DeleteWithConfirmation(files, $"session {session.Code} ({files.Count} files)");
        };
        actions.Children.Add(deleteButton);

        body.Children.Add(actions);
        card.Children.Add(body);

        return new Border
        {
            Style = (Style)ThemeResources.Res(this, "Card"),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = card,
        };
    }

    /// <summary>
    /// Hands a captured session clip to the cloud, so the guest's session page can play it beside
    /// the strip and photos.
    /// </summary>
    private void UploadSessionVideo(SessionEntry entry, Profile profile, Button button)
    {
        var session = entry.Session;

        try
        {
            // Marked sent before the upload is queued: once it sits in the queue, the delete-unsent-videos
            // sweep must already see it as sent, or it could take a clip that is on its way.
            File.WriteAllText(
                SessionArchive.RecordingSentMarkerFor(session.RecordingPath!),
                System.Text.Json.JsonSerializer.Serialize(new { how = "operator", utc = DateTime.UtcNow }));
            // Invalidated so the Read below, and later enumerations, see the new marker.
            SessionArchive.Invalidate();

            // Re-read after marking so the enqueued session carries the recording as sent.
            var fresh = SessionArchive.Read(session.Directory)
                ?? throw new IOException("the session's folder could not be read");

            var facts = new SessionFacts
            {
                Code = session.Code,
                WhenUtc = fresh.WhenUtc,
                ProfileName = profile.Name,
                Kind = entry.Record?.Kind,
                Mode = entry.Record?.Mode,
                PhotoCount = fresh.PhotoPaths.Count,
                PrintCount = entry.Prints,
                HasStrip = fresh.StripPath != null,
                HasAnimation = fresh.AnimationPath != null,
                HasVideo = fresh.IsVideo,
                HasAi = fresh.HasAi,
                HasRecording = true,
                Answers = fresh.Answers,
                Contact = entry.Record?.DeliveryRecipient,
            };

            // Reused while the profile stays the same; a different profile gets a new coordinator.
            if (_studioCloud == null || !ReferenceEquals(_studioCloudProfile, profile))
            {
                _studioCloud = new CloudCoordinator(
                    profile,
                    BoothIdentity.Load(),
                    (evt, detail) => _log.Log(profile.Id, evt, detail));
                _studioCloudProfile = profile;
            }
            var coordinator = _studioCloud;
            coordinator.EnqueueSession(fresh, facts);
            coordinator.Pump();

            _log.Log(profile.Id, "RecordingSent", "Session video put on the guest page from Studio.", sessionId: session.Code);

            // Disabled so a second click cannot queue the same video again. The card shows
            // "Uploading" until it is rebuilt.
            button.IsEnabled = false;
            button.Content = "Uploading";
            PurgeStatus.Text = "Uploading session " + session.Code + "'s video to the guest's page.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not upload the video: " + ex.Message, "Upload failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// One coordinator for the Studio's session uploads, rebuilt when the profile changes.
    /// </summary>
    private static CloudCoordinator? _studioCloud;
    private static Profile? _studioCloudProfile;

    /// <summary>Deletes the captured video of every unsent session on the chosen booth.</summary>
    private void DeleteUnsentVideos_Click(object sender, RoutedEventArgs e)
    {
        var booths = BoothFolders().Where(booth => _boothFilter == null
            || string.Equals(booth, _boothFilter, StringComparison.OrdinalIgnoreCase));

        // The search covers every session, not DisplayLimit, under the current booth, event and
        // date filters. Only recordings not yet marked sent are included.
        var victims = booths
            .SelectMany(booth => SessionArchive.Enumerate(booth, int.MaxValue).Select(session => (Session: session, ProfileId: booth)))
            .Where(x => PassesFilters(x.Session.WhenUtc, x.ProfileId) && x.Session.RecordingPath != null && !x.Session.RecordingSent)
            .Select(x => x.Session.RecordingPath!)
            .ToList();

        if (victims.Count == 0)
        {
            PurgeStatus.Text = "No unsent session videos in the current filter.";
            return;
        }

        long bytes = 0;
        foreach (var victim in victims)
        {
            try { bytes += new FileInfo(victim).Length; }
            catch (Exception) { /* a file that cannot be measured is still offered for deletion */ }
        }

        DeleteWithConfirmation(victims,
            $"{victims.Count:N0} unsent session video{(victims.Count == 1 ? "" : "s")} ({CaptureLibrary.FormatBytes(bytes)}). The photos stay");

        RenderView(); // the chip on those sessions now says what became of them
    }

    /// <summary>Every file directly inside a session folder, for the delete confirmation's count.</summary>
    private static IReadOnlyList<string> SessionFiles(string directory)
    {
        try
        {
            return Directory.Exists(directory)
                ? Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly).ToList()
                : Array.Empty<string>();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// One card in the photo grid: the thumbnail with its selection box, the date, and Save and Delete.
    /// </summary>
    private FrameworkElement BuildCard(CaptureItem item)
    {
        var stack = new StackPanel();

        var thumbHost = new Border
        {
            Height = 132,
            Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted"),
        };
        Rounded.SetRadius(thumbHost, new CornerRadius(9, 9, 0, 0));

        var selectBox = new CheckBox
        {
            IsChecked = _selected.Contains(item.Path),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8),
            ToolTip = "Select this photo",
        };
        // IsChecked was set in the initializer, before these handlers were attached, so building a
        // card for an already selected photo does not add it twice or redraw the bar.
        selectBox.Checked += (_, _) => { _selected.Add(item.Path); RefreshSelectionBar(); };
        selectBox.Unchecked += (_, _) => { _selected.Remove(item.Path); RefreshSelectionBar(); };

        var overlay = new Grid();

        var thumbnail = BuildThumbnail(item);
        overlay.Children.Add(thumbnail);

        // Animations and videos get a badge, so they are not mistaken for stills.
        if (item.IsAnimation)
            overlay.Children.Add(AnimationBadge("▶ GIF"));
        else if (item.IsVideo)
            overlay.Children.Add(AnimationBadge("▶ Video"));

        // Added last so it sits above the thumbnail and badge in the overlay grid and still
        // receives the click.
        overlay.Children.Add(selectBox);

        thumbHost.Child = overlay;

        stack.Children.Add(thumbHost);

        var bar = new StackPanel { Margin = new Thickness(10, 8, 10, 10) };
        bar.Children.Add(new TextBlock
        {
            Text = item.TakenUtc.ToLocalTime().ToString("MMM d, h:mm tt"),
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        bar.Children.Add(new TextBlock
        {
            Text = item.IsAnimation
                ? item.ProfileId + " · " + CaptureLibrary.FormatBytes(item.Bytes) + " · animation"
                : item.IsVideo
                    ? item.ProfileId + " · " + CaptureLibrary.FormatBytes(item.Bytes) + " · video"
                    : item.ProfileId + " · " + CaptureLibrary.FormatBytes(item.Bytes),
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var actionBar = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0),
        };

        var saveButton = new Button
        {
            Content = "Save",
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Save a copy of this photo somewhere else",
        };
        // Handled stops the button's click here. The card's own handler also checks
        // IsWithinAControl, because MouseLeftButtonUp is a separate event.
        saveButton.Click += (_, ev) => { ev.Handled = true; SaveCopies(new[] { item.Path }); };

        var deleteButton = new Button
        {
            Content = "Delete",
            Style = (Style)ThemeResources.Res(this, "Button.Danger"),
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
            ToolTip = "Delete this photo from this PC",
        };
        deleteButton.Click += (_, ev) => { ev.Handled = true; DeleteWithConfirmation(new[] { item.Path }, "this photo"); };

        actionBar.Children.Add(saveButton);
        actionBar.Children.Add(deleteButton);
        bar.Children.Add(actionBar);
        stack.Children.Add(bar);

        var card = new Border
        {
            Style = (Style)ThemeResources.Res(this, "Card.Interactive"),
            Width = ThumbnailWidth,
            Margin = new Thickness(0, 0, 14, 14),
            VerticalAlignment = VerticalAlignment.Top,
            Child = stack,
            Cursor = Cursors.Hand,
        };

        // The grid plays an animation frame by frame while the pointer is over the card, and stops when it
        // leaves. A stopped preview holds its frozen thumbnail again, not a blank.
        if (item.IsAnimation && thumbnail is Decorator slot)
        {
            card.MouseEnter += (_, _) =>
            {
                if (slot.Child is System.Windows.Controls.Image still)
                    PlayAnimationPreview(still, item.Path);
            };
            card.MouseLeave += (_, _) => StopAnimationPreview();
            bar.ToolTip = item.Path;
        }
        else
        {
            card.ToolTip = item.Path;
        }
        card.MouseLeftButtonUp += (_, ev) =>
        {
            // The Save and Delete buttons live inside the card, and a click on one of them
            // must not also read as a click on the photo.
            if (ev.OriginalSource is DependencyObject source && IsWithinAControl(source, card))
                return;

            OpenInViewer(item.Path);
        };

        return card;
    }

    /// <summary>The card's thumbnail. A video shows its session's still.</summary>
    private UIElement BuildThumbnail(CaptureItem item)
    {
        // A video's card shows the session.jpg in the same folder. If the path has no folder, the
        // name alone is used.
        var source = item.IsVideo
            ? Path.Combine(Path.GetDirectoryName(item.Path) ?? "", "session.jpg")
            : item.Path;

        return ThumbnailLoader.Load(source, ThumbnailDecodeWidth, bitmap => new System.Windows.Controls.Image
        {
            Source = bitmap,
            Stretch = System.Windows.Media.Stretch.UniformToFill,
        }, () => new TextBlock
        {
            Text = "Unreadable",
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
    }

    private void OpenInViewer(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not open that photo: " + ex.Message, "Open failed");
        }
    }

    /// <summary>
    /// Plays a .gif in its card's thumbnail until the pointer leaves it.
    /// </summary>
    private void PlayAnimationPreview(System.Windows.Controls.Image target, string path)
    {
        // Only one preview plays at a time. Entering a new card first stops and restores the
        // previous one.
        StopAnimationPreview();

        try
        {
            _previewTarget = target;
            // The frozen thumbnail is kept here so StopAnimationPreview can put it back once
            // playback ends or fails.
            _previewStill = target.Source;
            _preview = new AnimatedGifPlayer(target);
            _preview.Play(path);
        }
        catch (Exception)
        {
            // A file that will not decode simply keeps its still frame.
            StopAnimationPreview();
        }
    }

    private void StopAnimationPreview()
    {
        // The player is disposed before the still goes back. Restoring the Source first would
        // leave a running player free to paint one more frame over it.
        _preview?.Dispose();
        _preview = null;

        if (_previewTarget is not null)
            _previewTarget.Source = _previewStill;

        _previewTarget = null;
        _previewStill = null;
    }

    private static FrameworkElement AnimationBadge(string text = "▶ GIF") => new Border
    {
        // A fixed dark pill, legible on any photo: it is drawn on top of the image, not on the theme.
        Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xCC, 0x00, 0x00, 0x00)),
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(6, 1, 6, 2),
        Margin = new Thickness(8, 8, 8, 8),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Bottom,
        IsHitTestVisible = false,
        Child = new TextBlock
        {
            Text = text,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
        },
    };

    private static bool IsWithinAControl(DependencyObject source, DependencyObject card)
    {
        for (var current = source; current != null && current != card; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            // CheckBox is a ButtonBase too, so ticking a card's selection box does not also open
            // the photo. The walk stops at the card itself, so controls outside it are never
            // considered.
            if (current is System.Windows.Controls.Primitives.ButtonBase)
                return true;
        }

        return false;
    }

    // ------------------------------------------------------------------
    // Selection and bulk actions
    // ------------------------------------------------------------------
    private void RefreshSelectionBar()
    {
        SelectionBar.Visibility = _selected.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        SelectionSummary.Text = $"{_selected.Count:N0} photo{(_selected.Count == 1 ? "" : "s")} selected";
    }

    private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        _selected.Clear();
        RenderPhotos();
    }

    private void DeleteSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // A snapshot is taken because Report clears _selected while the delete is still running.
        var chosen = _selected.ToList();
        DeleteWithConfirmation(chosen, $"{chosen.Count:N0} selected photo{(chosen.Count == 1 ? "" : "s")}");
    }

    private void DownloadSelectedButton_Click(object sender, RoutedEventArgs e)
        => SaveCopies(_selected.ToList());

    /// <summary>Writes a spreadsheet of the form answers from this profile's sessions on this PC.</summary>
    private void ExportAnswers_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is null)
        {
            MessageBox.Show(Window.GetWindow(this), "Open a profile to export its answers.", "Export answers");
            return;
        }

        // The archive root is shared by every booth that has ever run here. Scoping to _profile.Id keeps a
        // second booth's unrelated questions out of this venue's spreadsheet.
        IReadOnlyList<ArchivedSession> sessions = SessionArchive.Enumerate(_profile.Id, 100000);

        // Exported under the same event filter the rest of this view honours, so the file matches what the
        // operator just saw.
        if (_event is { } window)
            sessions = SessionArchive.WithinEvent(sessions, window);

        var answered = sessions.Count(s => s.Answers is { Count: > 0 });

        if (answered == 0)
        {
            MessageBox.Show(Window.GetWindow(this),
                _event == null
                    ? "No session on this PC has form answers yet. Add a guest form to a screen to collect them."
                    : !_event.IsValid
                        ? "'" + _event.Name + "' ends before it starts, so no session belongs to it. Fix its times under Bookings."
                        : "No session during '" + _event.Name + "' has any form answers.",
                "Export answers");
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the guest form answers",
            Filter = "Spreadsheet (CSV)|*.csv",
            FileName = $"answers-{(_event == null ? _profile.Id : new string(_event.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()))}-{DateTime.Now:yyyy-MM-dd}.csv",
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        try
        {
            // Encoding.UTF8 writes a byte-order mark, which spreadsheet apps use to read non-ASCII
            // answers correctly.
            using var writer = new StreamWriter(dialog.FileName, false, System.Text.Encoding.UTF8);
            SessionArchive.ExportAnswersCsv(sessions, writer);
            var owner = Window.GetWindow(this);
            // The message counts sessions with answers, not rows or answers.
            MessageBox.Show(owner, $"Saved answers from {answered:N0} session{(answered == 1 ? "" : "s")} to\n{dialog.FileName}",
                "Export answers");
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not save the file: " + ex.Message, "Export failed");
        }
    }

    private void DownloadEvent_Click(object sender, RoutedEventArgs e)
    {
        // Modal to this window, so its messages are anchored where the operator is.
        new DownloadEventWindow(_profile, _boothFilter, _event)
        {
            Owner = Window.GetWindow(this),
        }.ShowDialog();
    }

    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        // A ContextMenu on a button opens on right-click only, so a left click opens it here,
        // placed against the button.
        MoreButton.ContextMenu.PlacementTarget = MoreButton;
        MoreButton.ContextMenu.IsOpen = true;
    }

    private void DeleteAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Counted again at click time on the UI thread, rather than taken from _counts, so the
        // prompt states what will actually be deleted.
        var (photos, animations, bytes) = CaptureLibrary.Summarize(null);
        var total = photos + animations;
        if (total == 0)
            return;

        if (MessageBox.Show(Window.GetWindow(this),
                $"Delete all {total:N0} photos ({CaptureLibrary.FormatBytes(bytes)}) saved on this PC?\n\n"
                + "This includes every session from every profile, not just the ones shown here. It cannot be undone. Anything already sent to a guest is unaffected.",
                "Delete all photos",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Passing null removes the whole library, whatever the booth, event or date filters.
        Report(CaptureLibrary.DeleteEverything(null));
    }

    private void DeleteWithConfirmation(IReadOnlyCollection<string> paths, string what)
    {
        // An empty list shows no prompt.
        if (paths.Count == 0)
            return;

        if (MessageBox.Show(Window.GetWindow(this),
                "Delete " + what + " from this PC? This cannot be undone.",
                "Delete photos",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        Report(CaptureLibrary.Delete(paths));
    }

    private void Report(PurgeResult result)
    {
        // Deleted paths must not stay selected.
        _selected.Clear();
        PurgeStatus.Text = result.FilesFailed > 0
            ? $"Deleted {result.FilesDeleted:N0} photo(s), freeing {CaptureLibrary.FormatBytes(result.BytesFreed)}. {result.FilesFailed:N0} could not be deleted. They may be open in another program."
            : $"Deleted {result.FilesDeleted:N0} photo(s), freeing {CaptureLibrary.FormatBytes(result.BytesFreed)}.";

        // This recounts and redraws, since the totals and cards no longer match the disk.
        RenderSummary();
        RenderPhotos();
    }

    /// <summary>Copies the given files into a folder the operator picks.</summary>
    private void SaveCopies(IReadOnlyCollection<string> paths)
    {
        if (paths.Count == 0)
            return;

        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = paths.Count == 1
                ? "Where should this photo be saved?"
                : $"Where should these {paths.Count:N0} photos be saved?",
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        var saved = 0;
        var failed = 0;
        foreach (var path in paths)
        {
            try
            {
                // On a name clash, the source folder's name is added. For example, photo.jpg from
                // folder A1 becomes photo-A1.jpg. If that also exists, Copy with overwrite false
                // throws and the file counts as failed.
                var target = Path.Combine(dialog.FolderName, Path.GetFileName(path));
                if (File.Exists(target))
                {
                    // Photos from different sessions can share a file name; the session folder's name tells them apart.
                    var name = Path.GetFileNameWithoutExtension(path);
                    var extension = Path.GetExtension(path);
                    // GetFileName returns null for a null directory, which gives "copy" here.
                    var folder = Path.GetFileName(Path.GetDirectoryName(path)) ?? "copy";
                    target = Path.Combine(dialog.FolderName, name + "-" + folder + extension);
                }

                File.Copy(path, target, false);
                saved++;
            }
            catch (Exception)
            {
                failed++;
            }
        }

        PurgeStatus.Text = failed > 0
            ? $"Saved {saved:N0} photo(s) to {dialog.FolderName}. {failed:N0} could not be copied."
            : $"Saved {saved:N0} photo(s) to {dialog.FolderName}.";
    }

    /// <summary>
    /// Whether a session can be reprinted from here, and if not, why.
    /// </summary>
    private bool CanReprint(SessionEntry entry, out string why)
    {
        // The reason stays empty when reprinting is allowed.
        why = "";

        // A video clip is not a frame, so it has nothing to print at all, raw or as a strip.
        if (entry.Session.IsVideo)
        {
            why = "A video session has nothing to print.";
            return false;
        }

        if (_profile == null)
        {
            why = "Open a profile to reprint.";
            return false;
        }

        if (!string.Equals(entry.ProfileId, _profile.Id, StringComparison.OrdinalIgnoreCase))
        {
            why = "This session belongs to '" + entry.ProfileId + "'. Open that profile to reprint it.";
            return false;
        }

        // Only the Windows print provider is built below, so other providers are refused here.
        if (!_profile.Print.Provider.Equals("windows", StringComparison.OrdinalIgnoreCase))
        {
            why = "Choose a Windows printer under Printers to reprint from here.";
            return false;
        }

        if (entry.Session.PhotoPaths.Count == 0 && entry.Session.StripPath == null)
        {
            // The button stays, with this tooltip, so the reason is visible.
            why = "Nothing left to print. The photos have been deleted.";
            return false;
        }

        return true;
    }

    private async Task ReprintAsync(SessionEntry entry, Button button)
    {
        if (_profile == null)
            return;

        // If the id resolves to no printer, the prompt names the Printers section instead.
        var machine = _profile.Printers.Resolve(_profile.StripLayout.PrinterId)?.DisplayName
            ?? "the printer under Printers";

        // Naming the printer keeps a guest's photo off the wrong machine.
        if (MessageBox.Show(Window.GetWindow(this),
            "Print session " + entry.Session.Code + " again? One sheet, on " + machine + ".",
            "Reprint", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes)
            != MessageBoxResult.Yes)
            return;

        // Disabled for the whole print, so a second click cannot print another sheet.
        button.IsEnabled = false;
        button.Content = "Printing…";

        try
        {
            // What the archive kept for this session, read for printing.
            var photos = SessionArchive.ReadForReprint(entry.Session);
            if (photos.Count == 0)
                throw new InvalidOperationException("the photos could not be read");

            // The same provider and strip the booth itself uses, so a reprint looks like the original.
            var profile = _profile;
            var printer = profile.Printers.NameFor(profile.StripLayout.PrinterId);
            var provider = new GalnoRel.Printing.WindowsPrintProvider(
                string.IsNullOrWhiteSpace(printer) ? null : printer,
                1,
                profile.PrintOptions.Duplex,
                profile.PrintOptions.SharpenAmount,
                () => profile.StripLayout,
                source => ProfileLoader.ResolveAsset(profile, source));

            // The print is abandoned after 90 seconds. The cancellation lands in the catch below
            // as a failure.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(90));
            await provider.PrintAsync(photos, GalnoRel.Core.Abstractions.PrintJob.Single, timeout.Token);

            try { _log.Log(profile.Id, "PrintTriggered", "Reprint from Studio", sessionId: entry.Session.Code); }
            catch (Exception) { /* a log failure must not turn a successful printout into a reported failure */ }

            PurgeStatus.Text = "Session " + entry.Session.Code + " sent to the printer.";
            // The button stays disabled after success. Another reprint needs the card to be
            // rebuilt.
            button.Content = "Sent";
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not print: " + ex.Message, "Reprint failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            button.Content = "Reprint";
            button.IsEnabled = true;
        }
    }

    /// <summary>The file naming settings for the open profile, with a live example of the result.</summary>
    private void BuildNamingCard()
    {
        NamingHost.Children.Clear();
        if (_profile == null)
        {
            NamingCard.Visibility = Visibility.Collapsed;
            return;
        }

        var naming = _profile.FileNaming;

        NamingHost.Children.Add(new TextBlock
        {
            Text = "File naming",
            Style = (Style)ThemeResources.Res(this, "Text.SectionHeader"),
            Margin = new Thickness(0),
        });
        NamingHost.Children.Add(new TextBlock
        {
            Text = "How this booth names its photo files and folders.",
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Margin = new Thickness(0, 3, 0, 10),
            TextWrapping = TextWrapping.Wrap,
        });

        var example = new TextBlock
        {
            Style = (Style)ThemeResources.Res(this, "Text.Mono"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };

        // Recomputed after every edit. The date folder uses today's date, and the timestamp form
        // uses the current time to the millisecond.
        void ShowExample()
        {
            var folder = "captures/" + _profile.Id + "/"
                + (naming.SeparateFolderByDate ? DateTime.Today.ToString("yyyy-MM-dd") + "/" : "")
                + "DTT5J8HR/";
            var file = naming.FilenamePrefix
                + (naming.SequentialNumbering ? "00007" : DateTime.Now.ToString("yyyyMMdd_HHmmssfff"))
                + ".jpg";
            example.Text = folder + file;
        }

        void Edited()
        {
            ShowExample();
            ProfileEdited?.Invoke(this, EventArgs.Empty);
        }

        NamingHost.Children.Add(new TextBlock
        {
            Text = "Filename prefix",
            Style = (Style)ThemeResources.Res(this, "Text.FieldLabel"),
            ToolTip = "Goes at the front of every photo file name.",
        });

        var prefix = new TextBox
        {
            Text = naming.FilenamePrefix,
            MaxLength = ProfileLimits.MaxFilenamePrefix,
            Margin = new Thickness(0, 2, 0, 8),
        };
        // The box keeps what was typed while the profile stores the cleaned prefix. Returning when
        // nothing changes keeps keystrokes that clean away, such as a disallowed character, from
        // raising ProfileEdited.
        prefix.TextChanged += (_, _) =>
        {
            var safe = ProfileLimits.SafeFilenamePrefix(prefix.Text);
            if (safe == naming.FilenamePrefix)
                return;

            naming.FilenamePrefix = safe;
            Edited();
        };
        // Leaving the box shows the prefix as it was actually saved.
        prefix.LostFocus += (_, _) =>
        {
            if (prefix.Text != naming.FilenamePrefix)
                prefix.Text = naming.FilenamePrefix;
        };
        NamingHost.Children.Add(prefix);

        var sequential = new CheckBox
        {
            Content = "Sequential numbering",
            IsChecked = naming.SequentialNumbering,
            Margin = new Thickness(0, 0, 0, 6),
            ToolTip = "Numbers photos in the order they were taken. Reprints use this order.",
        };
        // These write to the profile's FileNaming object directly, and the Edited call raises
        // ProfileEdited.
        sequential.Checked += (_, _) => { naming.SequentialNumbering = true; Edited(); };
        sequential.Unchecked += (_, _) => { naming.SequentialNumbering = false; Edited(); };
        NamingHost.Children.Add(sequential);

        var byDate = new CheckBox
        {
            Content = "A folder per date",
            IsChecked = naming.SeparateFolderByDate,
            ToolTip = "Puts each day's photos in its own dated folder.",
        };
        byDate.Checked += (_, _) => { naming.SeparateFolderByDate = true; Edited(); };
        byDate.Unchecked += (_, _) => { naming.SeparateFolderByDate = false; Edited(); };
        NamingHost.Children.Add(byDate);

        NamingHost.Children.Add(new TextBlock
        {
            Text = "Example",
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Margin = new Thickness(0, 12, 0, 0),
        });
        NamingHost.Children.Add(example);

        ShowExample();
    }

    /// <summary>
    /// A small clickable thumbnail that opens the file.
    /// </summary>
    private FrameworkElement Thumb(string path, double height, double width, string tip)
    {
        var box = new Border
        {
            Height = height,
            Width = width,
            Margin = new Thickness(0, 0, 6, 6),
            Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted"),
            CornerRadius = new CornerRadius(4),
            Cursor = Cursors.Hand,
            ToolTip = tip,
        };
        Rounded.SetRadius(box, new CornerRadius(4));

        // This decodes at twice the displayed width for sharpness, as ThumbnailDecodeWidth does
        // for the grid.
        box.Child = ThumbnailLoader.Load(path, (int)(width * 2), decoded => new System.Windows.Controls.Image
        {
            Source = decoded,
            Stretch = System.Windows.Media.Stretch.UniformToFill,
        }, () => new TextBlock
        {
            Text = "?",
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        box.MouseLeftButtonUp += (_, _) => OpenInViewer(path);
        return box;
    }

    /// <summary>A small coloured label on a session card.</summary>
    private System.Windows.Controls.Border Chip(string text, string styleKey, string ink)
    {
        return new Border
        {
            Style = (Style)ThemeResources.Res(this, styleKey),
            Margin = new Thickness(0, 0, 6, 4),
            Child = new TextBlock
            {
                Text = text,
                Style = (Style)ThemeResources.Res(this, "Text.Badge"),
                Foreground = ThemeResources.Ink(this, ink),
            },
        };
    }

    /// <summary>
    /// Keeps enough of a contact to say what was sent where without putting it back on every session card in
    /// full. E-mail keeps its domain and the first two letters of the address, which is what an operator uses
    /// to tell two guests apart. A phone number keeps only its last four digits.
    /// </summary>
    private static string Masked(string recipient)
    {
        if (recipient.Contains('@'))
        {
            var at = recipient.IndexOf('@');
            return (at > 2 ? recipient[..2] + "•••" : "•••") + recipient[at..];
        }

        var digits = new string(recipient.Where(char.IsDigit).ToArray());
        // For example, "555 123 4567" becomes "••• 4567". Four digits or fewer are shown exactly
        // as typed.
        return digits.Length <= 4 ? recipient : "••• " + digits[^4..];
    }

    private void OpenPath(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not open that: " + ex.Message, "Open failed");
        }
    }

    // ------------------------------------------------------------------
    // Storage & files
    // ------------------------------------------------------------------
    /// <summary>Keeps the retention label in step with the slider.</summary>
    private void UpdateRetentionLabel()
    {
        // Setting Minimum in XAML can raise ValueChanged while InitializeComponent is still
        // building the tree, before the label exists.
        if (RetentionLabel is null)
            return;

        var days = (int)RetentionSlider.Value;
        RetentionLabel.Text = days == 1
            ? "1 day"
            : $"{days} days";
    }

    private void RetentionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateRetentionLabel();

        // The first paint sets this before the status label exists.
        if (_loading || PurgeStatus is null)
            return;

        // IsSnapToTickEnabled with TickFrequency 1 keeps the value whole, so the cast does not
        // lose a fraction.
        _settings.RetentionDays = (int)RetentionSlider.Value;
        SaveSettings();
        PurgeStatus.Text = $"Photos older than {_settings.RetentionDays} days will be deleted when GalnoRel starts.";
    }

    private void PurgeEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;

        _settings.PurgeAutomatically = PurgeEnabledCheck.IsChecked == true;
        RetentionRow.IsEnabled = _settings.PurgeAutomatically;
        SaveSettings();

        PurgeStatus.Text = _settings.PurgeAutomatically
            ? $"Photos older than {_settings.RetentionDays} days will be deleted when GalnoRel starts."
            : "Nothing is deleted automatically. This PC's drive fills up over time.";
    }

    /// <summary>Deletes old photos on demand, using the current slider value rather than waiting for a start.</summary>
    private void PurgeNowButton_Click(object sender, RoutedEventArgs e)
    {
        var days = (int)RetentionSlider.Value;
        var cutoff = DateTime.UtcNow.AddDays(-days);

        // The confirmation shows a count taken now; the status reports what Purge actually deleted.
        var eligible = CaptureLibrary.Enumerate(int.MaxValue).Where(item => item.TakenUtc < cutoff).ToList();
        if (eligible.Count == 0)
        {
            PurgeStatus.Text = $"Nothing to delete. No photos are older than {days} days.";
            return;
        }

        var freed = CaptureLibrary.FormatBytes(eligible.Sum(item => item.Bytes));

        var answer = MessageBox.Show(Window.GetWindow(this),
            $"Permanently delete {eligible.Count:N0} photos older than {days} days, freeing {freed}?{Environment.NewLine}{Environment.NewLine}This cannot be undone.",
            "Delete old photos",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (answer != MessageBoxResult.Yes)
            return;

        // Purge takes its own cutoff from the current time, so its result can differ slightly from
        // the count shown in the prompt.
        var result = CaptureLibrary.Purge(days, DateTime.UtcNow);
        PurgeStatus.Text = result.FilesFailed > 0
            ? $"Deleted {result.FilesDeleted:N0} photos, freeing {CaptureLibrary.FormatBytes(result.BytesFreed)}. {result.FilesFailed} could not be deleted. They may be open in another program."
            : $"Deleted {result.FilesDeleted:N0} photos, freeing {CaptureLibrary.FormatBytes(result.BytesFreed)}.";

        RenderSummary();
        RenderPhotos();
    }

    private void SaveSettings()
    {
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            PurgeStatus.Text = "Could not save that setting: " + ex.Message;
        }
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>Opens the captures folder in Explorer, creating it first so the button works on a clean PC.</summary>
    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(CaptureLibrary.Root);
            Process.Start(new ProcessStartInfo(CaptureLibrary.Root) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not open the folder: " + ex.Message, "Open failed");
        }
    }

    /// <summary>
    /// Moves the header buttons below the title when the header is too narrow for both on one line.
    /// </summary>
    private void Header_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 760 wide, the buttons move under the title, left-aligned and with a top margin.
        var stacked = e.NewSize.Width < 760;
        DockPanel.SetDock(HeaderButtons, stacked ? Dock.Bottom : Dock.Right);
        HeaderButtons.HorizontalAlignment = stacked
            ? System.Windows.HorizontalAlignment.Left
            : System.Windows.HorizontalAlignment.Stretch;
        HeaderButtons.Margin = stacked ? new Thickness(0, 10, 0, 0) : new Thickness(0);
    }

    /// <summary>One session card's data: the archived session plus what the log says became of it.</summary>
    private sealed record SessionEntry(
        ArchivedSession Session,
        string ProfileId,
        SessionRecord? Record,
        IReadOnlyList<string> Channels,
        int Prints,
        long Bytes);
}
