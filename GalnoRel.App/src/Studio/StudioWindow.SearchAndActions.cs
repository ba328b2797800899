/*
 * Runs the header's settings search and the Studio's save, export, profile-switch, screen-editor
 * and run-booth actions. FindSettings ranks every rail page, tab and indexed setting against the
 * query. The text box shows up to twelve of those as rows, and Enter, arrow keys and clicks all
 * end in OpenSearchHit, which navigates with SelectNavTab and highlights the setting once the page
 * has laid out. Saving hinges on shared state: _unsavedChanges counts edits, _autoSaveTimer delays
 * an automatic save until edits settle, and _autoSavePaused stops automatic saving after a failed
 * save until a manual SaveFromPage succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System;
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

public partial class StudioWindow
{
    /// <summary>Gallery rows gathered under Advanced, which a search opens with Advanced shown.</summary>
    private static readonly HashSet<string> GalleryAdvancedRows = new(StringComparer.OrdinalIgnoreCase)
    {
        "File naming",
        "Filename prefix",
        "Sequential numbering",
        "A folder per date",
    };

    /// <summary>One search result: the page the setting lives on, and its label.</summary>
    private sealed record SearchHit(RailPage Page, int TabIndex, string? Label)
    {
        /// <summary>What the drop-down shows before the result itself.</summary>
        public string Crumb => Page.Tabs.Length > 1
            ? Page.Label + " › " + Page.Tabs[TabIndex].Name
            : Page.Label;
    }

    /// <summary>Pages that explain what they're for beneath their title, read back by their destination.</summary>
    private static readonly Dictionary<string, string> Subtitles = new()
    {
        ["Plugins"] = "Add-ons bought separately. Each plugin key works on one booth."
    };

    /// <summary>Every page's own one-sentence description, by the screen it configures.</summary>
    private static readonly Dictionary<string, string> DestinationSubtitles = new()
    {
        ["Home"] = "Is this booth ready to run, what is booked, and what happened today.",
        ["Bookings"] = "Every date this booth is booked for, and its trading hours.",
        ["Screens"] = "Every screen a guest sees. Drop an image onto a card to replace its design, or press Configure to place buttons, the camera, the strip and the gallery.",
        ["Photo Strip"] = "How the session's photos are arranged on the printed strip.",
        ["Gallery"] =
            "Every session saved on this PC, how long they are kept, and how the files are named.",
        ["Dashboard"] = "Sessions, revenue and errors from every booth run on this PC.",
        ["Testing"] = "Stand-in camera, printer and card reader, so the guest flow runs with nothing plugged in.",
        ["Experimental"] = "Features still being tried out, such as Custom Code screens. Each is off until switched on on this PC.",
        ["License"] = "Whether this PC is licensed or on the watermarked trial, and where to enter a license key.",
        ["Plugins"] = "Add-ons bought separately. Each plugin key works on one booth.",
        ["This booth"] = "The name of this booth configuration, and where the guest flow starts.",
        ["Session"] = "What a guest can make (photos, GIF, boomerang or video) and how each kind is taken.",
        ["Session Recording"] = "JalleDor Features: session recording, prices in your designs, and Change price and Swap strip from the monitor page.",
        ["Camera & Live View"] = "Which camera takes the photos, and how the live preview behaves.",
        ["Display & Booth"] = "The booth's screen. It sets the design size and the enclosure size.",
        ["Print"] = "Which printer, how many copies, and how the photo is finished.",
        ["Payment"] = "The payment terminal and what a session costs.",
        ["Delivery"] = "How guests receive their photos: text, email or QR code.",
        ["Cloud"] = "Sends photos to your own storage, so guest links keep working and you can check the booth from anywhere.",
        ["Microsite"] = "The page a guest opens from their link: its look, its words and which photos it shows.",
        ["Monitoring"] = "What the booth does when hardware fails unattended, and where fault alerts go.",
        ["Sound"] = "Which microphone the Record audio step uses, and which speaker Play a sound plays through.",
        ["Hardware check"] = "Finds the camera and printer, takes one test photo and one test print, and produces a report you can send.",
        ["Security"] = "The attendant password, and what it protects.",
        ["Updates"] = "This booth's version, whether it updates itself, and what a check sends. Updates never install mid-session or during a booked event.",
        ["Filters"] = "The color looks on the filter screen, and the AI looks a guest can pick.",
        ["Guest gallery"] = "A ready-made screen of every strip this booth has taken. Guests scroll it and tap one to get a copy.",
        ["Look & feel"] = "How the booth's touch keyboard and number picker look.",
        ["Keybinds"] = "Every key and cabinet button the booth listens for. A key works on every screen, or only on the screen it is bound to.",
        ["AI Setup"] = "Which AI image service transforms photos, its key and model, and how many photos it may do.",
        ["Media"] = "Logos, frames, backgrounds and reference pictures kept under names, to use on any screen, strip, AI look or Custom Code page.",
    };

    /// <summary>Pages, tabs and settings matching the query, the closest matches first.</summary>
    /// <remarks>
    /// A page or tab name holding the query ranks first, then a setting starting with it
    /// (or with one of its other names), then a setting whose words and page cover every
    /// word of the query, and last a page whose description mentions it.
    /// </remarks>
    private IEnumerable<SearchHit> FindSettings(string query)
    {
        // Only the word-by-word rank uses these pieces. Both options together turn "  camera
        // live " into ["camera", "live"], so extra spaces never produce an empty word that would
        // match everything.
        string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var ranked = new List<(int Rank, SearchHit Hit)>();

        // Same arguments as NavItemsFor, so search offers exactly the pages the rail lists, with
        // the Session Recording and iOS gating applied.
        foreach (var page in StudioPages.All(PluginGates.SessionRecording, _profile.IsIos))
        {
            if (page.Label.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                // A page hit points at tab 0, so opening it goes to the page's first tab rather
                // than the tab last open there.
                ranked.Add((0, new SearchHit(page, 0, null)));
            }

            for (int tabIndex = 0; tabIndex < page.Tabs.Length; tabIndex++)
            {
                var tab = page.Tabs[tabIndex];
                string context = page.Label + " " + tab.Name;

                // A tab name counts only on pages with several tabs; a single tab has no strip, so
                // its name would point at nothing visible. Because of the else, a tab whose name
                // matches is never also added for its description.
                if (page.Tabs.Length > 1 && tab.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    ranked.Add((0, new SearchHit(page, tabIndex, null)));
                }
                else if (DestinationSubtitles.TryGetValue(tab.Destination, out var subtitle)
                         && subtitle.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    // Descriptions rank last and are looked up by the tab's destination, so a page
                    // with several destinations can match through any of them.
                    ranked.Add((3, new SearchHit(page, tabIndex, null)));
                }

                foreach (string label in SettingsIndex.Labels(tab.Destination, tab.Tab))
                {
                    var otherNames = SettingsIndex.AlsoFoundBy(label);
                    // One string of the label and its other names, for example "Copies Prints"
                    // when "Prints" is listed as another name for "Copies", so a query word may
                    // match any of them.
                    string labelWords = label + " " + string.Join(" ", otherNames);

                    // Prefix match on the whole query, not its separate words: "file" finds
                    // "Filename prefix", but "prefix" does not reach rank 1 this way.
                    if (label.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                        || otherNames.Any(name => name.StartsWith(query, StringComparison.OrdinalIgnoreCase)))
                    {
                        ranked.Add((1, new SearchHit(page, tabIndex, label)));
                    }
                    else if (words.All(w => labelWords.Contains(w, StringComparison.OrdinalIgnoreCase)
                                            || context.Contains(w, StringComparison.OrdinalIgnoreCase))
                             && words.Any(w => labelWords.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Every word was found in the setting's names or in its page and tab
                        // names, and at least one in the setting's names. "print copies" therefore
                        // ranks a "Copies" setting on the Print page here, while a query whose
                        // words appear only in the page name does not list every setting on that
                        // page.
                        ranked.Add((2, new SearchHit(page, tabIndex, label)));
                    }
                }
            }
        }

        // OrderBy is stable, so page order holds within a rank. DistinctBy runs after sorting and
        // keeps the first, best-ranked copy: a one-tab page whose label and description both match
        // is added at rank 0 and at rank 3 with the same key, and only the rank 0 hit is kept.
        return ranked
            .OrderBy(r => r.Rank)
            .Select(r => r.Hit)
            .DistinctBy(hit => (hit.Page.Label, hit.TabIndex, hit.Label));
    }

    /// <summary>A coloured dot and the crumb, because one word out of context sends the owner looking in the wrong tool.</summary>
    private System.Windows.Controls.ListBoxItem SearchRow(SearchHit hit)
    {
        // The crumb is docked right and added first, so the label takes the remaining width and is
        // trimmed with an ellipsis instead of pushing the crumb out of the row.
        var grid = new DockPanel { Margin = new Thickness(6, 4, 6, 4) };
        var crumb = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        // The dot uses the same "Brush.Area." theme key that colours the open tab's marker, so a
        // result's colour matches the page it leads to.
        crumb.Children.Add(new Ellipse
        {
            Width = 7,
            Height = 7,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Fill = (Brush)ThemeResources.Res(this, "Brush.Area." + hit.Page.Area),
        });
        crumb.Children.Add(new TextBlock { Text = hit.Crumb, FontSize = 11.5, Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary") });
        DockPanel.SetDock(crumb, Dock.Right);
        grid.Children.Add(crumb);
        // Page and tab hits carry no label. They show the tab name on a page with several tabs and
        // the page name otherwise, the same choice Crumb makes.
        grid.Children.Add(new TextBlock { Text = hit.Label ?? (hit.Page.Tabs.Length > 1 ? hit.Page.Tabs[hit.TabIndex].Name : hit.Page.Label), FontWeight = FontWeights.Medium, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        // Tag carries the hit back to SearchBox_PreviewKeyDown and SearchResults_SelectionChanged,
        // which only have the row.
        var item = new System.Windows.Controls.ListBoxItem { Content = grid, Tag = hit };
        // Enter on a row reached with the arrow keys opens that row.
        item.KeyDown += (_, args) =>
        {
            // Handled is set only for Enter, so the arrow keys still reach the list and move the
            // selection.
            if (args.Key != Key.Enter) return;
            OpenSearchHit(hit);
            args.Handled = true;
        };
        // A click on the row the arrow keys already selected changes no selection, so it opens here.
        item.MouseLeftButtonUp += (_, _) => { if (SearchPopup.IsOpen) OpenSearchHit(hit); };
        return item;
    }
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Follows the raw text, so a box holding only spaces hides the placeholder even though the
        // trimmed query is empty.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        string query = SearchBox.Text.Trim();
        // One character would match most labels. Under two characters, the popup closes and the
        // old rows stay in place while it is hidden.
        if (query.Length < 2) { SearchPopup.IsOpen = false; return; }

        // Only the first twelve results are built into rows. FindSettings has already ranked every
        // match before Take trims the list.
        var hits = FindSettings(query).Take(12).ToList();
        SearchResults.ItemsSource = hits.Select(SearchRow).ToList();
        // With no results the popup closes rather than showing an empty list.
        SearchPopup.IsOpen = hits.Count > 0;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                // Clearing the text also raises TextChanged, whose short-query check keeps the
                // popup shut.
                SearchBox.Text = ""; SearchPopup.IsOpen = false; e.Handled = true; break;
            // Down moves focus from the box into the list, onto its first row. When no rows are
            // showing, the key is left for the text box.
            case Key.Down when SearchPopup.IsOpen && SearchResults.Items.Count > 0:
                SearchResults.Focus();
                ((System.Windows.Controls.ListBoxItem)SearchResults.Items[0]!).Focus();
                e.Handled = true; break;
            // Enter in the box opens the top-ranked row without stepping into the list.
            case Key.Enter when SearchPopup.IsOpen && SearchResults.Items.Count > 0:
                OpenSearchHit((SearchHit)((System.Windows.Controls.ListBoxItem)SearchResults.Items[0]!).Tag!);
                e.Handled = true; break;
        }
    }

    private void SearchBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus can move to the results list; only close when it leaves both.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Runs at Background priority, after focus has settled on its new element, so moving
            // from the box into the list does not close the popup.
            if (!SearchResults.IsKeyboardFocusWithin && !SearchBox.IsKeyboardFocused) SearchPopup.IsOpen = false;
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void SearchResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Arrow keys only move through the rows; Enter on a row opens it.
        if (InputManager.Current.MostRecentInputDevice is KeyboardDevice) return;
        // Reached only by mouse or touch; keyboard selection returned above, so arrowing through
        // rows opens nothing.
        if (SearchResults.SelectedItem is System.Windows.Controls.ListBoxItem { Tag: SearchHit hit })
        {
            OpenSearchHit(hit);
        }
    }

    private void OpenSearchHit(SearchHit hit)
    {
        // The popup is closed and the text cleared before navigating, so the emptied box raises no
        // new search and the popup stays shut.
        SearchPopup.IsOpen = false;
        SearchBox.Text = "";
        // A page hit holds tab index 0, so this is always a valid tab.
        var tab = hit.Page.Tabs[hit.TabIndex];
        // A row the page only shows on its Advanced tab is opened where it is
        // shown, flagged for this visit only.
        if (hit.Label is { } found && GalleryAdvancedRows.Contains(found)) _advancedVisit = hit.Page.Label;
        // This order matters: the flag above must be set first, because OpenPage clears
        // _advancedVisit unless it names the page being opened, and ShowAdvanced reads the flag
        // while the tabs are drawn.
        SelectNavTab(tab.Destination, tab.Tab);
        // Runs after navigation because RevealAdvancedForVisit works on _tabPage, which OpenPage
        // has just set through ShowTabStrip.
        if (tab.Advanced) RevealAdvancedForVisit();

        // Page and tab hits have no label, so nothing is highlighted for them.
        if (hit.Label is { } label)
        {
            // Highlight after the new page has laid out.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Other pages, such as Gallery or Home, have no row highlighting, so the highlight
                // is skipped unless the settings panel is the page shown.
                if (ContentHost.Content == _settingsPanel) _settingsPanel.Highlight(label, false);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>Shows the profile's name and picture at the top of the rail.</summary>
    private void RefreshNavIdentity()
    {
        // The cached pair skips redrawing when the name and picture are unchanged, as after most
        // edits that raise ProfileEdited.
        if (_navShown.Name == _profile.Name && _navShown.Picture == _profile.Picture) return;

        _navShown = (_profile.Name, _profile.Picture);
        NavProfileName.Text = _profile.Name;
        // A null brush means there is no picture to show, and the picture element is collapsed.
        var picture = ProfilePicture.Brush(_profileDirectory, _profile.Picture, 64);
        NavProfilePicture.Background = picture;
        NavProfilePicture.Visibility = picture is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Restarts the wait before an automatic save, when saving on its own is switched on.</summary>
    private void ScheduleAutoSave()
    {
        // Nothing to save, paused after a failure, or automatic saving switched off: the timer is
        // left as it is.
        if (_unsavedChanges <= 0 || _autoSavePaused || !EditorPreferences.Load().AutoSave) return;

        // Stop then Start restarts the full 1.2-second wait, so a burst of edits saves once, 1.2
        // seconds after the last of them.
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    private void AutoSaveNow()
    {
        _autoSaveTimer.Stop();
        // Checked again on the tick, because the count, the pause or the preference may have
        // changed during the wait.
        if (_unsavedChanges <= 0 || _autoSavePaused || !EditorPreferences.Load().AutoSave) return;

        // Not while an editor or a save is under way; try again shortly.
        if (_openEditor is not null || _settingsPanel.IsSaving || (!IsActive && OwnedWindows.Count > 0))
        {
            // The timer was stopped above, so restarting it retries after another full interval.
            // An inactive window that owns another window counts as busy.
            _autoSaveTimer.Start();
            return;
        }

        // A false return leaves the count and the edited marks in place, so the unsaved badge
        // stays correct.
        if (!_settingsPanel.Save())
        {
            // While paused, ScheduleAutoSave returns early, so later edits start no timer. Only
            // SaveFromPage clears the pause.
            _autoSavePaused = true;
            StatusText.Text = "Not saved automatically. Press Save when you are ready; saving on its own resumes after that.";
            return;
        }

        // The save wrote every pending change, so the count returns to zero and every rail entry
        // loses its edited mark.
        _unsavedChanges = 0;
        ClearEdited();
        RefreshUnsavedBadge();
        StatusText.Text = $"Saved automatically at {DateTime.Now:T}";
    }

    private void RefreshUnsavedBadge()
    {
        // The badge and the Save button are both driven by the same count.
        UnsavedBadge.Visibility = _unsavedChanges > 0 ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.IsEnabled = _unsavedChanges > 0;
        // The text is set even at zero; the badge is collapsed then, so it is not seen.
        UnsavedText.Text = _unsavedChanges == 1 ? "1 CHANGE UNSAVED" : $"{_unsavedChanges} CHANGES UNSAVED";
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e) => SaveFromPage();

    /// <summary>Saves the profile; a manual save also resumes saving on its own.</summary>
    private bool SaveFromPage()
    {
        // Stopped first, so a pending automatic save cannot fire right after this manual one.
        _autoSaveTimer.Stop();
        if (!_settingsPanel.Save()) return false;

        // Reached only after a successful save, which is what resumes automatic saving after a
        // failure.
        _autoSavePaused = false;
        _unsavedChanges = 0;
        ClearEdited();
        RefreshUnsavedBadge();
        _screensGallery.Refresh();
        return true;
    }

    public void ShowStatus(string text) => StatusText.Text = text;

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // A password is asked for only when the launcher lock covers profile management.
        // Cancelling the keyboard exports nothing and sets no status.
        var launcherLock = LauncherLock.Load();
        if (launcherLock.Protects(LauncherAction.ManageProfile))
        {
            var keyboard = new TouchKeyboardWindow("Enter the launcher password to export this profile", TouchKeyboardMode.Password) { Owner = this };
            if (keyboard.ShowDialog() != true) return;
            // A null keyboard result is checked as an empty password.
            if (!launcherLock.Verify(keyboard.Result ?? ""))
            {
                StatusText.Text = "Wrong launcher password. Nothing was exported.";
                return;
            }
        }

        // The export is made from the profile folder, so changes not yet saved would be missing
        // from the file.
        if (_unsavedChanges > 0)
        {
            var answer = MessageBox.Show(this,
                $"You have {_unsavedChanges} unsaved change(s) to '{_profile.Name}'.{Environment.NewLine}{Environment.NewLine}Only saved changes go into the exported file. Save them first?",
                "Export profile", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Cancel stops the export; No goes on and exports the last saved state.
            if (answer == MessageBoxResult.Cancel) return;
            if (answer == MessageBoxResult.Yes)
            {
                // A failed save ends the export, leaving the file and the count unchanged.
                if (!_settingsPanel.Save()) return;
                _unsavedChanges = 0;
                RefreshUnsavedBadge();
                _screensGallery.Refresh();
            }
        }

        // This dialog decides whether account credentials go into the package.
        var options = new ExportProfileWindow(_profile, _profile.Name) { Owner = this };
        if (options.ShowDialog() != true) return;

        // The default file name is the profile name turned into its folder name, with the
        // .vbprofile extension.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export profile",
            Filter = ProfilePackage.FileDialogFilter,
            DefaultExt = ".vbprofile",
            AddExtension = true,
            FileName = ProfileStorage.ToFolderName(_profile.Name) + ".vbprofile",
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // The returned package reports counts used only for the status line, including how
            // many credentials it carries.
            var package = ProfilePackage.Export(_profileDirectory, dialog.FileName, options.IncludeCredentials);
            StatusText.Text = $"Exported {package.ScreenCount} screen(s) and {package.FileCount} file(s) to {System.IO.Path.GetFileName(dialog.FileName)}."
                + (package.CarriesCredentials
                    ? $" It carries {package.IncludedCredentials.Count} of your account details. Treat the file as a live credential."
                    : " No account details are in it.");
        }
        catch (Exception ex)
        {
            // Any failure is shown in a message box and the status line is left unchanged.
            MessageBox.Show(this, "Could not export the profile: " + ex.Message, "Export profile");
        }
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        new HelpWindow(_profile) { Owner = this }.ShowDialog();
    }

    private void SwitchProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Yes saves first, No switches without saving, and Cancel or a failed save keeps this
        // window open.
        if (_unsavedChanges > 0)
        {
            var answer = MessageBox.Show(this,
                $"You have {_unsavedChanges} unsaved change(s) to '{_profile.Name}'.{Environment.NewLine}{Environment.NewLine}Save them before switching profile?",
                "Switch profile", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (answer == MessageBoxResult.Cancel) return;
            if (answer == MessageBoxResult.Yes && !_settingsPanel.Save()) return;
        }

        // Setting this first stops OnClosing from asking a second time about the same unsaved
        // changes.
        _closingConfirmed = true;
        new LauncherWindow().Show();
        Close();
    }

    /// <summary>Opens a screen in its editor: Custom Code pages in their own, every other screen in the screen editor.</summary>
    private void OpenScreenConfiguration(string screenId, bool flowTab = false)
    {
        // An unknown id gives null, which skips the Custom Code branch and goes to the screen
        // editor.
        var screen = _profile.FindScreen(screenId);
        if (screen?.CustomCode is not null)
        {
            var codeEditor = new CustomCodeEditorWindow(_profile, _profileDirectory, screen) { Owner = this };
            codeEditor.ShowDialog();
            // CountChanges ignores zero, so an editor closed without edits leaves the count and
            // the rail as they were.
            CountChanges(codeEditor.EditCount);
            if (codeEditor.EditCount > 0) MarkEdited("Screens");
            _screensGallery.Refresh();
            StatusText.Text = codeEditor.EditCount > 0
                ? "The page is saved. Press Save to keep where it goes next."
                : "Back from the Custom Code editor.";
            return;
        }

        // One screen editor at a time; asking again moves the open one to the screen.
        if (_openEditor is { IsLoaded: true } open)
        {
            // The open editor switches to the requested screen and comes to the front instead of a
            // second one opening.
            open.SelectScreenById(screenId);
            open.Activate();
            return;
        }

        var editor = new ProfileEditorWindow { Owner = this };
        // Set for exactly as long as the modal editor is open. AutoSaveNow postpones while it is
        // set, so no save runs under the editor.
        _openEditor = editor;
        // The flow tab is requested before the profile is loaded, with the same screen id.
        if (flowTab) editor.OpenOnFlowTab(screenId);
        editor.LoadProfile(_profile, _profileDirectory, screenId);
        editor.ShowDialog();
        _openEditor = null;

        CountChanges(editor.EditCount);
        if (editor.EditCount > 0) MarkEdited("Screens");
        _screensGallery.Refresh();
        // The message depends on the automatic-save preference, which decides whether the editor's
        // edits are already saved.
        StatusText.Text = EditorPreferences.Load().AutoSave
            ? "Back from the screen editor. Its edits are saved."
            : "Back from the screen editor. Press Save to keep any edits.";
    }

    private void RunBoothButton_Click(object sender, RoutedEventArgs e)
    {
        // The live camera is closed before saving and before the booth or demo starts.
        _settingsPanel.CloseLiveCamera();
        // A failed save stops the run, leaving the unsaved count as it was.
        if (!_settingsPanel.Save()) return;
        // The save has succeeded, so the count is cleared, whether or not pre-flight lets the
        // booth open.
        _unsavedChanges = 0;
        RefreshUnsavedBadge();

        // An iOS profile runs as a demo beside the editor, which stays open.
        if (_profile.IsIos)
        {
            // The demo opens beside the Studio. A failure is logged and shown, and the Studio
            // stays open in both cases.
            try
            {
                MainWindow.Demo(_profileDirectory).Show();
            }
            catch (Exception ex)
            {
                App.LogHandled(ex, "Run demo");
                MessageBox.Show(this, "The demo could not start: " + ex.Message, "Run demo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        // Pre-flight can refuse to open the booth; the Studio then stays open with its changes
        // already saved.
        if (!ConfirmedReadyToOpen()) return;

        MainWindow booth;
        try
        {
            // Built inside try so that a constructor failure leaves the Studio open instead of
            // closing it with no booth shown.
            booth = new MainWindow(_profileDirectory);
        }
        catch (Exception ex)
        {
            App.LogHandled(ex, "Run Booth");
            MessageBox.Show(this, "The booth could not start: " + ex.Message, "Could not start the booth", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The booth window is shown before the Studio closes.
        booth.Show();
        Close();
    }

    private bool ConfirmedReadyToOpen() => PreflightRunner.ConfirmedReadyToOpen(_profile, this);

    private void RunPreflightOnly()
    {
        // No findings means only a status line; otherwise the findings open in their own dialog.
        var findings = PreflightRunner.Findings(_profile);
        if (findings.Count == 0)
        {
            StatusText.Text = "Pre-flight passed. The booth is ready to open.";
            return;
        }

        new PreflightWindow(findings) { Owner = this }.ShowDialog();
    }
}
