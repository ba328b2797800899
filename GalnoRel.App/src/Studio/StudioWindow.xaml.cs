using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System;
using System.Threading;
using System.Threading.Tasks;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Core.Security;
using GalnoRel.Core.Licensing;
using GalnoRel.Core.Updates;
using GalnoRel.Core.Cloud;
using GalnoRel.Ai;
using GalnoRel.Camera;
using GalnoRel.Payment;
using GalnoRel.Printing;
using GalnoRel.App.Kiosk;
using GalnoRel.App.Admin;
using GalnoRel.App.Editor;
using GalnoRel.App.Studio;

namespace GalnoRel.App.Studio;

/// <summary>
/// The editor: a left rail of tools and, within most tools, the pages it splits into.
/// The rail is the top level — the tools you work with every day among the tools you
/// set up once — so neither needs the other nearly as often to find what they edit.
/// </summary>
public partial class StudioWindow
{
    private readonly Profile _profile;
    private readonly string _profileDirectory;
    private readonly SettingsPanel _settingsPanel;
    private readonly ScreensGalleryControl _screensGallery;
    private HomeControl? _home;
    private DashboardPanel? _dashboard;
    private GalleryControl? _gallery;
    private TestingControl? _testing;
    private HardwareCheckControl? _hardwareCheck;
    private LicenseControl? _licensePage;
    private ExperimentalControl? _experimental;
    private PluginsControl? _pluginsPage;
    private string? _page;
    private UpdatesControl? _updates;
    private IosDevicesControl? _iosDevices;
    /// <summary>
    /// Set while this code changes rail selections itself, so Nav_SelectionChanged ignores the
    /// SelectionChanged events those changes raise.
    /// </summary>
    private bool _navigating;
    /// <summary>
    /// Edits counted since the last successful save. It drives the unsaved badge, the Save button,
    /// auto-save and the close, export and switch prompts, and every successful save resets it to
    /// 0.
    /// </summary>
    private int _unsavedChanges;
    /// <summary>
    /// Label of the page whose Advanced rows are shown for this visit only, leaving the saved
    /// preference alone. OpenPage clears it once a different page opens.
    /// </summary>
    private string? _advancedVisit;
    /// <summary>
    /// The page and tab the strip was last drawn for. The compact layout redraws from these, and
    /// ShowAdvanced compares against this page.
    /// </summary>
    private RailPage? _tabPage;
    private int _tabSelected;
    /// <summary>
    /// Set once the profile switch has asked about unsaved changes, so OnClosing does not ask a
    /// second time.
    /// </summary>
    private bool _closingConfirmed;

    /// <summary>The profile name and picture the rail shows, so it is redrawn only when they change.</summary>
    private (string? Name, string? Picture) _navShown;

    /// <summary>Set when an automatic save failed; saving on its own resumes after the next manual save.</summary>
    private bool _autoSavePaused;

    /// <summary>The screen editor while it is open.</summary>
    private ProfileEditorWindow? _openEditor;

    private DispatcherTimer? _licenseBadgeTimer;

    /// <summary>Waits for edits to settle before saving them automatically.</summary>
    private readonly DispatcherTimer _autoSaveTimer = new() { Interval = TimeSpan.FromSeconds(1.2) };

    /// <summary>A rail entry: one tool, and the pages a tool splits into.</summary>
    private sealed class NavItem : INotifyPropertyChanged
    {
        public string Label => Page.Label;
        public RailPage Page { get; }
        public bool MachineLevel => Page.ThisPc;

        public NavItem(RailPage page)
        {
            Page = page;
            Area = (Brush)System.Windows.Application.Current.FindResource("Brush.RailArea." + page.Area);
            // The icon tile behind the glyph uses the area colour at 15% opacity. It is frozen
            // because it is never changed after this.
            var soft = new SolidColorBrush(((SolidColorBrush)Area).Color) { Opacity = 0.15 };
            soft.Freeze();
            AreaSoft = soft;
        }

        public Geometry Icon => StudioIcons.Geometry(Page.Icon);
        public Brush Area { get; }
        public Brush AreaSoft { get; }

        public bool Has(string destination) => Page.Has(destination);

        private NavBadge _badge;
        public NavBadge Badge
        {
            get => _badge;
            set
            {
                // RefreshNav sets every item's badge after each change, so an unchanged value
                // raises nothing.
                if (_badge == value) return;
                _badge = value;
                Raise(nameof(BadgeVisibility));
                Raise(nameof(BadgeBrush));
                Raise(nameof(BadgeTip));
            }
        }

        private bool _edited;
        /// <summary>True once anything on this page is changed and not yet saved into the profile.</summary>
        public bool Edited
        {
            get => _edited;
            set
            {
                if (_edited == value) return;
                _edited = value;
                Raise(nameof(EditedVisibility));
            }
        }

        public Visibility EditedVisibility => _edited ? Visibility.Visible : Visibility.Collapsed;

        public Visibility BadgeVisibility => Badge == NavBadge.None ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Only fully acknowledged issues get the blue dot. Any other visible badge is red.
        /// </summary>
        public Brush BadgeBrush => Badge == NavBadge.Acknowledged ? NavBadgeAck : NavBadgeActive;
        public string BadgeTip => Badge == NavBadge.Acknowledged
            ? "Disregarded issues on this page"
            : "This page has an issue to fix";

