/*
 * Builds rows of the settings editor and stores a few editor preferences. The field helpers wrap
 * each change callback with Counted, wire it to the control's events and hand the control to
 * Place. Preference setters load EditorPreferences, change one value and save at once. Static
 * tables hold the choice lists, delivery providers and block kinds, and the string helpers compare
 * text ignoring case or pick out a word.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel : UserControl
{
    private static string _phoneSyncMessage = "";

    private static readonly string[] ShapeChoices = { "Vertical 9:16, for phones", "Landscape, as the camera sees it" };
    private static readonly string[] SizeChoices = { "480", "720", "1080" };

    internal static bool ShowAdvanced { get; set; } = true;

    private static readonly object AdvancedTag = new object();

    private static readonly Dictionary<string, (string Stamp, BitmapImage Picture)> StripThumbnails = new Dictionary<string, (string Stamp, BitmapImage Picture)>();
    /// <summary>
    /// Created with one slot and a maximum of one, so at most one holder can pass at a time.
    /// </summary>
    private static readonly SemaphoreSlim ThumbnailGate = new SemaphoreSlim(1, 1);

    private static readonly (string Provider, string Label)[] DeliveryProviders =
    {
        ("Qr", "QR code"),
        ("Sms", "Text message"),
        ("Email", "Email"),
    };

    private static readonly (string Kind, string Name)[] MicrositeBlockKinds =
    {
        ("heading", "Heading"),
        ("text", "Text"),
        ("button", "Button"),
        ("image", "Image"),
        ("divider", "Divider"),
        ("gallery", "Photos"),
    };

    private void AddCheckField(Panel body, string label, bool value, Action<bool> onChange, string info = null)
    {
        // Both the Checked and Unchecked handlers call this wrapped callback, never the one passed
        // in.
        onChange = Counted(onChange);
        var c = new CheckBox
        {
            Content = label,
            IsChecked = value,
        };
        c.Checked += (_, _) => onChange(true);
        c.Unchecked += (_, _) => onChange(false);
        // Check boxes placed in a FieldGrid get four units of space above and below.
        if (body is FieldGrid)
        {
            c.Margin = new Thickness(0, 4, 0, 4);
        }
        if (info == null)
        {
            Place(body, c, true);
            return;
        }
        // With info text, the box and its info icon share one horizontal row, placed as a single
        // element.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(c);
        row.Children.Add(InfoIcon(info));
        Place(body, row, true);
    }

    private void AddComboField(Panel body, string label, string[] options, string selected, Action<string> onChange, string info = null)
    {
        onChange = Counted(onChange);
        AddLabel(body, label, info);
        string[] items = options;
        // A saved value missing from the options is appended with a marker and selected; for
        // options 480, 720, 1080 and selected 360, the list gets a fourth item reading 360  -  no
        // longer offered.
        if (!string.IsNullOrEmpty(selected) && !options.Contains(selected))
        {
            items = options.Append(selected + "  -  no longer offered").ToArray();
            selected = items[items.Length - 1];
        }
        var combo = new ComboBox
        {
            ItemsSource = items,
            SelectedItem = items.Contains(selected) ? selected : null,
        };
        combo.SelectionChanged += (_, _) =>
        {
            // Only picks from the original options reach onChange, so choosing the appended stale
            // entry writes nothing back.
            if (combo.SelectedItem is string picked && options.Contains(picked))
            {
                onChange(picked);
            }
        };
        Place(body, combo, false);
    }

    internal static bool SameText(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    internal static string SecondWord(string text)
    {
        // Empty entries are dropped, so repeated spaces don't count: "Vertical 9:16, for phones"
        // gives "9:16,", and a single word gives an empty string.
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= 1)
        {
            return "";
        }
        return words[1];
    }

    private void SetAutoSave(bool on)
    {
        var prefs = EditorPreferences.Load();
        prefs.AutoSave = on;
        prefs.Save();
        // The event is raised only when auto-save is switched on, after the preference is saved.
        if (on)
        {
            AutoSaveTurnedOn?.Invoke(this, EventArgs.Empty);
        }
    }

    internal static void SetShowAtPanelSize(bool on)
    {
        var prefs = EditorPreferences.Load();
        prefs.ShowAtPanelSize = on;
        prefs.Save();
    }

    internal static string PrintingMode(WeeklyOpening hours)
    {
        if (!hours.PrintingAllowed)
        {
            return "digital only";
        }
        return "printing";
    }

    private sealed record IntegrationSource(string Name, string Directory);

}
