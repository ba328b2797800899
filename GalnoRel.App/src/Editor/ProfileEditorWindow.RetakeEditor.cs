using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace GalnoRel.App.Editor;

/// <summary>
/// Visual editor for a photo booth profile.
/// </summary>
public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    /// <summary>
    /// The editor for a Retake step the guest can choose. A menu button pointing
    /// at a capture screen lets them pick which photo to retake (with more than
    /// one to choose from), whether they come back to that menu afterwards, and
    /// how many times per visit the button works.
    /// </summary>
    FrameworkElement BuildRetakeEditor(BoothAction action)
    {
        var panel = new StackPanel();

        // Falls back to three frames with no profile, and Math.Max keeps a FrameCount of zero or
        // below at one.
        int frameCount = _profile == null ? 3 : Math.Max(1,
            _profile.CaptureModes.For(_profile.CaptureModes.EffectiveDefault).FrameCount);
        var which = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
        foreach (string choice in PhotoSelection.Choices(frameCount))
            which.Items.Add(new ComboBoxItem { Content = PhotoSelection.Describe(choice), Tag = choice });

        // The profile might list a specific frame ("3") or an older value - keep it
        // selectable even when it is not one the dropdown offers.
        AddPhotoChoiceIfMissing(which, action.Target);
        // A null Target matches "all". Tags compare case-insensitively, and with no match the
        // first entry is selected.
        which.SelectedItem = which.Items.Cast<ComboBoxItem>()
                                .FirstOrDefault(i => string.Equals((string)i.Tag,
                                    action.Target ?? "all",
                                    StringComparison.OrdinalIgnoreCase))
                          ?? which.Items.Cast<ComboBoxItem>().First();
        // A null Target is stored as "all" so the saved value agrees with the selected entry.
        action.Target ??= "all";
        // Handlers are attached after the initial values are set, so building the editor does not
        // call MarkEdited.
        which.SelectionChanged += (_, _) =>
        {
            action.Target = SelectedTag(which);
            MarkEdited();
        };
        panel.Children.Add(which);

        // When the capture screen already leads to this screen, the checkbox cannot change
        // anything, so it is disabled.
        bool goesHereAfter = _selectedScreen != null &&
            string.Equals(CaptureScreenDestination(), _selectedScreen.Id, StringComparison.Ordinal);
        var returnHere = new CheckBox
        {
            Content = "Come back to this screen when the retake is done",
            IsChecked = action.ReturnHere,
            IsEnabled = !goesHereAfter,
            Margin = new Thickness(0, 2, 0, 0)
        };
        returnHere.Checked += (_, _) => { action.ReturnHere = true; MarkEdited(); };
        returnHere.Unchecked += (_, _) => { action.ReturnHere = false; MarkEdited(); };
        panel.Children.Add(returnHere);

        panel.Children.Add(new TextBlock
        {
            Text = goesHereAfter
                ? "The capture screen already leads back here, so this makes no difference."
                : "On, the guest comes back to this screen after the retake. Off, the "
                  + "capture screen goes where it normally leads, which suits a \"start again\" button.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            FontSize = 11,
            MaxWidth = 300,
            Margin = new Thickness(20, 0, 0, 6)
        });

        var limitRow = new StackPanel { Orientation = Orientation.Horizontal };
        limitRow.Children.Add(new TextBlock
        {
            Text = "Uses per visit",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        var limit = new TextBox
        {
            Width = 60,
            Text = action.MaxUsesPerSession is > 0 ? action.MaxUsesPerSession.ToString() : "",
            VerticalAlignment = VerticalAlignment.Center
        };
        limit.TextChanged += (_, _) =>
        {
            // Anything that is not a positive integer stores null, meaning no limit: " 4 " gives
            // 4, while "0" and "abc" give null.
            action.MaxUsesPerSession = int.TryParse(limit.Text.Trim(), out int n) && n > 0 ? n : null;
            MarkEdited();
        };
        limitRow.Children.Add(limit);
        panel.Children.Add(limitRow);
        panel.Children.Add(new TextBlock
        {
            Text = "Empty means no limit. After this many uses the button stops working until the next guest.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            FontSize = 11,
            MaxWidth = 300,
            Margin = new Thickness(0, 4, 0, 0)
        });

        return panel;
    }

    /// <summary>
    /// Where the capture screen goes from this profile's current setting - what a
    /// Retake reached through it can bring the guest back to.
    /// </summary>
    string? CaptureScreenDestination()
    {
        // The capture screen is the first screen whose on-enter actions take the photos.
        var capture = _profile?.Screens.FirstOrDefault(s => s.OnEnterActions.Any(a => a.Type == ActionType.TriggerCapture));
        if (capture == null) return null;

        // capture is non-null only when _profile is set.
        var captureMode = _profile!.CaptureModes.EffectiveDefault;
        string? afterCapture = _profile.CaptureModes.For(captureMode).AfterCaptureScreenId;
        // A non-blank AfterCaptureScreenId from the capture mode wins over the screen's own
        // auto-advance.
        return string.IsNullOrWhiteSpace(afterCapture) ? capture.AutoAdvanceScreenId : afterCapture;
    }

}