        /// <summary>
        /// Machine-level pages carry a "this PC" tag, except the page already labelled "This PC"
        /// (compared ignoring case), where the tag would repeat the label.
        /// </summary>
        private bool ShowsTag => MachineLevel && !string.Equals(Label, "This PC", StringComparison.OrdinalIgnoreCase);
        public string Tag => ShowsTag ? "this PC" : "";
        public Visibility TagVisibility => ShowsTag ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Read by the rail's keyboard text search, which otherwise sees the type's name.</summary>
        public override string ToString() => Label;

        /// <summary>Raised by hand, because the setter changes these too.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>What a rail entry's dot says about the issues on its page.</summary>
    private enum NavBadge
    {
        None = 0,
        Active = 1,
        Acknowledged = 2,
    }

    public StudioWindow(Profile profile, string profileDirectory)
    {
        InitializeComponent();

        // Inline markup resolves font names against this profile's own fonts.
        StyledInlines.ResolveFont = name => AppFonts.Resolve(_profile, name);
        SnapshotHook.Attach(this);
        WindowPlacement.Track(this, "studio");

        _profile = profile;
        _profileDirectory = profileDirectory;
        UiScale.Track(this, RootGrid, true, true);
        // The rail leaves the window when the window gets small, rather than squashing the pages.
        RootGrid.SizeChanged += (_, _) => ApplyCompactLayout();
        UiScale.ZoomChanged += OnInterfaceZoomChanged;
        // Unhooked on close so the zoom event never calls into a closed window.
        Closed += (_, _) => UiScale.ZoomChanged -= OnInterfaceZoomChanged;
        ShowInterfaceZoom();

        RefreshNavIdentity();

        _settingsPanel = new SettingsPanel(profile, profileDirectory);
        _settingsPanel.StatusChanged += (_, message) => StatusText.Text = message;
        // One settings edit counts one change and marks the category on show. It redraws the
        // rail's name and picture in case the edit renamed the profile or changed its picture.
        _settingsPanel.ProfileEdited += (_, _) => { CountChange(); MarkEdited(_settingsPanel.CurrentCategory); RefreshNavIdentity(); };
        _settingsPanel.AutoSaveTurnedOn += (_, _) => ScheduleAutoSave();
        _settingsPanel.AdvancedNeeded += (_, _) => RevealAdvancedForVisit();
        _autoSaveTimer.Tick += (_, _) => AutoSaveNow();
        Closed += (_, _) => _autoSaveTimer.Stop();
        // A batch of edits reported at once, counted by its size.
        _settingsPanel.ProfileEditedTimes += (_, count) => { CountChanges(count); MarkEdited(_settingsPanel.CurrentCategory); };
        _settingsPanel.ScreenFlowRequested += (_, screenId) =>
        {
            // The screen editor is shown modally, so the Keybinds category opens only after it
            // closes.
            OpenScreenConfiguration(screenId, flowTab: true);
            _settingsPanel.ShowCategory("Keybinds");
        };

        _screensGallery = new ScreensGalleryControl(profile, profileDirectory);
        _screensGallery.ProfileChanged += (_, message) =>
        {
            StatusText.Text = message;
            CountChange();
            MarkEdited("Screens");
        };
        _screensGallery.ConfigureRequested += (_, screenId) => OpenScreenConfiguration(screenId);
        _screensGallery.SettingsPageRequested += (_, page) => SelectNavPage(page);

        // The lists must be filled before index 0 is selected. That selection raises
        // Nav_SelectionChanged, which opens the first Home page.
        FillNav();
        HomeNav.SelectedIndex = 0;

        // An iOS profile runs as a demo with pretend hardware.
        if (profile.IsIos)
        {
            IosRailBadge.Visibility = Visibility.Visible;
            RunBoothButton.Content = "Run demo";
            RunBoothButton.ToolTip =
                "Shows this booth as the iPad or iPhone will, with pretend hardware. Esc closes it.";
        }

        // Ctrl+K jumps to the settings search.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
        };

        WheelScrollsPage.Attach(NavScroller);
        // Badges need the rail items, so this runs after FillNav.
        RefreshNav();
        StartConnectionWatch();
        StartLicenseBadgeWatch();

        // The timers, the license subscription and the live camera all outlive nothing past this
        // window.
        Closed += (_, _) =>
        {
            _connectionTimer?.Stop();
            _licenseBadgeTimer?.Stop();
            App.License.StateChanged -= OnLicenseStateChanged;
            _settingsPanel.CloseLiveCamera();
        };
    }

    /// <summary>Every tool in the rail.</summary>
    private IEnumerable<NavItem> AllNavItems => NavLists.SelectMany(l => l.ItemsSource?.Cast<NavItem>() ?? Enumerable.Empty<NavItem>());

    /// <summary>Reads the pages a tool covers out of their single list.</summary>
    private NavItem[] NavItemsFor(string group) =>
        StudioPages.All(PluginGates.SessionRecording, _profile.IsIos)
            .Where(p => p.Group == group)
            .Select(p => new NavItem(p))
            .ToArray();

    /// <summary>
    /// Each group comes out of the one page list, so the rail and search always agree on what
    /// exists.
    /// </summary>
    private void FillNav()
    {
        HomeNav.ItemsSource = NavItemsFor("Home");
        DesignNav.ItemsSource = NavItemsFor("Design");
        BoothNav.ItemsSource = NavItemsFor("Booth");
        HardwareNav.ItemsSource = NavItemsFor("Hardware");
        SystemNav.ItemsSource = NavItemsFor("This PC");
        // Group counts sit beside the group headers. Home has no header, so it has no count.
        DesignCount.Text = DesignNav.Items.Count.ToString();
        BoothCount.Text = BoothNav.Items.Count.ToString();
        HardwareCount.Text = HardwareNav.Items.Count.ToString();
        SystemCount.Text = SystemNav.Items.Count.ToString();
    }

