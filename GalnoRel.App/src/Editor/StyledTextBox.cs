using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

internal sealed class StyledTextBox : StackPanel
{
    private readonly RichTextBox _box;
    private readonly Popup _bar;
    private readonly Button _boldButton;
    private readonly Action<string> _onChange;
    private readonly Color _ink;
    private readonly Profile? _profile;
    private readonly static (int Percent, string Name)[] Sizes =
    [
        (75, "Small"), (100, "Normal"), (150, "Large"), (200, "Huge"),
    ];
    private readonly string _baseFont;
    private readonly static string[] QuickColors = ["#FF2D95", "#F5C400", "#1F9FCA", "#FFFFFF"];
    // Fonts nearly every phone has, offered even on a card that keeps its own family.
    private readonly static string[] CommonFonts =
    [
        "Arial", "Georgia", "Times New Roman", "Verdana", "Trebuchet MS", "Courier New",
        "Arial Black", "Impact", "Comic Sans MS", "Segoe UI", "Bahnschrift", "Segoe Script",
    ];
    private string _saved;
    private bool _loading;
    // A click pins the next insert to where it landed, even after the caret has moved away.
    private bool _clickedIn;

    // onChange fires on every edit, with the round-tripped text, so it autosaves with the rest of the card.
    // name is the box's accessible name; multiLine lets Enter start a new line (multi-line fields only).
    // background/ink are the card's colors (hex) — ink is the text, caret, and chip tint. When either is
    // null the box keeps its dark defaults.
    public StyledTextBox(string value, Action<string> onChange, string name, bool multiLine, string? background, string? ink, Profile? profile = null, string? font = null)
    {
        _onChange = onChange;
        _profile = profile;
        _saved = value ?? string.Empty;
        _ink = Opaque(ink, Colors.White);
        var fill = Opaque(background, Color.FromRgb(0x0B, 0x0E, 0x14));
        _box = new RichTextBox
        {
            Background = new SolidColorBrush(fill),
            Foreground = new SolidColorBrush(_ink),
            CaretBrush = new SolidColorBrush(_ink),
            SelectionBrush = new SolidColorBrush(Color.FromRgb(0x37, 0x8A, 0xDD)),
            SelectionOpacity = 0.45,
            FontSize = 15,
            AcceptsReturn = multiLine,
            AcceptsTab = false,
            AllowDrop = false,
            Padding = new Thickness(8, 7, 8, 7),
            BorderThickness = new Thickness(1.5),
            MinHeight = 38,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        if (!string.IsNullOrWhiteSpace(font))
        {
            _box.FontFamily = AppFonts.Resolve(profile, font);
        }
        // This is captured after the optional font is applied, so FontOf compares runs against the
        // font the box actually uses.
        _baseFont = AppFonts.NameOf(_box.FontFamily);
        // Border/Accent track the theme, so a midnight card keeps a visible hairline.
        _box.SetResourceReference(Control.BorderBrushProperty, "Brush.Border");
        // This is set on any keyboard focus, whether from a click, Tab, or Insert's own Focus
        // call.
        _box.GotKeyboardFocus += (_, _) => { _clickedIn = true; _box.SetResourceReference(Control.BorderBrushProperty, "Brush.Accent"); };
        _box.LostKeyboardFocus += (_, _) => { _box.SetResourceReference(Control.BorderBrushProperty, "Brush.Border"); _bar.IsOpen = false; };
        AutomationProperties.SetName(_box, name);
        // No block margins, so the box hugs its one line and never peeks past the field's clip.
        _box.Document.PagePadding = new Thickness(0);
        // The implicit style reaches every paragraph, including the ones Load and Enter create
        // later.
        _box.Document.Resources[typeof(Paragraph)] = new Style(typeof(Paragraph))
        {
            Setters = { new Setter(Block.MarginProperty, new Thickness(0)) },
        };
        Load(_saved);
        _box.TextChanged += (_, _) => OnTextChanged();
        _box.SelectionChanged += (_, _) => ShowBar();
        DataObject.AddPastingHandler(_box, PasteAsWords);
        BlockUnsavedFormatting();
        // This is built before the bar because BuildBar places it first and ShowBar recolors it.
        _boldButton = BarButton("B", "Bold (Ctrl+B)", ToggleBold, bold: true);
        _bar = new Popup
        {
            PlacementTarget = _box,
            Placement = PlacementMode.Relative,
            AllowsTransparency = true,
            StaysOpen = true,
            Child = BuildBar(),
        };
        _box.ContextMenu = BuildMenu();
        Children.Add(_box);
        var hint = new TextBlock
        {
            Text = "Select words to style them. Right-click for more.",
            FontSize = 11,
            Margin = new Thickness(2, 3, 0, 0),
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        Children.Add(hint);
        Loaded += (_, _) =>
        {
            // The adorner sits outside the box's own clip, so the first and last chips are never cut off.
            var layer = AdornerLayer.GetAdornerLayer(_box);
            // Loaded can fire again when the control is re-parented. Adding the chip adorner only
            // when none exists prevents drawing the chips twice.
            if (layer is not null && layer.GetAdorners(_box) is null)
            {
                layer.Add(new TokenChips(_box, _ink));
            }
            // A deactivated window closes the bar. Scrolling drags the box along, so the bar has to
            // follow rather than drift to wherever it was opened.
            if (Window.GetWindow(this) is { } window)
            {
                // ScrollChanged bubbles, so this catches any scroll viewer in the window, not only
                // the one holding this box.
                window.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => ShowBar()));
                window.Deactivated += (_, _) => _bar.IsOpen = false;
            }
        };
        Unloaded += (_, _) => _bar.IsOpen = false;    // leaving the popup open strands it over the card list
    }

