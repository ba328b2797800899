/*
 * Holds the small per-control handler objects that the profile editor window builds while it lays
 * out its property panels. Each object keeps references to a model object, the owning editor
 * window and the WPF controls it serves, and its methods are used as event handlers or callbacks.
 * A typical handler writes the control's new value into the model and then tells the editor to
 * mark the profile edited and redraw a preview, list or canvas. Some objects share a scope object
 * with their siblings, and two use a flag to stop their own control updates from re-entering them.
 * One defers its model change through the window's dispatcher.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.LayerLibrary;
using GalnoRel.Core.Models;
using GalnoRel.App.Editor;
using GalnoRel.App.Studio;

namespace GalnoRel.App.Editor;


public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    /// <summary>
    /// There is one of these per trigger checkbox, and all of them share a single
    /// TriggerChecksScope that holds the full list of trigger and box pairs, the detail checkbox
    /// and the editor.
    /// </summary>
    private sealed class TriggerCheckHandler
    {
        public System.Windows.Controls.CheckBox box;
        public GalnoRel.Core.Models.ScreenTrigger trigger;
        public GalnoRel.App.Editor.ProfileEditorWindow.TriggerChecksScope scope;

        public void OnCheckChanged(object sender, RoutedEventArgs args)
        {
            // While the outermost call is clearing sibling boxes, a nested call made through those
            // boxes' change events returns here. Only the outermost call then reaches the model
            // update below, so the triggers are written once, from the final box states.
            if (scope.updatingChecks)
            {
                return;
            }

            scope.updatingChecks = true;
            try
            {
                // Exclusivity is enforced only when a box is ticked. Unticking a box clears
                // nothing else.
                if (box.IsChecked == true)
                {
                    foreach (var (otherTrigger, otherBox) in scope.triggerChecks)
                    {
                        // This parses as (trigger is TimedOut) != (other is TimedOut), so TimedOut
                        // excludes every other trigger. Ticking TimedOut clears all the other
                        // boxes, while ticking any other trigger clears only the TimedOut box and
                        // leaves the other non-TimedOut boxes as they are.
                        if (trigger == ScreenTrigger.TimedOut != (otherTrigger == ScreenTrigger.TimedOut))
                        {
                            otherBox.IsChecked = false;
                        }
                    }
                }
            }
            finally
            {
                // The flag is reset in finally, so a throwing setter cannot leave every later
                // check change ignored.
                scope.updatingChecks = false;
            }

            // The trigger set is rebuilt from every box that is still checked after the clearing
            // above, not just from the box that changed.
            scope.screen.SetTriggers(scope.triggerChecks.Where(c => c.Item2.IsChecked == true).Select(c => c.Item1));
            // The detail checkbox is shown only if the screen counts as an interruption under its
            // new triggers.
            scope.detailCheck.Visibility = scope.screen.IsInterruption ? Visibility.Visible : Visibility.Collapsed;
            scope.RefreshEndCaptureToggle();
            scope.editor.MarkEdited();
            scope.editor.RefreshScreensList();
        }
    }

    /// <summary>
    /// Mirrors one checkbox into the screen's ShowWaitingForPayment flag and marks the profile
    /// edited on every change.
    /// </summary>
    private sealed class WaitingForPaymentHandler
    {
        public GalnoRel.Core.Models.Screen screen;
        public GalnoRel.App.Editor.ProfileEditorWindow editor;

        public void OnShowWaitingChecked(object a, RoutedEventArgs b)
        {
            screen.ShowWaitingForPayment = true;
            editor.MarkEdited();
        }

        public void OnShowWaitingUnchecked(object a, RoutedEventArgs b)
        {
            screen.ShowWaitingForPayment = false;
            editor.MarkEdited();
        }
    }

    /// <summary>
    /// State shared by every capture mode card: the modes collection, the session settings used for
    /// step text, and the editor.
    /// </summary>
    private sealed class CaptureModesScope
    {
        public GalnoRel.Core.Models.CaptureModes modes;
        public GalnoRel.Core.Models.SessionSettings look;
        public GalnoRel.App.Editor.ProfileEditorWindow editor;
    }

    /// <summary>
    /// There is one card per session kind. Redraw rebuilds the whole card from the mode settings
    /// each time it runs.
    /// </summary>
    private sealed class CaptureModeCard
    {
        public GalnoRel.Core.Models.SessionKind kind;
        public System.Windows.Controls.TextBlock title;
        public GalnoRel.Core.Models.CaptureModeSettings mode;
        public System.Windows.Controls.StackPanel sequence;
        public System.Windows.Controls.TextBlock advice;
        public GalnoRel.App.Editor.ProfileEditorWindow.CaptureModesScope scope;

        public void Redraw()
        {
            // The card whose kind equals the modes' effective default gets a "(default)" suffix in
            // its title.
            var isDefault = kind == scope.modes.EffectiveDefault;
            title.Text = CaptureModes.NameOf(kind) + (isDefault ? "  (default)" : "") + "  ·  " + CaptureSequence.Summary(mode, kind, scope.look);
            // Rows are cleared and rebuilt on each redraw, so steps from earlier settings do not
            // pile up.
            sequence.Children.Clear();
            foreach (var step in CaptureSequence.Describe(mode, kind, scope.look))
            {
                var row = new DockPanel { Margin = new System.Windows.Thickness(0, 1, 0, 1) };
                string icon;
                // The step kind is matched as a string. Any kind not listed here, including a new
                // one, falls back to the arrow icon.
                switch (step.Kind)
                {
                    case "countdown":
                        icon = "⏱";
                        break;
                    case "photo":
                        icon = "📷";
                        break;
                    case "burst":
                        icon = "📷📷";
                        break;
                    case "review":
                        icon = "👁";
                        break;
                    case "record":
                        icon = "⏺";
                        break;
                    default:
                        icon = "➡";
                        break;
                }
                var ico = new TextBlock { Text = icon, Width = 30, FontSize = 12 };
                // The icon is docked left in a fixed 30-wide column, and the text block added last
                // fills the rest of the row and wraps there.
                DockPanel.SetDock(ico, Dock.Left);
                row.Children.Add(ico);
                row.Children.Add(new TextBlock { Text = step.Text, TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11.5 });
                sequence.Children.Add(row);
            }
            // The advice check gets the strip's required photo count as a floor only when the
            // strip layout is enabled. For example, an enabled strip that needs 4 photos passes 4,
            // and a disabled strip passes 0.
            var floor = scope.editor._profile.StripLayout.Enabled ? scope.editor._profile.StripLayout.RequiredPhotoCount : 0;
            var note = CaptureSequence.Advice(mode, kind, floor);
            // A null note clears the text and collapses the advice line completely, rather than
            // leaving an empty warning row.
            advice.Text = note is null ? "" : "⚠  " + note;
            advice.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
            // The countdown preview is also refreshed, so each redraw of a card updates it as
            // well.
            scope.editor.RefreshCountdownPreview();
        }
    }

    /// <summary>
    /// Edits one CaptureModeSettings for a card and calls redraw, which the card supplies, after
    /// each write. The int setters only write and redraw. The checkbox and combo handlers also call
    /// MarkEdited.
    /// </summary>
    private sealed class CaptureModeEditor
    {
        public GalnoRel.Core.Models.CaptureModeSettings mode;
        public System.Action redraw;
        public GalnoRel.App.Editor.ProfileEditorWindow editor;
        public System.Windows.Controls.TextBlock betweenLabel;
        public System.Windows.Controls.TextBox betweenBox;
        public System.Windows.Controls.TextBlock burstLabel;
        public System.Windows.Controls.TextBox burstBox;
        public System.Windows.Controls.ComboBox capture;
        public System.Windows.Controls.ComboBox after;

        public void SetDelayBeforeFirst(int v)
        {
            mode.DelayBeforeFirstMs = v;
            redraw();
        }

        public void SetClipSeconds(int v)
        {
            mode.ClipSeconds = v;
            redraw();
        }

        public void OnRecordSoundChecked(object a, RoutedEventArgs b)
        {
            mode.RecordSound = true;
            editor.MarkEdited();
            redraw();
        }

        public void OnRecordSoundUnchecked(object a, RoutedEventArgs b)
        {
            mode.RecordSound = false;
            editor.MarkEdited();
            redraw();
        }

        public void SetFrameCount(int v)
        {
            mode.FrameCount = v;
            redraw();
        }

        public bool IsCurrentCaptureMode(System.Windows.Controls.ComboBoxItem i)
        {
            // Tag is boxed, so object Equals matches only an item whose Tag is a CaptureMode equal
            // to the current one.
            return Equals(i.Tag, mode.CaptureMode);
        }

        public void SetDelayBeforeFirstPhoto(int v)
        {
            mode.DelayBeforeFirstMs = v;
            redraw();
        }

        public void SetDelayBetween(int v)
        {
            mode.DelayBetweenMs = v;
            redraw();
        }

        public void SetBurstInterval(int v)
        {
            // Burst interval is floored at 50 ms: an input of 20 is stored as 50, and 120 stays
            // 120.
            mode.BurstIntervalMs = Math.Max(50, v);
            redraw();
        }

        /// <summary>
        /// In burst mode the between-photo delay field is hidden and the burst interval field is
        /// shown. Every other mode shows the reverse.
        /// </summary>
        public void UpdateIntervalFields()
        {
            var burst = mode.CaptureMode == CaptureMode.Burst;
            // The chained assignment gives the label and its box the same visibility.
            betweenLabel.Visibility = betweenBox.Visibility = burst ? Visibility.Collapsed : Visibility.Visible;
            burstLabel.Visibility = burstBox.Visibility = burst ? Visibility.Visible : Visibility.Collapsed;
        }

        public void OnCaptureModeChanged(object a, SelectionChangedEventArgs b)
        {
            // A selection with no item, or one whose Tag is not a CaptureMode, changes nothing.
            if ((capture.SelectedItem as ComboBoxItem)?.Tag is not CaptureMode captureMode)
            {
                return;
            }

            mode.CaptureMode = captureMode;
            editor.MarkEdited();
            // The field visibility is updated before the redraw, so the card and the fields
            // reflect the same mode.
            UpdateIntervalFields();
            redraw();
        }

        public void SetPreviewDuration(int v)
        {
            mode.PreviewDurationMs = v;
            redraw();
        }

        public void SetFrameDelay(int v)
        {
            // Frame delay is floored at 20 ms: an input of 5 is stored as 20.
            mode.FrameDelayMs = Math.Max(20, v);
            redraw();
        }

        public void SetMaxWidth(int v)
        {
            mode.MaxWidth = v;
            redraw();
        }

        public void OnDeliverAnimationChecked(object a, RoutedEventArgs b)
        {
            mode.DeliverAnimation = true;
            editor.MarkEdited();
            redraw();
        }

        public void OnDeliverAnimationUnchecked(object a, RoutedEventArgs b)
        {
            mode.DeliverAnimation = false;
            editor.MarkEdited();
            redraw();
        }

        public void OnAfterCaptureChanged(object a, SelectionChangedEventArgs b)
        {
            // The target screen id comes from the selected item through SelectedTag.
            mode.AfterCaptureScreenId = ProfileEditorWindow.SelectedTag(after);
            editor.MarkEdited();
            redraw();
        }
    }

    /// <summary>
    /// A second combo, used for video, that writes the same AfterCaptureScreenId through the shared
    /// mode editor and then uses its redraw.
    /// </summary>
    private sealed class VideoAfterCaptureHandler
    {
        public System.Windows.Controls.ComboBox afterVideo;
        public GalnoRel.App.Editor.ProfileEditorWindow.CaptureModeEditor modeEditor;

        public void OnAfterVideoChanged(object a, SelectionChangedEventArgs b)
        {
            modeEditor.mode.AfterCaptureScreenId = ProfileEditorWindow.SelectedTag(afterVideo);
            modeEditor.editor.MarkEdited();
            modeEditor.redraw();
        }
    }

    /// <summary>
    /// Each handler writes one countdown field of the session settings and then calls Commit.
    /// </summary>
    private sealed class CountdownEditor
    {
        public GalnoRel.App.Editor.ProfileEditorWindow editor;
        public System.Action changed;
        public GalnoRel.Core.Models.SessionSettings s;
        public System.Windows.Controls.TextBox lead;
        public System.Windows.Controls.TextBox smile;
        public System.Windows.Controls.ComboBox style;
        public System.Windows.Controls.TextBlock sizeLabel;
        public System.Windows.Controls.CheckBox noPanel;
        public System.Windows.FrameworkElement panelColour;

        /// <summary>
        /// Marks the profile edited, refreshes the countdown preview, and then runs the optional
        /// changed callback, which is skipped when null.
        /// </summary>
        private void Commit()
        {
            editor.MarkEdited();
            editor.RefreshCountdownPreview();
            changed?.Invoke();
        }

        public void OnLeadTextChanged(object a, TextChangedEventArgs b)
        {
            s.CountdownLeadText = lead.Text;
            Commit();
        }

        public void OnSmileTextChanged(object a, TextChangedEventArgs b)
        {
            s.CountdownText = smile.Text;
            Commit();
        }

        public bool IsCurrentStyle(System.Windows.Controls.ComboBoxItem i)
        {
            return Equals(i.Tag, s.CountdownStyle);
        }

        public void OnStyleChanged(object a, SelectionChangedEventArgs b)
        {
            if ((style.SelectedItem as ComboBoxItem)?.Tag is not CountdownStyle cs)
            {
                return;
            }

            s.CountdownStyle = cs;
            Commit();
        }

        public void SetFont(string family)
        {
            s.CountdownFont = family;
            Commit();
        }

        public void OnFontSizeChanged(object a, RoutedPropertyChangedEventArgs<double> args)
        {
            // The slider's double is truncated to whole pixels, so 72.9 is stored and shown as "72
            // px".
            s.CountdownFontSize = (int)args.NewValue;
            sizeLabel.Text = $"{s.CountdownFontSize} px";
            Commit();
        }

        public void SetColour(string colour)
        {
            s.CountdownColor = colour;
            Commit();
        }

        public void SetPanelColour(string colour)
        {
            // While "no panel" is checked, picked colours are ignored, so the background stays
            // transparent.
            if (noPanel.IsChecked != true)
            {
                s.CountdownBackground = ProfileEditorWindow.ToTranslucent(colour);
                Commit();
            }
        }

        public void OnNoPanelChecked(object a, RoutedEventArgs b)
        {
            // This is a fully transparent ARGB value, and the colour control is disabled until the
            // box is unchecked again.
            s.CountdownBackground = "#00000000";
            panelColour.IsEnabled = false;
            Commit();
        }

        public void OnNoPanelUnchecked(object a, RoutedEventArgs b)
        {
            // Unchecking restores a fixed dark colour, passed through ToTranslucent just as picked
            // colours are in SetPanelColour.
            s.CountdownBackground = ProfileEditorWindow.ToTranslucent("#101828");
            panelColour.IsEnabled = true;
            Commit();
        }

        public void OnPhotoCounterChecked(object a, RoutedEventArgs b)
        {
            s.CountdownShowsPhotoCounter = true;
            Commit();
        }

        public void OnPhotoCounterUnchecked(object a, RoutedEventArgs b)
        {
            s.CountdownShowsPhotoCounter = false;
            Commit();
        }
    }

    /// <summary>
    /// Edits the visibility condition of one element, named by key, on a screen. Combo items are
    /// tagged with either a ShowWhen value or the strings "value" and "rule". The element can carry
    /// a named ShowWhen through ScreenConditions, a Rule in ElementRules, or both.
    /// </summary>
    private sealed class ConditionEditor
    {
        public GalnoRel.Core.Models.ShowWhen current;
        public System.Windows.Controls.ComboBox combo;
        public GalnoRel.Core.Models.Screen screen;
        public string key;
        public GalnoRel.App.Editor.ProfileEditorWindow editor;
        public System.Action reselect;

        public bool IsOffered(GalnoRel.Core.Models.ShowWhen w)
        {
            // Whether an option is listed depends on PluginGates.Offers, given this option and the
            // current condition.
            return GalnoRel.App.Studio.PluginGates.Offers(w, current);
        }

        public bool IsCurrentCondition(System.Windows.Controls.ComboBoxItem i)
        {
            return Equals(i.Tag, current);
        }

        public void OnConditionChanged(object a, SelectionChangedEventArgs b)
        {
            // A selection with no item, or an item with no tag, is ignored.
            if ((combo.SelectedItem as ComboBoxItem)?.Tag is not object chosen)
            {
                return;
            }

            if (Equals(chosen, "value"))
            {
                // Here the local current is the element's existing rule, not the ShowWhen field of
                // the same name.
                if (screen.ElementRules.TryGetValue(key, out var current))
                {
                    // A rule made of exactly one session value check is kept as it is, so
                    // reselecting "value" does not wipe a rule the user has set up.
                    if (current.Checks is { Count: 1 } cs && cs[0]?.Subject == CheckSubject.SessionValue)
                    {
                        return;
                    }
                }

                // The attribute defaults to the first catalog entry's name. It is null when there
                // is no profile or the catalog is empty.
                var attribute = editor._profile is null
                    ? null
                    : SessionValueCatalog.For(editor._profile).FirstOrDefault()?.Name;

                // Any other existing rule is replaced by a session value Equals check against an
                // empty value. The named condition is left as it is.
                screen.ElementRules[key] = Rule.Of(CheckSubject.SessionValue, CheckOp.Equals, "", attribute);
            }
            else if (Equals(chosen, "rule"))
            {
                // Choosing "rule" when a rule already exists keeps that rule untouched.
                if (screen.ElementRules.ContainsKey(key))
                {
                    return;
                }

                // The current named condition is converted to an equivalent rule if it can be. The
                // named condition is then reset to Always so that it no longer restricts the
                // element alongside the rule.
                var translated = ScreenConditions.AsRule(ScreenConditions.Of(screen, key));
                if (translated is not null)
                {
                    ScreenConditions.Set(screen, key, ShowWhen.Always);
                    screen.ElementRules[key] = translated;
                }
                else
                {
                    // If the named condition has no rule form, a placeholder pending payment rule
                    // is stored instead.
                    screen.ElementRules[key] = Rule.Of(CheckSubject.PendingPaymentExists, CheckOp.Equals, "up", null);
                }
            }
            else if (chosen is ShowWhen named)
            {
                // Picking the condition the element already has, when it has no rule, is a no-op,
                // so the canvas is not re-rendered.
                if (named == ScreenConditions.Of(screen, key) && !screen.ElementRules.ContainsKey(key))
                {
                    return;
                }

                // A named choice drops any rule, so only the named condition remains.
                screen.ElementRules.Remove(key);
                ScreenConditions.Set(screen, key, named);
            }
            else
            {
                return;
            }

            // This shared tail runs only when one of the branches above changed the model.
            editor.MarkEdited();
            editor.RenderCanvasForScreen(screen);
            // reselect runs after the canvas re-render.
            reselect();
        }

        /// <summary>
        /// Removes only the rule. Any named condition set through ScreenConditions is kept.
        /// </summary>
        public void ClearRule()
        {
            screen.ElementRules.Remove(key);
            editor.MarkEdited();
            editor.RenderCanvasForScreen(screen);
            reselect();
        }
    }

    /// <summary>
    /// Handlers for one element on a screen, identified by its kind.
    /// </summary>
    private sealed class ElementPanel
    {
        public GalnoRel.Core.Models.Screen screen;
        public GalnoRel.App.Editor.ProfileEditorWindow editor;
        public GalnoRel.Core.Models.ScreenElementKind kind;

        public double ReadRotation()
        {
            return screen.StripPreviewRotation;
        }

        /// <summary>
        /// The value is stored on the screen. The rotation of the box on the canvas is also
        /// updated, but only when the selected box's Tag is the strip preview.
        /// </summary>
        public void ApplyRotation(double value)
        {
            screen.StripPreviewRotation = value;
            if (editor._selectedBox is { Tag: ScreenElementKind.StripPreview } box)
            {
                box.Rotation = value;
            }

            editor.MarkEdited();
        }

        public void SelectElement()
        {
            editor.SelectElementBox(screen, kind);
        }

        public void OnRemoveClicked(object a, RoutedEventArgs b)
        {
            // Removal is passed to the editor with null as the third argument.
            editor.RemoveElement(screen, kind, null);
        }
    }

    /// <summary>
    /// Shows or hides the QR popup text editor to match whether the screen has a popup.
    /// </summary>
    private sealed class QrPopupEditor
    {
        public System.Windows.Controls.ContentControl popupWords;
        public GalnoRel.App.Editor.ProfileEditorWindow.ElementPanel panel;

        public void RefreshPopupWords()
        {
            // With no popup, the content is set to null, so the text editor disappears. Otherwise
            // it is rebuilt with the default texts given here.
            popupWords.Content = panel.screen.QrPopup is { } p ? panel.editor.BuildPopupWordsEditor(p, "Scan to get your photos", null, "Done", false) : null;
        }

        public void OnPopupChecked(object a, RoutedEventArgs b)
        {
            // ??= keeps an existing popup and its texts. A new popup starts with "Done" as its
            // cancel text.
            panel.screen.QrPopup ??= new NumberPrompt { CancelText = "Done" };
            panel.editor.MarkEdited();
            RefreshPopupWords();
        }

        public void OnPopupUnchecked(object a, RoutedEventArgs b)
        {
            // Unchecking discards the popup together with any texts that were edited.
            panel.screen.QrPopup = null;
            panel.editor.MarkEdited();
            RefreshPopupWords();
        }
    }

    /// <summary>
    /// Keeps a rotation value, its readout and its slider in step. read and apply are the callbacks
    /// to the value's owner.
    /// </summary>
    private sealed class RotationControl
    {
        public System.Action<double> apply;
        public System.Windows.Controls.TextBlock readout;
        public System.Windows.Controls.Slider slider;
        public bool syncing;
        public System.Func<double> read;

        public void SetRotation(double value)
        {
            // The value is clamped to ±180 and then rounded to whole degrees. For example, 200.4
            // becomes 180 and -37.6 becomes -38.
            value = Math.Round(Math.Clamp(value, -180.0, 180.0));
            apply(value);
            readout.Text = $"{value:0}°";
            // The slider is moved only when it is off by more than 0.01. The syncing flag makes
            // the resulting OnSliderChanged return instead of calling SetRotation again.
            if (Math.Abs(slider.Value - value) > 0.01)
            {
                syncing = true;
                slider.Value = value;
                syncing = false;
            }
        }

        public void OnSliderChanged(object a, RoutedPropertyChangedEventArgs<double> args)
        {
            if (!syncing)
            {
                SetRotation(args.NewValue);
            }
        }

        public void OnResetClicked(object a, RoutedEventArgs b)
        {
            SetRotation(0);
        }
    }

    /// <summary>
    /// A button that turns the rotation by a fixed step and wraps the result into ±180.
    /// </summary>
    private sealed class RotationStep
    {
        public double turn;
        public GalnoRel.App.Editor.ProfileEditorWindow.RotationControl control;

        public void OnTurnClicked(object a, RoutedEventArgs b)
        {
            // The step is added to the owner's current value, not to the slider position.
            var next = control.read() + turn;
            // A single wrap is enough for steps of up to 360 in size. For example, 170 + 90 = 260,
            // which wraps to -100. A result of exactly ±180 is kept as it is.
            if (next > 180)
            {
                next -= 360;
            }

            if (next < -180)
            {
                next += 360;
            }

            control.SetRotation(next);
        }
    }

    /// <summary>
    /// Edits the DesignAssetShows value for one asset or overlay on a screen.
    /// </summary>
    private sealed class DesignAssetShowsEditor
    {
        public GalnoRel.Core.Models.DesignAssetShows current;
        public System.Windows.Controls.ComboBox combo;
        public GalnoRel.App.Editor.ProfileEditorWindow editor;
        public GalnoRel.Core.Models.Screen screen;
        public GalnoRel.Core.Models.ScreenAsset asset;
        public GalnoRel.Core.Models.ScreenOverlay overlay;

        public bool IsCurrentShows(System.Windows.Controls.ComboBoxItem i)
        {
            return Equals(i.Tag, current);
        }

        public void OnShowsChanged(object a, SelectionChangedEventArgs b)
        {
            // Reselecting the value that is already current does nothing. current is not updated
            // by this handler.
            if ((combo.SelectedItem as ComboBoxItem)?.Tag is not DesignAssetShows shows || shows == current)
            {
                return;
            }

            var change = new PendingShowsChange { shows = shows, owner = this };
            // The change is queued on the window's dispatcher, so ChangeDesignAssetShows runs
            // after this SelectionChanged handler has returned, not inside the combo's own event.
            editor.Dispatcher.BeginInvoke(new System.Action(change.Apply));
        }
    }

    /// <summary>
    /// Captures the chosen value and its editor for the deferred call.
    /// </summary>
    private sealed class PendingShowsChange
    {
        public GalnoRel.Core.Models.DesignAssetShows shows;
        public GalnoRel.App.Editor.ProfileEditorWindow.DesignAssetShowsEditor owner;

        public void Apply()
        {
            owner.editor.ChangeDesignAssetShows(owner.screen, owner.asset, owner.overlay, shows);
        }
    }

    /// <summary>
    /// Builds the question list and style handlers for one guest form, keeping the editor's form
    /// preview up to date.
    /// </summary>
    private sealed class GuestFormEditor
    {
        public GalnoRel.Core.Models.GuestForm form;
        public GalnoRel.App.Editor.ProfileEditorWindow editor;
        public GalnoRel.Core.Models.Screen screen;
        public System.Windows.Controls.StackPanel list;
        public System.Windows.Controls.TextBlock cornerLabel;

        public void SetTitle(string v)
        {
            form.Title = v;
            editor.RefreshFormPreview(screen);
            editor.MarkEdited();
        }

        /// <summary>
        /// Refreshes the preview, then rebuilds one row per field and appends a fresh "+ Add
        /// question" button at the end.
        /// </summary>
        public void RebuildFields()
        {
            list.Children.Clear();
            editor.RefreshFormPreview(screen);
            // The loop iterates a copy, so it is unaffected if form.Fields changes while rows are
            // being built.
            foreach (var field in form.Fields.ToList())
            {
                // Each row gets Rebuild for changes that affect the list and RefreshPreview for
                // changes that only affect the preview.
                list.Children.Add(editor.BuildFieldRow(form, field, Rebuild, RefreshPreview));
            }

            var add = new Button
            {
                Content = "+ Add question",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // A new button and handler are created on each rebuild. The previous button is removed
            // by Children.Clear above.
            add.Click += OnAddQuestionClicked;
            list.Children.Add(add);
        }

        public void Rebuild()
        {
            RebuildFields();
        }

        public void RefreshPreview()
        {
            editor.RefreshFormPreview(screen);
        }

        public void OnAddQuestionClicked(object a, RoutedEventArgs b)
        {
            // The label is numbered from the field count: a form with 2 fields gets "Question 3".
            var label = "Question " + (form.Fields.Count + 1);
            // The id is derived from the label and passed through UniqueFieldId before the field
            // is added.
            form.Fields.Add(new FormField { Id = ProfileEditorWindow.UniqueFieldId(form, FormField.IdFrom(label), null), Label = label });
            editor.MarkEdited();
            RebuildFields();
        }

        private void SetUseAScreenButton(bool useScreen)
        {
            form.UseAScreenButton = useScreen;
            editor.RefreshFormPreview(screen);
            editor.MarkEdited();
            // After the preview refresh and MarkEdited, the screen is reselected by its id.
            editor.SelectScreenById(screen.Id);
        }

        public void OnUseScreenChecked(object a, RoutedEventArgs b)
        {
            SetUseAScreenButton(true);
        }

        public void OnUseScreenUnchecked(object a, RoutedEventArgs b)
        {
            SetUseAScreenButton(false);
        }

        public void ApplyStyle()
        {
            editor.RefreshFormPreview(screen);
            editor.MarkEdited();
        }

        public void SetFont(string family)
        {
            form.FontFamily = family;
            ApplyStyle();
        }

        public void SetBackgroundColour(string colour)
        {
            form.BackgroundColor = colour;
            ApplyStyle();
        }

        public void SetFieldColour(string colour)
        {
            form.FieldColor = colour;
            ApplyStyle();
        }

        public void SetTextColour(string colour)
        {
            form.TextColor = colour;
            ApplyStyle();
        }

        public void SetButtonColour(string colour)
        {
            form.ButtonColor = colour;
            ApplyStyle();
        }

        public void OnCornerRadiusChanged(object a, RoutedPropertyChangedEventArgs<double> args)
        {
            // The raw slider value is stored, while the label is rounded. For example, 7.6 is
            // stored as 7.6 and shown as "8 px".
            form.CornerRadius = args.NewValue;
            cornerLabel.Text = $"{args.NewValue:0} px";
            ApplyStyle();
        }
    }

    private sealed class SubmitLabelHandler
    {
        public System.Windows.Controls.TextBox submitBox;
        public GalnoRel.App.Editor.ProfileEditorWindow.GuestFormEditor formEditor;

        /// <summary>
        /// Writes the submit button text, refreshes the form preview and marks the profile edited.
        /// </summary>
        public void OnSubmitTextChanged(object a, TextChangedEventArgs b)
        {
            formEditor.form.SubmitLabel = submitBox.Text;
            formEditor.editor.RefreshFormPreview(formEditor.screen);
            formEditor.editor.MarkEdited();
        }
    }

    private sealed partial class QuestionRowEditor
    {
        /// <summary>
        /// Handlers for one question row. rebuild redraws the whole list, and changed is an
        /// optional callback for edits that affect the preview.
        /// </summary>
        public GalnoRel.App.Editor.ProfileEditorWindow editor;
        public GalnoRel.Core.Models.FormField field;
        public GalnoRel.Core.Models.GuestForm form;
        public System.Action rebuild;
        public System.Windows.Controls.TextBlock idNote;
        public System.Windows.Controls.TextBox labelBox;
        public System.Action changed;
        public System.Windows.Controls.TextBox choicesBox;
        public System.Windows.Controls.ComboBox consentCombo;
        public System.Windows.Controls.CheckBox requiredBox;
        public System.Windows.Controls.ComboBox kindCombo;
        public System.Windows.Controls.StackPanel choices;
        public System.Windows.Controls.StackPanel consent;

        public void OnRemoveClicked(object a, RoutedEventArgs b)
        {
            // An undo snapshot is taken before the field is removed. Its description uses the
            // label, or the id when the label is blank.
            editor.SnapshotForUndo("remove question '" + (string.IsNullOrWhiteSpace(field.Label) ? field.Id : field.Label) + "'");
            form.Fields.Remove(field);
            editor.MarkEdited();
            rebuild();
        }

        public void UpdateIdNote()
        {
            // The tripled braces produce one literal pair around the id. For example, id "email"
            // shows `on the strip: {email}`.
            idNote.Text = $"Saved as \"{field.Id}\"  ·  on the strip: {{{field.Id}}}";
        }

        public void OnLabelChanged(object a, TextChangedEventArgs b)
        {
            field.Label = labelBox.Text;
            // The id follows the label only while no text token in the profile uses it, so
            // renaming a question does not break strip text that already refers to the old id.
            // With no profile loaded, the id always follows the label.
            if (editor._profile is null || !TextTokens.IsUsed(editor._profile, field.Id))
            {
                field.Id = ProfileEditorWindow.UniqueFieldId(form, FormField.IdFrom(labelBox.Text), field);
            }

            UpdateIdNote();
            changed?.Invoke();
            editor.MarkEdited();
        }

        public bool IsCurrentKind(System.Windows.Controls.ComboBoxItem i)
        {
            return Equals(i.Tag, field.Kind);
        }

        public void OnRequiredChecked(object a, RoutedEventArgs b)
        {
            field.Required = true;
            changed?.Invoke();
            editor.MarkEdited();
        }

        public void OnRequiredUnchecked(object a, RoutedEventArgs b)
        {
            field.Required = false;
            changed?.Invoke();
            editor.MarkEdited();
        }

        public void OnChoicesChanged(object a, TextChangedEventArgs b)
        {
            // Choices are split on commas, trimmed, and empty entries are dropped, so " Red, ,Blue
            // " becomes Red and Blue. This handler does not call changed.
            field.Options = choicesBox.Text.Split(',').Select(o => o.Trim()).Where(o => o.Length > 0).ToList();
            editor.MarkEdited();
        }

        public bool IsCurrentConsent(System.Windows.Controls.ComboBoxItem i)
        {
            // A null ConsentFor compares as "", so it matches the item tagged with the empty
            // string.
            return Equals(i.Tag, field.ConsentFor ?? "");
        }

        public void OnConsentChanged(object a, SelectionChangedEventArgs b)
        {
            var consent = (consentCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            // An empty or missing tag is stored as null, meaning the field is not a consent field.
            field.ConsentFor = string.IsNullOrEmpty(consent) ? null : consent;
            if (field.ConsentFor is not null)
            {
                // A consent field is unticked as required, and the required box stays disabled for
                // as long as a consent target is set.
                requiredBox.IsChecked = false;
            }

            requiredBox.IsEnabled = field.ConsentFor is null;
            changed?.Invoke();
            editor.MarkEdited();
        }
    }
}