    /// <summary>
    /// A plugin key was entered, removed or deleted.
    /// </summary>
    /// <remarks>
    /// Only the booth group holds a gated page, so only that list is rebuilt, keeping
    /// its selection where the page is still there.
    /// </remarks>
    private void OnPluginsChanged()
    {
        // The booth list already matches the gate: nothing to rebuild.
        if (BoothNav.Items.OfType<NavItem>().Any(i => i.Has("Session Recording")) == PluginGates.SessionRecording)
        {
            return;
        }

        // Remembered by label, because the rebuilt list holds new NavItem objects.
        var selected = (BoothNav.SelectedItem as NavItem)?.Label;
        // Replacing ItemsSource and reselecting both raise SelectionChanged. The flag stops them
        // reopening the page.
        _navigating = true;
        BoothNav.ItemsSource = NavItemsFor("Booth");
        BoothCount.Text = BoothNav.Items.Count.ToString();
        if (selected is not null)
        {
            BoothNav.SelectedItem = BoothNav.Items.OfType<NavItem>().FirstOrDefault(i => i.Label == selected);
        }

        _navigating = false;
        // The new items start with no badge, so the issue dots are drawn again.
        RefreshNav();

        // The page just removed can no longer stay open.
        if (!PluginGates.SessionRecording && _page == "Session Recording")
        {
            SelectNavTab("Home");
        }
    }

    /// <summary>Flags tools with problems the booth owner still needs to act on.</summary>
    private void RefreshNav()
    {
        // Issues are grouped by category, ignoring case. A rail item collects every category its
        // page covers (through Has), so one tool can gather issues from several categories.
        var byTool = PluginGates.Issues(_profile)
            .GroupBy(i => i.Category, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var item in AllNavItems)
        {
            var relevant = byTool.Where(kv => item.Has(kv.Key)).SelectMany(kv => kv.Value).ToList();
            if (relevant.Count == 0) { item.Badge = NavBadge.None; continue; }

            // A single unacknowledged issue keeps the dot red. It turns blue only once every issue
            // on the page is acknowledged.
            bool active = relevant.Any(i => !_profile.AcknowledgedIssues.Contains(i.Key));
            item.Badge = active ? NavBadge.Active : NavBadge.Acknowledged;
        }
    }

    /// <summary>Every list that holds rail items, one per group.</summary>
    private ListBox[] NavLists => new[] { HomeNav, DesignNav, BoothNav, HardwareNav, SystemNav };

