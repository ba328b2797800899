/*
 * Loads parts of the settings editor off the UI thread and holds the small handler objects behind
 * its messaging, repost, booth picture, discount and camera cards. Each background load
 * (connection readings, printer paper sizes, strip thumbnails) captures _pageGeneration first and
 * drops its result if the page has been rebuilt since. The nested editors hold the model objects
 * and controls of one card and write edits straight into the profile. Most of them raise
 * ProfileEdited, and some call RefreshCurrentCategory when a change alters what the page shows.
 * The camera pickers close the live camera before the page is rebuilt, and the device and
 * resolution pickers ignore selection changes while _building is set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalnoRel.App.Kiosk;
using GalnoRel.App.Studio;
using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Delivery;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

/// <summary>The editor's cards that load in the background and the handlers behind its messaging, picture, discount and camera cards.</summary>
public partial class SettingsPanel : UserControl
{
    /// <summary>Reads the connections off the UI thread, then puts the device's card in <paramref name="slot"/>.</summary>
    void LoadDeviceCard(string device, ContentControl slot)
    {
        // The profile and generation are captured on the UI thread, so the background read uses
        // this profile and the result can be matched to the page that asked for it.
        var profile = _profile;
        var generation = _pageGeneration;
        Task.Run(() =>
        {
            IReadOnlyList<ConnectionReading> readings;
            // A failed read becomes the readings from ConnectionStatus.Unreadable instead of an
            // exception, so the card still has something to show.
            try { readings = ConnectionStatus.Read(profile); }
            catch (Exception error) { readings = ConnectionStatus.Unreadable(error); }
            // The slot and _pageGeneration are UI state, so the result is queued back to the
            // dispatcher before they are touched.
            Dispatcher.BeginInvoke(() =>
            {
                // A page built before this read finished has been replaced; its slot is gone.
                if (generation != _pageGeneration) return;
                // Payment takes the first reading whose label is not Camera, Printer or Internet.
                // Every other device matches its label exactly, and with no match the slot is
                // emptied.
                var reading = device == "Payment"
                    ? readings.FirstOrDefault(r => !(r.Label == "Camera" || r.Label == "Printer" || r.Label == "Internet"))
                    : readings.FirstOrDefault(r => r.Label == device);
                slot.Content = reading is null ? null : DeviceCard(device, reading);
            });
        });
    }

    /// <summary>Reads a printer's paper sizes off the UI thread and rebuilds the Photo Strip page when they differ from the ones it was drawn with.</summary>
    async Task RefreshPrinterMediaAsync(string printerName, bool known, IReadOnlyList<PrintMedia> peeked)
    {
        // The generation is taken before the await so a page rebuilt during the read is detected
        // afterwards.
        var generation = _pageGeneration;
        IReadOnlyList<PrintMedia> media;
        // Any failure to read the printer's media leaves the page as drawn.
        try { media = await Task.Run(() => PrinterCatalog.MediaFor(printerName)); }
        catch (Exception) { return; }
        // The rebuild is skipped if the page was replaced or the user has left the Photo Strip
        // category.
        if (generation != _pageGeneration || _currentCategory != "Photo Strip") return;
        // Sizes that were known when the page was drawn and match element by element need no
        // rebuild. When known is false, the page is always rebuilt.
        if (known && peeked.SequenceEqual(media)) return;
        RefreshCurrentCategory();
    }

    /// <summary>Renders a strip layout's thumbnail off the UI thread, caches it under its stamp and shows it in <paramref name="host"/>.</summary>
    async Task LoadStripThumbnailAsync(StripLayout copy, string? profileFolder, Dictionary<string, string> tokens, string cacheKey, string stamp, Decorator host)
    {
        var picture = await Task.Run<BitmapImage?>(async () =>
        {
            // Renders wait on ThumbnailGate. The finally block releases it even when rendering
            // throws.
            await ThumbnailGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Asset paths are resolved inside the profile folder. With no folder, resolving
                // throws, and the catch below turns that into a null thumbnail.
                var bytes = StripPreviewRenderer.RenderStripThumbnail(copy, path => profileFolder is not null
                    ? Path.Combine(profileFolder, path)
                    : throw new InvalidOperationException("Profile has no source directory to resolve assets against."), tokens, 360);
                var image = new BitmapImage();
                using var stream = new MemoryStream(bytes);
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be
                // disposed when this block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing lets the bitmap, built on a worker thread, be used by the UI thread.
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                ThumbnailGate.Release();
            }
        });
        // The shared cache is locked while written. The entry stores the stamp beside the picture,
        // and a failed render is cached as null.
        lock (StripThumbnails) StripThumbnails[cacheKey] = (stamp, picture);
        host.Child = ThumbnailPicture(picture);
    }

    /// <summary>Whether a frame rate is offered beside the fastest one; every rate is when the fastest is unknown.</summary>
    static bool BelowFastest(int fastest, int rate) => fastest <= 0 || rate < fastest;

    /// <summary>The guest messaging card: its live text and email previews and the setters its fields call.</summary>
    sealed class MessagingPreview(SettingsPanel panel, MessagingSettings messaging, string sampleLink, TextBlock bubbleText, TextBlock subjectText, TextBlock messageText)
    {
        /// <summary>
        /// Rebuilds all three previews from the current settings. The SMS bubble uses the sample
        /// link in place of a real one.
        /// </summary>
        public void Refresh()
        {
            bubbleText.Text = DeliveryText.Sms(messaging.SmsMessage, sampleLink);
            subjectText.Text = DeliveryText.EmailSubject(messaging);
            messageText.Text = DeliveryText.EmailMessage(messaging);
        }

        /// <summary>
        /// A label CountryCodes does not recognise stores "US".
        /// </summary>
        public void SetPhoneCountry(string label) => messaging.PhoneCountry = CountryCodes.FromLabel(label)?.Iso ?? "US";

        public void SetSmsMessage(string value)
        {
            messaging.SmsMessage = value;
            Refresh();
        }

        public void SetEmailSubject(string value)
        {
            messaging.EmailSubject = value;
            Refresh();
        }

        public void SetEmailMessage(string value)
        {
            messaging.EmailMessage = value;
            Refresh();
        }

        /// <summary>
        /// Turning the notice on or off rebuilds the whole category instead of just the previews.
        /// </summary>
        public void SetGuestNoticeEnabled(bool value)
        {
            messaging.GuestNoticeEnabled = value;
            panel.RefreshCurrentCategory();
        }

        public void SetGuestNotice(string value) => messaging.GuestNotice = value;
    }

    /// <summary>The repost checkbox card: its settings, its picture, and a preview on the phone keyboard.</summary>
    sealed class RepostCheckboxEditor(SettingsPanel panel, RepostCheckbox repost, MessagingSettings messaging, string[] positions, Image thumb)
    {
        public void SetEnabled(bool value)
        {
            repost.Enabled = value;
            panel.RefreshCurrentCategory();
        }

        public void SetLabel(string value) => repost.Label = value;

        /// <summary>
        /// Only positions[1] selects Bottom. Any other value, positions[0] included, selects Top.
        /// </summary>
        public void SetPlacement(string value) => repost.Placement = value == positions[1] ? RepostPlacement.Bottom : RepostPlacement.Top;

        public void ChooseImage(object sender, RoutedEventArgs e)
        {
            var picked = MediaPicker.Pick(Window.GetWindow(panel), panel._profile, panel._profileDirectory, "Choose a picture for the repost checkbox", "Images|*.png;*.jpg;*.jpeg;*.webp;*.gif|All files|*.*");
            if (picked is null) return;
            try
            {
                // The picked file is copied into the profile's assets folder, and the value
                // CopyInto returns is stored. A copy failure leaves Image unchanged and reports
                // the error in the status line.
                repost.Image = ProfileAssets.CopyInto(panel._profileDirectory, "assets", picked);
                panel.TryShowImage(thumb, repost.Image);
                panel.ProfileEdited?.Invoke(panel, EventArgs.Empty);
            }
            catch (Exception error)
            {
                panel.SetStatus("Could not copy the picture: " + error.Message);
            }
        }

        public void ClearImage(object sender, RoutedEventArgs e)
        {
            // Clearing stores an empty string and hides the thumbnail.
            repost.Image = "";
            thumb.Visibility = Visibility.Collapsed;
            panel.ProfileEdited?.Invoke(panel, EventArgs.Empty);
        }

        public void SetTextSize(int value) => repost.TextSize = value;

        public void SetImageSize(int value) => repost.ImageSize = value;

        public void SetTextColor(string value) => repost.TextColor = value;

        public void SetCheckColor(string value) => repost.CheckColor = value;

        public void Preview(object sender, RoutedEventArgs e)
        {
            // Opens a modal numeric keyboard styled like the guest's. It shows the guest notice
            // only when ShowsGuestNotice is true and resolves assets against the profile
            // directory.
            var keyboard = new TouchKeyboardWindow("Enter your phone number", TouchKeyboardMode.Numeric, panel._profile.LookAndFeel.Keyboard,
                path => Path.Combine(panel._profileDirectory, path), messaging.ShowsGuestNotice ? messaging.GuestNotice : "", null)
            {
                Owner = Window.GetWindow(panel),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            keyboard.WithPhoneCountry(messaging.PhoneCountry).WithRepostCheckbox(repost);
            keyboard.ShowDialog();
        }
    }

    /// <summary>The booth picture card: its thumbnail and the buttons that choose or clear it.</summary>
    sealed class BoothPictureEditor(SettingsPanel panel, Border thumb, Button clear)
    {
        public void Refresh()
        {
            // With no picture brush available, the thumbnail falls back to the theme's muted card
            // brush.
            thumb.Background = ProfilePicture.Brush(panel._profileDirectory, panel._profile.Picture, 128) ?? (Brush)ThemeResources.Res(panel, "Brush.CardMuted");
            // Clear is disabled when the picture is empty or whitespace.
            clear.IsEnabled = !string.IsNullOrWhiteSpace(panel._profile.Picture);
        }

        public void Choose(object sender, RoutedEventArgs e)
        {
            var picked = MediaPicker.Pick(Window.GetWindow(panel), panel._profile, panel._profileDirectory, "Choose a picture for this booth", "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp|All files|*.*");
            if (picked is null) return;
            try
            {
                panel._profile.Picture = ProfileAssets.CopyInto(panel._profileDirectory, "assets", picked);
                Refresh();
                panel.ProfileEdited?.Invoke(panel, EventArgs.Empty);
            }
            catch (Exception error)
            {
                panel.SetStatus("Could not copy the picture: " + error.Message);
            }
        }

        public void Clear(object sender, RoutedEventArgs e)
        {
            panel._profile.Picture = "";
            Refresh();
            panel.ProfileEdited?.Invoke(panel, EventArgs.Empty);
        }
    }

    /// <summary>One discount code's row: its code, its discount, its end, its use cap, and its removal.</summary>
    sealed class DiscountCodeEditor
    {
        /// <summary>
        /// Code, Uses and Options are the model. The remaining properties are the row's controls,
        /// where Entry is the row inside List.
        /// </summary>
        public required SettingsPanel Panel { get; init; }
        public required DiscountCode Code { get; init; }
        public required DiscountUses Uses { get; init; }
        public required PaymentSettings Options { get; init; }
        public required Panel List { get; init; }
        public required StackPanel Entry { get; init; }
        public required TextBox Text { get; init; }
        public required TextBlock Used { get; init; }
        public required ComboBox Kind { get; init; }
        public required TextBox Value { get; init; }
        public required TextBlock Prefix { get; init; }
        public required TextBlock Suffix { get; init; }
        public required DatePicker EndsOn { get; init; }
        public required ComboBox Lasts { get; init; }
        public required TextBox Days { get; init; }
        public required TextBlock DaysText { get; init; }
        public required TextBox Cap { get; init; }

        public void CodeChanged(object sender, TextChangedEventArgs e)
        {
            // The normalised code is stored on every keystroke, while the box keeps the typed text
            // until focus leaves.
            Code.Code = DiscountCodeRules.Normalize(Text.Text);
            Used.Text = Panel.UsedText(Code, Uses);
            Panel.ProfileEdited?.Invoke(Panel, EventArgs.Empty);
        }

        public void CodeLostFocus(object sender, RoutedEventArgs e)
        {
            if (Text.Text != Code.Code) Text.Text = Code.Code;
        }

        /// <summary>Reads the discount as a percentage or a fixed amount, whichever the kind picker says.</summary>
        void ApplyDiscount()
        {
            if (Kind.SelectedIndex == 0)
            {
                // Example: "150" stores 100, "0" stores 1, and "abc" stores 10. Amount is zeroed
                // so only one kind of discount is set.
                Code.Percent = int.TryParse(Value.Text.Trim(), out var percent) ? Math.Clamp(percent, 1, 100) : 10;
                Code.Amount = 0m;
                Prefix.Text = "";
                Suffix.Text = "% off";
            }
            else
            {
                Code.Percent = 0;
                // Example: "2.555" stores 2.56. "-3" or unparsable text stores 1. Parsing uses the
                // invariant culture, so the decimal point is a dot.
                Code.Amount = decimal.TryParse(Value.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount > 0m ? Math.Round(amount, 2) : 1m;
                Prefix.Text = "$";
                Suffix.Text = "off";
            }
            Panel.ProfileEdited?.Invoke(Panel, EventArgs.Empty);
        }

        public void KindChanged(object sender, SelectionChangedEventArgs e) => ApplyDiscount();

        public void ValueChanged(object sender, TextChangedEventArgs e) => ApplyDiscount();

        /// <summary>
        /// On leaving the field, the box shows the value actually stored. Percent above zero means
        /// a percentage, otherwise the amount is shown with two decimals.
        /// </summary>
        public void ValueLostFocus(object sender, RoutedEventArgs e) =>
            Value.Text = Code.Percent > 0 ? Code.Percent.ToString(CultureInfo.InvariantCulture) : Code.Amount.ToString("0.00", CultureInfo.InvariantCulture);

        public void Enable(object sender, RoutedEventArgs e)
        {
            Code.Enabled = true;
            Panel.ProfileEdited?.Invoke(Panel, EventArgs.Empty);
        }

        public void Disable(object sender, RoutedEventArgs e)
        {
            Code.Enabled = false;
            Panel.ProfileEdited?.Invoke(Panel, EventArgs.Empty);
        }

        public void Remove(object sender, RoutedEventArgs e)
        {
            // The code is removed from the payment settings and its row from the list, so the two
            // stay in step.
            Options.DiscountCodes.Remove(Code);
            List.Children.Remove(Entry);
            Panel.ProfileEdited?.Invoke(Panel, EventArgs.Empty);
        }

        /// <summary>Shows the end date or the day count that the chosen limit needs, and the uses line.</summary>
        public void ShowLimits()
        {
            // Lasts index 1 shows the date picker and index 2 shows the day count. Any other index
            // shows neither.
            EndsOn.Visibility = Lasts.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            Days.Visibility = DaysText.Visibility = Lasts.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            Used.Text = Panel.UsedText(Code, Uses);
        }

        /// <summary>Reads the end date, day count and use cap back into the code.</summary>
        void ApplyLimits()
        {
            // The end date is kept only for index 1 with a date picked. The day count is kept only
            // for index 2: "0" stores 1, unparsable text stores 30, and values above MaxDays are
            // clamped.
            Code.EndsOn = Lasts.SelectedIndex == 1 && EndsOn.SelectedDate is { } date ? DateOnly.FromDateTime(date) : null;
            Code.LastsDays = Lasts.SelectedIndex == 2 ? (int.TryParse(Days.Text.Trim(), out var days) ? Math.Clamp(days, 1, DiscountCodeRules.MaxDays) : 30) : null;
            // A blank, zero, negative or unparsable cap means no cap. Larger caps are limited to
            // MaxUseCap.
            Code.MaxUses = int.TryParse(Cap.Text.Trim(), out var cap) && cap > 0 ? Math.Min(cap, DiscountCodeRules.MaxUseCap) : null;
            ShowLimits();
            Panel.ProfileEdited?.Invoke(Panel, EventArgs.Empty);
        }

        public void LastsChanged(object sender, SelectionChangedEventArgs e) => ApplyLimits();

        public void EndsOnChanged(object sender, SelectionChangedEventArgs e) => ApplyLimits();

        public void DaysChanged(object sender, TextChangedEventArgs e) => ApplyLimits();

        /// <summary>
        /// With no day count stored, the box shows 30.
        /// </summary>
        public void DaysLostFocus(object sender, RoutedEventArgs e) =>
            Days.Text = Code.LastsDays.GetValueOrDefault(30).ToString(CultureInfo.InvariantCulture);

        public void CapChanged(object sender, TextChangedEventArgs e) => ApplyLimits();

        public void CapLostFocus(object sender, RoutedEventArgs e) =>
            Cap.Text = Code.MaxUses?.ToString(CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>The camera provider picker: a new provider forgets the camera chosen under the old one.</summary>
    sealed class CameraProviderPicker(SettingsPanel panel, ComboBox picker, string stored)
    {
        /// <summary>
        /// The item's tag is compared with the stored provider, ignoring case.
        /// </summary>
        public bool IsStored(ComboBoxItem item) => string.Equals((string)item.Tag, stored, StringComparison.OrdinalIgnoreCase);

        public void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var provider = (picker.SelectedItem as ComboBoxItem)?.Tag as string;
            // This check is case sensitive. Reselecting the current provider returns early, so the
            // chosen camera is kept.
            if (provider is null || string.Equals(provider, panel._profile.Camera.Provider, StringComparison.Ordinal)) return;
            panel._profile.Camera.Provider = provider;
            // The camera chosen under the old provider is forgotten before the page is rebuilt for
            // the new one.
            CameraSelection.Forget(panel._profile.Camera);
            panel.ProfileEdited?.Invoke(panel, EventArgs.Empty);
            panel.CloseLiveCamera();
            panel.RefreshCurrentCategory();
        }
    }

    /// <summary>The camera device picker.</summary>
    sealed class CameraDevicePicker(SettingsPanel panel, ComboBox picker, CameraDevice chosen)
    {
        /// <summary>
        /// Matching is by reference, so an item is chosen only if its tag is the same CameraDevice
        /// instance.
        /// </summary>
        public bool IsChosen(ComboBoxItem item) => ReferenceEquals(item.Tag, chosen);

        public void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var device = (picker.SelectedItem as ComboBoxItem)?.Tag as CameraDevice;
            // While the page is being built, selection changes come from filling the picker, not
            // from the user, and are ignored.
            if (device is null || panel._building) return;
            CameraDevices.Remember(panel._profile.Camera.Settings, device);
            panel.CloseLiveCamera();
            panel.ProfileEdited?.Invoke(panel, EventArgs.Empty);
            panel.RefreshCurrentCategory();
        }
    }

    /// <summary>The camera resolution picker: a new resolution lets the camera try connecting again.</summary>
    sealed class CameraResolutionPicker(SettingsPanel panel, ComboBox picker, CameraResolution pinned)
    {
        /// <summary>
        /// Uses Equals rather than reference identity, so a tag equal to the pinned resolution
        /// counts as pinned.
        /// </summary>
        public bool IsPinned(ComboBoxItem item) => Equals(item.Tag, pinned);

        public void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (panel._building) return;
            // An item without a CameraResolution tag passes null to RememberResolution.
            CameraDevices.RememberResolution(panel._profile.Camera.Settings, (picker.SelectedItem as ComboBoxItem)?.Tag as CameraResolution);
            panel.CloseLiveCamera();
            // Resetting the flag lets the rebuilt page try connecting the camera again with the
            // new resolution.
            panel._cameraAutoConnectTried = false;
            panel.ProfileEdited?.Invoke(panel, EventArgs.Empty);
            panel.RefreshCurrentCategory();
        }
    }
}
