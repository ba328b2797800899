/*
 * Reads the archived sessions for one booth folder or all of them, narrows them to an event or a
 * date range, and saves the chosen kinds of files as one zip. The constructor builds the choosers
 * while _building is true. Loaded then starts LoadSessions, which feeds Refilter, which feeds
 * Replan, and each picker or checkbox re-enters that chain at the stage it affects. Generation
 * counters drop background results that a newer call has overtaken. Save_Click plans again, asks
 * for a path and writes the zip, and while _export is set, Replan does nothing and closing or Stop
 * cancels the save.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Studio;

/// <summary>
/// Pick a booth, an event, and what to include, then save that event's
/// captures as one zip. The person sitting at the booth picks the event in
/// words and a checkbox does the rest. Nobody has to
/// know what is in which folder.
/// </summary>
public partial class DownloadEventWindow : Window
{
    /// <summary>
    /// This item's Tag is null, so picking it sets _booth to null, and LoadSessions reads that as
    /// every booth folder.
    /// </summary>
    private const string AllBooths = "All booths";

    /// <summary>
    /// Empty when there is no profile, which leaves the event picker with only its two fixed items.
    /// </summary>
    private readonly IReadOnlyList<ActivityWindow> _events;
    private readonly IReadOnlyList<string> _booths;
    /// <summary>
    /// Filled by AddKind. When PluginGates.SessionRecording is off, Session videos has no entry, so
    /// On reports it as off.
    /// </summary>
    private readonly Dictionary<ExportKind, CheckBox> _kindBoxes = new();

    /// <summary>
    /// _loaded is everything read from disk for the booth choice, and _chosen is the narrowed part
    /// that planning and saving use. Both start empty so the first Refilter and Replan can run
    /// before any read finishes.
    /// </summary>
    private IReadOnlyList<ArchivedSession> _loaded = Array.Empty<ArchivedSession>();
    private IReadOnlyList<ArchivedSession> _chosen = Array.Empty<ArchivedSession>();

    private string? _booth;
    /// <summary>
    /// With _event null and _customDates false, every loaded session is kept.
    /// </summary>
    private ActivityWindow? _event;
    private bool _customDates;
    /// <summary>
    /// True while the constructor sets first values, so date and layout events raised then start no
    /// Refilter or Replan with half-built controls.
    /// </summary>
    private bool _building = true;
    private ExportPlan _plan;
    /// <summary>
    /// Each call takes the next number, and its background result is applied only if no newer call
    /// started meanwhile. For example, if the booth is switched twice quickly and read 1 finishes
    /// after read 2, read 1 is dropped.
    /// </summary>
    private int _loadGeneration;
    private int _planGeneration;

    // Held while a download is saving, so the window can be closed or cancelled.
    private CancellationTokenSource? _export;
    /// <summary>
    /// Path of the last zip written, used by the Show file button.
    /// </summary>
    private string? _savedTo;
    /// <summary>
    /// Assigned in BuildIncludes, which runs in the constructor before any handler can read it.
    /// </summary>
    private CheckBox _answersBox = null!;

    public DownloadEventWindow(Profile? profile, string? booth, ActivityWindow? theEvent)
    {
        InitializeComponent();

        _events = profile?.Activity.AllEvents() ?? Array.Empty<ActivityWindow>();
        _booths = BoothFolders();

        // With no booth given and exactly one booth folder, that folder is used. With several
        // folders, null means all booths.
        _booth = booth ?? (_booths.Count == 1 ? _booths[0] : null);
        _event = theEvent;

        // The starting custom range is the last seven days up to today. It only matters once
        // Choose dates is picked.
        FromDate.SelectedDate = DateTime.Today.AddDays(-7);
        ToDate.SelectedDate = DateTime.Today;

        BuildWhich();
        BuildIncludes();
        _building = false;

        // The disk read starts once the window is shown, so the window appears before the slow
        // walk. That first read then leads on to Refilter and Replan.
        Loaded += (_, _) => LoadSessions();
        Closing += (_, e) =>
        {
            // Closing while saving stops the save.
            _export?.Cancel();
        };
    }

    /// <summary>
    /// Two small choosers. Which booth, and which event.
    /// </summary>
    private void BuildWhich()
    {
        // With one booth folder or none there is nothing to choose, so no booth picker is added.
        if (_booths.Count > 1)
        {
            var boothPicker = new ComboBox
            {
                MinWidth = 150,
                Margin = new Thickness(0, 0, 8, 0),
            };
            boothPicker.Items.Add(new ComboBoxItem { Content = AllBooths, Tag = null });
            foreach (string folder in _booths)
            {
                boothPicker.Items.Add(new ComboBoxItem { Content = folder, Tag = folder });
            }
            // Equals copes with the null Tag of All booths, so a null _booth selects the first
            // item. An unknown name also falls back to that item.
            boothPicker.SelectedItem = boothPicker.Items.Cast<ComboBoxItem>()
                                                        .FirstOrDefault(i => Equals(i.Tag, _booth))
                                       ?? boothPicker.Items[0];
            // A different booth means a fresh disk read, not just a refilter.
            boothPicker.SelectionChanged += (_, _) =>
            {
                _booth = (boothPicker.SelectedItem as ComboBoxItem)?.Tag as string;
                LoadSessions();
            };
            WhichRow.Children.Add(boothPicker);
        }

        var picker = new ComboBox { MinWidth = 300, MaxWidth = 420 };
        // The tags "all" and "dates" mark the two items that are not events. The handler tells
        // them apart from ActivityWindow tags.
        picker.Items.Add(new ComboBoxItem { Content = "Every session on this PC", Tag = "all" });
        foreach (ActivityWindow e in _events.OrderByDescending(e => e.Start))
        {
            string label = string.IsNullOrWhiteSpace(e.Client)
                ? $"{e.Name} - {e.Describe()}"
                : $"{e.Name} ({e.Client}) - {e.Describe()}";
            picker.Items.Add(new ComboBoxItem { Content = label, Tag = e });
        }
        picker.Items.Add(new ComboBoxItem { Content = "Choose dates...", Tag = "dates" });

        // == on an object Tag compares references, so the passed event must be the same instance
        // AllEvents returned. Otherwise _event is cleared, and the picker starts on Every session.
        ComboBoxItem? selection = picker.Items.Cast<ComboBoxItem>()
                                              .FirstOrDefault(i => _event is not null && i.Tag == _event);
        if (selection is null)
        {
            _event = null;
        }
        picker.SelectedItem = selection ?? picker.Items[0];

        // Event and date choices only narrow what was already read, so this refilters without
        // reading the disk again.
        picker.SelectionChanged += (_, _) =>
        {
            var picked = (picker.SelectedItem as ComboBoxItem)?.Tag;
            _event = picked as ActivityWindow;
            _customDates = picked is string s && s == "dates";
            DatesRow.Visibility = _customDates ? Visibility.Visible : Visibility.Collapsed;
            Refilter();
        };
        WhichRow.Children.Add(picker);
    }

    /// <summary>
    /// What to put in the zip. Photos and the rest are separate choices, because
    /// MP4 video and AI output are easily the bulk of the size and a download of
    /// them can be gigabytes.
    /// </summary>
    private void BuildIncludes()
    {
        // The first ticks come from the defaults of ExportChoices.
        var choices = new ExportChoices();
        AddKind(ExportKind.Strip, "Photo strips", choices.Strips, "The finished strips guests took home.");
        AddKind(ExportKind.Photo, "Original photos", choices.Originals, "Each photo as the camera took it, full size.");
        AddKind(ExportKind.AiPhoto, "AI versions", choices.AiPhotos, "The AI-styled photos from sessions that used an AI look.");
        AddKind(ExportKind.StripBeforeAi, "Strips before the AI", choices.StripsBeforeAi, "The strip before the AI changed it.");
        AddKind(ExportKind.Animation, "GIFs and boomerangs", choices.Animations, null);
        AddKind(ExportKind.Video, "Videos", choices.Videos, "Video session clips. The largest files.");
        AddKind(ExportKind.VideoCover, "Video cover images", choices.VideoCovers, "A still from each video.");
        if (PluginGates.SessionRecording)
        {
            AddKind(ExportKind.SessionVideo, "Session videos", choices.SessionVideos, "The video of each visit, sent or not. Large files.");
        }
        AddKind(ExportKind.Audio, "Audio recordings", choices.Audio, "What Record audio steps recorded.");

        // Answers has its own box outside _kindBoxes, because its count comes from the sessions'
        // answers, not from the file plan.
        _answersBox = new CheckBox
        {
            Content = "Guest form answers",
            IsChecked = choices.Answers,
            Margin = new Thickness(0, 4, 12, 6),
            ToolTip = "One spreadsheet of everything guests typed on the booth's forms.",
        };
        // Ticking changes what goes into the zip but not which sessions were read, so only Replan
        // runs.
        _answersBox.Checked += (_, _) => Replan();
        _answersBox.Unchecked += (_, _) => Replan();
        IncludeGrid.Children.Add(_answersBox);
    }

    private void AddKind(ExportKind kind, string label, bool on, string? tip)
    {
        // Tag keeps the plain label, so Replan can rebuild Content with a count after it.
        var box = new CheckBox
        {
            Content = label,
            IsChecked = on,
            Margin = new Thickness(0, 4, 12, 6),
            Tag = label,
            ToolTip = tip,
        };
        box.Checked += (_, _) => Replan();
        box.Unchecked += (_, _) => Replan();
        _kindBoxes[kind] = box;
        IncludeGrid.Children.Add(box);
    }

    /// <summary>
    /// A missing kind, or a box that is unticked or indeterminate, counts as off.
    /// </summary>
    private bool On(ExportKind kind) => _kindBoxes.TryGetValue(kind, out var box) && box.IsChecked == true;

    /// <summary>
    /// Reads the controls, so it must run on the UI thread, before any planning moves to the
    /// background.
    /// </summary>
    private ExportChoices Choices() => new()
    {
        Strips = On(ExportKind.Strip),
        Originals = On(ExportKind.Photo),
        AiPhotos = On(ExportKind.AiPhoto),
        StripsBeforeAi = On(ExportKind.StripBeforeAi),
        Animations = On(ExportKind.Animation),
        Videos = On(ExportKind.Video),
        VideoCovers = On(ExportKind.VideoCover),
        SessionVideos = On(ExportKind.SessionVideo),
        Audio = On(ExportKind.Audio),
        Answers = _answersBox.IsChecked == true,
        Layout = BySessionRadio.IsChecked == true ? ExportLayout.BySession : ExportLayout.ByType,
    };

    private void Dates_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The constructor sets both dates while _building is true, so those first changes are
        // skipped here.
        if (!_building)
        {
            Refilter();
        }
    }

    private void Layout_Changed(object sender, RoutedEventArgs e)
    {
        if (!_building)
        {
            Replan();
        }
    }

    /// <summary>
    /// Reads every session folder on the chosen booths. That is the slow part on a
    /// booth with a year of sessions, so it happens on a background thread,
    /// and the window stays usable.
    /// </summary>
    private async void LoadSessions()
    {
        int generation = ++_loadGeneration;
        SessionsText.Text = "Reading the sessions on this PC...";
        // Save stays off until a plan for the newly read sessions shows there is something to
        // save.
        SaveButton.IsEnabled = false;

        IReadOnlyList<string> booths = _booth is not null ? new[] { _booth } : _booths;

        List<ArchivedSession> found;
        try
        {
            // Task.Run keeps the window responsive while every booth in the list is enumerated and
            // joined into one list.
            found = await Task.Run(() => booths
                .SelectMany(b => SessionArchive.Enumerate(b, 1000000))
                .ToList());
        }
        catch (Exception ex)
        {
            // _loaded keeps what an earlier read found, and Save stays off.
            SessionsText.Text = "Could not read the sessions: " + ex.Message;
            return;
        }

        // The booth may have been switched while this was reading.
        if (generation != _loadGeneration)
        {
            return;
        }

        // Refiltering right away keeps _chosen in step with the current event or dates choice.
        _loaded = found;
        Refilter();
    }

    /// <summary>
    /// Narrows what was read from disk to the event or dates choice. No disk work,
    /// so it can run on every keystroke in a date box.
    /// </summary>
    private void Refilter()
    {
        IEnumerable<ArchivedSession> narrowed = _loaded;
        string? problem = null;

        if (_event is ActivityWindow window)
        {
            // The invalid-event message is only shown when nothing matched, because a non-empty
            // result replaces it with the summary.
            narrowed = SessionArchive.WithinEvent(_loaded, window);
            if (!window.IsValid)
            {
                problem = $"'{window.Name}' ends before it starts, so no session belongs to it. Fix its times under Bookings.";
            }
        }
        else if (_customDates)
        {
            // WithinDates is called even with a day missing, and the problem text explains why the
            // result came back empty.
            narrowed = SessionArchive.WithinDates(_loaded, FromDate.SelectedDate, ToDate.SelectedDate);
            if (FromDate.SelectedDate is null || ToDate.SelectedDate is null)
            {
                problem = "Choose both a first and a last day.";
            }
            else if (FromDate.SelectedDate > ToDate.SelectedDate)
            {
                problem = "The first day is after the last day.";
            }
        }

        _chosen = narrowed.ToList();
        if (_chosen.Count == 0)
        {
            SessionsText.Text = problem ?? (_loaded.Count == 0 ? "No sessions on this PC yet." : "No sessions in that range.");
        }
        else
        {
            // WhenUtc is shown in local time. Twelve sessions with three videos read "12 sessions
            // (3 video)". When first and last share a day, only the last time follows the dash.
            DateTime first = _chosen.Min(s => s.WhenUtc).ToLocalTime();
            DateTime last = _chosen.Max(s => s.WhenUtc).ToLocalTime();
            int movies = _chosen.Count(s => s.IsVideo);
            SessionsText.Text =
                $"{_chosen.Count:N0} session{(_chosen.Count == 1 ? "" : "s")}" +
                (movies > 0 ? $" ({movies:N0} video)" : "") +
                $"  ·  {first:ddd MMM d, h:mm tt}" +
                (last.Date == first.Date ? $" - {last:h:mm tt}" : $" - {last:ddd MMM d, h:mm tt}");
        }
        // The counts and the Save button always follow the new selection.
        Replan();
    }

    /// <summary>
    /// Re-counts the files for the chosen sessions and kinds. Walking the folders,
    /// so it too runs in the background.
    /// </summary>
    private async void Replan()
    {
        // While saving, the counts are left as they were. During building, the controls are not
        // ready yet.
        if (_building || _export is not null)
        {
            return;
        }
        int generation = ++_planGeneration;

        // Both values are taken on the UI thread, so the background work does not see fields that
        // later calls replace.
        IReadOnlyList<ArchivedSession> sessions = _chosen;
        ExportChoices choices = Choices();
        // Every kind is counted whatever the checkboxes say, so an unticked box
        // still shows how many files it would add.
        var everything = choices with
        {
            Strips = true, Originals = true, AiPhotos = true, StripsBeforeAi = true,
            Animations = true, Videos = true, VideoCovers = true,
            SessionVideos = PluginGates.SessionRecording, Audio = true, Answers = true,
        };
        (ExportPlan all, ExportPlan plan) = await Task.Run(() =>
            (SessionExport.Plan(sessions, everything), SessionExport.Plan(sessions, choices)));

        // A newer Replan started while this one was counting, so its numbers win.
        if (generation != _planGeneration)
        {
            return;
        }

        // A kind with nothing counted is tried anyway, so a file that appeared after
        // the counting still ends up in the zip. The count just tells the truth that
        // there were none then.
        foreach (var (kind, box) in _kindBoxes)
        {
            // With 40 strips counted, the box reads "Photo strips (40)". A count of zero greys the
            // box out but keeps its tick.
            int n = all.Count(kind);
            box.Content = $"{box.Tag} ({n:N0})";
            box.IsEnabled = n > 0;
        }

        // Counted from the sessions directly, whether or not the box is ticked.
        int answerCount = sessions.Count(s => s.Answers is { Count: > 0 });
        _answersBox.Content = $"Guest form answers ({answerCount:N0})";
        _answersBox.IsEnabled = answerCount > 0;

        _plan = plan;
        SummaryText.Text = plan.IsEmpty
            ? "Nothing to download with these choices."
            : $"{plan.FileCount:N0} file{(plan.FileCount == 1 ? "" : "s")}  ·  {CaptureLibrary.FormatBytes(plan.TotalBytes)}";
        // An empty plan leaves Save off, matching the summary text.
        SaveButton.IsEnabled = !plan.IsEmpty;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<ArchivedSession> sessions = _chosen;
        ExportChoices choices = Choices();
        // Plans again from the current choices instead of reusing the plan on screen, so the zip
        // matches the boxes at the moment of the click.
        ExportPlan plan = await Task.Run(() => SessionExport.Plan(sessions, choices));
        if (plan.IsEmpty)
        {
            return;
        }

        // The name uses the event's name and start. Without an event, it uses the first planned
        // session's time.
        DateTime stamp = plan.Sessions.Count > 0
            ? plan.Sessions[0].WhenUtc.ToLocalTime()
            : DateTime.Now;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the download",
            Filter = "Zip file (*.zip)|*.zip",
            FileName = SessionExport.SuggestedZipName(_event?.Name, _event?.Start ?? stamp),
        };
        // Cancelling the dialog changes nothing.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // From here until finally, _export is set. Replan ignores changes, and the Close button
        // and closing the window cancel instead of closing.
        _export = new CancellationTokenSource();
        // Disabling Body keeps the choices fixed while the zip is written.
        Body.IsEnabled = false;
        SaveButton.IsEnabled = false;
        ShowFileButton.Visibility = Visibility.Collapsed;
        CloseButton.Content = "Stop";
        ProgressPanel.Visibility = Visibility.Visible;
        Progress.Value = 0;
        ProgressText.Text = "Starting...";

        // Created on the UI thread, so reports land there. Thirty of 120 files sets 0.25, and a
        // total of zero shows a full bar.
        var progress = new Progress<(int done, int total)>(p =>
        {
            Progress.Value = p.total == 0 ? 1 : (double)p.done / p.total;
            ProgressText.Text = $"{p.done:N0} of {p.total:N0} files";
        });

        try
        {
            ExportResult result = await Task.Run(() =>
                SessionExport.WriteZipAsync(plan, dialog.FileName, progress, _export.Token));

            // Kept so Show file can point Explorer at this zip.
            _savedTo = dialog.FileName;
            Progress.Value = 1;
            ProgressText.Text = result.FilesSkipped == 0
                ? $"Saved {result.FilesWritten:N0} files ({CaptureLibrary.FormatBytes(result.BytesWritten)}) to {dialog.FileName}"
                : $"Saved {result.FilesWritten:N0} files to {dialog.FileName}. {result.FilesSkipped:N0} were deleted from this PC since and left out.";
            ShowFileButton.Visibility = Visibility.Visible;
            CloseButton.Content = "Close";
        }
        catch (OperationCanceledException)
        {
            // Reached when Stop or closing the window cancels the token.
            ProgressText.Text = "Stopped. Nothing was saved.";
            CloseButton.Content = "Close";
        }
        catch (Exception ex)
        {
            ProgressText.Text = "The download could not be saved: " + ex.Message;
            CloseButton.Content = "Close";
        }
        finally
        {
            // Runs for success, stop and failure alike. No Replan runs here, so the counts stay as
            // they were before the save.
            _export.Dispose();
            _export = null;
            Body.IsEnabled = true;
            SaveButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // While saving, this button reads Stop and cancels the save instead of closing.
        if (_export is not null)
        {
            _export.Cancel();
        }
        else
        {
            Close();
        }
    }

    private void ShowFile_Click(object sender, RoutedEventArgs e)
    {
        // The zip may have been moved or deleted since it was saved.
        if (_savedTo is null || !File.Exists(_savedTo))
        {
            return;
        }
        try
        {
            // The /select switch opens the folder with the zip highlighted. The quotes keep a path
            // with spaces whole.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_savedTo}\"") { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Not being able to open Explorer is not worth interrupting anyone for,
            // the file is saved either way.
        }
    }

    /// <summary>
    /// The booth folders under the capture library.
    /// </summary>
    private static IReadOnlyList<string> BoothFolders()
    {
        try
        {
            // With no library folder, there are no booths, so no booth picker appears and
            // LoadSessions finds nothing.
            if (!Directory.Exists(CaptureLibrary.Root))
            {
                return Array.Empty<string>();
            }
            // Keeps folder names rather than full paths, sorted by name. These names are what
            // SessionArchive.Enumerate and the booth picker receive.
            return Directory.EnumerateDirectories(CaptureLibrary.Root)
                            .Select(Path.GetFileName)
                            .Where(n => !string.IsNullOrEmpty(n))
                            .Select(n => n!)
                            .OrderBy(n => n)
                            .ToList();
        }
        catch (Exception)
        {
            // An unreadable library is treated the same as an empty one.
            return Array.Empty<string>();
        }
    }
}
