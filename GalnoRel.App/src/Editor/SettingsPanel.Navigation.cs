/*
 * Builds and switches the Studio's settings pages for one profile, and runs the strip-design
 * actions on the Photo Strip page. ShowCategory records the page and tab, then
 * RefreshCurrentCategory clears the page and rebuilds it through BuildCurrentCategory's switch;
 * while it does, _building stops change callbacks from counting as edits. Edits reach the shell
 * through ProfileEdited or ProfileEditedTimes, and messages through StatusChanged. Most design
 * actions change _profile through StripDesignCatalog, raise an edit, set a status and rebuild the
 * page. Save refuses to re-enter and asks before overwriting a profile that changed on disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using GalnoRel.Camera;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using GalnoRel.App.Kiosk;
using GalnoRel.App.Studio;

namespace GalnoRel.App.Editor
{
    /// <summary>
    /// The Studio's settings pages for a profile, one subject per page.
    /// </summary>
    public partial class SettingsPanel : UserControl
    {
        #region Strip designs

        /// <summary>
        /// Pops a menu under the card's button. A null name stands for the default print, which
        /// gets only Edit and Preview; renaming and promoting need a named design. The preview is
        /// titled "Default print" when there is no name.
        /// </summary>
        private void OpenCardMenu(Button anchor, string? name, StripLayout layout)
        {
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
            menu.Items.Add(MenuItem("Edit", (_, _) => OpenStripDesigner(name)));
            menu.Items.Add(MenuItem("Preview print sheet", (_, _) =>
                StripSheetPreview.Show(Window.GetWindow(this), _profile, layout, name ?? "Default print")));
            if (name != null)
            {
                menu.Items.Add(new Separator());
                menu.Items.Add(MenuItem("Rename…", (_, _) =>
                {
                    string? newName = AskForDesignName("Rename design", name);
                    // A cancelled prompt (null) or an unchanged name does nothing.
                    if (newName == null || newName == name) return;
                    // Renaming onto a name already in use needs the user's consent. Once given,
                    // the existing design is removed so the renamed one takes its key.
                    if (_profile.StripDesigns.ContainsKey(newName) && !ConfirmReplace(newName)) return;
                    if (_profile.StripDesigns.ContainsKey(newName)) _profile.StripDesigns.Remove(newName);
                    StripDesignCatalog.Rename(_profile, name, newName);
                    ProfileEdited?.Invoke(this, EventArgs.Empty);
                    SetStatus("Renamed to '" + newName + "'. Press Save to keep it.");
                    RefreshCurrentCategory();
                }));
                menu.Items.Add(MenuItem("Make this the default print", (_, _) =>
                {
                    StripDesignCatalog.MakeDefault(_profile, name);
                    ProfileEdited?.Invoke(this, EventArgs.Empty);
                    SetStatus("The default print is now a copy of '" + name + "'. Press Save to keep it.");
                    RefreshCurrentCategory();
                }));
            }
            // Opening it from code is what shows the menu; the placement puts it below the anchor
            // button.
            menu.IsOpen = true;
        }

        /// <summary>
        /// A named design is copied at once, with no prompt, under FreeName's pick built from
        /// "&lt;name&gt; copy". The default print (null) instead asks for a name, suggesting
        /// FreeName's pick built from "My print style", and checks for a clash before saving.
        /// </summary>
        private void DuplicateDesign(string? name, StripLayout layout)
        {
            // The shared tail for both paths: report one edit, announce the new name, rebuild so
            // its card appears.
            void Saved(string saved)
            {
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                SetStatus("Made '" + saved + "'. Press Save to keep it.");
                RefreshCurrentCategory();
            }

            string suggested = StripDesignCatalog.FreeName(_profile, name == null ? "My print style" : name + " copy");
            if (name != null)
            {
                StripDesignCatalog.SaveAs(_profile, layout, suggested);
                Saved(suggested);
                return;
            }
            string? chosen = AskForDesignName("Save the default as a design", suggested);
            if (chosen == null) return;
            if (_profile.StripDesigns.ContainsKey(chosen) && !ConfirmReplace(chosen)) return;
            StripDesignCatalog.SaveAs(_profile, layout, chosen);
            Saved(chosen);
        }

        /// <summary>
        /// Deletes a design after a confirmation that spells out the consequences. The default
        /// print (null) is not removed outright. The first named design from Names is promoted to
        /// take its place, and with no named designs the call does nothing at all.
        /// </summary>
        private void DeleteDesign(string? name)
        {
            var owner = Window.GetWindow(this);
            if (name == null)
            {
                string? next = StripDesignCatalog.Names(_profile).FirstOrDefault();
                if (next == null) return;
                if (MessageBox.Show(owner,
                        "Delete the default print?" + Environment.NewLine + Environment.NewLine
                        + "'" + next + "' becomes the default and prints when nothing else is chosen. Buttons and events that gave '"
                        + next + "' still give the same print.",
                        "Delete the default print", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                StripDesignCatalog.PromoteToDefault(_profile, next);
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                SetStatus("'" + next + "' is the default print now. Press Save to keep it.");
                RefreshCurrentCategory();
                return;
            }

            // Collects what still points at the design, so the confirmation can list it. If
            // ButtonsFor gives 2 and 5, the line reads "Button 2, 5 gives this design. Point it at
            // another one." Event names are quoted. With neither, a single reassuring line is
            // shown instead.
            var buttons = StripDesignCatalog.ButtonsFor(_profile, name);
            var events = StripDesignCatalog.EventsFor(_profile, name);
            var effects = new List<string>();
            if (buttons.Count > 0)
                effects.Add("Button " + string.Join(", ", buttons) + " gives this design. Point it at another one.");
            if (events.Count > 0)
                effects.Add("Event " + string.Join(", ", events.Select(e => "'" + e + "'")) + " names it and falls back to the default print.");
            if (effects.Count == 0)
                effects.Add("Nothing points at it, and the default print is not affected.");
            if (MessageBox.Show(owner,
                    "Delete the design '" + name + "'?" + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, effects),
                    "Delete design", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            StripDesignCatalog.Delete(_profile, name);
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            SetStatus("Deleted '" + name + "'. Press Save to keep it.");
            RefreshCurrentCategory();
        }

        /// <summary>
        /// Spelled out in full because, inside this class, the simple name MenuItem means this
        /// helper method rather than the WPF type.
        /// </summary>
        private static System.Windows.Controls.MenuItem MenuItem(string header, RoutedEventHandler onClick)
        {
            var item = new System.Windows.Controls.MenuItem { Header = header };
            item.Click += onClick;
            return item;
        }

        /// <summary>
        /// Opens the designer modally and waits for it to close. A positive EditCount is passed up
        /// as one ProfileEditedTimes event carrying the count, so the shell can tally every edit
        /// made inside. The page is rebuilt even when nothing changed.
        /// </summary>
        private void OpenStripDesigner(string? name)
        {
            var designer = new StripDesignerWindow(_profile, _profileDirectory, name) { Owner = Window.GetWindow(this) };
            designer.ShowDialog();
            if (designer.EditCount > 0)
            {
                ProfileEditedTimes?.Invoke(this, designer.EditCount);
                SetStatus("'" + (designer.DesignName ?? "Default print") + "' changed. Press Save to keep it.");
            }
            RefreshCurrentCategory();
        }

        private void CreateStripDesign(IReadOnlyList<PrintMedia> media, int sessionPhotos)
        {
            var dialog = new NewStripDesignWindow(_profile, media, sessionPhotos) { Owner = Window.GetWindow(this) };
            // Only a confirmed dialog that produced both a name and a layout goes on.
            if (dialog.ShowDialog() != true || dialog.DesignName == null || dialog.Layout == null) return;
            // The indexer sets the entry whether or not the key exists, so an existing design of
            // that name is replaced.
            _profile.StripDesigns[dialog.DesignName] = dialog.Layout;
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            SetStatus("Made '" + dialog.DesignName + "'. Press Save to keep it.");
            // Goes straight into the designer for the new design; that call also rebuilds the
            // page.
            OpenStripDesigner(dialog.DesignName);
        }

        private void OpenProfileFolder()
        {
            try
            {
                // With UseShellExecute on, the shell opens the directory path in its file browser.
                // A failure is shown as a status line rather than thrown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_profileDirectory) { UseShellExecute = true });
            }
            catch (Exception ex) { SetStatus("Could not open the folder: " + ex.Message); }
        }

        #endregion

        public event EventHandler<string>? StatusChanged;
        public event EventHandler? ProfileEdited;

        /// <summary>
        /// Wraps a field's setter so each change also counts as one profile edit. While a page is
        /// being built, initial values pass through the same setters and must not count, so
        /// _building holds the event back.
        /// </summary>
        private Action<T> Counted<T>(Action<T> onChange) => value =>
        {
            onChange(value);
            if (!_building) ProfileEdited?.Invoke(this, EventArgs.Empty);
        };

        /// <summary>
        /// Reports several edits at once, such as those made in the strip designer.
        /// </summary>
        public event EventHandler<int>? ProfileEditedTimes;

        // The bookings month on screen rides out of the page and back in.
        private DateTime _bookingsMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        private string _lookTab = "keyboard";

        private readonly Dictionary<string, int> _pendingRollSize = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The tab last shown for each category, matched case-insensitively, so coming back to a
        /// page reopens the same tab.
        /// </summary>
        private readonly Dictionary<string, string> _openTabs = new(StringComparer.OrdinalIgnoreCase);
        private IReadOnlyList<CameraControl> _liveControls = Array.Empty<CameraControl>();
        private readonly IPhotoAdjuster _previewAdjuster = new GalnoRel.Printing.GdiPhotoAdjuster();
        private readonly LiveFrameSurface _previewSurface = new LiveFrameSurface();
        private IReadOnlyDictionary<string, int> _deliveryCounts = new Dictionary<string, int>();

        /// <summary>
        /// The Unloaded handler releases the live camera only when the Camera page was on screen.
        /// It also clears the auto-connect flag so the next visit tries again. SizeChanged keeps a
        /// right-docked sticky card sized to the panel.
        /// </summary>
        public SettingsPanel(Profile profile, string profileDirectory)
        {
            InitializeComponent();
            WheelScrollsPage.Attach(PageScroller);
            SizeChanged += (_, _) => FitStickyWidth();
            _profile = profile;
            _profileDirectory = profileDirectory;
            Unloaded += (_, _) =>
            {
                if (_currentCategory != "Camera & Live View") return;
                CloseLiveCamera();
                _cameraAutoConnectTried = false;
            };
        }

        /// <summary>
        /// The remembered tab for the current page, else the page's first tab. It is null with no
        /// current page, or when the page has no tabs.
        /// </summary>
        private string? OpenTab
        {
            get
            {
                if (_currentCategory == null) return null;
                return _openTabs.TryGetValue(_currentCategory, out var tab)
                    ? tab
                    : TabsOnThisPage().FirstOrDefault();
            }
        }

        private bool OnTab(string tab) => string.Equals(OpenTab, tab, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Brings the page for the named panel, on the tab that holds it.
        /// </summary>
        public void ShowCategory(string category, string? tab = null)
        {
            // The old category is compared before it is overwritten. That is how leaving the
            // Camera page is detected, and how the live camera gets closed and auto-connect
            // re-armed for the next visit. A tab passed in is stored even when it equals the one
            // already open.
            if (category != _currentCategory) _openRow = null;
            if (tab != null) _openTabs[category] = tab;
            if (_currentCategory == "Camera & Live View" && category != _currentCategory)
            {
                CloseLiveCamera();
                _cameraAutoConnectTried = false;
            }
            _currentCategory = category;
            RefreshCurrentCategory();
        }

        // Local: this panel mirrors the shell's status rather than presuming to own it.
        private void SetStatus(string text) => StatusChanged?.Invoke(this, text);

        /// <summary>
        /// The panel whose page is on screen.
        /// </summary>
        public string? CurrentCategory => _currentCategory;

        /// <summary>
        /// Ghosts and disables the cards on the page from the given index on.
        /// </summary>
        private void GreyOut(int fromIndex)
        {
            // Only FrameworkElement children change; those before fromIndex keep their state, and
            // an index past the end changes nothing.
            for (int i = fromIndex; i < CategoryPanel.Children.Count; i++)
                if (CategoryPanel.Children[i] is FrameworkElement f)
                {
                    f.IsEnabled = false;
                    f.Opacity = 0.55;
                }
        }

        /// <summary>
        /// A guidance arrow from the walkthrough. Looks for the card heading on the page just built,
        /// scrolls it into view, and tints its card so the eye lands on it.
        /// </summary>
        public void Highlight(string label, bool pin = false)
        {
            // Searches the current tab first. Failing that, each other tab is opened, rebuilt and
            // laid out at once so its TextBlocks exist, searched, and then the previous tab is
            // restored. A hit leaves its own tab open. After a full miss on a tabbed page, one
            // more rebuild shows the restored tab again.
            if (HighlightHere(label, pin)) return;
            // The label may sit on another tab of this page.
            foreach (string tab in TabsOnThisPage())
                if (!string.Equals(tab, OpenTabOnThisPage(), StringComparison.Ordinal))
                {
                    var was = OpenTabOnThisPage();
                    OpenTabOnThisPage(tab);
                    RefreshCurrentCategory();
                    CategoryPanel.UpdateLayout();
                    if (HighlightHere(label, pin)) return;
                    OpenTabOnThisPage(was);
                }
            if (TabsOnThisPage().Count > 0) RefreshCurrentCategory();
        }

        private IReadOnlyList<string> TabsOnThisPage()
            => _currentCategory == null ? Array.Empty<string>() : StudioPages.PanelTabs(_currentCategory, _profile.IsIos);
        private string? OpenTabOnThisPage() => OpenTab;
        /// <summary>
        /// A null tab or no current page leaves the remembered tabs alone.
        /// </summary>
        private void OpenTabOnThisPage(string? tab)
        {
            if (tab == null || _currentCategory == null) return;
            _openTabs[_currentCategory] = tab;
        }

        private bool HighlightHere(string label, bool pin)
        {
            // Walks the page's visual tree depth-first and takes the first TextBlock whose trimmed
            // text matches, ignoring case.
            foreach (var block in Descendants(CategoryPanel).OfType<TextBlock>())
                if (string.Equals(block.Text?.Trim(), label, StringComparison.OrdinalIgnoreCase))
                {
                    // Open the advanced section first when the label is hidden inside it.
                    if (InHiddenAdvanced(block))
                    {
                        RevealAdvanced();
                        // Go again now the rows exist; the recursion runs on a layout that holds them.
                        return HighlightHere(label, pin);
                    }
                    // The rectangle reaches 60 units above and below the label, so scrolling
                    // leaves a margin rather than pinning it to the edge.
                    block.BringIntoView(new Rect(0, -60, block.ActualWidth, block.ActualHeight + 120));
                    // The card is the Border that sits directly in CategoryPanel. A label outside
                    // any card is still scrolled to and counts as found.
                    var card = Ancestors(block).OfType<Border>().FirstOrDefault(b => b.Parent == CategoryPanel);
                    if (card == null) return true;
                    if (pin)
                    {
                        // A pinned card stays tinted; only the flash-and-fade is skipped.
                        card.Background = (Brush)ThemeResources.Res(this, "Brush.WarningSoft");
                        card.BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Warning");
                        card.BorderThickness = new Thickness(2);
                        return true;
                    }
                    // Flash: the card's own background is kept, replaced with the accent tint, and
                    // put back by a one-shot 1.6-second timer that stops itself.
                    var was = card.Background;
                    card.Background = (Brush)ThemeResources.Res(this, "Brush.AccentSoft");
                    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
                    timer.Tick += (_, _) => { card.Background = was; timer.Stop(); };
                    timer.Start();
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Pre-order and recursive: each child is yielded before its own children. Only elements
        /// already in the visual tree are reached, which is why Highlight lays out a rebuilt page
        /// before searching it.
        /// </summary>
        private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                yield return child;
                foreach (var d in Descendants(child)) yield return d;
            }
        }

        private static IEnumerable<DependencyObject> Ancestors(DependencyObject node)
        {
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(node);
            while (parent != null) { yield return parent; parent = System.Windows.Media.VisualTreeHelper.GetParent(parent); }
        }

        /// <summary>
        /// Returns the sticky host to its default: docked on top, hidden, auto width (NaN). A zero
        /// _stickyWidth makes FitStickyWidth stop resizing it.
        /// </summary>
        private void ClearSticky()
        {
            StickyHost.Content = null;
            StickyHost.Visibility = Visibility.Collapsed;
            DockPanel.SetDock(StickyHost, Dock.Top);
            StickyHost.Margin = new Thickness(0, 0, 12, 14);
            StickyHost.Width = double.NaN;
            _stickyWidth = 0;
            StickyHost.VerticalAlignment = VerticalAlignment.Stretch;
        }

        // Docks the sticky card on the right, at the top. Width is a fraction of the window, with
        // the card declaring the ceiling it was designed to.
        private void ShowStickyRight(UIElement content, double width = 400)
        {
            DockPanel.SetDock(StickyHost, Dock.Right);
            StickyHost.Margin = new Thickness(18, 0, 12, 0);
            _stickyWidth = width;
            FitStickyWidth();
            StickyHost.VerticalAlignment = VerticalAlignment.Top;
            StickyHost.Content = content;
            StickyHost.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Takes 40% of the panel's width, held between a floor of min(260, declared) and the
        /// declared width. With 400 declared, an 800 panel gives 320, 1200 gives 400, and 500 gives
        /// 260. A declared width under 260 makes floor and ceiling equal, so that width is fixed.
        /// Before layout, when the width is still 0, the declared width is used.
        /// </summary>
        private void FitStickyWidth()
        {
            if (_stickyWidth <= 0) return;
            double window = ActualWidth;
            StickyHost.Width = window > 0
                ? Math.Clamp(window * 0.4, Math.Min(260, _stickyWidth), _stickyWidth)
                : _stickyWidth;
        }

        /// <summary>
        /// The scroll offset that brings the element to the top of the page, just below a sticky
        /// card docked above it. An element a rebuild has taken off the page gives the offset the
        /// page stands at, so the rebuilt page stays where it was.
        /// </summary>
        private double UnderTheSticky(FrameworkElement element)
        {
            // The element's top within the viewport plus the current offset gives its position in
            // the scrolled content. An element 150 below the viewport top, with the page scrolled
            // by 300, gives 450.
            if (!element.IsDescendantOf(PageScroller)) return PageScroller.VerticalOffset;
            return element.TransformToAncestor(PageScroller).Transform(new Point()).Y + PageScroller.VerticalOffset;
        }

        /// <summary>Scrolls the page once the rebuilt page has been laid out.</summary>
        private void ScrollPageTo(double offset) =>
            Dispatcher.BeginInvoke(new Action(() => PageScroller.ScrollToVerticalOffset(offset)), DispatcherPriority.Loaded);

        // A FieldGrid places the row as a half; a plain panel gets the row whole.
        private static void PlaceRow(Panel body, UIElement row)
        {
            if (body is FieldGrid grid) grid.PlaceHalf(row);
            else body.Children.Add(row);
        }

        private void RefreshCurrentCategory()
        {
            // The Photo Strip gallery may use the full width; every other page is capped at 900.
            CategoryPanel.MaxWidth = _currentCategory == "Photo Strip" ? double.PositiveInfinity : 900;
            // A rebuild abandons the page it replaces, and whatever that page was still filling in
            // with. A question about the old page must not land on this one.
            _pageGeneration++;
            _building = true;
            // The finally matters: a builder that throws would otherwise leave _building set, and
            // later edits would go uncounted.
            try
            {
                CategoryPanel.Children.Clear();
                // The sticky card, live preview hook and framing references all belong to the old
                // page. They are dropped before building so the new page starts from nothing.
                ClearSticky();
                UnhookLivePreview();
                _framingEditor = null;
                _framingReadout = null;

                BuildCurrentCategory();
            }
            finally { _building = false; }
        }

        private void BuildCurrentCategory()
        {
            // The banner goes in first, so it heads the page. An unknown category gets the banner
            // only.
            if (_currentCategory != null) BuildIssuesBanner(_currentCategory);
            switch (_currentCategory)
            {
                case "This booth": BuildProfileInfo(); break;
                case "Session": BuildSession(); break;
                case "Session Recording": BuildSessionRecording(); break;
                case "Camera & Live View": BuildCamera(); break;
                case "Sound": BuildSound(); break;
                case "Display & Booth": BuildDisplay(); break;
                case "Print": BuildPrint(); break;
                case "Payment": BuildPayment(); break;
                case "Delivery": BuildDelivery(); break;
                case "Cloud": BuildCloud(); break;
                case "AI Setup": BuildAiSetup(); break;
                case "Microsite": BuildMicrosite(); break;
                case "Photo Strip": BuildStripGallery(); break;
                case "Bookings": BuildBookings(); break;
                case "Monitoring": BuildMonitoring(); break;
                case "Security": BuildSecurity(); break;
                case "Filters": BuildFilters(); break;
                case "Look & feel": BuildLookAndFeel(); break;
                case "Guest gallery": BuildGuestGallery(); break;
                case "Keybinds": BuildKeybinds(); break;
                case "Media": BuildMedia(); break;
            }
        }

        public void NoteSaved() => _saveCount++;

        /// <summary>
        /// Counts an edit at most once between saves. With _saveCount 3 and countedAt 2, it raises
        /// ProfileEdited and stores 3; further calls do nothing until a save raises _saveCount to
        /// 4.
        /// </summary>
        private void CountOncePerSave(ref int countedAt)
        {
            if (countedAt == _saveCount) return;
            countedAt = _saveCount;
            ProfileEdited?.Invoke(this, EventArgs.Empty);
        }

        public bool IsSaving { get; private set; }
        /// <summary>
        /// A call made while a save is under way, for instance one reached while the
        /// changed-on-disk question is open, returns false at once. The finally clears the flag
        /// even when saving throws.
        /// </summary>
        public bool Save()
        {
            if (IsSaving) return false;
            IsSaving = true;
            try { return SaveNow(); }
            finally { IsSaving = false; }
        }

        private bool SaveNow()
        {
            // Saving over a change made elsewhere needs an explicit Yes, and No is the default
            // button. Declining writes nothing and returns false.
            if (Core.ProfileLoader.ChangedOnDiskSince(_profile, _profileDirectory))
            {
                var answer = MessageBox.Show(Window.GetWindow(this),
                    "This profile changed on disk since Studio opened it. The booth or another window saved it. "
                    + "Saving now overwrites that change with the values Studio has.\n\nSave anyway?",
                    "Changed on disk", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes)
                {
                    SetStatus("Not saved. Reopen the profile, then make your change again.");
                    return false;
                }
            }
            try
            {
                Core.ProfileLoader.Save(_profile, _profileDirectory);
                // Raising the counter here, as NoteSaved does, lets each CountOncePerSave caller
                // count once more after the save.
                _saveCount++;
                SetStatus($"Saved at {DateTime.Now:T}");
                return true;
            }
            catch (Exception ex) { ShowError("Could not save: " + ex.Message, "Save failed"); return false; }
        }

        // A dialog belongs to the window someone is actually working in. Over a suspended session
        // that is the modal Settings window, not the booth underneath it: the warning sounded there
        // and was answered somewhere nobody could see.
        private void ShowError(string text, string caption)
        {
            // Prefers the window holding this panel, then whichever application window is active,
            // then the main window. With none, the box is shown without an owner.
            var owner = Window.GetWindow(this)
                ?? System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? System.Windows.Application.Current.MainWindow;
            if (owner is not null) MessageBox.Show(owner, text, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            else MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        #region Profile

        private void BuildProfileInfo()
        {
            var card = AddCard("Name and start screen", "What this booth is called, and the screen a guest sees first.");
            var grid = AddGrid(card);
            AddTextField(grid, "Name", _profile.Name, v => _profile.Name = v);
            AddTextField(grid, "Description", _profile.Description, v => _profile.Description = v, null, true, 500);
            // Only screens not meant for a second screen are offered as the start screen.
            var pages = _profile.Screens.Where(s => !s.SecondScreen).Select(s => s.Id).ToArray();
            AddComboField(grid, "Start Screen", pages, _profile.StartScreenId, v => _profile.StartScreenId = v,
                "The screen the booth waits on, and returns to after every session.");

            var idGrid = AddGrid(AddAdvanced(card));
            // The typed Id goes through SlugId both when stored and through the field's normalize
            // option.
            AddTextField(idGrid, "Profile Id", _profile.Id, v => _profile.Id = Core.ProfileLimits.SlugId(v),
                "The folder photos are filed under, and the name in the event log. Changing it on a booth that has "
                + "already run leaves older photos where the gallery cannot find them. Rename the profile instead.",
                normalize: Core.ProfileLimits.SlugId);
            AddHint(idGrid, "Letters, digits and dashes only. Anything else becomes a dash.");

            BuildProfilePicture();
            BuildAutoSave();
        }

        /// <summary>
        /// Raised when auto-save is switched on, so the shell can write out everything that
        /// changed before the switch took effect. Without it, the choice waited for the next edit
        /// before anything was written at all.
        /// </summary>
        public event EventHandler? AutoSaveTurnedOn;

        private void BuildProfilePicture()
        {
            var card = AddCard("Profile picture",
                "Shown beside this booth's name in the sidebar and on the list of profiles when GalnoRel opens.");
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var thumb = new Border
            {
                Width = 64, Height = 64, CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 12, 0),
                BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border"), BorderThickness = new Thickness(1),
                Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted"),
            };
            var clear = new Button { Content = "Remove", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // The editor copies a chosen picture into the profile and draws it on the thumb.
            var editor = new BoothPictureEditor(this, thumb, clear);
            var choose = new Button { Content = "Choose picture...", VerticalAlignment = VerticalAlignment.Center };
            choose.Click += editor.Choose;
            clear.Click += editor.Clear;
            // Draws whatever picture the profile already has, before any click.
            editor.Refresh();

            panel.Children.Add(thumb); panel.Children.Add(choose); panel.Children.Add(clear);
            card.Children.Add(panel);
            AddHint(card, "A square picture sits best, such as a logo. Without one the booth's initial is shown.");
        }

        private void BuildAutoSave()
        {
            var card = AddCard("Saving", "This PC's choice. It does not travel with the profile.");
            // The preference is loaded from this PC's editor preferences, not from the profile.
            // The handlers are attached only after IsChecked is set, so the initial value does not
            // call SetAutoSave.
            var auto = new CheckBox
            {
                Content = "Always save changes",
                IsChecked = Core.EditorPreferences.Load().AutoSave,
                Margin = new Thickness(0, 2, 0, 4),
            };
            auto.Checked += (_, _) => SetAutoSave(true);
            auto.Unchecked += (_, _) => SetAutoSave(false);
            card.Children.Add(auto);
            AddHint(card, "Every change is saved a moment after you make it, here and in the screen editor. "
                + "Undo in the screen editor still works. Off: changes wait for the Save button.");
        }

        #endregion

        #region Camera

        private void BuildCamera()
        {
            // Lower-cased once, so the comparisons below match whatever casing the profile stores.
            string provider = _profile.Camera.Provider.ToLowerInvariant();
            // Every tab except Camera shows the preview. Framing and Live view each add their own
            // card below it.
            if (!OnTab("Camera"))
            {
                BuildPreview();
                if (OnTab("Framing")) BuildFramingCard();
                if (OnTab("Live view")) BuildLiveViewSettings(provider);
                TryAutoConnectCamera(provider);
                return;
            }

            AddDeviceStatusCard("Camera");
            var card = AddCard("Camera", "Which hardware takes the photo.");
            AddCameraTypeField(card);
            if (provider == "webcam") BuildDevicePicker(card);
            if (provider == "canonedsdk") BuildCanonStatus(card);
            if (provider == "sonycrsdk") BuildSonyStatus(card);
            if (provider == "nikonsdk") BuildNikonStatus(card);
            BuildPreview();
            BuildCameraControls(provider);
            BuildImageAdjustments();
            TryAutoConnectCamera(provider);
        }

        private void TryAutoConnectCamera(string provider)
        {
            // Only a webcam is opened automatically, and only once per visit, when no camera is
            // open yet and a device can be resolved from the settings.
            if (provider != "webcam" || _liveCamera != null || _cameraAutoConnectTried) return;
            if (CameraDevices.Resolve(_profile.Camera.Settings, null) == null) return;
            // The flag is set before dispatching, so a rebuild that happens before the open runs
            // does not queue a second one.
            _cameraAutoConnectTried = true;
            // Background priority lets the page finish drawing before the camera opens. The
            // returned task is discarded, so OpenLiveCameraQuietly must catch its own failures.
            Dispatcher.BeginInvoke(new Action(() => { _ = OpenLiveCameraQuietly(); }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Failures go to the status line rather than a dialog, since nobody asked for this open.
        /// </summary>
        private async Task OpenLiveCameraQuietly()
        {
            try
            {
                await OpenLiveCamera(true);
            }
            catch (Exception ex) { SetStatus("Could not open the camera automatically: " + ex.Message); }
        }

        #endregion
    }
}
