using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

// How the app-level shortcuts are edited, and nothing else.
internal static class KeybindUi
{
    // The box that takes a keystroke. It records only once it has been clicked
    // into, and whatever the key is named as is stored on the bind.
    public static TextBox CaptureBox(Keybind bind, Action recorded)
    {
        var capture = new TextBox
        {
            Width = 150,
            IsReadOnly = true,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Click here, then press the key (or the cabinet button) to record it."
        };
        AutomationProperties.SetName(capture, "Key");

        string Show() => string.IsNullOrWhiteSpace(bind.Key) ? "Press a key" : bind.Key!;
        capture.Text = Show();

        capture.GotKeyboardFocus += (_, _) => capture.Text = "Press a key...";
        capture.LostKeyboardFocus += (_, _) => capture.Text = Show();

        capture.PreviewKeyDown += (_, e) =>
        {
            // Marked handled before anything else, so nothing reaches other handlers while
            // recording. Tab is swallowed too and doesn't move focus out.
            e.Handled = true;

            // Tab is never recorded as a shortcut.
            if (e.Key == Key.Tab) return;

            var named = GalnoRel.App.Kiosk.KeyNames.Describe(e);
            // Keys that can't be named leave the box focused and still waiting.
            if (named is null) return;

            bind.Key = named;
            capture.Text = named;
            recorded();
            // Losing focus runs the LostKeyboardFocus handler, which shows the stored name. One
            // key is recorded per click.
            Keyboard.ClearFocus();
        };

        return capture;
    }

    // What the key does, by the labels the designer knows the hotspots by. The
    // bind stores an id; "Runs its own steps" is the choice that taps no
    // hotspot at all.
    public static ComboBox WhatItDoes(Screen screen, Keybind bind, Action changed)
    {
        var what = new ComboBox { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, MinWidth = 160 };
        foreach (var hotspot in screen.Hotspots.Where(h => !h.Hidden))
            what.Items.Add(new ComboBoxItem { Content = $"Taps '{(string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label)}'", Tag = hotspot.Id });

        // A remembered target that isn't on the screen any more stays on the
        // list, marked as such, so the record isn't silently rewritten.
        var chosen = bind.HotspotId ?? "";
        // A hidden hotspot counts as not on this screen as well.
        if (chosen.Length > 0 && screen.Hotspots.All(h => h.Hidden || h.Id != chosen))
            what.Items.Add(new ComboBoxItem { Content = $"Taps '{chosen}' (not on this screen)", Tag = chosen });

        // The empty tag means no hotspot. Being last, it is also the fallback selection.
        what.Items.Add(new ComboBoxItem { Content = "Runs its own steps", Tag = "" });

        AutomationProperties.SetName(what, "What the key does");
        // A null HotspotId compares as "" and so selects "Runs its own steps".
        what.SelectedItem = what.Items.OfType<ComboBoxItem>()
                            .FirstOrDefault(i => string.Equals((string?)i.Tag, bind.HotspotId ?? "", StringComparison.Ordinal))
                            ?? what.Items[^1];
        // Subscribed after the initial selection, so setting it doesn't call changed.
        what.SelectionChanged += (_, _) =>
        {
            if (what.SelectedItem is not ComboBoxItem item) return;
            var id = item.Tag as string ?? "";
            bind.HotspotId = id.Length == 0 ? null : id;
            changed();
        };

        return what;
    }
}
