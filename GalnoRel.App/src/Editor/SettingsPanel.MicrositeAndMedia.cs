/*
 * Builds the live microsite preview and the media library card of the settings panel. The preview
 * first tries a real WebView2 phone. ShowRealPhone creates the control once, starts
 * StartPhoneAsync, and restarts a 300 ms timer on each call, so a burst of edits ends in a single
 * ReloadPhone. ReloadPhone saves the scroll position, rewrites the page into a temp folder served
 * under a virtual host, and navigates to it. If WebView2 setup throws, the phone state is cleared
 * and RedrawMicrositePreview draws a WPF sketch inside the same PhoneFrame bezel. The media tiles
 * and picture fields edit the profile directly, raise ProfileEdited, and rebuild the view through
 * RefreshCurrentCategory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GalnoRel.App.Kiosk;
using GalnoRel.App.Studio;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using QRCoder;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Delivery;
using GalnoRel.Payment;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel : UserControl
{
    // The lightweight sketch, used when the WebView2 runtime is missing.
    private void RedrawMicrositePreview()
    {
        // ShowRealPhone is called on every redraw, and each call also restarts the reload timer,
        // so this redraw is what drives phone reloads; the sketch below is built only when it
        // returns false.
        if (_livePreview is null || ShowRealPhone()) return;
        var m = _profile.Microsite;
        var ink = BrushFrom(m.TextColor, "#17202a");
        var accent = BrushFrom(m.AccentColor, "#1f9fca");
        var cardBrush = BrushFrom(m.CardColor, "#ffffff");
        // The gallery: the strip beside the photos and the animation.
        FrameworkElement Photos(bool strip, bool photos, bool animation)
        {
            // Lays the strip tile to the left of a column of photo and GIF tiles; the column gets
            // an 8 px left gap only when a strip precedes it. With strip only, the row holds one
            // 46×138 tile and the empty column is not added; with all three flags off, a hint text
            // replaces the empty row.
            var stack = new StackPanel();
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            if (strip) row.Children.Add(Tile(46, 138, "strip"));
            var grid = new StackPanel { Margin = new Thickness(strip ? 8 : 0, 0, 0, 0) };
            if (photos)
            {
                grid.Children.Add(Tile(96, 64, "photo"));
                grid.Children.Add(Tile(96, 64, "photo"));
            }
            if (animation) grid.Children.Add(Tile(96, 64, "GIF"));
            if (grid.Children.Count > 0) row.Children.Add(grid);
            if (row.Children.Count == 0)
                row.Children.Add(new TextBlock { Text = "Nothing checked under Photos", FontSize = 9.5,
                    Foreground = ink, Opacity = 0.6 });
            stack.Children.Add(row);
            return stack;
        }
        // Tiles carry a 6 px bottom margin so tiles in the column stack with a gap.
        Border Tile(double w, double h, string label)
        {
            return new Border { Width = w, Height = h, Background = cardBrush,
                BorderBrush = ink, BorderThickness = new Thickness(0.5), Opacity = 0.9,
                CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 0, 6),
                Child = new TextBlock { Text = label, FontSize = 8.5, Foreground = ink, Opacity = 0.6,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        }
        var page = new StackPanel { Margin = new Thickness(14, 18, 14, 18) };
        // The built-in layout ignores the Show* flags and always draws all three gallery parts
        // under the profile name.
        if (!m.UseCustom)
        {
            page.Children.Add(new TextBlock { Text = _profile.Name, FontSize = 15,
                FontWeight = FontWeights.SemiBold, Foreground = ink,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) });
            page.Children.Add(Photos(true, true, true));
            page.Children.Add(new TextBlock { Text = "The built-in gallery: the strip, the photos, Download and Share.",
                FontSize = 9.5, Foreground = ink, Opacity = 0.7, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 0) });
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(m.LogoUrl))
                page.Children.Add(new Border { Width = 70, Height = 32, Background = cardBrush,
                    CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new TextBlock { Text = "logo", FontSize = 9, Foreground = ink,
                        Opacity = 0.6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
            // Records whether a "gallery" block placed the photos; if none did, they are appended
            // after all the blocks, so the custom page shows them at least once.
            bool photosPlaced = false;
            // A Kind not matched by any case draws nothing.
            foreach (var block in m.Blocks)
            switch (block.Kind)
            {
                case "heading":
                    page.Children.Add(StyledInlines.SetStyled(new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold,
                        Foreground = ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) }, block.Text));
                    break;
                case "text":
                    page.Children.Add(StyledInlines.SetStyled(new TextBlock { FontSize = 10, Foreground = ink,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) }, block.Text));
                    break;
                case "button":
                    // A primary button is filled with the accent colour and has white text; any
                    // other button is transparent with accent-coloured text.
                    page.Children.Add(new Border { Background = block.Primary ? accent : Brushes.Transparent,
                        CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 6, 14, 6),
                        Margin = new Thickness(0, 2, 0, 10), HorizontalAlignment = HorizontalAlignment.Center,
                        Child = StyledInlines.SetStyled(new TextBlock { FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                            Foreground = block.Primary ? Brushes.White : accent }, block.Text) });
                    break;
                case "image":
                    page.Children.Add(new Border { Height = 70, Background = cardBrush,
                        CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 10),
                        Child = new TextBlock { Text = "image", FontSize = 9, Foreground = ink, Opacity = 0.6,
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
                    break;
                case "divider":
                    page.Children.Add(new Border { Height = 1, Background = ink, Opacity = 0.2,
                        Margin = new Thickness(0, 4, 0, 12) });
                    break;
                case "gallery":
                    page.Children.Add(Photos(m.ShowStrip, m.ShowPhotos, m.ShowAnimation));
                    photosPlaced = true;
                    break;
            }
            if (!photosPlaced) page.Children.Add(Photos(m.ShowStrip, m.ShowPhotos, m.ShowAnimation));
            // The action row appears only when Download or Share is allowed. Download carries a 6
            // px right margin to keep it apart from Share.
            if (m.AllowDownload || m.AllowShare)
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
                if (m.AllowDownload)
                    actions.Children.Add(new Border { Background = accent, CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 0),
                        Child = new TextBlock { Text = "Download all", FontSize = 9.5,
                            Foreground = Brushes.White, FontWeight = FontWeights.SemiBold } });
                if (m.AllowShare)
                    actions.Children.Add(new Border { BorderBrush = accent, BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 5, 12, 5),
                        Child = new TextBlock { Text = "Share", FontSize = 9.5, Foreground = accent,
                            FontWeight = FontWeights.SemiBold } });
                page.Children.Add(actions);
            }
        }
        var outer = new Grid();
        // Layers are stacked in a Grid: the background colour first. When a background image URL
        // is set, a black gradient at alpha 48 to 16 (angle 90) is drawn over it, and the image
        // itself is not loaded.
        outer.Children.Add(new Border { Background = BrushFrom(m.BackgroundColor, "#f4f6f8") });
        if (!string.IsNullOrWhiteSpace(m.BackgroundImageUrl))
            outer.Children.Add(new Border { Background = new LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(48, 0, 0, 0), System.Windows.Media.Color.FromArgb(16, 0, 0, 0), 90) });
        // The vertical scroll bar is hidden so the page scrolls like a phone screen; horizontal
        // scrolling is disabled so text wraps to the screen width.
        outer.Children.Add(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        _livePreview.Content = PhoneFrame(outer);
    }

    /// Where the open page is written for the phone to load.
    private static string PhoneFolder =>
        Path.Combine(Path.GetTempPath(), "galnorel-microsite-phone");

    /// The customer's screen behind a bezel, however the screen was drawn.
    private static Border PhoneFrame(UIElement screen)
    {
        // A 250×480 bezel with 8 px padding leaves a 234×464 screen (250−16, 480−16). The clip
        // uses exactly that rectangle with radius 20, so content is cut to the rounded corners.
        var bezel = new Border { Width = 250, Height = 480, Background = Brushes.Black,
            CornerRadius = new CornerRadius(26), Padding = new Thickness(8) };
        bezel.Child = new Border { CornerRadius = new CornerRadius(20), Child = screen,
            Background = Brushes.White, Clip = new RectangleGeometry(new Rect(0, 0, 234, 464), 20, 20) };
        return bezel;
    }

    /// The real microsite in the Live preview, in WebView2. False where the runtime is
    /// missing, for the sketch.
    private bool ShowRealPhone()
    {
        // After a failed start sets _phoneUnavailable, every later call returns false and the
        // sketch is drawn.
        if (_phoneUnavailable || _livePreview is null) return false;
        // The control and its frame are built once. StartPhoneAsync is not awaited; failures are
        // handled inside it.
        if (_phoneView is null)
        {
            _phoneView = new Microsoft.Web.WebView2.Wpf.WebView2CompositionControl
            {
                DefaultBackgroundColor = System.Drawing.Color.White,
            };
            _phoneFrame = PhoneFrame(_phoneView);
            _ = StartPhoneAsync(_phoneView);
        }
        // Puts the phone frame back if the sketch or other content replaced it, and leaves it
        // alone when it is already shown.
        if (!ReferenceEquals(_livePreview.Content, _phoneFrame)) _livePreview.Content = _phoneFrame;
        // The timer is created once on this Dispatcher at Background priority. Its tick stops the
        // timer before reloading, so each burst of calls produces one reload.
        _phoneReload ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(300),
            System.Windows.Threading.DispatcherPriority.Background, (_, _) => { _phoneReload!.Stop(); ReloadPhone(); },
            Dispatcher);
        _phoneReload.Stop();  // typing keeps the run going: one reload when it stops
        _phoneReload.Start();
        return true;
    }

    private async Task StartPhoneAsync(Microsoft.Web.WebView2.Wpf.WebView2CompositionControl view)
    {
        try
        {
            // Uses its own user data folder under LocalApplicationData.
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalnoRel", "webview2-studio"));
            await view.EnsureCoreWebView2Async(env);
            // If the control was dropped or replaced while the awaits ran, setup is abandoned for
            // this one.
            if (!ReferenceEquals(view, _phoneView)) return;
            var core = view.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            Directory.CreateDirectory(PhoneFolder);
            // Serves PhoneFolder under PhoneHost. With access kind Deny, pages from other origins
            // cannot load files from this host.
            core.SetVirtualHostNameToFolderMapping(PhoneHost, PhoneFolder,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Deny);
            core.NavigationStarting += (_, e) =>
            {
                // Cancels any navigation outside PhoneOrigin, so links on the page cannot take the
                // preview elsewhere. The next line suppresses new windows for the same reason.
                if (!e.Uri.StartsWith(PhoneOrigin, StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
            };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            // Keep the reader where they were: every reload is a reload (JS runs, fonts fetch),
            // and a preview that jumps back to the top on each one is unusable.
            core.NavigationCompleted += async (_, _) =>
            {
                // The stored position is formatted with the invariant culture so the script always
                // gets a '.' decimal point; a position of 0 needs no script.
                if (_phoneScroll > 0)
                    await core.ExecuteScriptAsync("scrollTo(0," +
                        _phoneScroll.ToString(CultureInfo.InvariantCulture) + ")");
            };
            // Registered before the first navigation, so every loaded document gets a style that
            // hides WebKit scroll bars once its DOM is ready.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "addEventListener('DOMContentLoaded',()=>{const s=document.createElement('style');" +
                "s.textContent='::-webkit-scrollbar{display:none}';document.head.appendChild(s);});");
            view.ZoomFactor = PhoneZoom;
            // The first render happens here, because ReloadPhone calls made before the core
            // existed returned without doing anything.
            ReloadPhone();
        }
        catch (Exception)
        {
            // Clearing the view and frame makes ShowRealPhone return false, so the redraw below
            // draws the sketch into _livePreview.
            _phoneUnavailable = true;
            _phoneView = null;
            _phoneFrame = null;
            RedrawMicrositePreview();  // the sketch, in the viewport already built around it
        }
    }

    /// The microsite as the customer will get it, rewritten and reloaded in place.
    private async void ReloadPhone()
    {
        // Returns quietly until StartPhoneAsync has created the core.
        var core = _phoneView?.CoreWebView2;
        if (core is null) return;
        try
        {
            // Where the reader is now, for the load this reload is about to do.
            if (double.TryParse(await core.ExecuteScriptAsync("window.scrollY"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) _phoneScroll = y;
            // The page is rewritten into the mapped folder before navigating. The tick-count query
            // makes each URL distinct, so the reload is not served from cache.
            WriteMicrositePage(PhoneFolder, false);
            core.Navigate(PhoneOrigin + "index.html?t=" + Environment.TickCount64);
        }
        catch (Exception) { }
    }
    // --- Media library ---------------------------------------------------

    private void BuildMedia()
    {
        // The card lists the profile's media library, with an Add button that copies picked files
        // in through MediaLibrary.Add.
        var card = AddCard("Media library",
            "Add your logos, frames, backgrounds and reference pictures once. Choose picture " +
            "buttons everywhere offer them first, and the Custom Code instructions list them by id.");
        var add = new Button { Content = "Add files…", HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 4, 0, 12) };
        add.SetResourceReference(StyleProperty, "Button.Primary");
        add.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Title = "Add to the media library",
                Filter = MediaFilter, Multiselect = true };
            // A cancelled dialog changes nothing and raises no event.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            var failed = new List<string>();
            foreach (var path in dialog.FileNames)
            {
                // Each file is added on its own. IO and permission errors are collected and
                // reported together in one status line; other exceptions propagate. ProfileEdited
                // is raised even if every file failed.
                try { MediaLibrary.Add(_profile, _profileDirectory, path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { failed.Add(Path.GetFileName(path) + ": " + ex.Message); }
            }
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            if (failed.Count > 0) SetStatus("Could not add " + string.Join("; ", failed));
            RefreshCurrentCategory();
        };
        card.Children.Add(add);
        // An empty library shows a hint and returns before any grid is built.
        if (_profile.Media.Count == 0)
        {
            AddHint(card, "Nothing here yet. Added files are copied into this profile, " +
                          "so they travel with it when it is exported.");
            return;
        }
        var grid = new WrapPanel();
        // Iterates a snapshot of the media list.
        foreach (var item in _profile.Media.ToList()) grid.Children.Add(MediaTile(item));
        card.Children.Add(grid);
        AddHint(card, "Removing a file here leaves everything already using it as it is: " +
                      "screens and strips keep their own copy.");
    }

    /// One library file: a picture, its name for you, and the id the profile names it by.
    private Border MediaTile(MediaItem item)
    {
        // The item's File is relative to the profile directory.
        var path = Path.Combine(_profileDirectory, item.File);
        var name = new TextBox { Text = item.Name, Margin = new Thickness(0, 8, 0, 4),
            ToolTip = "What Studio shows" };
        var id = new TextBox { Text = item.Id, FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            ToolTip = "What a Custom Code page or a chatbot names it by" };
        name.LostFocus += (_, _) =>
        {
            // _building suppresses commits from LostFocus while the panel is being rebuilt.
            if (_building) return;
            var value = name.Text.Trim();
            // An empty or unchanged name puts the stored name back and raises no event.
            if (value.Length == 0 || value == item.Name) { name.Text = item.Name; return; }
            item.Name = value;
            ProfileEdited?.Invoke(this, EventArgs.Empty);
        };
        id.LostFocus += (_, _) =>
        {
            if (_building) return;
            // The id passes through MediaLibrary.UniqueId and is written back into the box even
            // when unchanged, so the box always shows the id that is stored.
            var value = MediaLibrary.UniqueId(_profile, id.Text.Trim(), item);
            id.Text = value;
            if (value == item.Id) return;
            item.Id = value;
            ProfileEdited?.Invoke(this, EventArgs.Empty);
        };
        // Enter clears keyboard focus, which fires LostFocus and commits the edit.
        foreach (var box in new[] { name, id }) box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) Keyboard.ClearFocus();
        };
        var copy = new Button { Content = "Copy id", Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 6, 6, 0) };
        copy.Click += (_, _) =>
        {
            // Clipboard access can throw; the error is reported in the status line instead.
            try { Clipboard.SetText(item.Id); SetStatus("Copied \"" + item.Id + "\"."); }
            catch (Exception ex) { SetStatus("Couldn't copy: " + ex.Message); }
        };
        var remove = new Button { Content = "Remove", Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 6, 0, 0) };
        remove.Click += (_, _) =>
        {
            // Only the library entry is removed here; files on disk are not touched by this code.
            _profile.Media.Remove(item);
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
        };
        var stack = new StackPanel { Width = 180 };
        // The thumbnail is added even when the file is absent, and a "File missing" note is added
        // under it in that case.
        stack.Children.Add(MediaPicker.Thumb(path, 180, 120));
        if (!File.Exists(path)) stack.Children.Add(new TextBlock
        {
            Text = "File missing: " + item.File, Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(name);
        stack.Children.Add(id);
        stack.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
            Children = { copy, remove } });
        return new Border { Style = (Style)ThemeResources.Res(this, "Card"), Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(10), Child = stack };
    }

    /// A row for one picture the profile points at - a logo, a frame, a backdrop - and a
    /// button that copies a chosen one into the profile.
    private void AddPictureField(Panel grid, string label, string current,
        Action<string?> set, string info)
    {
        // Each picture field is a label, a 96×64 preview that starts collapsed, a Choose/Change
        // button and, when a picture is set, Clear.
        AddLabel(grid, label, info);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var image = new Image { Width = 96, Height = 64, Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 10, 0), Visibility = Visibility.Collapsed };
        TryShowImage(image, current);
        var choose = new Button { Content = string.IsNullOrWhiteSpace(current) ? "Choose…" : "Change…",
            Padding = new Thickness(10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center };
        choose.Click += (_, _) =>
        {
            var picked = MediaPicker.Pick(Window.GetWindow(this), _profile,
                _profileDirectory, label, PictureFilter);
            // A null pick means the picker was cancelled.
            if (picked is null) return;
            try
            {
                set(ProfileAssets.CopyInto(_profileDirectory, "assets", picked));
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                RefreshCurrentCategory();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { SetStatus("Could not copy the picture: " + ex.Message); }
        };
        row.Children.Add(image);
        row.Children.Add(choose);
        // Clear is offered only when a picture is set; it passes null to set and rebuilds the row
        // the same way.
        if (!string.IsNullOrWhiteSpace(current))
        {
            var clear = new Button { Content = "Clear", Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            clear.Click += (_, _) =>
            {
                set(null);
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                RefreshCurrentCategory();
            };
            row.Children.Add(clear);
        }
        // The finished row is placed into the grid through Place, with false as its last argument.
        Place(grid, row, false);
    }
}