    /// <summary>The badge colors; the tip explains each so the red dot means the same thing everywhere.</summary>
    private static readonly Brush NavBadgeActive = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D));
    private static readonly Brush NavBadgeAck = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6));

    /// <summary>The tab last open on each page, keyed by the page's label.</summary>
    private readonly Dictionary<string, int> _openTab = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null category (no settings category on show) marks nothing. Every item whose page covers
    /// the category is marked, which can be more than one.
    /// </summary>
    private void MarkEdited(string? page)
    {
        if (page is null) return;
        foreach (var item in AllNavItems) if (item.Has(page)) item.Edited = true;
    }

    private void ClearEdited()
    {
        foreach (var item in AllNavItems) item.Edited = false;
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the events this code raises itself, and the deselection events from the other
        // lists, which carry no NavItem.
        if (_navigating || sender is not ListBox active || active.SelectedItem is not NavItem item) return;

        // The rail is one selection spread over its groups, so choosing a page in one
        // group has to clear it in the rest.
        _navigating = true;
        foreach (var list in NavLists)
        {
            // The deselections raised here are ignored by the guard above while _navigating is
            // set.
            if (!ReferenceEquals(list, active)) list.SelectedItem = null;
        }
        _navigating = false;
        OpenPage(item.Page);
    }

    public void GoTo(string destination) => SelectNavTab(destination);

    /// <summary>Opens a tool at a named setting. Called by the dashboard's issue links.</summary>
    public void GoToSetting(string pageKey, string? label)
    {
        Activate();
        // With a label, the tab is looked up from it so the setting is on the page that opens.
        SelectNavTab(pageKey, label is null ? null : SettingsIndex.TabOf(pageKey, label));
        // The highlight is queued at Background priority so it runs after the page has been laid
        // out.
        if (label is not null) _ = Dispatcher.BeginInvoke(new Action(() => _settingsPanel.Highlight(label, true)), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void SelectNavPage(string page) => SelectNavTab(page);

    /// <summary>Opens a page inside a tool, selecting the tool first if it isn't already.</summary>
    private void SelectNavTab(string destination, string? tab = null)
    {
        // Without its plugin the page gives way to where plugins are managed.
        if (destination == "Session Recording" && !PluginGates.SessionRecording)
        {
            // Here the gated page is replaced by Plugins before the lookup, so the lookup never
            // lands on a page the rail does not hold.
            destination = "Plugins";
        }

        // Find yields the rail page and its tab, or nothing when the destination has no rail page.
        if (StudioPages.Find(destination, tab, PluginGates.SessionRecording, _profile.IsIos) is not (var page, var t))
        {
            // A destination with no rail page is shown behind a header of its own.
            ShowTabStrip(null, 0);
            // A destination without an entry in Subtitles gets an empty subtitle.
            ShowPageHeader(null, destination, Subtitles.GetValueOrDefault(destination, ""));
            Navigate(destination);
            return;
        }

        // Array.IndexOf gives -1 when the tab is not in the page's list, and OpenPage clamps that
        // to 0.
        _openTab[page.Label] = Array.IndexOf(page.Tabs, t);
        // When no list holds the page's label, nothing opens.
        foreach (var list in NavLists)
        {
            if (list.Items.OfType<NavItem>().FirstOrDefault(i => i.Label == page.Label) is not { } item) continue;

            // Already selected: the rail raises no change, so the page is opened here.
            if (ReferenceEquals(list.SelectedItem, item)) { OpenPage(page); return; }
            // Setting the selection raises SelectionChanged, and Nav_SelectionChanged then opens
            // the page.
            list.SelectedItem = item;
            return;
        }
    }

    /// <summary>Reveals a tool and one of its pages.</summary>
    private void OpenPage(RailPage page, int? tabIndex = null)
    {
        // The tab asked for, or the one last open on this page, or 0, is clamped into range. A
        // remembered 3 on a page with 2 tabs becomes 1. Every page needs at least one tab, because
        // with none the upper bound -1 would fall below the lower bound 0.
        int tab = Math.Clamp(tabIndex ?? _openTab.GetValueOrDefault(page.Label), 0, page.Tabs.Length - 1);
        _openTab[page.Label] = tab;
        var t = page.Tabs[tab];

        // The advanced view was opened for the page being left, not carried over.
        if (_advancedVisit is not null && _advancedVisit != page.Label) _advancedVisit = null;

        ShowPageHeader(page, page.Label, page.Subtitle);
        // ShowTabStrip sets _tabPage, which ShowAdvanced reads, so it runs before the panel's flag
        // is set.
        ShowTabStrip(page, tab);
        // Set before Navigate so the settings page is drawn with the right rows.
        SettingsPanel.ShowAdvanced = ShowAdvanced;
        Navigate(t.Destination, t.Tab);
    }

    /// <summary>Shows the open page's title, subtitle and the area it belongs to.</summary>
    private void ShowPageHeader(RailPage? page, string title, string subtitle)
    {
        PageTitle.Text = title;
        PageSubtitle.Text = subtitle;
        // The group name in capitals sits above the title. Home pages and destinations outside the
        // rail show none, and the label collapses.
        AreaName.Text = page is null || page.Group == "Home" ? "" : page.Group.ToUpperInvariant();
        AreaName.Visibility = AreaName.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        if (page is null)
        {
            AreaTile.Visibility = Visibility.Collapsed;
        }
        else
        {
            // The header uses the "Brush.Area." keys, not the rail's "Brush.RailArea." ones. Each
            // area needs both.
            var colour = (SolidColorBrush)ThemeResources.Res(this, "Brush.Area." + page.Area);
            // The same 15% tint as the rail's icon tiles.
            AreaTile.Background = new SolidColorBrush(colour.Color) { Opacity = 0.15 };
            AreaTile.Child = StudioIcons.Draw(page.Icon, colour, 22, 2);
            ((FrameworkElement)AreaTile.Child!).HorizontalAlignment = HorizontalAlignment.Center;
            AreaTile.Visibility = Visibility.Visible;
        }

        // The toggle belongs to the page; it stays lit while the editor is showing
        // the rows it was needed for.
        AdvancedSwitch.IsChecked = ShowAdvanced;
    }

    /// <summary>
    /// Whether the rows filed under Advanced are shown, this visit or as a preference.
    /// </summary>
    private bool ShowAdvanced =>
        EditorPreferences.Load().ShowAdvancedSettings != false ||
        (_advancedVisit is not null && _advancedVisit == _tabPage?.Label);

    private void AdvancedSwitch_Click(object sender, RoutedEventArgs e)
    {
        // Remembered as an editor preference.
        var prefs = EditorPreferences.Load();
        // The switch sets the stored preference. ShowAdvanced treats an unset preference as on,
        // and only an explicit false hides Advanced.
        prefs.ShowAdvancedSettings = AdvancedSwitch.IsChecked == true;
        prefs.Save();

        // An explicit choice replaces any one-visit reveal.
        _advancedVisit = null;
        if (_tabPage is { } page)
        {
            int tab = _tabSelected;
            // A page's Advanced view went when the toggle did; stay on the first tab instead.
            if (!ShowAdvanced && page.Tabs[tab].Advanced && !HasActiveIssue(page.Tabs[tab])) tab = 0;
            // The page is reopened so the strip and the settings rows redraw under the new
            // setting.
            OpenPage(page, tab);
        }
    }

    /// <summary>Opens the page just chosen with what it holds shown, without keeping the change.</summary>
    /// <remarks>Search lands on whatever page the setting is on, which is sometimes Advanced.</remarks>
    private void RevealAdvancedForVisit()
    {
        // Nothing to do with no page on show, or when Advanced already shows.
        if (_tabPage is not { } page || ShowAdvanced) return;
        // With the visit flag matching the open page, ShowAdvanced now reads true for this page
        // only.
        _advancedVisit = page.Label;
        AdvancedSwitch.IsChecked = true;
        SettingsPanel.ShowAdvanced = true;
        // Only the strip is redrawn, so the hidden Advanced tabs appear. The content is not
        // navigated again.
        ShowTabStrip(page, _tabSelected);
    }

    /// <summary>True while the tab has an issue that is not yet acknowledged.</summary>
    private bool HasActiveIssue(PageTab tab) => PluginGates.Issues(_profile)
        .Any(i => string.Equals(i.Category, tab.Destination, StringComparison.OrdinalIgnoreCase)
                 && !_profile.AcknowledgedIssues.Contains(i.Key));

    /// <summary>
    /// Shows a page's tabs, or nothing where there is only one — one tab is a header
    /// that never moves, and the rule under the strip does the same job better.
    /// </summary>
    private void ShowTabStrip(RailPage? page, int selected)
    {
        _tabPage = page;
        _tabSelected = selected;
        TabStrip.Children.Clear();
        // No page, or a single tab, clears the strip and keeps only the bottom margin under the
        // header.
        if (page is null || page.Tabs.Length <= 1)
        {
            TabStrip.Margin = new Thickness(0, 0, 0, 16);
            return;
        }

        TabStrip.Margin = new Thickness(0, 14, 0, 8);
        bool advanced = ShowAdvanced;
        // Before the first layout pass _compact is null, which counts as the wide layout.
        bool compact = _compact == true;
        Brush areaBrush = (Brush)ThemeResources.Res(this, "Brush.Area." + page.Area);
        for (int i = 0; i < page.Tabs.Length; i++)
        {
            var t = page.Tabs[i];
            bool active = i == selected;
            // An Advanced tab shows when wanted, when open, or while it holds an issue.
            if (t.Advanced && !advanced && !active && !HasActiveIssue(t)) continue;

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = t.Name,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = (Brush)ThemeResources.Res(this, active ? "Brush.Accent" : "Brush.TextSecondary"),
            });
            // A narrow window keeps each tab to its name; the detail moves to the tooltip.
            if (!compact)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = t.Detail,
                    FontSize = 11.5,
                    Foreground = (Brush)ThemeResources.Res(this, active ? "Brush.TextSecondary" : "Brush.TextMuted"),
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }

            // The marker sits under the label and runs the pill's width, so the page that
            // is open can be read off from anywhere on the screen.
            if (active)
            {
                stack.Children.Add(new Border
                {
                    Height = 3,
                    CornerRadius = new CornerRadius(2),
                    Background = areaBrush,
                    Margin = new Thickness(0, 6, 0, -4),
                });
            }

            // The extra border comes out of the padding. Wide: 17 + 2 = 19 = 18 + 1 across, and 10
            // + 2 = 12 = 11 + 1 down. Compact: 13 + 2 = 15 = 14 + 1.
            var pill = new Border
            {
                Child = stack,
                // The open tab's thicker border comes out of its padding, so the pills stay the same size.
                Padding = compact
                    ? (active ? new Thickness(13, 6, 13, 7) : new Thickness(14, 7, 14, 8))
                    : (active ? new Thickness(17, 10, 17, 11) : new Thickness(18, 11, 18, 12)),
                Margin = new Thickness(0, 0, 8, 8),
                CornerRadius = new CornerRadius(compact ? 8 : 10),
                MinWidth = compact ? 0 : 150,
                ToolTip = compact ? t.Detail : null,
                Background = (Brush)ThemeResources.Res(this, active ? "Brush.AccentSoft" : "Brush.CardMuted"),
                BorderBrush = (Brush)ThemeResources.Res(this, active ? "Brush.Accent" : "Brush.Border"),
                // The open page's pill marks itself thicker, so the row reads at a glance.
                BorderThickness = new Thickness(active ? 2 : 1),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            if (!active)
            {
                // Hover only changes inactive pills. The open pill keeps its accent border.
                pill.MouseEnter += (_, _) => pill.BorderBrush = (Brush)ThemeResources.Res(this, "Brush.BorderStrong");
                pill.MouseLeave += (_, _) => pill.BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border");
            }

            // A copy per pass. The lambda would otherwise capture the loop's single variable and
            // open the tab past the end.
            int index = i;
            TabStrip.Children.Add(FlatButton.Wrap(pill, () => OpenPage(page, index), t.Name));
        }
    }

    private void Navigate(string destination, string? tab = null)
    {
        // Recorded before the page is built, so a page that throws is still the current one.
        _page = destination;

        // A refusal left by the camera page's last visit means nothing once another
        // page is open, and reads as the profile's own condition.
        if (destination != "Camera & Live View" && StatusText.Text.StartsWith("Camera ", StringComparison.Ordinal)) StatusText.Text = "";

        try
        {
            NavigateCore(destination, tab);
        }
        catch (Exception ex)
        {
            // One studio page failing must not take out the others; the error is logged.
            App.LogHandled(ex, "Navigate:" + destination);
            ContentHost.Content = new TextBlock
            {
                Text = $"{destination} could not be opened.{Environment.NewLine}{Environment.NewLine}{ex.Message}",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 640,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            StatusText.Text = destination + " failed to open.";
        }
    }

    private void NavigateCore(string destination, string? tab)
    {
        switch (destination)
        {
            case "Home":
                // Pages built on first visit are kept, so their events are hooked only once.
                if (_home is null)
                {
                    _home = new HomeControl(_profile);
                    if (_profile.IsIos)
                    {
                        // An iOS profile runs as a demo, and pre-flight has nothing to check there.
                        _home.RunButton.Content = "Run demo";
                        _home.PreflightButton.Visibility = Visibility.Collapsed;
                    }
                    _home.RunBoothRequested += (_, _) => RunBoothButton_Click(this, new RoutedEventArgs());
                    _home.PreflightRequested += (_, _) => RunPreflightOnly();
                    _home.PageRequested += (_, page) => SelectNavPage(page);
                    // Home reads the window's connection readings rather than querying the
                    // hardware itself.
                    _home.SharedReadings = ShareConnections;
                }
                ContentHost.Content = _home;
                _home.Refresh();
                break;
            case "Screens":
                ContentHost.Content = _screensGallery;
                _screensGallery.Refresh();
                break;
            case "Gallery":
            // Both destinations show the same control. The tab picks its section.
            case "Photos":
                if (_gallery is null)
                {
                    _gallery = new GalleryControl(_profile);
                    _gallery.ProfileEdited += (_, _) => { CountChange(); MarkEdited("Gallery"); };
                }
                ContentHost.Content = _gallery;
                _gallery.ShowSection(tab);
                _gallery.Refresh();
                break;
            case "iOS Devices":
                // The iOS page saves through SaveFromPage, so the unsaved badge and the Save
                // button follow its saves.
                _iosDevices ??= new IosDevicesControl(_profile, _profileDirectory, SaveFromPage, null);
                ContentHost.Content = _iosDevices;
                _iosDevices.ShowTab(tab);
                break;
            case "Testing":
                _testing ??= new TestingControl();
                ContentHost.Content = _testing;
                _testing.Refresh();
                break;
            case "Experimental":
                _experimental ??= new ExperimentalControl();
                ContentHost.Content = _experimental;
                _experimental.Refresh();
                break;
            case "Hardware check":
                // Built anew on every visit, unlike the other pages, so nothing from an earlier
                // check is kept on show.
                _hardwareCheck = new HardwareCheckControl(_profile);
                ContentHost.Content = _hardwareCheck;
                break;
            case "License":
                if (_licensePage is null)
                {
                    _licensePage = new LicenseControl();
                    _licensePage.PluginsRequested += (_, _) => SelectNavTab("Plugins");
                }
                ContentHost.Content = _licensePage;
                _licensePage.Refresh();
                break;
            case "Plugins":
                if (_pluginsPage is null)
                {
                    _pluginsPage = new PluginsControl();
                    _pluginsPage.BackRequested += (_, _) => SelectNavTab("License");
                }
                ContentHost.Content = _pluginsPage;
                _pluginsPage.Refresh();
                break;
            case "Updates":
                _updates ??= new UpdatesControl();
                ContentHost.Content = _updates;
                _updates.Refresh();
                break;
            case "Dashboard":
                _dashboard ??= new DashboardPanel(_profile);
                ContentHost.Content = _dashboard;
                _dashboard.Refresh();
                break;
            default:
                // Everything else is a Settings page.
                ContentHost.Content = _settingsPanel;
                _settingsPanel.ShowCategory(destination, tab);
                break;
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Nothing is asked when nothing is unsaved, or when the profile switch has already asked.
        if (_unsavedChanges > 0 && !_closingConfirmed)
        {
            var answer = MessageBox.Show(this,
                $"You have {_unsavedChanges} unsaved change(s) to '{_profile.Name}'.{Environment.NewLine}{Environment.NewLine}Save them before closing?",
                "Close Studio", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Cancel, or Yes with a failed save, keeps the window open. No closes without saving.
            if (answer == MessageBoxResult.Cancel || (answer == MessageBoxResult.Yes && !_settingsPanel.Save()))
            {
                e.Cancel = true;
                return;
            }
        }

        base.OnClosing(e);
    }

    private void CountChange() => CountChanges(1);

    /// <summary>Counts changes made on a page, and schedules them to be saved.</summary>
    private void CountChanges(int count)
    {
        // An editor that changed nothing reports 0, which adds nothing and leaves auto-save alone.
        if (count <= 0) return;

        _unsavedChanges += count;
        RefreshUnsavedBadge();
        RefreshNav();
        ScheduleAutoSave();
    }

    /// <summary>Checks the connections at a fixed interval.</summary>
    private System.Windows.Threading.DispatcherTimer? _connectionTimer;

    /// <summary>True while the work strip could not be refreshed because nobody was looking.</summary>
    private bool _connectionsStale;

    /// <summary>
    /// One check at a time, so the strip never reads the hardware twice over.
    /// </summary>
    /// <remarks>
    /// Reads use interlocked exchange for claiming the single check slot and clearing
    /// it on exit — there is no concurrent mutation of the drawn list itself, because
    /// everything that touches it runs on the UI thread (the ticks, and the worker's
    /// result, which arrives through BeginInvoke).
    /// </remarks>
    private int _connectionCheckRunning;

    private void StartConnectionWatch()
    {
        _connectionTimer = new DispatcherTimer { Interval = ConnectionCheckInterval };
        // Every tick either refreshes the strip or marks it stale. The timer keeps running while
        // the strip is hidden.
        _connectionTimer.Tick += (_, _) =>
        {
            // Minimized or covered by an editor: nothing would show the result.
            // One refresh runs when the window returns.
            if (ConnectionStripHidden) _connectionsStale = true;
            else RefreshConnections();
        };
        _connectionTimer.Start();

        // Restoring from minimized or coming back from an owned window catches up the refresh that
        // was skipped.
        StateChanged += (_, _) => RefreshConnectionsIfStale();
        Activated += (_, _) => RefreshConnectionsIfStale();
        RefreshConnections();
    }

    /// <summary>Minimized, or a window it owns is open over it.</summary>
    private bool ConnectionStripHidden => WindowState == WindowState.Minimized
        || OwnedWindows.Cast<Window>().Any(w => w.IsVisible);

    private void RefreshConnectionsIfStale()
    {
        if (_connectionsStale && !ConnectionStripHidden)
        {
            // Cleared first, so the refresh runs once.
            _connectionsStale = false;
            RefreshConnections();
        }
    }

    /// <summary>Watches the license from both sides.</summary>
    /// <remarks>
    /// A state change — the trial ending, a key pasted in — raises the service's event
    /// and the badge updates at that moment. The timer covers what changes only with
    /// time: the countdown passing a threshold or a license running out.
    /// </remarks>
    private void StartLicenseBadgeWatch()
    {
        App.License.StateChanged += OnLicenseStateChanged;

        // A plugin key added or removed while this window is open changes the rail.
        // The event may fire from any thread, so it is marshalled onto this one.
        EventHandler onPlugins = (_, _) => Dispatcher.BeginInvoke(OnPluginsChanged);
        App.Plugins.Changed += onPlugins;
        Closed += (_, _) => App.Plugins.Changed -= onPlugins;

        _licenseBadgeTimer = new DispatcherTimer { Interval = LicenseBadgeRefreshInterval };
        _licenseBadgeTimer.Tick += (_, _) => RefreshLicenseBadge();
        _licenseBadgeTimer.Start();
        RefreshLicenseBadge();
    }

    /// <summary>
    /// Invoke waits until the badge is redrawn. Called on this window's thread, it runs inline.
    /// </summary>
    private void OnLicenseStateChanged(object? sender, LicenseState state) => Dispatcher.Invoke(RefreshLicenseBadge);

    private void LicenseRail_Click(object sender, RoutedEventArgs e) => SelectNavTab("License");

    private void RefreshLicenseRail(LicenseState state, DateTime nowUtc)
    {
        string text, status;
        switch (state.Status)
        {
            case LicenseStatus.Licensed when state.License?.ExpiresUtc is { } due:
            {
                // How far through its term the license is, from 0 (just issued) to 1 (ended).
                DateTime issued = state.License.IssuedUtc == default ? nowUtc : state.License.IssuedUtc;
                double term = (due - issued).TotalSeconds;
                // Issued on day 0, due on day 100, now day 40: used = 0.4. A term of zero or less
                // counts as fully used.
                double used = term <= 0 ? 1 : Math.Clamp((nowUtc - issued).TotalSeconds / term, 0, 1);
                TimeSpan left = due - nowUtc;
                // 2.5 days left reads "2 days left", 1.5 reads "1 day left", 5.2 hours reads "6
                // hours left", and 40 minutes reads "ends within the hour".
                string remaining = left.TotalDays >= 2 ? $"{(int)left.TotalDays} days left"
                    : left.TotalDays >= 1 ? "1 day left"
                    : left.TotalHours >= 1 ? $"{(int)Math.Ceiling(left.TotalHours)} hours left"
                    : "ends within the hour";
                text = "Licensed · " + remaining;
                // Under 30% of the term used shows green, under 70% amber, and beyond that red.
                status = used < 0.3 ? "Success" : used < 0.7 ? "Warning" : "Danger";
                break;
            }
            case LicenseStatus.Licensed:
                text = "Licensed";
                status = "Success";
                break;
            case LicenseStatus.Grace:
                text = "License expired · grace period";
                status = "Danger";
                break;
            case LicenseStatus.Expired:
                text = "License expired";
                status = "Danger";
                break;
            case LicenseStatus.Revoked:
                text = "License revoked";
                status = "Danger";
                break;
            // The trial, and any other status, lands here.
            default:
                text = "Trial · photos watermarked";
                status = "Warning";
                break;
        }

        LicenseRailText.Text = text;
        // The status names the theme keys, so "Badge." and "Brush." entries must exist for
        // Success, Warning and Danger.
        LicenseRailBadge.Style = (Style)ThemeResources.Res(this, "Badge." + status);
        LicenseRailText.Foreground = (Brush)ThemeResources.Res(this, "Brush." + status);
        LicenseRailDot.Fill = (Brush)ThemeResources.Res(this, "Brush." + status);
    }

    private void RefreshLicenseBadge()
    {
        var service = App.License;
        var state = service.State;
        // The service's clock is used rather than the system's, so every check here reads the same
        // time the service judges by.
        var now = service.NowUtc;

        RefreshLicenseRail(state, now);

        if (state.ShowsExpiryWarning(now))
        {
            // The headline stands in when there is no countdown text.
            string countdown = state.CountdownText(now) ?? state.Headline;
            LicenseCountdownText.Text = countdown.ToUpperInvariant();
            LicenseCountdownBadge.ToolTip = countdown;
            LicenseCountdownBadge.Style = (Style)ThemeResources.Res(this,
                state.ExpiryUrgency(now) == "red" ? "Badge.Danger" : "Badge.Warning");
            LicenseCountdownText.Foreground = (Brush)ThemeResources.Res(this,
                state.ExpiryUrgency(now) == "red" ? "Brush.Danger" : "Brush.WarningText");
            LicenseCountdownBadge.Visibility = Visibility.Visible;
        }
        else
        {
            LicenseCountdownBadge.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Gathers the profile's connections off the UI thread, and repaints the strip when they are known.</summary>
    private void RefreshConnections()
    {
        // Exchange returns the previous value, and 1 means a check is already running. Waiters
        // added meanwhile are answered when that check lands.
        if (Interlocked.Exchange(ref _connectionCheckRunning, 1) == 1) return;

        var profile = _profile;
        _ = Task.Run(() =>
        {
            IReadOnlyList<ConnectionReading> readings;
            try
            {
                // Runs on the thread pool, so a slow device query never stalls the window.
                readings = ConnectionStatus.Read(profile);
            }
            catch (Exception caught)
            {
                // One broken query must not leave the waiting pages without an answer.
                var failed = ConnectionStatus.Unreadable(caught);
                // On failure the strip and its time stamp stay as they were. Only the waiting
                // pages are answered.
                Dispatcher.BeginInvoke(new Action(() => FailConnectionWaiters(failed)));
                return;
            }
            finally
            {
                // The slot is freed as soon as the read ends, before its result is drawn.
                Interlocked.Exchange(ref _connectionCheckRunning, 0);
            }

            Dispatcher.BeginInvoke(new Action(() => DrawConnections(readings)));
        });
    }

    /// <summary>Answers the waiting pages with the last good reading, or with the failure if there is none.</summary>
    private void FailConnectionWaiters(IReadOnlyList<ConnectionReading> failed)
    {
        // Copied and cleared before calling, so a waiter that asks again is queued for the next
        // check instead of being answered from this loop.
        var waiters = _connectionWaiters.ToList();
        _connectionWaiters.Clear();
        // The last reading that was drawn is preferred over the failure.
        foreach (var waiting in waiters) waiting(_drawnConnections ?? failed);
    }

    /// <summary>Pages that want the readings decoded here rather than decoding them again.</summary>
    private readonly List<Action<IReadOnlyList<ConnectionReading>>> _connectionWaiters = new();

    /// <summary>
    /// Hands this window's current reading to <paramref name="deliver"/>, now or once the next check lands.
    /// </summary>
    /// <returns>
    /// Always true. The readings arrive through the dispatcher, so the page must be open
    /// when they land.
    /// </returns>
    private bool ShareConnections(Action<IReadOnlyList<ConnectionReading>> deliver)
    {
        var current = _drawnConnections;
        // A reading younger than the check interval is handed over at once: read 4 s ago, it is
        // delivered now; read 12 s ago, the page waits for a new check. Delivery can happen before
        // this method returns.
        if (current is not null && DateTime.UtcNow - _connectionsReadUtc < ConnectionCheckInterval)
        {
            deliver(current);
            return true;
        }

        _connectionWaiters.Add(deliver);
        // When a check is already running, this call does nothing and that check answers the
        // waiter.
        RefreshConnections();
        return true;
    }

    private IReadOnlyList<ConnectionReading>? _drawnConnections;
    private DateTime _connectionsReadUtc;

    private void DrawConnections(IReadOnlyList<ConnectionReading> readings)
    {
        // Checking every 10 seconds should cost no visual change while nothing has changed.
        if (_drawnConnections is null || !_drawnConnections.SequenceEqual(readings))
        {
            ConnectionStrip.Children.Clear();
            foreach (var reading in readings) ConnectionStrip.Children.Add(BuildConnectionPill(reading));
            _drawnConnections = readings;

            // Home is told only while it is the page on show.
            if (_home is not null && ContentHost.Content == _home) _home.ShowReadings(readings);
        }
        // Stamped even when nothing changed, so freshness counts from the last read, not the last
        // redraw.
        _connectionsReadUtc = DateTime.UtcNow;

        var waiters = _connectionWaiters.ToList();
        _connectionWaiters.Clear();
        foreach (var waiting in waiters) waiting(readings);
        // Local time, unlike the UTC stamp used for freshness.
        StatusCheckedAt.Text = $"checked {DateTime.Now:h:mm:ss tt}";
    }

    /// <summary>A connection is a pill, like the page status the Home page draws with the same style.</summary>
    private static UIElement BuildConnectionPill(ConnectionReading reading)
    {
        var pill = StatusPill.Pill(StatusPill.KindOf(reading.State), reading.Label, null, 11.5);
        pill.Margin = new Thickness(0, 2, 8, 2);
        pill.ToolTip = reading.Detail;
        return pill;
    }

    private void InterfaceZoomIn_Click(object sender, RoutedEventArgs e) => UiScale.Zoom = UiScale.StepFrom(UiScale.Zoom, +1);
    private void InterfaceZoomOut_Click(object sender, RoutedEventArgs e) => UiScale.Zoom = UiScale.StepFrom(UiScale.Zoom, -1);
    /// <summary>
    /// A click on the percentage resets to 100%.
    /// </summary>
    private void InterfaceZoomReset_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => UiScale.Zoom = 1.0;

    private void OnInterfaceZoomChanged(object? sender, EventArgs e)
    {
        ShowInterfaceZoom();
        // A zoom of 1.25 shows as 125%.
        StatusText.Text = $"Text size {Math.Round(UiScale.Zoom * 100)}% on this PC. Ctrl+0 resets it.";
    }
}
