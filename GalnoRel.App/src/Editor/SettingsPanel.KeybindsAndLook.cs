/*
 * Builds two pages of the editor's settings panel from the shared _profile. The keys page lists
 * the profile-wide keys and then each screen's own keys as cards. Each key row lets the user
 * re-capture the key, move it between "Every screen" and one screen, or remove it. The look page
 * shows either the touch keyboard or the number picker fields, chosen by _lookTab, next to a
 * preview. Every edit raises ProfileEdited and then RefreshCurrentCategory, which rebuilds the
 * current page. HookLivePreview and UnhookLivePreview pair up to tie the preview redraw to that
 * edit feed.
 */
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QRCoder;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel : UserControl
{
    private void BuildKeybinds()
    {
        // These screens fill every "Only on" choice in the combos built below, for both the Add
        // card and each key row.
        List<Screen> screens = KeyableScreens();
        // Falls back to the first keyable screen when the start screen isn't found; with no
        // keyable screens it stays null and no flow button is added.
        Screen? flowScreen = _profile.FindScreen(_profile.StartScreenId) ?? screens.FirstOrDefault();

        StackPanel every = AddCard(EveryScreen, "Keys that work on every guest screen. A screen's own key with the same name "
            + "wins there. They wait while a card is being asked for, a keyboard is open, or a screen's own steps run (the countdown, the photo, the print), and do nothing on the screens the booth shows by itself, such as Waiting for the card or Booth closed.");
        if (_profile.Keybinds.Count == 0)
        {
            AddHint(every, "None yet. Add one below.");
        }

        // Loops over a copy of the list, so a row that later removes or moves its key changes only
        // the profile's list.
        foreach (var bind in _profile.Keybinds.ToList())
        {
            // A null screen marks the row as profile-wide, so its Remove and move handlers work on
            // _profile.Keybinds.
            every.Children.Add(KeybindPageRow(null, bind, screens, () => RefreshCurrentCategory()));
        }

        // The flow button is offered only when there is at least one key and a screen to open.
        if (_profile.Keybinds.Count > 0 && flowScreen is not null)
        {
            every.Children.Add(OpenFlowButton(flowScreen, "Edit their steps"));
        }

        // Reads _profile.Screens rather than the keyable list, so a screen missing from that list
        // still gets a card for keys it already holds.
        foreach (var screen in _profile.Screens.Where(s => s.Keybinds.Count > 0))
        {
            // The subtitle counts the keys: one key reads "1 key, …", three read "3 keys, …".
            StackPanel card = AddCard(ScreenTitle(screen), screen.Keybinds.Count == 1
                ? "1 key, only while this screen shows"
                : $"{screen.Keybinds.Count} keys, only while this screen shows");
            foreach (var bind in screen.Keybinds.ToList())
            {
                card.Children.Add(KeybindPageRow(screen, bind, screens, () => RefreshCurrentCategory()));
            }

            card.Children.Add(OpenFlowButton(screen, "Open this screen's Flow tab"));
        }

        StackPanel add = AddCard("Add a key", "Every screen, or bind it to one screen so it works only there.");
        var addRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        // A null current screen makes the Add combo start on "Every screen".
        var pick = WorksOnCombo(null, screens);
        AutomationProperties.SetName(pick, "Where the new key works");
        Button addButton = new() { Content = "+ Add a key", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(8, 0, 0, 0) };
        // AddKeybind takes the combo's choice to decide where the new key goes, then the page
        // scrolls back to the Add row.
        addButton.Click += (_, _) =>
        {
            AddKeybind(pick);
            ScrollPageTo(UnderTheSticky(pick));
        };
        addRow.Children.Add(pick);
        addRow.Children.Add(addButton);
        add.Children.Add(addRow);
    }

    private Button OpenFlowButton(Screen screen, string text)
    {
        Button go = new()
        {
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Only passes the screen's id; with no subscriber the click does nothing.
        go.Click += (_, _) => ScreenFlowRequested?.Invoke(this, screen.Id);
        return go;
    }

    /// <summary>Everywhere, or this screen; the combo Add and a key's row both use.</summary>
    private static ComboBox WorksOnCombo(Screen? current, List<Screen> screens)
    {
        // Each item's Tag carries the target: null for every screen, otherwise the Screen object
        // itself.
        var pick = new ComboBox { MinWidth = 170, VerticalAlignment = VerticalAlignment.Center };
        pick.Items.Add(new ComboBoxItem { Content = EveryScreen, Tag = null });
        foreach (var s in screens)
        {
            pick.Items.Add(new ComboBoxItem { Content = "Only on " + ScreenTitle(s), Tag = s });
        }

        // Reachable in a key row, never while adding: a new key always starts at "Everywhere".
        if (current is not null && !screens.Contains(current))
        {
            // Appending the current screen keeps a key's real home selectable and visible in its
            // own row.
            pick.Items.Add(new ComboBoxItem { Content = "Only on " + ScreenTitle(current), Tag = current });
        }

        // Tags are compared by reference. A null current matches the first item, a listed screen
        // matches its own item, and any other screen matches the item appended above, so First
        // always finds a match. Selection is set before any handler is attached, so it fires
        // nothing.
        pick.SelectedItem = pick.Items.OfType<ComboBoxItem>().First(i => i.Tag == (object?)current);
        return pick;
    }

    /// <summary>
    /// One bound key: what it listens for at the top, then below it a summary of the steps it runs.
    /// </summary>
    private FrameworkElement KeybindPageRow(Screen? screen, Keybind bind, List<Screen> screens, Action edited)
    {
        // The row is a vertical page: the key line first, then the step summary and the shadowing
        // note when they apply.
        StackPanel page = new() { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel keyRow = new() { LastChildFill = false };
        Button removeKey = new()
        {
            Content = "Remove",
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(removeKey, "Remove the " + bind.Key + " key");
        // The key is removed from whichever list holds it: the profile's for a null screen, else
        // the screen's own.
        removeKey.Click += (_, _) =>
        {
            if (screen is null)
            {
                _profile.Keybinds.Remove(bind);
            }
            else
            {
                screen.Keybinds.Remove(bind);
            }

            // The edit is announced before the rebuild, so listeners see the new lists; the
            // rebuild then drops this row.
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
            ScrollPageTo(UnderTheSticky(removeKey));
        };
        // Docked right and added first, Remove stays at the far edge while the other controls fill
        // from the left.
        DockPanel.SetDock(removeKey, Dock.Right);
        keyRow.Children.Add(removeKey);
        // The capture box edits bind in place and calls edited, which rebuilds the page.
        keyRow.Children.Add(KeybindUi.CaptureBox(bind, edited));
        var worksOn = WorksOnCombo(screen, screens);
        worksOn.Margin = new Thickness(8, 0, 0, 0);
        AutomationProperties.SetName(worksOn, "Where the key works");
        // A null target means the user picked "Every screen".
        worksOn.SelectionChanged += (_, _) =>
        {
            var target = ((ComboBoxItem?)worksOn.SelectedItem)?.Tag as Screen;
            // Picking the list the key already lives in changes nothing.
            if (target == screen)
            {
                return;
            }

            // Moving from profile-wide: target can't be null here, because a null target would
            // have equalled the null screen and returned above.
            if (screen is null)
            {
                _profile.Keybinds.Remove(bind);
                target!.Keybinds.Add(bind);
            }
            else
            {
                // Moving from a screen: the key leaves that screen first, then goes to the chosen
                // screen, or to the profile-wide list when "Every screen" was picked.
                screen.Keybinds.Remove(bind);
                if (target is not null && !target.Keybinds.Contains(bind))
                {
                    target.Keybinds.Add(bind);
                }
                else
                {
                    _profile.Keybinds.Add(bind);
                }
            }

            // As with Remove, the page is rebuilt, so this combo and row are replaced by one under
            // the key's new card.
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
            ScrollPageTo(UnderTheSticky(worksOn));
        };
        keyRow.Children.Add(worksOn);
        // The step editor link needs a screen, so profile-wide rows don't get one.
        if (screen is not null)
        {
            keyRow.Children.Add(KeybindUi.WhatItDoes(screen, bind, () => RefreshCurrentCategory()));
        }

        page.Children.Add(keyRow);

        // A key tied to a hotspot gets no step summary.
        if (string.IsNullOrWhiteSpace(bind.HotspotId))
        {
            // Step names are joined with "  ›  ", so actions A, B and C show as "A  ›  B  ›  C";
            // with no actions the hint points to the Flow tab instead.
            string plan = bind.Actions.Count == 0
                ? "No steps yet. Add them in the screen editor, under KEYS on "
                    + (screen is null ? "any screen's" : "this screen's") + " Flow tab."
                : string.Join("  ›  ", bind.Actions.Select(a => ActionCatalog.NameOf(a.Type)));
            page.Children.Add(new TextBlock
            {
                Text = plan,
                Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
        }

        // A key on a narrower screen outranks this one there.
        if (screen is null && !string.IsNullOrWhiteSpace(bind.Key))
        {
            // Collects the titles of screens holding a key with the same exact Key string. One
            // match reads "Start has its own F5 key…", two read "Start, Review each have their own
            // F5 key…".
            var shadowed = _profile.Screens.Where(s => s.Keybinds.Any(o => o.Key == bind.Key))
                .Select(ScreenTitle).ToList();
            if (shadowed.Count > 0)
            {
                page.Children.Add(new TextBlock
                {
                    Text = string.Join(", ", shadowed)
                        + (shadowed.Count == 1 ? " has its own" : " each have their own") + " " + bind.Key + " key, which wins there.",
                    Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }
        }

        return page;
    }

    /// <summary>
    /// Redraws the preview whenever the profile is edited. One pass per dispatcher batch: one
    /// change can mark the feed several times.
    /// </summary>
    private void HookLivePreview(Action redraw)
    {
        // queued coalesces bursts: only the first ProfileEdited in a batch schedules a redraw, and
        // later ones return until it runs.
        bool queued = false;
        // hook is declared first so the lambda can compare itself with _livePreviewHook once it
        // runs.
        EventHandler? hook = null;
        hook = (_, _) =>
        {
            if (queued)
            {
                return;
            }

            queued = true;
            // Background priority runs the redraw after input and rendering work, so typing stays
            // responsive.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Cleared before redrawing, so an edit made during the redraw queues a fresh pass.
                queued = false;
                // A pass queued before UnhookLivePreview, or before a newer hook took over, finds
                // a different hook stored and skips the redraw.
                if (_livePreviewHook == hook)
                {
                    redraw();
                }
            }));
        };
        // Call UnhookLivePreview before hooking again, so only one hook stays on the feed.
        _livePreviewHook = hook;
        ProfileEdited += _livePreviewHook;
    }

    /// <summary>
    /// Lets go of the edit feed and the preview's web control when the page is left.
    /// </summary>
    private void UnhookLivePreview()
    {
        // Returns early when nothing is hooked, so calling it twice is harmless.
        if (_livePreviewHook is null)
        {
            return;
        }

        ProfileEdited -= _livePreviewHook;
        _livePreviewHook = null;
        // With _livePreview null, RedrawLookPreview returns at once, so any pass still queued
        // draws nothing.
        _livePreview = null;
        // Stops the phone reload, then disposes the phone view and drops both references so the
        // page keeps nothing alive.
        _phoneReload?.Stop();
        _phoneView?.Dispose();
        _phoneView = null;
        _phoneFrame = null;
    }

    // ---- Look: the touch keyboard and the plus/minus panel ----

    private void BuildLookAndFeel()
    {
        var look = _profile.LookAndFeel;

        Panel host = AddCard("The booth's panels",
            "The full-screen keyboard a guest types on, and the plus/minus panel an \"Ask for a number\" button puts up.");

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        // Each tab stores its name in _lookTab and rebuilds the page; the flag passed in marks the
        // tab that is currently active.
        tabs.Children.Add(Tab("Touch keyboard", "phone number, email", _lookTab == "keyboard", true, () =>
        {
            _lookTab = "keyboard";
            RefreshCurrentCategory();
        }));
        tabs.Children.Add(Tab("Pop-ups", "number picker, confirm, QR", _lookTab == "picker", true, () =>
        {
            _lookTab = "picker";
            RefreshCurrentCategory();
        }));
        host.Children.Add(tabs);

        // The square top-left corner lets the box join the tab row above it.
        var box = new Border
        {
            BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0, 8, 8, 8),
            Padding = new Thickness(18, 14, 18, 16),
            Background = (Brush)ThemeResources.Res(this, "Brush.Background"),
        };
        var fields = new StackPanel();
        box.Child = fields;
        host.Children.Add(box);

        // Any value other than "keyboard" shows the number picker fields, the same choice
        // RedrawLookPreview makes.
        if (_lookTab == "keyboard")
        {
            BuildKeyboardFields(fields, look.Keyboard);
        }
        else
        {
            BuildNumberPickerFields(fields, look.NumberPicker);
        }

        // A fresh ContentControl is made on each build; RedrawLookPreview writes into whichever
        // one is stored here.
        _livePreview = new ContentControl();
        var previewCard = new StackPanel();
        previewCard.Children.Add(new TextBlock { Text = "How it looks", FontWeight = FontWeights.SemiBold, FontSize = 15 });
        previewCard.Children.Add(new TextBlock
        {
            Text = "Drawn from these settings at the booth's scale.",
            Style = (Style)ThemeResources.Res(this, "Text.Hint"), Margin = new Thickness(0, 2, 0, 10),
            TextWrapping = TextWrapping.Wrap,
        });
        previewCard.Children.Add(_livePreview);
        var previewBorder = new Border
        {
            Background = (Brush)ThemeResources.Res(this, "Brush.Card"),
            BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20, 16, 20, 16),
        };
        previewBorder.Child = previewCard;
        // The preview card sits in a sticky column 420 wide, beside the fields.
        ShowStickyRight(previewBorder, 420);

        // Draws once now, because the hook only reacts to later edits.
        RedrawLookPreview();

        // Every edit on the page redraws this card, from a background batch, so the typing
        // never waits on the preview.
        HookLivePreview(RedrawLookPreview);
    }

    private void BuildKeyboardFields(Panel body, KeyboardLook kb)
    {
        body.Children.Add(new TextBlock { Text = "Keys", Style = (Style)ThemeResources.Res(this, "Text.FieldLabel") });
        var keys = AddGrid(body);
        // Each setter lambda writes straight into the profile's KeyboardLook, so the model changes
        // as the field changes.
        AddFontField(keys, "Font", kb.Font, v => kb.Font = v, "Blank uses the booth's font.");
        // Key size is the base the whole keyboard scales from, bounded by ProfileLimits.KeySize.
        AddIntField(keys, "Key size", kb.KeySize, v => kb.KeySize = v, "One key, edge to edge. The whole keyboard scales from it.", "px", ProfileLimits.KeySize);
        AddIntField(keys, "Letter size", kb.KeyFontSize, v => kb.KeyFontSize = v, null, "pt", ProfileLimits.KeyFontSize);
        AddIntField(keys, "Key corner radius", kb.KeyCornerRadius, v => kb.KeyCornerRadius = v, "Zero for square keys.", "px", ProfileLimits.CornerRadius);
        AddColorField(keys, "Key color", kb.KeyBackground, v => kb.KeyBackground = v);
        AddColorField(keys, "Key text color", kb.KeyTextColor, v => kb.KeyTextColor = v);

        body.Children.Add(new TextBlock
        {
            Text = "Behind the keyboard", Style = (Style)ThemeResources.Res(this, "Text.FieldLabel"), Margin = new Thickness(0, 16, 0, 0),
        });
        var behind = AddGrid(body);
        AddColorField(behind, "Background color", kb.PanelBackground, v => kb.PanelBackground = v,
            "Part-transparent dims the screen underneath instead of hiding it.", true);
        // The image path is trimmed before storing, so stray spaces around a pasted path are
        // dropped.
        AddTextField(behind, "Background image", kb.BackgroundImage, v => kb.BackgroundImage = v.Trim(),
            "A path inside this profile's folder, like a screen design. The color above paints over it, "
            + "so keep that part-transparent.");
        AddColorField(behind, "Prompt color", kb.PromptColor, v => kb.PromptColor = v,
            "The line above the keys, like \"Enter your phone number\".");
        // Prompt size shares the key letter limits.
        AddIntField(behind, "Prompt size", kb.PromptFontSize, v => kb.PromptFontSize = v, null, "pt", ProfileLimits.KeyFontSize);
        AddColorField(behind, "Typed-text box", kb.EntryBackground, v => kb.EntryBackground = v);
        AddColorField(behind, "Typed text", kb.EntryTextColor, v => kb.EntryTextColor = v);
    }

    private void BuildNumberPickerFields(Panel body, NumberPickerLook np)
    {
        body.Children.Add(new TextBlock { Text = "Panel", Style = (Style)ThemeResources.Res(this, "Text.FieldLabel") });
        var panel = AddGrid(body);
        // The same field helpers write straight into NumberPickerLook, the model behind the picker
        // panel.
        AddFontField(panel, "Font", np.Font, v => np.Font = v);
        AddIntField(panel, "Panel width", np.Width, v => np.Width = v, null, "px", ProfileLimits.PanelWidth);
        AddColorField(panel, "Panel color", np.PanelBackground, v => np.PanelBackground = v, null, true);
        AddTextField(panel, "Panel image", np.BackgroundImage, v => np.BackgroundImage = v.Trim(),
            "A path inside this profile's folder, like a screen design. Leave blank for none.");
        AddColorField(panel, "Behind the panel", np.ScrimBackground, v => np.ScrimBackground = v,
            "Fills the rest of the screen. Part-transparent shows the screen underneath.", true);
        AddColorField(panel, "Border color", np.BorderColor, v => np.BorderColor = v);
        AddIntField(panel, "Border thickness", np.BorderThickness, v => np.BorderThickness = v, null, "px", ProfileLimits.BorderThickness);
        AddIntField(panel, "Corner radius", np.CornerRadius, v => np.CornerRadius = v, null, "px", ProfileLimits.CornerRadius);

        body.Children.Add(new TextBlock { Text = "Text", Style = (Style)ThemeResources.Res(this, "Text.FieldLabel"), Margin = new Thickness(0, 16, 0, 0) });
        var text = AddGrid(body);
        AddColorField(text, "Title color", np.TitleColor, v => np.TitleColor = v);
        AddIntField(text, "Title size", np.TitleFontSize, v => np.TitleFontSize = v, null, "pt", ProfileLimits.KeyFontSize);
        AddColorField(text, "Second line color", np.SubtitleColor, v => np.SubtitleColor = v);
        AddIntField(text, "Second line size", np.SubtitleFontSize, v => np.SubtitleFontSize = v, null, "pt", ProfileLimits.KeyFontSize);
        AddColorField(text, "Number color", np.NumberColor, v => np.NumberColor = v);
        AddIntField(text, "Number size", np.NumberFontSize, v => np.NumberFontSize = v,
            "The number in the middle of the panel.", "pt", ProfileLimits.KeyFontSize);

        body.Children.Add(new TextBlock { Text = "Buttons", Style = (Style)ThemeResources.Res(this, "Text.FieldLabel"), Margin = new Thickness(0, 16, 0, 0) });
        var buttons = AddGrid(body);
        // The plus/minus buttons reuse the keyboard key size limits.
        AddIntField(buttons, "Plus/minus size", np.StepSize, v => np.StepSize = v, null, "px", ProfileLimits.KeySize);
        AddColorField(buttons, "Plus/minus color", np.StepBackground, v => np.StepBackground = v);
        AddColorField(buttons, "Plus/minus text", np.StepTextColor, v => np.StepTextColor = v);
        AddColorField(buttons, "Confirm color", np.ConfirmBackground, v => np.ConfirmBackground = v);
        AddColorField(buttons, "Confirm text", np.ConfirmTextColor, v => np.ConfirmTextColor = v);
        AddColorField(buttons, "Cancel color", np.CancelBackground, v => np.CancelBackground = v, null, true);
        AddColorField(buttons, "Cancel text", np.CancelTextColor, v => np.CancelTextColor = v);
        AddIntField(buttons, "Button text size", np.ButtonFontSize, v => np.ButtonFontSize = v, null, "pt", ProfileLimits.KeyFontSize);
    }

    private void RedrawLookPreview()
    {
        // Null before the look page is built or after UnhookLivePreview, so a stray call draws
        // nothing.
        if (_livePreview is null)
        {
            return;
        }

        var look = _profile.LookAndFeel;
        // The preview follows the same tab choice as the fields, so it always shows the panel
        // being edited.
        FrameworkElement drawing = _lookTab == "keyboard"
            ? DrawKeyboard(look.Keyboard)
            : DrawNumberPicker(look.NumberPicker);

        // Uniform with DownOnly shrinks a drawing too big for the card while keeping its shape,
        // and never enlarges a small one. A drawing twice the card's width shows at half size; a
        // narrower one shows at full size.
        _livePreview.Content = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Child = drawing,
        };
    }
}