    public string Value => _saved;
    internal RichTextBox Box => _box;

    // Put the words where the guest was typing, or at the end when the box was never clicked.
    public void Insert(string words)
    {
        (_clickedIn ? _box.CaretPosition : _box.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward))
            .InsertTextInRun(words);
        _box.Focus();
    }

    private void Load(string text)
    {
        // While loading, TextChanged must not serialize half-built paragraphs or report the load
        // back as an edit.
        _loading = true;
        var blocks = _box.Document.Blocks;
        blocks.Clear();
        var paragraph = new Paragraph();
        blocks.Add(paragraph);
        foreach (var styled in StyledText.Parse(text))
        {
            // Each newline starts a new paragraph, including one that falls inside a styled span.
            // For example, "a\n\nb" becomes three paragraphs, and the middle one is empty.
            var lines = styled.Text.Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    blocks.Add(paragraph = new Paragraph());
                }
                // An empty line adds no run, but its paragraph remains, so Save still writes it as
                // an empty line.
                if (lines[i].Length == 0)
                {
                    continue;
                }
                var run = new Run(lines[i]);
                if (styled.Bold)
                {
                    run.FontWeight = FontWeights.Bold;
                }
                if (styled.Color is { } hex && ColorConverter.ConvertFromString(hex) is Color color)
                {
                    run.Foreground = new SolidColorBrush(color);
                }
                if (styled.Size != 100)
                {
                    // Sizes are stored as a percent of the box's base size: Large (150) on a 15 px
                    // box is 22.5 px.
                    run.FontSize = _box.FontSize * styled.Size / 100.0;
                }
                if (styled.Font is { } name)
                {
                    run.FontFamily = AppFonts.Resolve(_profile, name);
                }
                paragraph.Inlines.Add(run);
            }
        }
        _loading = false;
    }

    // Serializes back to the plain-text convention, so the card file never needs to know about WPF.
    private string Save()
    {
        // One line per paragraph. An empty paragraph writes as an empty line, so blank lines
        // survive the round trip through Load.
        var lines = _box.Document.Blocks.OfType<Paragraph>()
            .Select(p => StyledText.Write(RunsOf(p.Inlines)));
        return string.Join(Environment.NewLine, lines);
    }

    // A formatting run that has since been cleared back to the base color writes as plain text.
    private IEnumerable<StyledRun> RunsOf(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run run)
            {
                // Weights of 600 and above (SemiBold, Bold, Black) save as bold. Anything lighter
                // saves as normal.
                yield return new StyledRun(run.Text, run.FontWeight.ToOpenTypeWeight() >= 600,
                    ColorOf(run), SizeOf(run), FontOf(run));
            }
            else if (inline is Span span)
            {
                foreach (var child in RunsOf(span.Inlines))
                {
                    yield return child;
                }
            }
            else if (inline is LineBreak)
            {
                // A LineBreak inside a paragraph writes as a newline, and the next Load turns it
                // into a separate paragraph.
                yield return new StyledRun(Environment.NewLine, false, null, 100, null);
            }
        }
    }

    private string? ColorOf(TextElement run)
    {
        var foreground = run.Foreground as SolidColorBrush;
        // A run recolored to the card's ink, which is what "Normal color" applies, writes with no
        // color, so it still follows the card if the ink changes later.
        if (foreground is null || foreground.Color == _ink)
        {
            return null;
        }
        var c = foreground.Color;
        // Alpha is written only when the color is not fully opaque, so half-transparent red writes
        // "#80FF0000" and opaque red writes "#FF0000".
        return c.A != 255 ? $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    private string? FontOf(TextElement run)
    {
        var name = AppFonts.NameOf(run.FontFamily);
        // A run in the box's own font, or in a family StyledText will not accept as a name, writes
        // with no font.
        return string.Equals(name, _baseFont, StringComparison.OrdinalIgnoreCase) || !StyledText.IsFontName(name) ? null : name;
    }

    private int SizeOf(TextElement run)
    {
        var percent = (int)Math.Round(run.FontSize / _box.FontSize * 100);
        // Example: 15.2 px on a 15 px box rounds to 101 and writes as Normal; 60 px would be 400
        // and writes as 300.
        return Math.Abs(percent - 100) <= 2 ? 100 : Math.Clamp(percent, 50, 300); // Normal within rounding noise
    }

    private void OnTextChanged()
    {
        if (_loading)
        {
            return;
        }
        var text = Save();
        // Edits that serialize to the same text, such as recoloring to the ink, do not call
        // onChange. The bar is still repositioned either way.
        if (text != _saved)
        {
            _saved = text;
            _onChange(text);
        }
        ShowBar();
    }

    // A field has no room for line breaks, so only a single-line box flattens the newlines away.
    private void PasteAsWords(object sender, DataObjectPastingEventArgs e)
    {
        if (e.SourceDataObject.GetData(DataFormats.UnicodeText) is string text)
        {
            if (!_box.AcceptsReturn)
            {
                // "\r\n" is replaced first so it becomes one space instead of two.
                text = text.Replace("\r\n", " ").Replace('\n', ' ');
            }
            var data = new DataObject();
            data.SetData(DataFormats.UnicodeText, text);
            e.DataObject = data;
        }
        else
        {
            // Only Unicode text gets through. Any other content cancels the paste outright.
            e.CancelCommand();               // pictures and files have nowhere to go in a text box
        }
    }

    // Ctrl+U, Ctrl+I, subscript, alignment, lists, indents — each would edit this field only, and then vanish.
    private void BlockUnsavedFormatting()
    {
        foreach (var command in new[]
        {
            EditingCommands.ToggleItalic, EditingCommands.ToggleUnderline,
            EditingCommands.ToggleSubscript, EditingCommands.ToggleSuperscript,
            EditingCommands.AlignLeft, EditingCommands.AlignCenter, EditingCommands.AlignRight, EditingCommands.AlignJustify,
            EditingCommands.ToggleBullets, EditingCommands.ToggleNumbering,
            EditingCommands.IncreaseIndentation, EditingCommands.DecreaseIndentation,
        })
        {
            // Both handlers mark the event handled, and CanExecute is false, so menu entries and
            // keyboard gestures for these commands do nothing.
            _box.CommandBindings.Add(new CommandBinding(command,
                (_, e) => e.Handled = true,              // swallowed: the field owns its save shape
                (_, e) => { e.CanExecute = false; e.Handled = true; }));
        }
        // These override the built-in versions, so size steps snap to the Sizes list and bold
        // follows the same 600 threshold used when saving.
        _box.CommandBindings.Add(new CommandBinding(EditingCommands.IncreaseFontSize, (_, e) => { StepSize(1); e.Handled = true; }));
        _box.CommandBindings.Add(new CommandBinding(EditingCommands.DecreaseFontSize, (_, e) => { StepSize(-1); e.Handled = true; }));
        _box.CommandBindings.Add(new CommandBinding(EditingCommands.ToggleBold, (_, e) => { ToggleBold(); e.Handled = true; }));
    }

    // A selection of mixed weights reports no single weight, and counts as not bold.
    private bool SelectionIsBold()
    {
        var weight = _box.Selection.GetPropertyValue(TextElement.FontWeightProperty);
        // A mixed selection returns DependencyProperty.UnsetValue instead of a FontWeight, so the
        // check fails.
        return weight is FontWeight w && w.ToOpenTypeWeight() >= 600;
    }

    private void ToggleBold()
    {
        // A mixed or non-bold selection becomes bold. Only a selection that is entirely bold turns
        // back to normal.
        _box.Selection.ApplyPropertyValue(TextElement.FontWeightProperty,
            SelectionIsBold() ? FontWeights.Normal : FontWeights.Bold);
        Refocus();
    }

    // null resets to the card's own ink — the point of the choice is staying readable on that card.
    private void ApplyColor(Color? color)
    {
        _box.Selection.ApplyPropertyValue(TextElement.ForegroundProperty,
            new SolidColorBrush(color ?? _ink));
        Refocus();
    }

    // "More…" opens the full colour picker, the one this app uses everywhere, as a modal over the box.
    private void PickColor()
    {
        var owner = Window.GetWindow(this);
        var host = owner as IColorPickerHost;
        var picker = new ColorPickerWindow("#FF2D95", ColorPickerWindow.DefaultPresets, false) { Owner = owner };
        // The host is told before the dialog opens. The finally block reports it closed even when
        // the result cannot be parsed.
        host?.ColorPickerOpening();
        try
        {
            if (picker.ShowDialog() == true && ColorConverter.ConvertFromString(picker.Result) is Color picked)
            {
                ApplyColor(picked);
            }
        }
        catch (FormatException)
        {
            // A hex that will not parse cannot be applied.
        }
        finally
        {
            host?.ColorPickerClosed(false);
        }
    }

    private int SelectionSize()
    {
        // A mixed selection reads as 100, so a size step starts from Normal.
        return _box.Selection.GetPropertyValue(TextElement.FontSizeProperty) is double size
            ? (int)Math.Round(size / _box.FontSize * 100)
            : 100;                                        // mixed sizes report as unset
    }

    private void ApplySize(int percent)
    {
        _box.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, _box.FontSize * percent / 100.0);
        Refocus();
    }

    // Ctrl+[ / Ctrl+] step through the same list the menu shows.
    private void StepSize(int direction)
    {
        var now = SelectionSize();
        // Sizes must stay in ascending order for these lookups. The ±2 margin matches SizeOf's
        // rounding. From 100, up gives 150 and down gives 75; from 120, up gives 150 and down
        // gives 100. At 200, up stays at 200.
        var next = direction > 0
            ? Sizes.Select(s => s.Percent).FirstOrDefault(s => s > now + 2, Sizes[^1].Percent)
            : Sizes.Select(s => s.Percent).LastOrDefault(s => s < now - 2, Sizes[0].Percent);
        ApplySize(next);
    }

    // Only named fonts reach the guest's renderer; a null family inherits the box's own font.
    private void ApplyFont(string? name)
    {
        // Applying the box's own family makes FontOf write no font, so the run inherits the card's
        // font again.
        _box.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty,
            name is null ? _box.FontFamily : AppFonts.Resolve(_profile, name));
        Refocus();
    }

    // Built fresh per picker, since a new font may have been uploaded since the last one closed.
    private IEnumerable<MenuItem> FontItems()
    {
        var normal = new MenuItem { Header = "Normal font" };
        normal.Click += (_, _) => ApplyFont(null);
        yield return normal;

        var installed = AppFonts.InstalledNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The profile's families come first, then the common fonts actually installed. Names are
        // kept only if StyledText accepts them, and duplicates are dropped case-insensitively, so
        // a profile font that is also common appears once, in the profile's position.
        var names = AppFonts.ProfileFamilies(_profile).Select(AppFonts.NameOf)
            .Concat(CommonFonts.Where(installed.Contains))
            .Where(StyledText.IsFontName).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            var item = new MenuItem
            {
                Header = new TextBlock { Text = name, FontFamily = AppFonts.Resolve(_profile, name), FontSize = 14 },
            };
            AutomationProperties.SetName(item, name);
            item.Click += (_, _) => ApplyFont(name);
            yield return item;
        }
    }

    // The bar has no room for a font list, so it opens as its own small menu.
    private void ShowFontMenu()
    {
        var menu = new ContextMenu { PlacementTarget = _box, Placement = PlacementMode.MousePoint };
        foreach (var item in FontItems())
        {
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void ClearStyling()
    {
        // With nothing selected, this clears the styling of the whole document.
        var range = _box.Selection.IsEmpty ? new TextRange(_box.Document.ContentStart, _box.Document.ContentEnd) : _box.Selection;
        range.ClearAllProperties();
        Refocus();
    }

    private void Refocus()
    {
        _box.Focus();
        ShowBar();
    }

    private void ShowBar()
    {
        if (_bar is null)
        {
            return;                                      // the bar is not built yet during construction
        }
        // The bar only shows for a non-empty selection in a focused, visible box.
        if (_box.Selection.IsEmpty || !_box.IsKeyboardFocusWithin || !_box.IsVisible)
        {
            _bar.IsOpen = false;
            return;
        }
        var start = _box.Selection.Start.GetCharacterRect(LogicalDirection.Forward);
        _bar.Child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var flip = SystemParameters.MenuDropAlignment ? _bar.Child.DesiredSize.Width : 0;  // RTL mirrors the bar, and a raw offset would put it back on the left
        // The bar sits 10 left of the selection start, but never past the box's left edge.
        _bar.HorizontalOffset = Math.Max(0, start.Left - 10) + flip;
        // The bar is 28 tall, with 8 of padding, 2 of border and 6 of margin, so 44 in all. At 46
        // above the selection's top it clears the text by about 2.
        _bar.VerticalOffset = start.Top - 46;
        // The bold button highlights when the whole selection is bold.
        _boldButton.SetResourceReference(Control.BackgroundProperty,
            SelectionIsBold() ? "Brush.AccentSoft" : "Brush.Card");
        _bar.IsOpen = true;
    }

    private Border BuildBar()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(_boldButton);
        foreach (var hex in QuickColors)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            panel.Children.Add(BarButton(Dot(color), "Color: " + hex, () => ApplyColor(color)));
        }
        panel.Children.Add(BarButton("…", "More colors", PickColor));               // the full picker, with swatches
        panel.Children.Add(new Rectangle { Width = 1, Fill = Brushes.LightGray, Margin = new Thickness(4, 4, 4, 4) });
        panel.Children.Add(BarButton("Aa", "Font", ShowFontMenu));
        panel.Children.Add(new Rectangle { Width = 1, Fill = Brushes.LightGray, Margin = new Thickness(4, 4, 4, 4) });
        panel.Children.Add(BarButton("A-", "Smaller (Ctrl+[)", () => StepSize(-1)));
        panel.Children.Add(BarButton("A+", "Bigger (Ctrl+])", () => StepSize(1)));
        panel.Children.Add(BarButton("Clear", "Clear styling", ClearStyling));
        var border = new Border
        {
            Child = panel,
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 6, 6),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.18 },
        };
        border.SetResourceReference(Border.BackgroundProperty, "Brush.Card");
        border.SetResourceReference(Border.BorderBrushProperty, "Brush.BorderStrong");
        return border;
    }

    // Buttons never take focus from the box, and each carries its tip as its accessible name.
    private static Button BarButton(object content, string tip, Action click, bool bold = false)
    {
        var button = new Button
        {
            Content = content, ToolTip = tip, Focusable = false, MinWidth = 28, Height = 28,
            Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(1, 0, 1, 0),
            BorderThickness = new Thickness(0), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        };
        button.SetResourceReference(Control.BackgroundProperty, "Brush.Card");
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    private static Ellipse Dot(Color color) => new()
    {
        Width = 16, Height = 16, Fill = new SolidColorBrush(color),
        Stroke = Brushes.Gray, StrokeThickness = color == Colors.White ? 1 : 0,
    };

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        // The check mark is set when the menu opens, so clicking the item toggles bold without the
        // item toggling its own state.
        var bold = new MenuItem { Header = "Bold", InputGestureText = "Ctrl+B", IsCheckable = false };
        bold.Click += (_, _) => ToggleBold();

        var color = new MenuItem { Header = "Color" };
        foreach (var (hex, name) in new[] { ("#FF2D95", "Pink"), ("#E24B4A", "Red"), ("#F5C400", "Yellow"),
            ("#1D9E75", "Green"), ("#1F9FCA", "Blue"), ("#7F77DD", "Purple"), ("#FFFFFF", "White"), ("#000000", "Black") })
        {
            var value = (Color)ColorConverter.ConvertFromString(hex);
            var item = new MenuItem { Header = name, Icon = Dot(value) };
            item.Click += (_, _) => ApplyColor(value);
            color.Items.Add(item);
        }
        color.Items.Add(new Separator());
        var normal = new MenuItem { Header = "Normal color" };
        normal.Click += (_, _) => ApplyColor(null);
        color.Items.Add(normal);
        var more = new MenuItem { Header = "More colors…" };
        more.Click += (_, _) => PickColor();
        color.Items.Add(more);

        var size = new MenuItem { Header = "Size" };
        foreach (var (percent, name) in Sizes)
        {
            // Tag holds the percent so the Opened handler can tick the matching size.
            var item = new MenuItem { Header = name, Tag = percent };
            item.Click += (_, _) => ApplySize(percent);
            size.Items.Add(item);
        }
        var font = new MenuItem { Header = "Font", ToolTip = "On a guest's phone, a font the phone does not have shows in the page's own." };
        var clear = new MenuItem { Header = "Clear styling" };
        clear.Click += (_, _) => ClearStyling();

        menu.Items.Add(bold);
        menu.Items.Add(color);
        menu.Items.Add(size);
        menu.Items.Add(font);
        menu.Items.Add(clear);
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "Cut", Command = ApplicationCommands.Cut, CommandTarget = _box });
        menu.Items.Add(new MenuItem { Header = "Copy", Command = ApplicationCommands.Copy, CommandTarget = _box });
        menu.Items.Add(new MenuItem { Header = "Paste", Command = ApplicationCommands.Paste, CommandTarget = _box });
        menu.Opened += (_, _) =>
        {
            _bar.IsOpen = false;                          // the two never show together
            // Font items are rebuilt each time the menu opens, for the same reason FontItems is
            // built fresh for the picker.
            font.Items.Clear();
            foreach (var item in FontItems())
            {
                font.Items.Add(item);
            }
            bold.IsChecked = SelectionIsBold();
            var now = SelectionSize();
            foreach (MenuItem item in size.Items)
            {
                // The ±2 margin matches SizeOf, so a size saved as Normal ticks Normal.
                item.IsChecked = Math.Abs((int)item.Tag! - now) <= 2;
            }
        };
        return menu;
    }

    // The card's own colors as a plain #RRGGBB box color; anything unparseable keeps the supplied
    // fallback, and translucency is dropped, so a half-configured profile never turns the boxes invisible.
    private static Color Opaque(string? hex, Color fallback)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(hex)
                && ColorConverter.ConvertFromString(hex) is Color c)
            {
                // Only RGB is kept, so a color like "#00000000" still gives an opaque box.
                return Color.FromRgb(c.R, c.G, c.B);
            }
        }
        catch (FormatException)
        {
            // keep the fallback
        }
        return fallback;
    }

    // A chip around each #tag, drawn in the card's own ink. An adorner sits over the editor's
    // content, so the outline belongs to the glass — it measures the words a run gives no box for.
    private sealed class TokenChips : Adorner
    {
        private readonly RichTextBox _box;
        private readonly Brush _fill;
        private readonly Pen _edge;

        public TokenChips(RichTextBox box, Color ink) : base(box)
        {
            _box = box;
            IsHitTestVisible = false;                     // the caret and clicks belong to the text under it
            // The fill is about 16% of the ink (0x28 / 255), and the edge about 35% (0x5A / 255).
            _fill = new SolidColorBrush(Color.FromArgb(0x28, ink.R, ink.G, ink.B));
            _edge = new Pen(new SolidColorBrush(Color.FromArgb(0x5A, ink.R, ink.G, ink.B)), 1);
            // Chips depend on both the text and the layout, so either change redraws them.
            box.TextChanged += (_, _) => InvalidateVisual();
            box.SizeChanged += (_, _) => InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Runs nested inside spans are included. Line breaks carry no text and produce no
            // chips.
            foreach (var run in Runs(_box.Document.Blocks.OfType<Paragraph>().SelectMany(p => p.Inlines)))
            {
                foreach (var (start, length) in TextTokens.Spans(run.Text))
                {
                    // Inside a run's text, each offset is one character. An offset past the run's
                    // end gives null, and that span is skipped.
                    var from = run.ContentStart.GetPositionAtOffset(start);
                    var to = run.ContentStart.GetPositionAtOffset(start + length);
                    if (from is null || to is null)
                    {
                        continue;
                    }
                    var a = from.GetCharacterRect(LogicalDirection.Forward);
                    var b = to.GetCharacterRect(LogicalDirection.Backward);
                    if (a.IsEmpty || b.IsEmpty || Math.Abs(a.Top - b.Top) > 1)
                    {
                        continue;                         // wrapped lines need a chip each; a hashtag almost never wraps
                    }
                    dc.DrawRoundedRectangle(_fill, _edge,
                        new Rect(a.Left - 3, a.Top, Math.Max(0, b.Right - a.Left) + 6, a.Height), 4, 4);
                }
            }
        }

        private static IEnumerable<Run> Runs(IEnumerable<Inline> inlines)
        {
            foreach (var inline in inlines)
            {
                if (inline is Run run)
                {
                    yield return run;
                }
                else if (inline is Span span)
                {
                    foreach (var child in Runs(span.Inlines))
                    {
                        yield return child;
                    }
                }
            }
        }
    }
}
