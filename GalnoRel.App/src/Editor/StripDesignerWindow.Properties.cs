/*
 * Builds the right-hand properties panel of the strip designer for one text item, for several
 * selected items, or for the design itself, and wires each control to write straight into the
 * layout model. Most edits follow one order: Snapshot() records an undo step, the model is
 * changed, the canvas or panel is refreshed, then Changed reports it. Controls that fire many
 * value changes fold them into one step through flags: _textSnapshotPending for the content box,
 * _colorPicking for the colour dialogue, and a local sizeSnapshot for the size slider.
 * _syncingPanel marks writes the code makes to its own controls, so they are not taken as edits.
 * The printer's media list for the sheet hint is read in the background and cached in
 * _printerMedia, with _printerMediaReading naming the printer being read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

public partial class StripDesignerWindow
{
    /// <summary>The right panel when one text item is selected.</summary>
    private void BuildTextProperties(StripItem item)
    {
        // Every handler below closes over this text model and writes to it directly.
        var text = item.Text;
        PropertiesTitle.Text = "Text";

        _textContentBox = new TextBox { Text = text.Text, FontSize = 12.5, Padding = new Thickness(9, 6, 9, 6), AcceptsReturn = false };
        // Coming back into the box records anything still pending. A token chip relies on this: it
        // marks the text pending and then focuses the box.
        _textContentBox.GotKeyboardFocus += (_, _) => RecordTextPending();
        // Typing only marks the text pending. The model is not written per keystroke, so a word
        // typed in one visit becomes one undo step.
        _textContentBox.TextChanged += (_, _) => _textSnapshotPending = true;
        // The sender is compared with the current box because a rebuilt panel replaces
        // _textContentBox. An old box losing focus then records nothing.
        _textContentBox.LostKeyboardFocus += (box, _) => { if (box == _textContentBox) RecordTextPending(); };
        PropertiesPanel.Children.Add(_textContentBox);

        var chips = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (token, meaning) in TextTokens.Available(_profile, PluginGates.JalleDor))
        {
            // Tokens not in TextTokens.BuiltIn, compared without regard to case, get the accent
            // colours.
            chips.Children.Add(TokenChip("{" + token + "}", meaning, !TextTokens.BuiltIn.Any(b => string.Equals(b.Token, token, StringComparison.OrdinalIgnoreCase))));
        }
        PropertiesPanel.Children.Add(chips);

        // Kept in a field so RecordTextPending can rewrite the preview after each committed
        // change.
        _printsAs = Hint("Prints as: " + StyledText.Plain(text.Text, SampleTokens));
        PropertiesPanel.Children.Add(_printsAs);

        var font = FontPicker.Create(_profile, text.FontFamily, name => { text.FontFamily = name; RefreshTextVisual(text); Changed("Font: " + name); }, 150);
        var bold = new CheckBox { Content = "Bold", IsChecked = text.Bold, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        bold.Checked += (_, _) => { text.Bold = true; RefreshTextVisual(text); Changed("Bold"); };
        bold.Unchecked += (_, _) => { text.Bold = false; RefreshTextVisual(text); Changed("Regular"); };
        PropertiesPanel.Children.Add(Row("Font", Inline(font, bold)));

        // The stored size is a fraction of the strip height. The clamp limits only what the slider
        // shows, not the stored value, until an edit writes it.
        var size = new Slider { Minimum = 0.01, Maximum = 0.15, Value = Math.Clamp(text.FontSize, 0.01, 0.15), Width = 150, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // True while a mouse drag of the slider has already taken its undo snapshot.
        var sizeSnapshot = false;
        TextBox? sizeBox = null;
        // Typed points become a fraction of the strip height. For example, 18 pt on a 6 in strip
        // is 18/72 = 0.25 in, and 0.25/6 ≈ 0.042. A typed 90 pt on the same strip gives 0.208,
        // which is clamped to 0.15, and the box then reads 65 pt.
        sizeBox = NumberBox("", "pt", 1, "0", v => EditSize(() => { text.FontSize = Math.Clamp(v / 72 / _layout.StripHeightInches, 0.01, 0.15); }));
        // Fills the box and the slider from the stored size before any handler is attached.
        RefreshSize();
        // RefreshSize setting size.Value also raises this event, but _syncingPanel makes EditSize
        // ignore it.
        size.ValueChanged += (_, _) => EditSize(() => { text.FontSize = size.Value; });
        // Releasing the mouse, a key step or leaving the slider ends the walk, so the next change
        // takes a fresh snapshot.
        size.PreviewMouseLeftButtonUp += (_, _) => CloseSizeWalk();
        size.KeyUp += (_, _) => CloseSizeWalk();
        size.LostKeyboardFocus += (_, _) => CloseSizeWalk();
        PropertiesPanel.Children.Add(Row("Size", Inline(size, WithUnit(sizeBox, "pt")),
            "Type height as a fraction of the strip, shown in points."));

        // A walk of the slider is one undo step, as AutoSlider_Changed does it; a typed size or a
        // key step is a step of its own.
        void EditSize(Action change)
        {
            // These are changes caused by RefreshSize writing the controls, not by the user.
            if (_syncingPanel)
                return;
            // A drag snapshots once: the first change takes a snapshot and sets sizeSnapshot, and
            // later changes while the button is held skip it. With the button up, as for a typed
            // value or a key, every change snapshots and sizeSnapshot stays false.
            if (!sizeSnapshot || Mouse.LeftButton != MouseButtonState.Pressed)
            {
                Snapshot();
                sizeSnapshot = Mouse.LeftButton == MouseButtonState.Pressed;
            }
            change();
            RefreshSize();
            RefreshTextVisual(text);
            Changed(null);
        }

        // The slider and the box show the stored size, the box in points: 0.028 of a 6 in strip is 12 pt.
        void RefreshSize()
        {
            // The flag is restored rather than cleared, so a caller that was already syncing stays
            // syncing.
            var previous = _syncingPanel;
            _syncingPanel = true;
            try
            {
                // Converts back to points. For example, 0.05 of a 4 in strip is 0.05 × 4 × 72 =
                // 14.4, shown as 14.
                SetIfIdle(sizeBox, text.FontSize * _layout.StripHeightInches * 72, "0");
                size.Value = Math.Clamp(text.FontSize, 0.01, 0.15);
            }
            finally
            {
                _syncingPanel = previous;
            }
        }

        void CloseSizeWalk() => sizeSnapshot = false;

        var colorField = ColorField.Create(text.Color, value => { text.Color = value; RefreshTextVisual(text); Changed("Text colour: " + value); });
        PropertiesPanel.Children.Add(Row("Color", colorField));

        var aligns = new StackPanel { Orientation = Orientation.Horizontal };
        // One toggle per TextAlign value. Tag carries the value, and IsChecked reflects the
        // alignment only at the time the panel is built.
        foreach (var align in Enum.GetValues<TextAlign>())
        {
            var target = align;
            var toggle = new ToggleButton { Content = target.ToString(), IsChecked = text.Align == target, Style = (Style)FindResource("Toggle"), Tag = target };
            toggle.Click += (_, _) => { text.Align = target; RefreshTextVisual(text); Changed("Aligned " + target); };
            aligns.Children.Add(toggle);
        }
        PropertiesPanel.Children.Add(Row("Align", aligns));

        // The rows that other item kinds share come after the text-specific ones.
        AddGeometryRows(item);
        AddLayerRow(item);
        AddCommonActions(item);
    }

    /// <summary>
    /// A chip that puts its token into the content box, at the caret when the box has
    /// focus and at the end otherwise.
    /// </summary>
    /// <param name="accent">True for tokens beyond the built-in set.</param>
    private Button TokenChip(string token, string meaning, bool accent)
    {
        var chip = new Button
        {
            Content = token,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 11,
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 4, 4),
            ToolTip = meaning,
            Background = (Brush)ThemeResources.Res(this, accent ? "Brush.AccentSoft" : "Brush.CardMuted"),
            BorderBrush = (Brush)ThemeResources.Res(this, accent ? "Brush.Accent" : "Brush.Border"),
            Foreground = (Brush)ThemeResources.Res(this, accent ? "Brush.AccentHover" : "Brush.TextSecondary"),
        };
        chip.Click += (_, _) =>
        {
            if (_textContentBox is null)
            {
                return;
            }
            // For example, with "Hi " in the box and the caret at 3, the token "{name}" goes in at
            // 3 and the caret lands at 9. Without focus it is appended.
            var at = _textContentBox.IsKeyboardFocusWithin ? _textContentBox.CaretIndex : _textContentBox.Text.Length;

            // Marked before the text is set. If the box was not focused, Focus() then raises
            // GotKeyboardFocus, which records the insertion as its own undo step.
            _textSnapshotPending = true;
            _textContentBox.Text = _textContentBox.Text.Insert(at, token);
            _textContentBox.Focus();
            _textContentBox.CaretIndex = at + token.Length;
        };
        return chip;
    }

    /// <summary>
    /// Puts what was typed into the text item, as one undo step however many keys it took. The box
    /// marks its text pending as it changes; leaving the box, or coming back to it after a token
    /// chip, records it.
    /// </summary>
    private void RecordTextPending()
    {
        // Records only when something is pending, a box exists, and the panel was built for a
        // StripText, which the pattern binds as text.
        if (!_textSnapshotPending || _textContentBox is null || _panelFor is not StripText text)
        {
            return;
        }
        // The flag is cleared before comparing, so text that was typed and then put back clears it
        // without adding an undo step.
        _textSnapshotPending = false;
        if (_textContentBox.Text == text.Text)
        {
            return;
        }
        // The snapshot comes before the write so that undo restores the earlier text.
        Snapshot();
        text.Text = _textContentBox.Text;
        RefreshTextVisual(text);
        if (_printsAs is not null)
        {
            _printsAs.Text = "Prints as: " + StyledText.Plain(text.Text, SampleTokens);
        }
        Changed("Text changed");
    }

    /// <summary>
    /// The opening takes the one snapshot for the whole dialogue. While _colorPicking is set,
    /// ColorEdit applies changes without adding more.
    /// </summary>
    void IColorPickerHost.ColorPickerOpening()
    {
        Snapshot();
        _colorPicking = true;
    }

    void IColorPickerHost.ColorPickerClosed(bool changed)
    {
        _colorPicking = false;
        if (changed)
        {
            Changed(null);
        }
        else
        {
            // A dialogue closed with no change takes back its opening snapshot, so it leaves no
            // empty undo step.
            WithdrawSnapshot();
        }
    }

    /// <summary>A picker dialogue, undoable as one step: the controls raise value
    /// changes while it is open, which must not add another step to undo.</summary>
    private void ColorEdit(Action apply)
    {
        // Inside an open picker the change joins the step taken at opening.
        if (_colorPicking)
        {
            apply();
            return;
        }
        // Outside a picker, each colour change is its own step.
        Snapshot();
        apply();
        Changed(null);
    }

    /// <summary>What several selected items share, with one control set instead of
    /// the rows a single item gets.</summary>
    private void BuildMultiProperties()
    {
        PropertiesTitle.Text = $"{_selection.Count} items";
        // Groups by Kind in order of first appearance. A group of three with Kind K reads "3 k"
        // plus "s", and a group of one has no "s".
        var kinds = _selection.GroupBy(i => i.Kind).Select(g => $"{g.Count()} {g.Key.ToString().ToLowerInvariant()}{(g.Count() == 1 ? "" : "s")}");
        PropertiesPanel.Children.Add(Hint(string.Join(", ", kinds) + ". Align, spread and match act on all of them. Drag to move them together."));

        var actions = Wrapped(
            Small("Duplicate", (_, _) => DuplicateSelection(), "Ctrl+D"),
            Small("Remove", (_, _) => RemoveSelection(), "Delete", "Button.Danger"));
        actions.Margin = new Thickness(0, 10, 0, 0);
        PropertiesPanel.Children.Add(actions);
    }

    /// <summary>
    /// Which printer gets this design. Resolved when the receipt is built, not when the
    /// booth starts, so swapping printers between sessions works.
    /// </summary>
    private void AddPrintsOnRow()
    {
        var roster = _profile.Printers;
        // A roster with no choice gets no row at all.
        if (!roster.HasChoice)
        {
            return;
        }

        var combo = new ComboBox { FontSize = 12.5 };
        // An empty Tag stands for the default printer. If there is no default, the label shows
        // empty brackets.
        combo.Items.Add(new ComboBoxItem { Content = "The default printer (" + roster.Default?.DisplayName + ")", Tag = "" });
        foreach (var printer in roster.Active)
        {
            combo.Items.Add(new ComboBoxItem { Content = printer.DisplayName, Tag = printer.Id });
        }
        // A layout naming a printer the roster no longer has gets its own entry, so the combo can
        // still show what is stored.
        if (roster.IsDangling(_layout.PrinterId))
        {
            combo.Items.Add(new ComboBoxItem { Content = _layout.PrinterId + " (no longer on this booth)", Tag = _layout.PrinterId });
        }
        // Picks the entry whose Tag equals PrinterId. Otherwise, as for a null PrinterId, it falls
        // back to the first entry, the default.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => string.Equals((string?)i.Tag, _layout.PrinterId, StringComparison.Ordinal))
            ?? combo.Items.Cast<ComboBoxItem>().First();
        combo.SelectionChanged += (_, e) =>
        {
            // Events that only remove a selection carry nothing to apply.
            if (e.AddedItems.Count == 0)
            {
                return;
            }
            // A null Tag reads as "", the default printer.
            var id = (string?)((ComboBoxItem)e.AddedItems[0]!).Tag ?? "";
            // Re-selecting the stored printer adds no undo step.
            if (string.Equals(_layout.PrinterId, id, StringComparison.Ordinal))
            {
                return;
            }
            Snapshot();
            _layout.PrinterId = id;
            RefreshStatus();
            // The panel is rebuilt because the sheet hint below depends on which printer is
            // chosen.
            RefreshProperties();
            Changed("Prints on: " + (e.AddedItems[0] as ComboBoxItem)?.Content);
        };
        PropertiesPanel.Children.Add(Row("Prints on", combo, "Which of the booth's printers this design goes to. Usually the one holding the sheet it needs."));
    }

    /// <summary>The side these properties edit: the print, the artwork, the swap, the photos.</summary>
    private void BuildDesignProperties()
    {
        PropertiesTitle.Text = "Design";
        if (!_profile.StripLayout.Enabled)
        {
            PropertiesPanel.Children.Add(Hint("Strip printing is off, so the booth prints one plain photo per print. Check \"Print sessions as photo strip designs\" under Photo Strip."));
        }
        PropertiesPanel.Children.Add(Heading("Print"));
        // These use the window-level EditSize, not the local one inside BuildTextProperties. The
        // last two arguments pass ProfileLimits as the bounds.
        var width = NumberBox(_layout.StripWidthInches.ToString("0.##"), "in", 0.25, "0.##", v => EditSize(() => { _layout.StripWidthInches = v; }), ProfileLimits.StripInches.Min, ProfileLimits.StripInches.Max);
        var height = NumberBox(_layout.StripHeightInches.ToString("0.##"), "in", 0.25, "0.##", v => EditSize(() => { _layout.StripHeightInches = v; }), ProfileLimits.StripInches.Min, ProfileLimits.StripInches.Max);
        PropertiesPanel.Children.Add(Row("Size", Wrapped(WithUnit(width, "in"), WithUnit(height, "in")), "Width and height of one finished print, after any cut."));
        PropertiesPanel.Children.Add(Hint($"{_layout.StripPixelWidth} × {_layout.StripPixelHeight} px at {_layout.Dpi} dpi. Changing the size stretches the layout. Use Re-flow under Auto layout to rebuild the photos."));

        // The cast truncates any fraction from the box.
        var per = NumberBox(_layout.StripsPerSheet.ToString(), "", 1, "0", v => EditSize(() => { _layout.StripsPerSheet = (int)v; }), ProfileLimits.StripsPerSheet.Min, ProfileLimits.StripsPerSheet.Max);
        var dpi = NumberBox(_layout.Dpi.ToString(), "dpi", 50, "0", v => EditSize(() => { _layout.Dpi = (int)v; }), ProfileLimits.Dpi.Min, ProfileLimits.Dpi.Max);
        PropertiesPanel.Children.Add(Row("Per sheet", Wrapped(WithUnit(per, "copies"), WithUnit(dpi, "dpi")), "Copies side by side on one sheet for the printer to cut apart. This decides which paper the design needs. Booth printers print at 300 dpi."));
        AddPrintsOnRow();
        // This may start a background read and return a partial or empty list meanwhile.
        var media = PrinterMedia;
        // Three cases: no media known, a media that matches the sheet within the 0.25 passed to
        // MatchSheet, or media known but none matching.
        PropertiesPanel.Children.Add(Hint(
            media.Count == 0
                ? $"Sheet {_layout.SheetWidthInches:0.##} × {_layout.SheetHeightInches:0.##} in. Choose a printer under Printers to check it holds this."
                : PrintMediaCatalog.MatchSheet(media, _layout, 0.25) is { } match
                    ? $"Sheet {_layout.SheetWidthInches:0.##} × {_layout.SheetHeightInches:0.##} in. Prints on {match.Media.DescribeWithName()}."
                    : $"Sheet {_layout.SheetWidthInches:0.##} × {_layout.SheetHeightInches:0.##} in. The chosen printer does not hold that and will substitute its default."));

        PropertiesPanel.Children.Add(Heading("Paper and artwork"));
        PropertiesPanel.Children.Add(Row("Paper color", ColorField.Create(_layout.BackgroundColor, colour =>
        {
            // Picking the colour already stored adds no undo step.
            if (_layout.BackgroundColor == colour)
            {
                return;
            }
            ColorEdit(() =>
            {
                _layout.BackgroundColor = colour;
                // The canvas background is set here directly, alongside the layer refresh.
                StripHost.Background = BrushFromHtml(colour);
                RefreshLayers();
            });
        }), "Shows wherever no photo or artwork covers the strip."));

        var swap = _layout.OverlaySwap;
        // The warning card shows only while an overlay swap is set.
        if (swap is not null)
        {
            var card = new StackPanel();
            card.Children.Add(new TextBlock { Text = "Prints with " + swap.FileName + " over it, sent from the monitor page, instead of the \"Over photos\" frame below. Moving or adding photos can stop it fitting. Choosing a new Over photos frame replaces it too.", TextWrapping = TextWrapping.Wrap, FontSize = 12 });
            var restore = new Button { Content = "Put back the original", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
            restore.Click += (_, _) =>
            {
                // Clearing the swap lets the "Over photos" frame print again, and RefreshAll
                // redraws with it.
                Snapshot();
                _layout.OverlaySwap = null;
                RefreshAll();
                Changed("Original overlay put back");
            };
            card.Children.Add(restore);
            PropertiesPanel.Children.Add(new Border
            {
                Child = card,
                Background = (Brush)ThemeResources.Res(this, "Brush.WarningSoft"),
                BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Warning"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 6, 0, 8),
            });
        }

        PropertiesPanel.Children.Add(Row("Under photos", ArtworkPicker(_layout.BackgroundImage, v => _layout.BackgroundImage = v), "Artwork drawn behind the photos. Visible only where no photo covers it."));
        // Choosing or clearing the foreground also drops any swap, as the warning card says.
        PropertiesPanel.Children.Add(Row("Over photos", ArtworkPicker(_layout.ForegroundImage, v => { _layout.ForegroundImage = v; _layout.OverlaySwap = null; }), "A frame on top of the photos. Use a PNG with transparency, or it hides the photos."));
        PropertiesPanel.Children.Add(Hint("Sized to one strip. A full-strip image dropped on the paper lands as a movable image instead."));

        // Only worth offering when there is a list to pick from.
        if (_profile.AiFilters.Count > 0)
        {
            PropertiesPanel.Children.Add(Heading("AI look"));
            var defaultName = "None (guests keep their own look)";
            // The first label means no filter. Disabled filters keep their name with " (off)"
            // appended.
            var names = new[] { defaultName }.Concat(_profile.AiFilters.Select(f => f.Name + (f.Enabled ? "" : " (off)"))).ToArray();
            PropertiesPanel.Children.Add(Row("AI filter",
                Combo(names, _profile.FindAiFilter(_layout.AiFilterId ?? "") is { } chosen ? chosen.Name + (chosen.Enabled ? "" : " (off)") : defaultName, name =>
                {
                    // Combo returns the label, which carries the " (off)" suffix.
                    var pick = _profile.AiFilters.FirstOrDefault(f => f.Name + (f.Enabled ? "" : " (off)") == name);
                    // The default label matches no filter, so pick is null and the id stored is
                    // null, meaning no AI look.
                    var id = pick?.Id;
                    if (string.Equals(id, _layout.AiFilterId, StringComparison.Ordinal))
                    {
                        return;
                    }
                    Snapshot();
                    _layout.AiFilterId = id;
                    Changed(id is null ? "No AI look with this design" : "Guests who pick this design get '" + pick!.Name + "'");
                }, 230),
                "Guests who pick this design get this AI look without choosing it. A Pick an AI filter button in the session wins over this."));
        }

        PropertiesPanel.Children.Add(Heading("Photos"));
        var slots = _layout.Slots.Count;
        var photos = SessionPhotoCount;
        // For example, 3 slots with a session of 4 reads "3 slots, but the session takes 4. Match
        // session…", and 1 slot with 1 photo reads "1 slot, and the session takes 1."
        PropertiesPanel.Children.Add(Hint($"{slots} slot{(slots == 1 ? "" : "s")}{(slots != photos ? $", but the session takes {photos}. Match session under Auto layout rebuilds for {photos}." : $", and the session takes {photos}.")}"));
    }

    /// <summary>Size edits re-fit everything, so both the live pass and the commit do.</summary>
    private void EditSize(Action change)
    {
        // Each call is its own undo step. The selection is cleared before re-fitting the view to
        // the new size and redrawing everything.
        Snapshot();
        change();
        _selection.Clear();
        FitToViewport();
        RefreshAll();
        Changed("Print size changed");
    }

    /// <summary>A filename, a picker and a clear button, in one value cell.</summary>
    private FrameworkElement ArtworkPicker(string? current, Action<string?> set)
    {
        var label = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(current) ? "none" : Path.GetFileName(current),
            Style = (Style)ThemeResources.Res(this, "Text.Mono"),
            Foreground = (Brush)ThemeResources.Res(this, string.IsNullOrWhiteSpace(current) ? "Brush.TextMuted" : "Brush.TextSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 120,
            Margin = new Thickness(0, 0, 8, 0),
        };
        var choose = Small("Choose…", (_, _) =>
        {
            // A null result means the pick was cancelled.
            var file = MediaPicker.Pick(this, _profile, _profileDirectory, "Choose artwork sized to one strip", "Images|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*");
            if (file is null)
            {
                return;
            }
            try
            {
                Snapshot();
                set(CopyIntoProfile(file));
                ForgetArtwork();
                // A fresh object matches no item and is not a StripText, so RecordTextPending
                // cannot write box text after this.
                _panelFor = new object();
                RefreshAll();
                Changed("Artwork changed");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not use that file: " + ex.Message, "Artwork");
            }
        });
        choose.Margin = new Thickness(0, 0, 4, 0);
        var clear = Small("Clear", (_, _) =>
        {
            // The button is disabled when there is no artwork, and this check repeats that rule in
            // code.
            if (string.IsNullOrWhiteSpace(current))
            {
                return;
            }
            Snapshot();
            set(null);
            _panelFor = new object();
            RefreshAll();
            Changed("Artwork removed");
        });
        clear.Margin = new Thickness(0);
        clear.IsEnabled = !string.IsNullOrWhiteSpace(current);
        return Inline(label, choose, clear);
    }

    /// <summary>Undo steps added in this window, for the pages above to bring into theirs.</summary>
    public int EditCount { get; private set; }

    public string? DesignName
    {
        get => _designName;
    }

    /// <summary>Sample values for the {tokens}, built once for the editor's preview.</summary>
    private IReadOnlyDictionary<string, string> SampleTokens
    {
        // Built on first use with DateTime.Now, so date tokens in the preview keep that moment for
        // the rest of the window's life.
        get => _sampleTokens ??= TextTokens.Sample(_profile, DateTime.Now, null, PluginGates.JalleDor);
    }

    /// <summary>How many photos a session takes, for telling the operator when the design does not match.</summary>
    private int SessionPhotoCount
    {
        // Max(1, …) makes a frame count of 0 read as one photo.
        get => Math.Max(1, _profile.CaptureModes.Resolve(SessionKind.Stills, _profile.Session).FrameCount);
    }

    /// <summary>
    /// The forms the design's printer holds. A cached answer is used at once; otherwise a
    /// read is started in the background and whatever is known so far is returned.
    /// </summary>
    private IReadOnlyList<PrintMedia> PrinterMedia
    {
        get
        {
            if (_printerMedia is not null)
            {
                return _printerMedia;
            }
            var printerName = _profile.Printers.NameFor(_layout.PrinterId);
            // Only a complete peek is cached; a partial one is returned below without caching.
            if (PrinterCatalog.TryPeekMedia(printerName, out var peeked, out var complete) && complete)
            {
                return _printerMedia = peeked;
            }
            // A read starts only once per printer name, so rebuilding the panel while a read is in
            // flight does not start another.
            if (_printerMediaReading != printerName)
            {
                _printerMediaReading = printerName;
                _ = ReadPrinterMediaAsync(printerName);
            }
            // Whatever the peek produced is returned until the background read finishes.
            return peeked;
        }
    }

    /// <summary>True while the printer's forms are still being read.</summary>
    private bool PrinterMediaPending
    {
        // Pending means no cached list yet and a read has been started.
        get => _printerMedia is null && _printerMediaReading is not null;
    }

    /// <summary>
    /// Printers can take noticeable time to answer, so the list is read off the UI
    /// thread.
    /// </summary>
    private async Task ReadPrinterMediaAsync(string printerName)
    {
        IReadOnlyList<PrintMedia> read;
        try
        {
            // The read runs on the thread pool, and the await resumes on the UI thread, where the
            // fields below are touched.
            read = await Task.Run(() => PrinterCatalog.MediaFor(printerName));
        }
        catch (Exception)
        {
            // A spooler that will not answer is the same as one with no forms: the
            // properties line falls back to saying nothing was found.
            read = Array.Empty<PrintMedia>();
        }

        // Checked twice: the printer may have gone away while the answer was coming, and a
        // picker reopened on another printer asks again rather than showing this one's.
        if (_printerMediaReading != printerName)
        {
            return;
        }
        // Clears the in-flight marker before checking whether the answer still applies.
        _printerMediaReading = null;
        if (_profile.Printers.NameFor(_layout.PrinterId) != printerName)
        {
            return;
        }
        // The list is cached only while it belongs to the printer the layout still resolves to.
        _printerMedia = read;
        RefreshStatus();
        // With nothing selected, the panel is rebuilt so the sheet hint uses the new list.
        // _panelCount is set to -1 first.
        if (_selection.Count == 0)
        {
            _panelCount = -1;
            RefreshProperties();
        }
    }
}
