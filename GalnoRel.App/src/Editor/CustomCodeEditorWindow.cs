/*
 * Edits the web page shown by one custom-code screen of a profile, along with where that screen
 * goes next, and previews the page in a restricted WebView2. The page text comes from the
 * profile's page file, or from the embedded starter page when no file exists. Apply writes the
 * page and the flow settings into the Screen, and the caller reads DialogResult and EditCount.
 * TryItAsync copies the profile's code folder plus the unsaved editor text into a per-window temp
 * folder, which LockDown's request handler serves under CustomCodeHost.Origin. Commands the page
 * sends come back as web messages into the on-screen log, and closing the window disposes the
 * preview and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GalnoRel.App.Kiosk;
using GalnoRel.Core.CustomCode;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// Screens : Custom web page form. Paste (or generate) a web page for one screen of a custom-flow
/// profile, set where it goes next, and try it in a preview driven by the same commands it will get
/// on the booth. Remote web pages are never the answer; a page is a file in the profile's code folder.
/// </summary>
public sealed class CustomCodeEditorWindow : Window
{
    private readonly Profile _profile;
    private readonly string _profileDirectory;
    private readonly Screen _screen;
    private readonly string _pagePath;
    /// <summary>
    /// Baseline text from when the window opened, used by Closing and Apply to detect edits; when
    /// no file existed it is the sample page, so Apply also checks that the file exists.
    /// </summary>
    private readonly string _savedCode;
    private readonly TextBox _code = new() { AcceptsReturn = true, AcceptsTab = true, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12.5, Height = 340, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.NoWrap };
    private readonly ComboBox _next = new() { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _idleTarget = new() { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _idleSeconds = new() { Width = 70, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Border _previewHost = new() { Background = Brushes.Black, CornerRadius = new CornerRadius(8) };
    /// <summary>
    /// Preview log, fed by boothLog web messages from the page and by blocked requests; cleared on
    /// each try.
    /// </summary>
    private readonly ObservableCollection<string> _log = [];
    /// <summary>
    /// Created lazily by the first TryItAsync and set back to null when starting fails, so the next
    /// try builds a fresh one.
    /// </summary>
    private WebView2? _preview;
    /// <summary>
    /// Temp folder picked once per window and reused by every try; Closed deletes it.
    /// </summary>
    private string? _previewFolder;
    /// <summary>
    /// Fingerprint taken when the instructions were copied; Apply stores it on the screen only when
    /// the dialog is accepted.
    /// </summary>
    private string? _copiedFingerprint;

    /// <summary>
    /// Counts the distinct changes Apply made: the page write, the flow settings and the
    /// fingerprint add one each, so 0 means nothing changed.
    /// </summary>
    public int EditCount { get; private set; }

    public CustomCodeEditorWindow(Profile profile, string profileDirectory, Screen screen)
    {
        _profile = profile;
        _profileDirectory = profileDirectory;
        _screen = screen;
        // Assigns a page spec to the screen if it has none, even if the dialog is later cancelled;
        // a screen with id s3 gets code/s3.html.
        var spec = screen.CustomCode ??= new CustomCodePage { File = $"code/{screen.Id}.html" };
        _pagePath = Path.Combine(profileDirectory, spec.File);
        // A missing file makes the sample both the editor text and the baseline, so an untouched
        // sample does not trigger the close prompt.
        _savedCode = File.Exists(_pagePath) ? File.ReadAllText(_pagePath) : SamplePage();
        _code.Text = _savedCode;

        Title = $"Custom Code · {(string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name)}";
        Width = 1400;
        Height = 900;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Brush.Background");

        var form = new StackPanel { Margin = new Thickness(20, 16, 12, 16) };
        form.Children.Add(Header());
        // Only a warning; the form works the same whether or not the setting is on.
        if (!ExperimentalSettings.Load(null).CustomCode)
            form.Children.Add(Warning("Custom Code is off on this PC. Turn it on under This PC > Experimental, or the booth walks past this screen."));
        form.Children.Add(InstructionsCard());
        form.Children.Add(PageCard());
        form.Children.Add(FlowCard());

        var done = new Button { Content = "Done", MinWidth = 110, Margin = new Thickness(0, 0, 10, 0) };
        done.SetResourceReference(StyleProperty, "Button.Primary");
        // DialogResult is set only when Apply succeeds, so a bad time value or a failed save keeps
        // the window open.
        done.Click += (_, _) => { if (Apply()) DialogResult = true; };
        var cancel = new Button { Content = "Cancel", MinWidth = 90, IsCancel = true };
        form.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), Children = { done, cancel } });

        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(560) });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        layout.Children.Add(left);
        var preview = PreviewPanel();
        Grid.SetColumn(preview, 1);
        layout.Children.Add(preview);
        Content = layout;

        // The preview loads as soon as the window appears, showing the saved page or the sample.
        Loaded += async (_, _) => await TryItAsync();
        Closing += (_, e) =>
        {
            // Asks only when the dialog was not accepted and the text differs from the baseline;
            // answering No cancels the close. Done sets DialogResult before closing, so saving
            // never prompts.
            if (DialogResult != true && _code.Text != _savedCode && MessageBox.Show(this, "Close without keeping the page you changed?", "Custom Code", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                e.Cancel = true;
        };
        Closed += (_, _) =>
        {
            // The WebView is disposed before its folder is deleted; IO and access errors are
            // swallowed so that closing always completes.
            _preview?.Dispose();
            try { if (_previewFolder != null) Directory.Delete(_previewFolder, true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }

    private UIElement Header()
    {
        var badge = new Border { Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        badge.SetResourceReference(StyleProperty, "Badge.Warning");
        var label = Styled(new TextBlock { Text = "EXPERIMENTAL" }, "Text.Badge");
        label.SetResourceReference(TextBlock.ForegroundProperty, "Brush.WarningText");
        badge.Child = label;
        return new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Children = { Styled(new TextBlock { Text = "Custom Code screen" }, "Text.PageTitle"), badge } },
                Styled(new TextBlock { Text = "This screen shows a web page. Get one from ChatGPT or Claude in three steps, or write it yourself." }, "Text.PageSubtitle")
            }
        };
    }

    private UIElement InstructionsCard()
    {
        // Built once when the window opens, so the copied text reflects the profile as it was at
        // that moment.
        var prompt = CustomCodePrompt.Build(_profile);
        var copy = new Button { Content = "Copy instructions", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 6, 16, 6) };
        copy.SetResourceReference(StyleProperty, "Button.Primary");
        var copied = Styled(new TextBlock { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }, "Text.Hint");
        var stale = CustomCodePrompt.IsStale(_profile, _screen)
            ? Warning("This booth's designs, filters, AI looks or prices changed since you last copied these. Copy them again and paste them into the same chat, so the page uses the new ids.")
            : null;
        copy.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(prompt);
                // Recorded now; kept only if the page is saved, so copying and then cancelling
                // the dialog still asks again next time.
                _copiedFingerprint = CustomCodePrompt.Fingerprint(_profile);
                // After a copy, the stale warning no longer applies to this session, so it is
                // hidden.
                if (stale != null) stale.Visibility = Visibility.Collapsed;
                copied.Text = "Copied. Paste them into ChatGPT or Claude, then describe the screen you want.";
            }
            catch (Exception exception) { copied.Text = "Couldn't copy: " + exception.Message; }
        };
        var preview = new TextBox { Text = prompt, IsReadOnly = true, Height = 220, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = _code.FontFamily, FontSize = 12 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Children = { copy, copied } };
        var showPrompt = new Expander { Header = "Show them", Margin = new Thickness(0, 10, 0, 0), Content = preview };
        // The stale warning is part of the card only when IsStale reported a change.
        return stale is null
            ? Card("1. Copy the instructions", "They list this booth's real strip designs, filters, AI looks, prices and screens, and every command a page can use. They update by themselves; Studio tells you when they changed since you copied them.", row, showPrompt)
            : Card("1. Copy the instructions", "They list this booth's real strip designs, filters, AI looks, prices and screens, and every command a page can use. They update by themselves; Studio tells you when they changed since you copied them.", stale, row, showPrompt);
    }

    private UIElement PageCard()
    {
        var tryIt = new Button { Content = "Try it", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(16, 6, 16, 6) };
        tryIt.SetResourceReference(StyleProperty, "Button.Primary");
        tryIt.Click += async (_, _) => await TryItAsync();
        var load = new Button { Content = "Load file…", Margin = new Thickness(0, 0, 8, 0) };
        load.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose the page", Filter = "Web pages|*.html;*.htm|All files|*.*" };
            // Only replaces the editor text; nothing is written until Done.
            if (dialog.ShowDialog(this) == true) _code.Text = File.ReadAllText(dialog.FileName);
        };
        var sample = new Button { Content = "Start from the sample" };
        sample.Click += (_, _) => { if (MessageBox.Show(this, "Replace the page with the sample page?", "Custom Code", MessageBoxButton.YesNo) == MessageBoxResult.Yes) _code.Text = SamplePage(); };
        return Card("2. Paste the page", "Paste the whole page the AI gives you (it starts with <!doctype html>), then press Try it. Pictures it uses go in the profile's code folder.", _code, new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), Children = { tryIt, load, sample } });
    }

    private UIElement FlowCard()
    {
        // An empty Tag stands for the start screen in both lists; Apply keeps it as "" for
        // NextScreenId but turns it into null for the idle target.
        _next.Items.Add(new ComboBoxItem { Content = "The start screen", Tag = "" });
        _idleTarget.Items.Add(new ComboBoxItem { Content = "The start screen", Tag = "" });
        // Hidden screens, second-screen screens and this screen itself are not offered as targets.
        foreach (var other in _profile.Screens.Where(s => !s.Hidden && !s.SecondScreen && s.Id != _screen.Id))
        {
            var label = string.IsNullOrWhiteSpace(other.Name) ? other.Id : other.Name;
            _next.Items.Add(new ComboBoxItem { Content = label, Tag = other.Id });
            _idleTarget.Items.Add(new ComboBoxItem { Content = label, Tag = other.Id });
        }
        // If the saved target is not in the list, for example a screen that is now hidden, the
        // first item (start screen) is selected instead.
        Select(_next, _screen.CustomCode!.NextScreenId);
        Select(_idleTarget, _screen.IdleTimeoutScreenId ?? "");
        // A screen with no idle timeout shows 90 seconds, and Done saves whatever is in the box.
        _idleSeconds.Text = (_screen.IdleTimeoutSeconds ?? 90).ToString();
        return Card("3. Where it goes next", null,
            Label("When the page says it's done (booth.next())"), _next,
            Label("If nobody touches it for this many seconds, or the page breaks, go to"),
            new StackPanel { Orientation = Orientation.Horizontal, Children = { _idleSeconds, new TextBlock { Text = "seconds, then", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) }, _idleTarget } });
    }

    private static void Select(ComboBox combo, string id)
    {
        // Items are compared by their string Tag, and Items[0] is the fallback, so the
        // start-screen item must stay first.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == id) ?? combo.Items[0];
    }

    private bool Apply()
    {
        // Validation runs before anything is written: " 120 " passes after trimming, while "5" or
        // "abc" shows the message and leaves the screen unchanged.
        if (!int.TryParse(_idleSeconds.Text.Trim(), out int seconds) || seconds is < 10 or > 3600)
        {
            MessageBox.Show(this, "The time with nobody touching it has to be between 10 and 3600 seconds.", "Custom Code");
            return false;
        }
        try
        {
            // Writes only when the text changed or no file exists yet, so accepting an untouched
            // existing page adds no edit.
            if (_code.Text != _savedCode || !File.Exists(_pagePath))
            {
                // Creates the folder, such as code, in case the profile does not have it yet.
                Directory.CreateDirectory(Path.GetDirectoryName(_pagePath)!);
                File.WriteAllText(_pagePath, _code.Text);
                EditCount++;
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "The page couldn't be saved: " + exception.Message, "Custom Code");
            return false;
        }
        var next = (string)((ComboBoxItem)_next.SelectedItem).Tag;
        var idle = (string)((ComboBoxItem)_idleTarget.SelectedItem).Tag;
        // The idle target is stored as null for the start screen.
        var idleScreen = idle.Length == 0 ? null : idle;
        // All three values are compared first so EditCount rises only on a real change; the
        // seconds value is always valid here.
        if (_screen.CustomCode!.NextScreenId != next || _screen.IdleTimeoutSeconds != seconds || _screen.IdleTimeoutScreenId != idleScreen)
        {
            _screen.CustomCode.NextScreenId = next;
            _screen.IdleTimeoutSeconds = seconds;
            _screen.IdleTimeoutScreenId = idleScreen;
            EditCount++;
        }
        // Recording the fingerprint here, and not in the copy handler, means that copying and then
        // cancelling still shows the stale warning next time.
        if (_copiedFingerprint != null && _screen.CustomCode!.CopiedFingerprint != _copiedFingerprint)
        {
            _screen.CustomCode.CopiedFingerprint = _copiedFingerprint;
            EditCount++;
        }
        return true;
    }

    private UIElement PreviewPanel()
    {
        var log = new ListBox { ItemsSource = _log, Height = 170, FontFamily = _code.FontFamily, FontSize = 12, Margin = new Thickness(0, 10, 0, 0) };
        // Keeps the newest log line in view; the count check skips the Clear that empties the
        // list.
        _log.CollectionChanged += (_, _) => { if (_log.Count > 0) log.ScrollIntoView(_log[^1]); };
        var panel = new DockPanel { Margin = new Thickness(12, 16, 20, 16) };
        var heading = new StackPanel { Children = { Styled(new TextBlock { Text = "Try it" }, "Text.SectionHeader"), Styled(new TextBlock { Text = "A pretend booth with this profile's designs and filters. Nothing is printed, charged or sent. Tap through it like a guest; every command the page sends shows below." }, "Text.SectionSubtitle") } };
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(log, Dock.Bottom);
        panel.Children.Add(heading);
        panel.Children.Add(log);
        // Added last, so the DockPanel gives the preview host all the space between the heading
        // and the log.
        panel.Children.Add(_previewHost);
        return panel;
    }

    private async Task TryItAsync()
    {
        _log.Clear();
        try
        {
            if (_preview == null)
            {
                // The environment is created only on the first try, with its user data folder
                // under LocalApplicationData.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "webview2-studio"));
                _preview = new WebView2();
                _previewHost.Child = _preview;
                await _preview.EnsureCoreWebView2Async(environment);
                // Restrictions and the injected script must be in place before the first Navigate
                // below.
                LockDown(_preview.CoreWebView2);
            }
            // A GUID folder name keeps separate windows from sharing a preview folder.
            var preview = _previewFolder ??= Path.Combine(Path.GetTempPath(), "GalnoRel", "custom-code-preview", Guid.NewGuid().ToString("N"));
            // Wiping the folder first drops files that were removed from the code folder since the
            // last try.
            if (Directory.Exists(preview)) Directory.Delete(preview, true);
            var codeFolder = Path.Combine(_profileDirectory, "code");
            if (Directory.Exists(codeFolder)) CopyFolder(codeFolder, preview);
            // Needed when the profile has no code folder, since then nothing was copied.
            Directory.CreateDirectory(preview);
            var file = _screen.CustomCode!.File.Replace('\\', '/');
            // Gives the path relative to the code folder: "code/pages/a.html" becomes
            // "pages/a.html", while any other path keeps only its file name, so "other\\x.html"
            // becomes "x.html".
            file = file.StartsWith("code/", StringComparison.OrdinalIgnoreCase) ? file[5..] : Path.GetFileName(file);
            var pagePath = Path.Combine(preview, file);
            Directory.CreateDirectory(Path.GetDirectoryName(pagePath)!);
            // Previews the editor text, not the saved file, so unsaved edits can be tried.
            File.WriteAllText(pagePath, _code.Text);
            // Each path segment is escaped on its own so the slashes survive, and the tick count
            // gives every try a distinct URL.
            _preview.CoreWebView2.Navigate(CustomCodeHost.Origin + string.Join('/', file.Split('/').Select(Uri.EscapeDataString)) + "?t=" + Environment.TickCount64);
        }
        catch (Exception exception)
        {
            // A failure replaces the WebView with the message, and resetting _preview makes the
            // next try start over.
            _previewHost.Child = Styled(new TextBlock { Text = "The preview couldn't start: " + exception.Message + "\n\nIt needs the Microsoft Edge WebView2 runtime, which Windows 10 and 11 normally have.", Foreground = Brushes.White, Margin = new Thickness(20) }, "Text.Hint");
            _preview = null;
        }
    }

    private void LockDown(CoreWebView2 core)
    {
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // Pop-ups, permission prompts, downloads and navigation away from the host origin (other
        // than about:blank) are all refused.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(CustomCodeHost.Origin, StringComparison.OrdinalIgnoreCase) && e.Uri != "about:blank") e.Cancel = true; };
        // Routes every request of every kind through the handler below, so none reaches the
        // network unchecked.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            var uri = e.Request.Uri;
            // Host-origin requests are answered from the preview folder and the profile's media
            // folder.
            if (uri.StartsWith(CustomCodeHost.Origin, StringComparison.OrdinalIgnoreCase))
                e.Response = CustomCodeHost.Serve(core.Environment, uri, _previewFolder, Path.Combine(_profileDirectory, "media"));
            else if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
                { }
            else
            {
                e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
                // Blocked requests are logged so the page author can see what the booth would
                // refuse.
                Dispatcher.BeginInvoke(() => _log.Add($"blocked  {uri}  (the booth only allows files in the code folder)"));
            }
        };
        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                // Messages without a boothLog property, and text that is not valid JSON, are
                // ignored.
                using var document = JsonDocument.Parse(e.WebMessageAsJson);
                if (!document.RootElement.TryGetProperty("boothLog", out var entry)) return;
                // String fields are taken as text and other kinds as raw JSON, and a missing field
                // gives ""; args {"id":"a"} stays as its raw JSON.
                string Field(string name) => entry.TryGetProperty(name, out var value) ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText() : "";
                var args = Field("args");
                // Empty arguments are dropped, so cmd next with args {} logs as booth.next(), and
                // TrimEnd removes the trailing spaces left by an empty outcome or detail.
                _log.Add($"{Field("time")}  booth.{Field("cmd")}({(args is "" or "null" or "{}" ? "" : args)})  {Field("outcome")}  {Field("detail")}".TrimEnd());
            }
            catch (JsonException) { }
        };

        // Serialized into window.__vbPretendInfo so that the page running in the preview sees this
        // profile's real ids and names.
        var info = new
        {
            apiVersion = 1,
            boothName = _profile.Name,
            screen = new { width = _profile.Display.ResolutionWidth, height = _profile.Display.ResolutionHeight },
            photoCount = _profile.Session.PhotoCount,
            designs = _profile.StripDesigns.Select(d => new { id = d.Key, name = d.Key, colors = new[] { d.Value.BackgroundColor, "#101828" } }),
            filters = CustomCodeBridge.FilterIds(_profile).Select(id =>
            {
                // The original filter shows as "Original"; any other filter takes its name from
                // the profile's Filters map.
                var name = Profile.IsOriginalFilter(id) ? "Original" : _profile.Filters[id];
                return new { id, name, css = PreviewCss(name) };
            }),
            aiLooks = CustomCodeBridge.AiLooks(_profile).Select(l => new { id = l.Id, name = l.Name }),
            media = CustomCodeBridge.Media(_profile),
            prices = _profile.PaymentOptions.CustomPrices.Where(p => p.Amount > 0).Select(p => new { id = p.Id, name = p.Name, amount = p.Amount }),
            screens = CustomCodeBridge.ScreenNames(_profile),
            values = new Dictionary<string, string>()
        };
        string api;
        using (var reader = new StreamReader(CustomCodeHost.Resource("CustomCode.booth-api.js")))
            api = reader.ReadToEnd();
        // Runs before the page's own scripts on every document: it sets the pretend flags and
        // info, then forwards uncaught errors as ERROR log entries, then loads the booth API,
        // which comes last so the info already exists.
        _ = core.AddScriptToExecuteOnDocumentCreatedAsync("window.__vbPretend = true; window.__vbPretendInfo = " + JsonSerializer.Serialize(info) + ";\n" +
            "window.addEventListener('error', function (e) { window.chrome.webview.postMessage({ boothLog: { time: new Date().toLocaleTimeString(), cmd: 'page', outcome: 'ERROR', detail: e.message } }); });\n" +
            api);
    }

    /// <summary>
    /// Rough look of a filter for the preview only.
    /// </summary>
    private static string PreviewCss(string name)
    {
        // Matches lowercase substrings, and the first matching group wins, so "Warm Mono" gets the
        // grayscale look; a name that matches nothing returns "none".
        var lower = name.ToLowerInvariant();
        if (lower.Contains("black") || lower.Contains("b&w") || lower.Contains("mono") || lower.Contains("gray") || lower.Contains("grey")) return "grayscale(1) contrast(1.1)";
        if (lower.Contains("sepia") || lower.Contains("vintage") || lower.Contains("warm")) return "sepia(.4) saturate(1.2)";
        if (lower.Contains("vivid") || lower.Contains("pop")) return "saturate(1.6) contrast(1.05)";
        return "none";
    }

    private static string SamplePage()
    {
        // Embedded starter page, used both for a new screen and for the sample button.
        using var reader = new StreamReader(CustomCodeHost.Resource("CustomCode.starter-page.html"));
        return reader.ReadToEnd();
    }

    private static void CopyFolder(string from, string to)
    {
        // Copies recursively and overwrites files already in the target.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (var directory in Directory.GetDirectories(from))
            CopyFolder(directory, Path.Combine(to, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Body elements are stacked in the order given, under the title and the optional subtitle.
    /// </summary>
    private static Border Card(string title, string? subtitle, params UIElement[] body)
    {
        var stack = new StackPanel();
        stack.Children.Add(Styled(new TextBlock { Text = title }, "Text.SectionHeader"));
        if (subtitle != null) stack.Children.Add(Styled(new TextBlock { Text = subtitle }, "Text.SectionSubtitle"));
        foreach (var element in body) stack.Children.Add(element);
        var card = new Border { Child = stack };
        card.SetResourceReference(StyleProperty, "Card");
        return card;
    }

    private static Border Warning(string text)
    {
        var border = new Border { Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 0, 0, 12) };
        border.SetResourceReference(StyleProperty, "Badge.Warning");
        var label = Styled(new TextBlock { Text = text, FontSize = 12.5 }, "Text.Badge");
        label.SetResourceReference(TextBlock.ForegroundProperty, "Brush.WarningText");
        border.Child = label;
        return border;
    }

    private static TextBlock Label(string text) => Styled(new TextBlock { Text = text }, "Text.FieldLabel");

    /// <summary>
    /// Applies a style from the resources and turns on wrapping for TextBlocks, since the card text
    /// is longer than one line.
    /// </summary>
    private static T Styled<T>(T element, string style) where T : FrameworkElement
    {
        element.SetResourceReference(StyleProperty, style);
        if (element is TextBlock block) block.TextWrapping = TextWrapping.Wrap;
        return element;
    }
}
