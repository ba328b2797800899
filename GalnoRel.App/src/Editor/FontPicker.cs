using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// One place every font list in the editor comes from: the fonts that ship in
/// the open profile's <c>fonts/</c> folder first, then the machine's fonts.
/// A profile font is the only one of the two that is guaranteed to exist on a
/// booth PC.
///
/// It is an editable combo box, because a long list is not something anyone
/// scrolls through - typing the name is faster. A typed name is accepted even
/// when it is not in the list; it is kept as a string.
/// </summary>
internal static class FontPicker
{
    private sealed record Choice(string Name, FontFamily Family, bool FromProfile)
    {
        /// <summary>Plain-text tag shown beside a profile font.</summary>
        public string Tag => FromProfile ? "profile font" : string.Empty;
    }

    /// <summary>
    /// Builds the font combo box, with an "Add font..." button when the
    /// profile has a folder to copy fonts into.
    /// </summary>
    public static FrameworkElement Create(Profile? profile, string? current, Action<string> onChange, double width = 230)
    {
        var row = new Grid { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The combo never grows past width, and shrinks no lower than the smaller of width and
        // 100. With 230 that gives 100 to 230; with 80 it gives 80 to 80.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = Math.Min(width, 100), MaxWidth = width });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEditable = true,
            IsTextSearchEnabled = true,
            MaxDropDownHeight = 420,
            VerticalAlignment = VerticalAlignment.Center,
        };
        combo.ItemTemplate = BuildTemplate();
        // Every row draws in its own face, so only the visible rows are created. Content scrolling
        // must stay on, or WPF turns virtualization off.
        combo.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        VirtualizingPanel.SetIsVirtualizing(combo, true);
        VirtualizingPanel.SetVirtualizationMode(combo, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(combo, true);
        AutomationProperties.SetName(combo, "Font");
        // Type-ahead matches the Name text, not the record's ToString.
        TextSearch.SetTextPath(combo, nameof(Choice.Name));

        // Set while this code moves the selection itself, so SelectionChanged does not report that
        // as a user choice.
        bool syncing = false;

        void BuildList()
        {
            syncing = true;
            try
            {
                // A name found in several profile files appears once. A name in both profile and
                // machine appears twice; the profile row comes first, so lookups find that one.
                var choices = AppFonts.ProfileFamilies(profile)
                    .Select(f => new Choice(AppFonts.NameOf(f), f, FromProfile: true))
                    .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                    .Concat(AppFonts.InstalledNames().Select(n => new Choice(n, AppFonts.InstalledFamily(n), FromProfile: false)))
                    .ToList();
                combo.ItemsSource = choices;

                // Select the current font whichever side it lives in; a name
                // that is in neither list is shown as typed text.
                combo.SelectedItem = choices.FirstOrDefault(c => string.Equals(c.Name, current, StringComparison.OrdinalIgnoreCase));
                if (combo.SelectedItem is null)
                {
                    combo.Text = current;
                }
            }
            finally { syncing = false; }
        }
        BuildList();

        combo.SelectionChanged += (_, _) =>
        {
            // Keep current in step so LostFocus can compare against it.
            if (!syncing && combo.SelectedItem is Choice choice)
            {
                current = choice.Name;
                onChange(choice.Name);
            }
        };
        combo.LostFocus += (_, _) =>
        {
            var typed = combo.Text?.Trim();
            if (string.IsNullOrEmpty(typed))
            {
                // Clearing the text never clears the font; the current name is put back. With no
                // current font, the box stays empty and onChange is not called.
                if (!string.IsNullOrEmpty(current))
                {
                    syncing = true;
                    combo.SelectedItem = (combo.ItemsSource as System.Collections.Generic.IEnumerable<Choice>)?.FirstOrDefault(c => string.Equals(c.Name, current, StringComparison.OrdinalIgnoreCase));
                    if (combo.SelectedItem is null)
                    {
                        combo.Text = current;
                    }
                    syncing = false;
                }
                return;
            }
            // A typed name that differs only in case from the current one is not a change.
            if (string.Equals(typed, current, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // A name that matches a listed font is that font, spelled the way
            // the list spells it, not a new name typed by hand.
            if ((combo.ItemsSource as System.Collections.Generic.IEnumerable<Choice>)?.FirstOrDefault(
                    c => string.Equals(c.Name, typed, StringComparison.OrdinalIgnoreCase)) is { } match)
            {
                // Suppress SelectionChanged so onChange fires once, just below.
                syncing = true;
                combo.SelectedItem = match;
                syncing = false;
                current = match.Name;
                onChange(match.Name);
                return;
            }
            // An unlisted name is kept trimmed, in the typed casing.
            current = typed;
            onChange(typed);
        };

        var placeholder = new TextBlock
        {
            Text = "The booth's own font",
            Opacity = 0.5,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(13, 0, 30, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        void RefreshPlaceholder()
        {
            placeholder.Visibility = string.IsNullOrEmpty(combo.Text) ? Visibility.Visible : Visibility.Collapsed;
        }
        // ComboBox has no TextChanged of its own. This listens for the event bubbling up from its
        // editable text box.
        combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((o, e) => RefreshPlaceholder()));
        combo.SelectionChanged += (o, e) => RefreshPlaceholder();
        RefreshPlaceholder();

        row.Children.Add(combo);
        // Shares column 0 and is drawn over the combo. Hit testing is off, so clicks reach the
        // combo.
        row.Children.Add(placeholder);

        // Bring one in: the file is copied into the profile's own fonts folder,
        // which is the only place a booth is guaranteed to find it.
        if (profile?.SourceDirectory is not null)
        {
            var add = new Button
            {
                Content = "Add font...",
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Copies a .ttf or .otf into the profile's fonts folder so it travels to any booth PC.",
            };
            add.Click += (_, _) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Choose a font file",
                    Filter = "Font files|*.ttf;*.otf;*.ttc|All files|*.*",
                    Multiselect = true,
                };
                if (dialog.ShowDialog(Window.GetWindow(row)) != true)
                {
                    return;
                }

                try
                {
                    // Not null here: the button exists only when SourceDirectory is set.
                    var directory = AppFonts.FontsDirectory(profile)!;
                    Directory.CreateDirectory(directory);
                    string? firstName = null;
                    foreach (var file in dialog.FileNames)
                    {
                        var copied = ProfileAssets.CopyIntoFolder(directory, file);
                        // Only the first file that yields a family decides what gets selected.
                        firstName ??= Fonts.GetFontFamilies(new Uri(copied, UriKind.Absolute))
                            .Select(AppFonts.NameOf).FirstOrDefault();
                    }

                    // The new files change the signature, so the rebuild reloads the folder.
                    BuildList();
                    if (firstName is not null
                        && combo.ItemsSource is System.Collections.Generic.IEnumerable<Choice> all
                        && all.FirstOrDefault(c => c.FromProfile && string.Equals(c.Name, firstName, StringComparison.OrdinalIgnoreCase)) is { } added)
                    {
                        // syncing is not set here, so SelectionChanged fires onChange and the
                        // added font becomes the current one.
                        combo.SelectedItem = added;
                    }
                }
                catch (Exception ex)
                {
                    // Any copy or load failure lands here. Files copied before the failure stay in
                    // the folder.
                    MessageBox.Show(Window.GetWindow(row), "Could not add that font: " + ex.Message, "Add font");
                }
            };
            Grid.SetColumn(add, 1);
            row.Children.Add(add);
        }

        return row;
    }

    /// <summary>
    /// A row in the list shows the font's name drawn in its own face, which is
    /// the whole point of picking one, with a small tag on the right for a
    /// profile font.
    /// </summary>
    private static DataTemplate BuildTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.SetValue(DockPanel.LastChildFillProperty, true);

        var tag = new FrameworkElementFactory(typeof(TextBlock));
        tag.SetBinding(TextBlock.TextProperty, new Binding(nameof(Choice.Tag)));
        tag.SetValue(TextBlock.FontSizeProperty, 10d);
        tag.SetValue(TextBlock.OpacityProperty, 0.6);
        tag.SetValue(TextBlock.MarginProperty, new Thickness(10, 0, 0, 0));
        tag.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The tag is appended before the name. LastChildFill then gives the name all the width the
        // tag leaves.
        tag.SetValue(DockPanel.DockProperty, Dock.Right);
        panel.AppendChild(tag);

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(Choice.Name)));
        // Draws each name in the face it names.
        name.SetBinding(TextBlock.FontFamilyProperty, new Binding(nameof(Choice.Family)));
        name.SetValue(TextBlock.FontSizeProperty, 15d);
        name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(name);

        return new DataTemplate { VisualTree = panel };
    }
}
