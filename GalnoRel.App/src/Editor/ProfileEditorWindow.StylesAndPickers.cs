/*
 * Supplies the profile editor's shared look and its small pickers: a fixed palette of brushes and
 * two fonts, builders that draw a path of screens as chips joined by arrows, and combo boxes for
 * choosing a printer or a filter. The printer picker writes the chosen printer straight into the
 * BoothAction it was built for and calls MarkEdited. The filter picker only builds and preselects
 * its combo and leaves change handling to its caller. ScreenListItem is the row model for the
 * screens list, where a row is either a screen or a section header.
 */
using System.ComponentModel;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Printing;
using Keyboard = System.Windows.Input.Keyboard;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using TextBox = System.Windows.Controls.TextBox;

namespace GalnoRel.App.Editor;

/// <summary>The profile editor: the layouts a booth shows, laid out so you can see them.</summary>
public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    /// <summary>
    /// A fresh object, so by reference it equals only itself and cannot collide with any other tag
    /// value.
    /// </summary>
    private static readonly object ExitButtonTag = new();
    private static readonly System.Windows.Media.Color ExitRed = System.Windows.Media.Color.FromRgb(214, 46, 46);

    /// <summary>
    /// Several roles share one colour, such as Ground and Surface, Line and Rail, Secondary and
    /// Muted, and ChipGround and StopGround, but each has its own field, so changing one leaves the
    /// others as they are.
    /// </summary>
    private static readonly System.Windows.Media.Brush FlowGround = Frozen(255, 255, 255);
    private static readonly System.Windows.Media.Brush FlowSurface = Frozen(255, 255, 255);
    private static readonly System.Windows.Media.Brush FlowLine = Frozen(228, 231, 236);
    private static readonly System.Windows.Media.Brush FlowLineOpen = Frozen(132, 173, 255);
    private static readonly System.Windows.Media.Brush FlowDivider = Frozen(234, 236, 240);
    private static readonly System.Windows.Media.Brush FlowRail = Frozen(228, 231, 236);
    private static readonly System.Windows.Media.Brush FlowTextInk = Frozen(16, 24, 40);
    private static readonly System.Windows.Media.Brush FlowSecondary = Frozen(102, 112, 133);
    private static readonly System.Windows.Media.Brush FlowMuted = Frozen(102, 112, 133);
    private static readonly System.Windows.Media.Brush FlowSectionInk = Frozen(71, 84, 103);
    private static readonly System.Windows.Media.Brush FlowAccent = Frozen(37, 99, 235);
    private static readonly System.Windows.Media.Brush FlowAccentInk = Frozen(29, 78, 216);
    private static readonly System.Windows.Media.Brush FlowAccentSoft = Frozen(239, 244, 255);
    private static readonly System.Windows.Media.Brush FlowTile = Frozen(239, 244, 255);
    private static readonly System.Windows.Media.Brush FlowLoopGround = Frozen(245, 248, 255);
    private static readonly System.Windows.Media.Brush FlowLoopLine = Frozen(209, 224, 255);
    private static readonly System.Windows.Media.Brush FlowChipGround = Frozen(255, 250, 235);
    private static readonly System.Windows.Media.Brush FlowChipInk = Frozen(181, 71, 8);
    private static readonly System.Windows.Media.Brush FlowGoGround = Frozen(236, 253, 243);
    private static readonly System.Windows.Media.Brush FlowGoLine = Frozen(171, 239, 198);
    private static readonly System.Windows.Media.Brush FlowGoInk = Frozen(6, 118, 71);
    private static readonly System.Windows.Media.Brush FlowStopGround = Frozen(255, 250, 235);
    private static readonly System.Windows.Media.Brush FlowStopLine = Frozen(254, 223, 137);

    private static readonly System.Windows.Media.FontFamily Glyphs = new("Segoe MDL2 Assets");
    private static readonly System.Windows.Media.FontFamily Mono = new("Cascadia Mono, Consolas");

    /// <summary>
    /// Static, so every editor window in the process shares this one dictionary.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> StripSamples = new();

    private static readonly string[] DeliveryChannelKinds = { "Sms", "Email", "Qr" };

    /// <summary>
    /// These use the same colours as FlowChipInk and FlowChipGround, plus a stronger orange edge,
    /// but they are built directly with new SolidColorBrush rather than through Frozen.
    /// </summary>
    private static readonly System.Windows.Media.Brush OrderWarningInk =
        new SolidColorBrush(System.Windows.Media.Color.FromRgb(181, 71, 8));
    private static readonly System.Windows.Media.Brush OrderWarningFill =
        new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 250, 235));
    private static readonly System.Windows.Media.Brush OrderWarningEdge =
        new SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 144, 9));

    /// <summary>A screen's name, or its id when it has none.</summary>
    internal static string ScreenLabel(GalnoRel.Core.Models.Screen s)
    {
        // A name of only spaces counts as missing here, so "  " falls back to the id.
        // ScreenDisplayName below checks only for null.
        if (!string.IsNullOrWhiteSpace(s.Name)) { return s.Name; }
        return s.Id;
    }

    /// <summary>One step of a path drawn as a chip; the current step is highlighted.</summary>
    private static void AddPathStep(System.Windows.Controls.Panel path, string text, bool here)
    {
        // The here flag picks the accent fill, the accent ink and the bold flag passed to FlowText
        // together, so only the current step stands out.
        path.Children.Add(new Border
        {
            Background = here ? FlowAccentSoft : Frozen(242, 244, 247),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 4, 4),
            Child = FlowText(text, 11.5, here ? FlowAccentInk : Frozen(52, 64, 84), here, false),
        });
    }

    /// <summary>The arrow between two steps of a path.</summary>
    private static void AddPathArrow(System.Windows.Controls.Panel path)
    {
        // Uses the same right and bottom margin as a chip, so arrows and chips stay evenly spaced
        // in the row.
        path.Children.Add(new TextBlock
        {
            Text = "\uE72A",
            FontFamily = Glyphs,
            FontSize = 10,
            Foreground = FlowMuted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 4),
        });
    }

    /// <summary>The name of the screen with this id, or the id itself when there is no such screen.</summary>
    private string ScreenDisplayName(string id)
    {
        // Falls back to the id when no screen is found or the found screen's Name is null. An
        // empty name is returned as empty.
        return _profile.FindScreen(id)?.Name ?? id;
    }

    /// <summary>
    /// Returns null when there is no profile, no printer set, or no real choice to make, so the
    /// caller shows no picker at all.
    /// </summary>
    private System.Windows.FrameworkElement? PrinterPicker(BoothAction action)
    {
        var set = _profile?.Printers;
        if (set is null || !set.HasChoice) { return null; }
        var combo = new ComboBox();
        // An empty-string tag stands for "use the default". If there is no default printer, the
        // parentheses are left empty.
        combo.Items.Add(
            new ComboBoxItem { Content = $"The default printer ({set.Default?.DisplayName})", Tag = string.Empty });
        foreach (var printer in set.Active)
        {
            combo.Items.Add(new ComboBoxItem { Content = printer.DisplayName, Tag = printer.Id });
        }
        // A printer that is no longer on this booth is still listed, so the current choice stays visible
        if (set.IsDangling(action.Target))
        {
            combo.Items.Add(new ComboBoxItem
            {
                Content = $"{action.Target}  ·  no longer on this booth",
                Tag = action.Target,
            });
        }
        // A null tag or null target is read as "", so an action with no target selects the default
        // entry. Matching ignores case. The fallback to First always has an item, because the
        // default entry is added unconditionally.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i =>
                                 string.Equals(i.Tag as string ?? "", action.Target ?? "",
                                     StringComparison.OrdinalIgnoreCase))
                             ?? combo.Items.Cast<ComboBoxItem>().First();
        // The handler is attached after the first selection is set, so building the picker does
        // not mark the profile edited.
        combo.SelectionChanged += (_, _) => { action.Target = SelectedTag(combo); MarkEdited(); };
        return new StackPanel { Children =
        {
            combo,
            Note("Which printer this button prints on. To send a whole print design to another printer, set \"Prints on\" under Photo Strip instead."),
        } };
    }

    /// <summary>The filter chooser.</summary>
    /// <remarks>
    /// A selected filter that is no longer offered is still listed: one that is turned off is named as
    /// off, one that was deleted is named as deleted.
    /// </remarks>
    private ComboBox FilterPickerCombo(string? selected)
    {
        var combo = new ComboBox();
        // Only the filters PhotoFilters.Offered returns for this profile are listed. An empty
        // description gives no tooltip rather than an empty one.
        foreach (var f in PhotoFilters.Offered(_profile?.Filters))
        {
            combo.Items.Add(new ComboBoxItem
            {
                Content = f.Name,
                Tag = f.Id,
                ToolTip = f.Description.Length > 0 ? f.Description : null,
            });
        }
        // The extra entry is added only when a non-blank selection matches none of the offered
        // tags, so a filter that is still offered is never listed twice.
        if (!string.IsNullOrWhiteSpace(selected)
            && !combo.Items.Cast<ComboBoxItem>().Any(i =>
                string.Equals((string?)i.Tag, selected, StringComparison.OrdinalIgnoreCase)))
        {
            // A custom filter of the profile is looked up first, then a built-in one. A name from
            // either means the filter still exists but is off, and no name means it was deleted.
            var named = _profile?.FindCustomFilter(selected)?.Name ?? PhotoFilters.Find(selected)?.Name;
            combo.Items.Add(new ComboBoxItem
            {
                Content = named is not null ? $"{named}  ·  off under Filters" : $"A deleted filter ({selected})",
                Tag = selected,
                ToolTip = named is not null
                    ? "This button still gives this look. Turn it back on under Filters, or pick another here."
                    : "This filter no longer exists, so this button gives no look. Pick another here.",
            });
        }
        // Unlike the printer picker, there is no fallback, so a blank selection usually leaves the
        // combo with nothing selected.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i =>
            string.Equals((string?)i.Tag, selected, StringComparison.OrdinalIgnoreCase));
        return combo;
    }

    /// <summary>A row of the screens list: a screen, or a section header.</summary>
    private sealed class ScreenListItem
    {
        /// <summary>
        /// Header rows may leave this unset. DisplayLabel reads Screen only when Header is null.
        /// </summary>
        public GalnoRel.Core.Models.Screen Screen { get; init; } = null!;

        public bool IsStart { get; init; }

        public string? Header { get; init; }

        public bool IsHeader => Header is not null;

        public string DisplayLabel
        {
            get
            {
                if (Header is null)
                {
                    // For example, a start screen named Welcome with id s1 that is hidden reads "★
                    // Welcome (s1)  (hidden)". An interruption screen also gets " · " and its
                    // trigger words.
                    return $"{(IsStart ? "★ " : "")}{Screen.Name} ({Screen.Id}){(Screen.Hidden ? "  (hidden)" : "")}"
                           + (Screen.IsInterruption ? "  ·  " + TriggerWords(Screen) : "");
                }
                // Headers are shown in capitals, so "extras" is listed as "EXTRAS".
                return Header.ToUpperInvariant();
            }
        }
    }
}
