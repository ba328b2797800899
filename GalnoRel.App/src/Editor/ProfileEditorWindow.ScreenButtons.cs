using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Data;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow
{
    // When a screen was deleted, ask whether the things that pointed at it should point at what it led
    // to. If the thing itself led nowhere, there is nothing to repoint at, so the links are removed and
    // the rest of the action is kept.
    private void RemoveScreenButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is null || _selectedScreen is null) return;

        // The ready-made gallery is one screen the booth draws itself, so it is not removable here.
        // It is turned off under Guest gallery instead.
        if (_selectedScreen.PreConfigured)
        {
            MessageBox.Show(this, "The ready-made gallery cannot be removed here. Turn it off under Guest gallery.", "Blocked");
            return;
        }

        // The start screen cannot go while it is the one the booth opens on.
        if (_selectedScreen.Id == _profile.StartScreenId)
        {
            MessageBox.Show(this, "The start screen cannot be removed. Set a different start screen first.", "Blocked");
            return;
        }

        // A blank name falls back to the id, so the messages and the undo label always name
        // something.
        var name = string.IsNullOrWhiteSpace(_selectedScreen.Name) ? _selectedScreen.Id : _selectedScreen.Name;
        var referrers = ScreenReferences.To(_profile, _selectedScreen.Id);

        if (referrers.Count > 0)
        {
            var skip = ScreenGraph.SkipTargetOf(_selectedScreen);
            // Onward stays null when the screen has no skip target or that target is not in the
            // profile; either way the links are removed.
            var onward = skip is null ? null : _profile.FindScreen(skip);
            var onwardName = onward is null ? null : string.IsNullOrWhiteSpace(onward.Name) ? onward.Id : onward.Name;
            var list = string.Join(Environment.NewLine, referrers.Select(r => "  • " + r.Description));
            var what = onward is null
                ? "This screen leads nowhere, so those links are removed. The buttons keep their other actions."
                : $"They can be pointed at '{onwardName}' instead, which is where this screen leads." +
                  (referrers.Any(r => r.Where == onwardName) ? $" Links on '{onwardName}' itself are removed instead, so it does not lead to itself." : "");

            // Saying no returns before any snapshot or change, so the profile and the undo history
            // are untouched.
            if (MessageBox.Show(this,
                    $"{referrers.Count} thing(s) point at '{name}':{Environment.NewLine}{list}{Environment.NewLine}{Environment.NewLine}{what}{Environment.NewLine}{Environment.NewLine}Remove '{name}'?",
                    "Remove screen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // The snapshot is taken before the links are repointed, so one undo restores both the
            // links and the screen.
            SnapshotForUndo($"remove '{name}'");
            ScreenReferences.Repoint(_profile, _selectedScreen.Id, onward?.Id);
        }
        else
        {
            // With nothing pointing here there is nothing to repoint; only the removal is
            // recorded.
            SnapshotForUndo($"remove '{name}'");
        }

        _profile.Screens.Remove(_selectedScreen);
        // Selection is cleared before the buttons and list refresh, so both buttons end up
        // disabled and no removed screen stays picked.
        _selectedScreen = null;
        _selectedHotspot = null;
        RefreshScreenButtons(null);
        MarkEdited();
        StatusText.Text = $"Removed '{name}'. Undo puts it back.";
        RefreshScreensList();

        // Clear the canvas by hand, so the background image is dropped too.
        PropertiesPanel.Children.Clear();
        StopCountdownPreview();
        HotspotCanvas.Children.Clear();
        BackgroundImage.Source = null;
    }

    // The booth opens on this screen, so this is what picks it. Only a real menu screen can open the
    // booth: the ready-made gallery cannot be given the role.
    private void SetStartScreenButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is null || _selectedScreen is null) return;
        // The gallery is refused here as well as by the disabled button.
        if (_selectedScreen.PreConfigured) return;

        _profile.StartScreenId = _selectedScreen.Id;
        MarkEdited();
        RefreshScreensList();
    }

    // Remove and set-start need a screen picked, and are off for the ready-made gallery.
    private void RefreshScreenButtons(Screen? screen)
    {
        // True only for the ready-made gallery. With no screen it is false, and both buttons still
        // stay off.
        var readyMade = screen?.PreConfigured ?? false;
        SetStartButton.IsEnabled = screen is not null && !readyMade;
        RemoveScreenButton.IsEnabled = screen is not null && !readyMade;
        SetStartButton.ToolTip = readyMade ? "The ready-made gallery cannot be the start screen." : "Make the selected screen the one the booth opens on.";
        RemoveScreenButton.ToolTip = readyMade ? "The ready-made gallery cannot be removed here. Turn it off under Guest gallery." : null;
    }
}
