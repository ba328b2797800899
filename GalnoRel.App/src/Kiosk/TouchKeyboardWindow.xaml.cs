/*
 * A modal on-screen keyboard window that collects a phone number, email address, free text or
 * password and returns it through Result and DialogResult. The constructor themes the window
 * through ApplyLook, then builds either a numeric grid or QWERTY rows of buttons. On-screen clicks
 * and filtered hardware typing both feed AppendChar and Backspace, which edit one shared
 * StringBuilder. UpdateDisplay then redraws the entry box and re-evaluates whether Done is
 * enabled. The optional chained calls WithPhoneCountry and WithRepostCheckbox, made after
 * construction and before showing, add a country picker and an animated opt-in checkbox. The
 * country picker keeps Done closed until the number is complete and rewrites the result in
 * international form; the checkbox answer is read back through RepostAgreed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using WpfPoint = System.Windows.Point;

namespace GalnoRel.App.Kiosk
{
    /// <summary>
    /// Clean on-screen keyboard — no commodity skin. Numeric pad for the shopper's phone
    /// number, or QWERTY for an email address. The resulting value is available as Result.
    /// </summary>
    public partial class TouchKeyboardWindow : Window
    {
        /// <summary>
        /// Fixed at construction. It picks the pad, the accepted hardware characters, the length
        /// cap, the placeholder and whether the value is masked.
        /// </summary>
        private readonly TouchKeyboardMode _mode;
        private readonly string _placeholder;
        /// <summary>
        /// When true, the next on-screen letter comes out upper-case. AppendChar clears it after
        /// one such letter, so it works as a one-shot shift.
        /// </summary>
        private bool _shift;
        private readonly KeyboardLook? _look;
        private readonly Func<string, string>? _resolveAsset;
        private const int QwertyColumns = 10;   // longest QWERTY row — the key size anchor
        private const int KeyMargin = 10;       // Key style's per-key margin
        private const int PanelPadding = 40;    // StackPanel margin × 2
        /// <summary>
        /// Overrides the monitor width used for key fitting; when null, ApplyLook falls back to the
        /// primary screen width.
        /// </summary>
        private readonly double? _screenWidth;

        /// <summary>
        /// Unthemed and without an asset resolver, so DressKey keeps the Key style's sizes unless
        /// ApplyLook had to shrink them.
        /// </summary>
        public TouchKeyboardWindow(string prompt, TouchKeyboardMode mode) : this(prompt, mode, null, null) {}

        /// <summary>
        /// Raw typed value; everything shown in DisplayText is derived from it, masked in Password
        /// mode.
        /// </summary>
        private readonly StringBuilder _value = new StringBuilder();
        private SolidColorBrush _placeholderBrush = new SolidColorBrush(Color.FromRgb(0x8A, 0x97, 0xA6));
        private SolidColorBrush _valueBrush = new SolidColorBrush(Color.FromRgb(0x17, 0x20, 0x2A));
        /// <summary>Character keys in the QWERTY pad (shift label swaps), with their lower-case char.</summary>
        private readonly List<(Button Key, char Char)> _letterKeys = new List<(Button, char)>();
        /// <summary>
        /// Replaced in ApplyLook by the theme's size (never below 28), then possibly shrunk to fit
        /// the screen.
        /// </summary>
        private int _keySize = 64;

        /// <summary>
        /// Null after Cancel; set only by Accept.
        /// </summary>
        public string? Result { get; private set; }
        /// <summary>The signup repost checkbox's verdict — null when it isn't on this profile
        /// (or the keyboard isn't numeric) so the caller leaves the shopper's existing choice alone.</summary>
        public bool? RepostAgreed => RepostToggle.Visibility == Visibility.Visible ? RepostToggle.IsChecked == true : null;

        /// <summary>Lay the keyboard exactly over another window, then maximize it once shown.</summary>
        public void PlaceOver(Window window)
        {
            // Manual placement is needed so the Left and Top assigned below are honored instead of
            // a startup position.
            WindowStartupLocation = WindowStartupLocation.Manual;
            WindowState = WindowState.Normal;
            Left = window.Left;
            Top = window.Top;
            // ActualWidth and ActualHeight are 0 until the host has been laid out, so the
            // requested Width and Height are used instead.
            Width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            Height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            // Maximizing waits until the window handle exists, so it maximizes on the monitor the
            // copied bounds put it on.
            SourceInitialized += (_, _) => WindowState = WindowState.Maximized;
        }

        public TouchKeyboardWindow(string prompt, TouchKeyboardMode mode, KeyboardLook? look,
            Func<string, string>? resolveAsset, string notice = "", double? screenWidth = null)
        {
            _screenWidth = screenWidth;
            // Must come before any use of the XAML-named elements such as PromptText, NoticeBand
            // or the pads.
            InitializeComponent();
            _mode = mode;
            _look = look;
            _resolveAsset = resolveAsset;
            StyledInlines.SetStyled(PromptText, prompt);
            // The notice band stays hidden for a blank or whitespace-only notice.
            if (!string.IsNullOrWhiteSpace(notice))
            {
                StyledInlines.SetStyled(NoticeText, notice.Trim());
                NoticeBand.Visibility = Visibility.Visible;
            }
            // Must run before the pads are built, because DressKey reads the _keySize that
            // ApplyLook settles on.
            ApplyLook(resolveAsset);
            // Password and any unlisted mode get an empty placeholder; UpdateDisplay shows nothing
            // for Password when it is empty anyway.
            _placeholder = mode switch
            {
                TouchKeyboardMode.Numeric => "your phone number",
                TouchKeyboardMode.Email => "your email address",
                TouchKeyboardMode.Text => "type here",
                _ => ""
            };

            if (mode == TouchKeyboardMode.Numeric)
            {
                BuildNumericPad();
                NumericPad.Visibility = Visibility.Visible;
            }
            else
            {
                BuildQwerty();
                QwertyPad.Visibility = Visibility.Visible;
                // Text mode starts shifted so the first on-screen letter is capitalized;
                // AppendChar then drops the shift.
                if (mode == TouchKeyboardMode.Text) SetShift(true);
            }
            // Shows the placeholder and sets the initial Done state before the first keystroke.
            UpdateDisplay();
            // Preview events let the window see hardware keys before any child element can consume
            // them.
            PreviewKeyDown += OnKeyDown;
            PreviewTextInput += OnTextInput;
            // Every key button is non-focusable, so focus stays on the window and hardware typing
            // keeps reaching these handlers.
            Loaded += (_, _) => Focus();
        }

        /// <summary>Re-drape the pad in the profile's keyboard theme: backdrop image, font,
        /// panel wash, and key sizes/colors.</summary>
        private void ApplyLook(Func<string, string>? resolveAsset)
        {
            // With no theme, a default KeyboardLook supplies the values, so the code below never
            // has to deal with a null look.
            var look = _look ?? new KeyboardLook();
            _keySize = Math.Max(28, look.KeySize);
            PanelWash.Background = Brush(look.PanelBackground, "#EE1E2330");
            // The backdrop is attempted only when there is a resolver and a non-blank image name.
            if (resolveAsset != null && !string.IsNullOrWhiteSpace(look.BackgroundImage))
            {
                // Any failure here, such as a resolved path that is not an absolute URI or an
                // unreadable image, leaves the backdrop hidden and the window usable.
                try
                {
                    var img = new System.Windows.Media.Imaging.BitmapImage();
                    img.BeginInit();
                    // OnLoad reads the whole image during EndInit so the file is not held open;
                    // Freeze then makes the bitmap immutable.
                    img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    img.UriSource = new Uri(resolveAsset(look.BackgroundImage), UriKind.Absolute);
                    img.EndInit();
                    img.Freeze();
                    BackdropImage.Source = img;
                    BackdropImage.Visibility = Visibility.Visible;
                }
                catch (Exception) { }
            }
            // A blank theme font keeps the window's current family.
            var font = string.IsNullOrWhiteSpace(look.Font) ? FontFamily : new FontFamily(look.Font);
            // Set as an inherited attached value on KeyboardRoot, so all text inside it picks up
            // the font unless overridden.
            TextElement.SetFontFamily(KeyboardRoot, font);
            // Keep the designed 10-key geometry on screen: if the panel would run off the touch
            // monitor, shrink the keys until it fits. Both pads top out at 10 columns.
            double panelMax = Math.Max(640, (_screenWidth ?? SystemParameters.PrimaryScreenWidth) - 80);
            // Example: with a 1024-wide screen, panelMax is 944. A key size of 90 gives
            // (90+10)*10+40 = 1040, which exceeds 944. The size becomes (int)((944-40)/10)-10 =
            // 80, and (80+10)*10+40 = 940 then fits.
            if ((_keySize + KeyMargin) * QwertyColumns + PanelPadding > panelMax)
                _keySize = Math.Max(28, (int)((panelMax - PanelPadding) / QwertyColumns) - KeyMargin);
            // The panel is at least 900 wide but never wider than panelMax. Default 64px keys need
            // 780, which rounds up to 900; 80px keys on the 1024 screen get 940.
            KeyboardRoot.MaxWidth = Math.Min(Math.Max(900, (_keySize + KeyMargin) * QwertyColumns + PanelPadding), panelMax);
            PromptText.Foreground = Brush(look.PromptColor, "#FFFFFF");
            PromptText.FontSize = Math.Max(10, look.PromptFontSize);
            NoticeText.Foreground = Brush(look.PromptColor, "#FFFFFF");
            // The notice runs 11 points smaller than the prompt, with a floor of 9.
            NoticeText.FontSize = Math.Max(9, look.PromptFontSize - 11);
            EntryBox.Background = Brush(look.EntryBackground, "#FFFFFF");
            DisplayText.Foreground = Brush(look.EntryTextColor, "#1E2330");
            // Entry text is 8 points larger than the key labels, with a floor of 12.
            DisplayText.FontSize = Math.Max(12, look.KeyFontSize + 8);
            _valueBrush = Brush(look.EntryTextColor, "#1E2330");
            // The placeholder uses the same colour as real input at 45% opacity, so it reads as a
            // hint in any theme.
            _placeholderBrush = Faded(_valueBrush);
        }

        /// <summary>Style a key button from the theme: the Key style's fixed 64px and dark
        /// colors get overridden by direct values.</summary>
        private Button DressKey(Button key)
        {
            // A null look here means the window is unthemed, even though ApplyLook worked from
            // default values.
            var l = _look;
            if (l == null)
            {
                // Unthemed keys keep the style's size, unless ApplyLook shrank them to fit the screen.
                key.MinWidth = key.MinHeight = Math.Min(key.MinWidth, _keySize);
                return key;
            }
            // A blank theme font keeps the font the key already has from its style.
            key.FontFamily = string.IsNullOrWhiteSpace(l.Font) ? key.FontFamily : new FontFamily(l.Font);
            key.FontSize = Math.Max(8, l.KeyFontSize);
            key.MinWidth = _keySize;
            key.MinHeight = _keySize;
            key.Background = Brush(l.KeyBackground, "#FFFFFF");
            key.Foreground = Brush(l.KeyTextColor, "#1E2330");
            return key;
        }

        /// <summary>
        /// Parses a colour string into a frozen brush. A blank or unparsable hex value falls back
        /// to the given fallback colour, which itself must parse.
        /// </summary>
        private static SolidColorBrush Brush(string? hex, string fallback)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(hex))
                {
                    var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                    b.Freeze();
                    return b;
                }
            }
            catch (Exception) { }
            var f = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
            f.Freeze();
            return f;
        }

        /// <summary>A half-transparent copy of the value ink — the in-box placeholder hint.</summary>
        private static SolidColorBrush Faded(SolidColorBrush ink)
        {
            // Fades the whole brush through Opacity instead of the colour's alpha, so it works for
            // any ink colour.
            var b = new SolidColorBrush(ink.Color) { Opacity = 0.45 };
            b.Freeze();
            return b;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter goes through Accept, which ignores it while the phone number is incomplete.
            // Escape closes without a result.
            if (e.Key == Key.Enter) { Accept(); e.Handled = true; }
            else if (e.Key == Key.Escape) { Cancel(); e.Handled = true; }
            else if (e.Key == Key.Back) { Backspace(); e.Handled = true; }
            // letters, digits, and punctuation arrive via OnTextInput instead
        }

        private void OnTextInput(object sender, TextCompositionEventArgs e)
        {
            // One event can carry several characters, so each is filtered separately. The event is
            // marked handled even if every character was rejected.
            var raw = e.Text;
            if (string.IsNullOrEmpty(raw)) return;
            foreach (var c in raw)
            {
                // Passing fromHardware keeps physical typing from cancelling the on-screen shift.
                if (Accepts(_mode, c)) AppendChar(c.ToString(), fromHardware: true);
            }
            e.Handled = true;
        }

        /// <summary>Which typed characters a keyboard mode takes. Numeric is digits only
        /// (phone/PIN); everything else takes the full printable set.</summary>
        internal static bool Accepts(TouchKeyboardMode mode, char c)
        {
            // Control characters are refused here so they cannot be appended as text.
            if (char.IsControl(c)) return false;        // Enter/Backspace/Escape route through OnKeyDown
            // Numeric accepts only 0 to 9, so '+', spaces or dashes typed on a hardware keyboard
            // are dropped.
            return mode == TouchKeyboardMode.Numeric ? char.IsAsciiDigit(c) : true;
        }

        private void BuildNumericPad()
        {
            // Twelve cells laid out in row order; the empty label marks a blank cell.
            string[] labels = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "", "0", "⌫" };
            foreach (var label in labels)
            {
                // An empty Border fills the blank cell so the 0 and ⌫ keep their grid positions.
                if (label.Length == 0)
                {
                    NumericPad.Children.Add(new Border());
                    continue;
                }
                // Non-focusable so a click never pulls focus off the window, which would stop
                // OnKeyDown seeing Enter and Backspace.
                var key = new Button { Content = label, Style = (Style)ThemeResources.Res(this, "KeyButton"), Focusable = false };
                DressKey(key);
                if (label == "⌫")
                    key.Click += (_, _) => Backspace();
                else
                    key.Click += (_, _) => AppendChar(label);
                NumericPad.Children.Add(key);
            }
        }

        private void BuildQwerty()
        {
            // The digit row is not tracked as letters, so shift never relabels it.
            AddKeyRow(QwertyRow1, "1234567890");
            AddKeyRow(QwertyRow2, "qwertyuiop");
            AddKeyRow(QwertyRow3, "asdfghjkl");
            if (_mode == TouchKeyboardMode.Email)
            {
                // Email adds three symbols to the nine letters, so the row is 12 wide.
                QwertyRow3.Columns = 12;
                AddSpecialKey(QwertyRow3, "-", "-");
                AddSpecialKey(QwertyRow3, "_", "_");
                AddSpecialKey(QwertyRow3, "+", "+");
            }
            // Shift, 7 letters, the @ or apostrophe key, '.', space or '.com', and backspace make
            // exactly 12 keys.
            QwertyRow4.Columns = 12;
            var shift = new Button { Content = "⇧", Style = (Style)ThemeResources.Res(this, "KeyButton"), Focusable = false };
            DressKey(shift);
            shift.Click += (_, _) => SetShift(!_shift);
            QwertyRow4.Children.Add(shift);
            AddKeyRow(QwertyRow4, "zxcvbnm");
            // Text mode gets an apostrophe; Email and Password get '@'.
            AddSpecialKey(QwertyRow4, _mode == TouchKeyboardMode.Text ? "'" : "@", _mode == TouchKeyboardMode.Text ? "'" : "@");
            AddSpecialKey(QwertyRow4, ".", ".");
            if (_mode != TouchKeyboardMode.Email)
                AddSpecialKey(QwertyRow4, "space", " ");
            else
                AddSpecialKey(QwertyRow4, ".com", ".com");
            var back = new Button { Content = "⌫", Style = (Style)ThemeResources.Res(this, "KeyButton"), Focusable = false };
            DressKey(back);
            back.Click += (_, _) => Backspace();
            QwertyRow4.Children.Add(back);
        }

        private void AddKeyRow(UniformGrid row, string chars)
        {
            foreach (var c in chars)
            {
                var key = new Button { Content = c.ToString(), Style = (Style)ThemeResources.Res(this, "KeyButton"), Focusable = false };
                DressKey(key);
                // Case is decided at click time from _shift, not from the label, so shift state
                // and output always agree.
                key.Click += (_, _) => AppendChar((_shift ? char.ToUpperInvariant(c) : c).ToString());
                // Only letters are recorded for relabelling when shift toggles.
                if (char.IsLetter(c)) _letterKeys.Add((key, c));
                row.Children.Add(key);
            }
        }

        private void SetShift(bool on)
        {
            _shift = on;
            // Relabels the letter keys so they show the case the next click will produce.
            foreach (var (key, ch) in _letterKeys)
                key.Content = (on ? char.ToUpperInvariant(ch) : ch).ToString();
        }

        private void AddSpecialKey(UniformGrid row, string label, string value)
        {
            var key = new Button { Content = label, Style = (Style)ThemeResources.Res(this, "KeyButton"), Focusable = false };
            DressKey(key);
            key.Click += (_, _) => AppendChar(value);
            row.Children.Add(key);
        }

        /// <summary>Per-mode field cap — phone/PIN stay short, email matches the RFC 5321
        /// address limit, password a workable passphrase ceiling, free text the screen headroom.</summary>
        private static int MaxLengthFor(TouchKeyboardMode mode) => mode switch
        {
            TouchKeyboardMode.Numeric => 15,
            TouchKeyboardMode.Email => 254,
            TouchKeyboardMode.Password => 200,
            _ => 120,
        };

        private void AppendChar(string c, bool fromHardware = false)
        {
            // Caps the length before appending. For example, a Numeric pad stops accepting digits
            // at 15.
            if (_value.Length >= MaxLengthFor(_mode)) return;
            _value.Append(c);
            // The one-shot shift ends after one on-screen letter. Digits, symbols, multi-character
            // keys and hardware typing leave it set.
            if (_shift && !fromHardware && c.Length == 1 && char.IsLetter(c[0])) SetShift(false);
            UpdateDisplay();
        }

        private void Backspace()
        {
            // On an empty value nothing is removed, but the display is still refreshed.
            if (_value.Length > 0) _value.Length--;
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            // Done is re-evaluated on every edit, so it enables the moment the number becomes
            // complete.
            ShowDoneState();
            if (_value.Length == 0)
            {
                // Password shows nothing when empty, so not even a hint hints at the field.
                DisplayText.Text = _mode == TouchKeyboardMode.Password ? "" : _placeholder;
                DisplayText.Foreground = _placeholderBrush;
            }
            else
            {
                // One bullet per character, so only the length of a password is visible.
                DisplayText.Text = _mode == TouchKeyboardMode.Password ? new string('•', _value.Length) : _value.ToString();
                DisplayText.Foreground = _valueBrush;
            }
        }

        /// <summary>
        /// Clears the whole value in one step, unlike Backspace.
        /// </summary>
        private void Clear_Click(object sender, RoutedEventArgs e) { _value.Clear(); UpdateDisplay(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) => Cancel();
        private void Done_Click(object sender, RoutedEventArgs e) => Accept();

        /// <summary>
        /// Setting DialogResult closes the window and only works when it was opened with
        /// ShowDialog.
        /// </summary>
        private void Cancel() { Result = null; DialogResult = false; Close(); }
        /// <summary>Done only opens once the number is complete — say why otherwise, naming
        /// what's missing right when it matters.</summary>
        private void ShowDoneState()
        {
            bool ready = NumberComplete;
            DoneButton.IsEnabled = ready;
            // With no country chosen, Done is always enabled and the hint stays hidden.
            if (ready || _country == null)
            {
                DoneHint.Visibility = Visibility.Collapsed;
                return;
            }
            // Only digits are counted, so any other characters in the value do not change the
            // count.
            var digits = _value.ToString().Count(char.IsAsciiDigit);
            // Eleven digits starting with 1 get the hint to drop the leading 1; otherwise the
            // count is shown, for example "(7 so far)".
            DoneHint.Text = (digits == 11 && _value.ToString().TrimStart().StartsWith('1'))
                ? "Leave off the 1 at the start"
                : $"Enter all 10 digits ({digits} so far)";
            DoneHint.Visibility = Visibility.Visible;
        }

        /// <summary>Without a chosen country this is always satisfied; a country-aware phone
        /// pad must produce the country's full, valid national number before Done opens.</summary>
        private bool NumberComplete => _country == null
            || CountryCodes.IsComplete(_country.Iso, _value.ToString());

        private void Accept()
        {
            // Enter on an incomplete number does nothing; the hint already says what is missing.
            if (!NumberComplete) return;
            // a chosen country rides along as E.164 — the shopper typed national digits,
            // so add the dial code back
            Result = _country != null ? CountryCodes.International(_country.Iso, _value.ToString()) : _value.ToString();
            DialogResult = true;
            Close();
        }

        /// <summary>Opt the keypad into country awareness — show the country button,
        /// let the shopper change it, and join the number to +dial on Done.</summary>
        public TouchKeyboardWindow WithPhoneCountry(string? iso)
        {
            // Other modes return unchanged, so chaining this call onto any keyboard is harmless.
            if (_mode != TouchKeyboardMode.Numeric) return this;
            // If Find yields null, the button still shows but the pad stays country-less and Done
            // is never gated.
            _country = CountryCodes.Find(iso);
            // The chip takes the theme's font and colours from DressKey, then drops its minimum
            // sizes.
            DressKey(CountryButton);
            // override the key minimums so the chip sizes to its dial code
            CountryButton.MinWidth = 0;
            CountryButton.MinHeight = 0;
            CountryButton.Visibility = Visibility.Visible;
            ShowCountry();
            return this;
        }

        private void ShowCountry()
        {
            if (_country == null) return;
            CountryDial.Text = "+" + _country.Dial;
            CountryIso.Text = _country.Iso;
            CountryButton.ToolTip = _country.Name;
            ShowDoneState();
        }

        private void Country_Click(object sender, RoutedEventArgs e)
        {
            // The list is built on first open only and reused afterwards.
            if (CountryList.Items.Count == 0) BuildCountryList();
            // Guards the programmatic preselection below, so it is not taken for a shopper's pick
            // that would close the panel at once.
            _pickingCountry = true;
            var current = CountryList.Items.OfType<ListBoxItem>()
                .FirstOrDefault(i => i.Tag is Country c && c.Iso == _country?.Iso);
            CountryList.SelectedItem = current;
            _pickingCountry = false;
            // The picker replaces the keyboard instead of overlaying it; CloseCountryPanel swaps
            // them back.
            KeyboardRoot.Visibility = Visibility.Collapsed;
            CountryPanel.Visibility = Visibility.Visible;
            if (current != null) CountryList.ScrollIntoView(current);
        }

        private void BuildCountryList()
        {
            // lead with the shopper's pre-selected country, then everyone else
            var first = _country ?? CountryCodes.Find("US");
            // The leading country appears once, because it is filtered out of the rest by Iso.
            var ordered = new[] { first }.Concat(CountryCodes.All.Where(c => c.Iso != first.Iso));
            // the keyboard's own ink when themed, otherwise the theme's primary text brush
            var ink = _look != null ? Brush(_look.KeyTextColor, "#1E2330") : (Brush)ThemeResources.Res(this, "Brush.TextPrimary");
            // Each row puts the name in a star column and the dial code in an auto column, so dial
            // codes line up at the right edge.
            foreach (var c in ordered)
            {
                var row = new Grid { Margin = new Thickness(8, 0, 8, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var name = new TextBlock { Text = $"{c.Name}", FontSize = 22, Foreground = ink, VerticalAlignment = VerticalAlignment.Center };
                var dial = new TextBlock { Text = "+" + c.Dial, FontSize = 22, Foreground = ink, Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
                Grid.SetColumn(dial, 1);
                row.Children.Add(name);
                row.Children.Add(dial);
                // The Country goes in Tag so the selection handler can recover it.
                CountryList.Items.Add(new ListBoxItem { Content = row, Tag = c, Padding = new Thickness(12, 12, 12, 12), MinHeight = 56, HorizontalContentAlignment = HorizontalAlignment.Stretch });
            }
        }

        private void CountryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores guarded preselection, cleared selections and items without a Country.
            if (_pickingCountry || CountryList.SelectedItem is not ListBoxItem item
                || item.Tag is not Country country) return;
            _country = country;
            ShowCountry();
            // A pick applies immediately and returns to the keypad; ShowCountry also refreshes the
            // Done state for the new country.
            CloseCountryPanel();
        }

        private void CountryBack_Click(object sender, RoutedEventArgs e) => CloseCountryPanel();

        private void CloseCountryPanel()
        {
            CountryPanel.Visibility = Visibility.Collapsed;
            KeyboardRoot.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Null means the pad is not country-aware: NumberComplete holds and the result is not
        /// rewritten.
        /// </summary>
        private Country? _country;
        private bool _pickingCountry;

        /// <summary>Opt the phone pad into the SMS-repost checkbox — the admin-authored
        /// disclosure with a declarative animated checkbox. Shows only when the design can
        /// carry it (profile enabled + label or image).</summary>
        public TouchKeyboardWindow WithRepostCheckbox(RepostCheckbox? box)
        {
            // Only numeric pads with a box that reports Shows get the checkbox; otherwise the
            // toggle stays hidden and RepostAgreed stays null.
            if (_mode != TouchKeyboardMode.Numeric || box == null || !box.Shows) return this;
            StyledInlines.SetStyled(RepostText, (box.Label ?? "").Trim());
            // The label is hidden when its plain text is empty, even if it contains only styling.
            RepostText.Visibility = StyledText.Plain(box.Label).Trim().Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            RepostText.FontSize = ProfileLimits.RepostTextSize.Clamp(box.TextSize);
            // The width scales from 640 at 22pt. For example, 33pt gives 960, capped at the
            // keyboard's own MaxWidth.
            RepostToggle.MaxWidth = Math.Min(KeyboardRoot.MaxWidth, Math.Max(640, 640 * RepostText.FontSize / 22));
            // With no colour configured, the label reuses the prompt's brush.
            _repostInk = string.IsNullOrWhiteSpace(box.TextColor)
                ? PromptText.Foreground
                : Brush(box.TextColor, "#FFFFFF");
            RepostText.Foreground = _repostInk;
            _repostFill = Brush(box.CheckColor, "#22C55E");
            // The XAML's own border and background are captured now, before ShowRepostState
            // overwrites them, so unchecking can restore them.
            _repostEdge = RepostPill.BorderBrush;
            _repostEmpty = RepostBox.Background;
            // The box tracks the text size with a floor of 56. For example, 22pt gives 55, so 56
            // is used; 30pt gives 75.
            double boxSize = Math.Max(56, RepostText.FontSize * 2.5);
            RepostBox.Width = RepostBox.Height = boxSize;
            RepostBox.CornerRadius = new CornerRadius(boxSize * 0.27);
            RepostMark.FontSize = boxSize * 0.55;
            if (_resolveAsset != null && !string.IsNullOrWhiteSpace(box.Image))
            {
                try
                {
                    double h = ProfileLimits.RepostImageSize.Clamp(box.ImageSize);
                    var img = new System.Windows.Media.Imaging.BitmapImage();
                    img.BeginInit();
                    img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // Example: a 40px image height is decoded at 80 pixels tall.
                    img.DecodePixelHeight = (int)(h * 2);   // 2x CSS px — crisp at Retina/4K
                    img.UriSource = new Uri(_resolveAsset(box.Image), UriKind.Absolute);
                    img.EndInit();
                    img.Freeze();
                    RepostImage.Source = img;
                    RepostImage.Height = h;
                    // The width is capped at three times the height, so a wide banner cannot
                    // stretch the row.
                    RepostImage.MaxWidth = h * 3;
                    RepostImage.Visibility = Visibility.Visible;
                }
                catch (Exception) { }
            }
            // With neither text nor image to show, the toggle stays hidden and RepostAgreed stays
            // null.
            if (RepostText.Visibility != Visibility.Visible && RepostImage.Visibility != Visibility.Visible) return this;
            if (box.Placement == RepostPlacement.Top)
            {
                // move it above the entry box rather than below
                KeyboardRoot.Children.Remove(RepostToggle);
                // The toggle must be removed before reinserting it, since an element can have only
                // one parent. Inserting at EntryBox's index places it directly above the entry
                // box.
                KeyboardRoot.Children.Insert(KeyboardRoot.Children.IndexOf(EntryBox), RepostToggle);
                RepostToggle.Margin = new Thickness(0, 0, 0, 22);
            }
            // Syncs the visuals to the initial checked state before the toggle appears.
            ShowRepostState();
            RepostToggle.Visibility = Visibility.Visible;
            return this;
        }

        /// <summary>The declarative half of the checkbox: checked springs up and in the
        /// admin's color, unchecked eases back, and the pill wears the fill when on.</summary>
        private void Repost_Changed(object sender, RoutedEventArgs e)
        {
            // Colours switch at once; only the scale is animated.
            ShowRepostState();
            bool on = RepostToggle.IsChecked == true;
            // Checking animates the scale from 0.6 to 1 over 360ms with a strong overshoot.
            // Unchecking animates from 0.85 to 1 over 180ms with a mild one.
            var spring = new DoubleAnimation(on ? 0.6 : 0.85, 1.0, TimeSpan.FromMilliseconds(on ? 360 : 180))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = on ? 0.9 : 0.4 }
            };
            // The same animation object drives both axes, so the box scales uniformly.
            RepostBoxScale.BeginAnimation(ScaleTransform.ScaleXProperty, spring);
            RepostBoxScale.BeginAnimation(ScaleTransform.ScaleYProperty, spring);
        }

        private void ShowRepostState()
        {
            bool on = RepostToggle.IsChecked == true;
            // Hidden rather than Collapsed, so the check mark keeps its space and the box does not
            // resize.
            RepostMark.Visibility = on ? Visibility.Visible : Visibility.Hidden;
            RepostBox.Background = on ? _repostFill : _repostEmpty;
            RepostBox.BorderBrush = on ? _repostFill : _repostInk;   // ink brush when empty
            RepostPill.BorderBrush = on ? _repostFill : _repostEdge;
        }

        /// <summary>
        /// Placeholder brushes until WithRepostCheckbox sets real ones; ShowRepostState only runs
        /// once they have been set.
        /// </summary>
        private Brush _repostFill = Brushes.Transparent, _repostInk = Brushes.White, _repostEdge = Brushes.Transparent, _repostEmpty = Brushes.Transparent;
    }
}
