/*
 * Builds the settings editor shown under a booth action step, picking one WPF control per action
 * type from a switch. Most controls take their starting value from the action, usually its Target,
 * and write each change straight back into that same action from a change handler, then call
 * MarkEdited. The payment step's result routes are the exception: they are written onto the
 * selected screen. Pickers whose saved id no longer matches any listed option add a labelled extra
 * item for it, so the saved value can still be shown and selected. The editor reads _profile and
 * _selectedScreen, and falls back to empty lists when either is null.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using GalnoRel.App.Studio;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    /// <summary>
    /// Returns the editor for this action, or null when its type has no case below. Only the number
    /// editor receives rebuild.
    /// </summary>
    private FrameworkElement? BuildActionParamEditor(BoothAction action, Action rebuild)
    {
        // Each case hands off to a Build helper, returns a single Note, or builds its controls
        // inline.
        switch (action.Type)
        {
            case ActionType.RetakePhotos:
                return BuildRetakeEditor(action);

            case ActionType.AskForNumber:
                return BuildNumberEditor(action, rebuild);

            case ActionType.AskToConfirm:
                {
                    // The words on the two buttons, like Do you want to retake, so the question reads in plain speech.
                    BoothAction confirmStep = action;
                    // The ??= creates a NumberPrompt, with CancelText "No", only when the action
                    // has none yet, and stores it on the action. The editor therefore edits the
                    // action's own prompt, and a prompt that already exists is passed on
                    // unchanged.
                    return BuildPopupWordsEditor(confirmStep.Number ??= new NumberPrompt { CancelText = "No" }, "Are you sure?", "Yes", "No", withTimeout: true);
                }

            case ActionType.SaveValue:
                return BuildSaveValueEditor(action);

            case ActionType.SetPrintAmount:
                return BuildSetPrintAmountEditor(action);

            case ActionType.AskForDiscountCode:
                {
                    StackPanel panel = new() { Children = { Note("Pops the keyboard for a code. A valid code is kept for the visit and taken off a payment that accepts codes from this screen. An invalid code, or Cancel, stops the button here.") } };

                    // Null when no screen is selected. string.Equals then matches only payment
                    // steps whose DiscountScreen is also null.
                    string? here = _selectedScreen?.Id;
                    // Searches hotspot, on-enter and keybind actions on every screen for a
                    // BeginPaymentSession step that names this screen as its DiscountScreen. For
                    // example, a screen "Pay" whose payment step has DiscountScreen "s3", seen
                    // while editing screen "s3", yields ["Pay"]. A screen with a blank Name is
                    // listed by its Id.
                    List<string> names = (_profile?.Screens ?? new List<Screen>())
                        .Where(s => s.Hotspots.SelectMany(h => h.Actions).Concat(s.OnEnterActions).Concat(s.Keybinds.SelectMany(k => k.Actions))
                            .Any(a => a.Type == ActionType.BeginPaymentSession && string.Equals(a.DiscountScreen, here, StringComparison.Ordinal)))
                        .Select(s => string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name)
                        .ToList();
                    TextBlock takenOff = names.Count > 0
                        ? Note($"Taken off the payment on: {string.Join(", ", names)}.")
                        : Note("⚠ No payment takes codes from this screen yet, so a code changes nothing. On the Ask for payment step, set \"Accept discount codes from\" to this screen.");
                    // Only the warning form of the note gets the warning colour.
                    if (names.Count == 0) takenOff.Foreground = OrderWarningInk;
                    panel.Children.Add(takenOff);
                    return panel;
                }

            case ActionType.PlaySound:
                return BuildPlaySoundEditor(action);

            case ActionType.StopSound:
                return Note("Stops the sound that is playing. Nothing happens when none is.");

            case ActionType.RecordAudio:
                return BuildRecordAudioEditor(action);

            case ActionType.StopAudioRecording:
                return Note("Stops the audio recording and keeps it as audio.wav with the session's photos.");

            case ActionType.Wait:
                {
                    StackPanel bar = new();
                    StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                    row.Children.Add(new TextBlock { Text = "Wait for", VerticalAlignment = VerticalAlignment.Center });
                    // The UI shows seconds, the action keeps milliseconds, so
                    // nothing already saved changes when this editor is opened.
                    TextBox seconds = new()
                    {
                        Width = 60,
                        Margin = new Thickness(6, 0, 6, 0),
                        Text = (action.WaitMs / 1000.0).ToString("0.##"),
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    // The text is parsed, clamped to 0–60 seconds and rounded to whole
                    // milliseconds: "2.5" gives 2500, "90" gives 60000. Text that does not parse
                    // falls back to the current value, so WaitMs stays as it is. The box shows two
                    // decimals at most, so 1234 ms appears as "1.23", and any edit stores it as
                    // 1230.
                    seconds.TextChanged += (_, _) => { action.WaitMs = (int)Math.Round(ReadDouble(seconds.Text, action.WaitMs / 1000.0, 0, 60) * 1000); MarkEdited(); };
                    row.Children.Add(seconds);
                    row.Children.Add(new TextBlock { Text = "seconds, then carry on", VerticalAlignment = VerticalAlignment.Center });
                    bar.Children.Add(row);
                    bar.Children.Add(Note("Everything else on a button happens in the same instant, so \"show asset overlay 1, show asset overlay 2\" only ever shows the second. A wait between them shows both. Capped at 60 seconds."));
                    return bar;
                }

            case ActionType.GoToScreen:
                {
                    // A key shared by every screen has no single current screen, so no screen id
                    // is passed. Otherwise the selected screen's id is passed.
                    ComboBox combo = ScreenPickerCombo(action.Target, InEveryScreenKey(action) ? null : _selectedScreen?.Id);
                    // When nothing is picked, an empty string is stored rather than null.
                    combo.SelectionChanged += (_, _) => { action.Target = SelectedTag(combo) ?? ""; MarkEdited(); };
                    return combo;
                }

            case ActionType.SelectFilter:
                {
                    ComboBox combo = FilterPickerCombo(action.Target);
                    combo.SelectionChanged += (_, _) => { action.Target = SelectedTag(combo) ?? ""; MarkEdited(); };
                    return combo;
                }

            case ActionType.SelectAiFilter:
                {
                    StackPanel panel = new();
                    List<AiFilter> filters = _profile?.AiFilters ?? new List<AiFilter>();
                    // With no AI filters, only the hint is returned and there is no combo, so
                    // Target is left as it was.
                    if (filters.Count == 0)
                    {
                        panel.Children.Add(new TextBlock { Text = "No AI filters yet. Make one under Filters / AI, then pick it here.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, FontSize = 11, MaxWidth = 300 });
                        return panel;
                    }
                    ComboBox combo = new();
                    // Disabled filters are still offered, marked "(off)", with their prompt as the
                    // tooltip.
                    foreach (AiFilter f in filters) combo.Items.Add(new ComboBoxItem { Content = f.Name + (f.Enabled ? "" : " (off)"), Tag = f.Id, ToolTip = f.Prompt });
                    // The id the button points at but that is no longer in the
                    // list, kept so opening and saving the editor cannot change
                    // it to the first real filter.
                    if (!string.IsNullOrWhiteSpace(action.Target) && filters.All(f => !string.Equals(f.Id, action.Target, StringComparison.Ordinal)))
                        combo.Items.Add(new ComboBoxItem { Content = $"{action.Target}  ·  no longer under Filters / AI", Tag = action.Target, ToolTip = "This button still asks for that filter. Make one with this id again, or pick another here." });
                    // The selection is set before SelectionChanged is subscribed, so opening the
                    // editor does not write Target. An empty Target matches no item and leaves the
                    // combo blank.
                    combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag as string, action.Target, StringComparison.Ordinal));
                    combo.SelectionChanged += (_, _) => { action.Target = (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? ""; MarkEdited(); };
                    panel.Children.Add(combo);
                    Profile? profile = _profile;
                    // The hint appears only when a profile exists and AI is disabled in it.
                    if (profile != null && !profile.Ai.Enabled)
                        panel.Children.Add(new TextBlock { Text = "AI is off under AI Setup, so this gives plain photos until it is turned on.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, FontSize = 11, MaxWidth = 300, Margin = new Thickness(0, 4, 0, 0) });
                    return panel;
                }

            case ActionType.SelectStripDesign:
                {
                    StackPanel block = new();
                    // Design names are sorted case-insensitively in the current culture. With no
                    // profile the list is empty, and only the default item is offered.
                    List<string> designs = _profile?.StripDesigns.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList() ?? new List<string>();
                    ComboBox combo = new();
                    // An empty tag stands for the default print, so an empty Target selects this
                    // item.
                    combo.Items.Add(new ComboBoxItem { Content = "The default print", Tag = "", ToolTip = "The strip as it is under Photo Strip. What prints when the guest picks nothing." });
                    foreach (string design in designs)
                        combo.Items.Add(new ComboBoxItem { Content = design, Tag = design });
                    if (!string.IsNullOrWhiteSpace(action.Target) && !designs.Contains(action.Target, StringComparer.Ordinal))
                        combo.Items.Add(new ComboBoxItem { Content = $"{action.Target}  ·  no longer saved under Photo Strip", Tag = action.Target, ToolTip = "This button still asks for that design. Save one under that name again, or pick another here." });
                    // When nothing matches, such as a null or whitespace Target, the first item
                    // (the default print) is shown. Target is not rewritten, because the handler
                    // is attached afterwards.
                    combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag as string, action.Target, StringComparison.Ordinal))
                        ?? combo.Items.Cast<ComboBoxItem>().First();
                    combo.SelectionChanged += (_, _) => { action.Target = (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? ""; MarkEdited(); };
                    block.Children.Add(combo);
                    block.Children.Add(Note(designs.Count == 0
                        ? "Only the default print so far. Add another design under Photo Strip to offer guests a choice."
                        : "The default print is the strip under Photo Strip. A booking with its own print design overrides it for that event."));
                    return block;
                }

            case ActionType.TriggerDelivery:
                {
                    StackPanel block = new();
                    // Every channel the editor knows, with the ones that are
                    // not finished said so. A button asks for a channel once;
                    // what that channel reaches is chosen under Delivery.
                    ComboBox combo = new ComboBox();
                    List<ProviderConfig> channels = _profile?.DeliveryChannels ?? new List<ProviderConfig>();
                    // AirDrop is added only for an iOS profile. A null profile gives false here.
                    IEnumerable<string> offered = _profile?.IsIos == true
                        ? DeliveryChannelKinds.Append("AirDrop")
                        : DeliveryChannelKinds;
                    foreach (string channel in offered)
                    {
                        // Channels match their configured provider case-insensitively. When two
                        // configs share a provider, the first one decides.
                        ProviderConfig? configured = channels.FirstOrDefault(c => string.Equals(c.Provider, channel, StringComparison.OrdinalIgnoreCase));
                        // A channel counts as ready when its config passes
                        // DeliveryServices.IsReady, or when the profile has it built in. Otherwise
                        // the label says whether a config is missing or unfinished.
                        bool ready = (configured != null && DeliveryServices.IsReady(configured)) || (_profile != null && DeliveryServices.IsBuiltIn(_profile, channel));
                        ComboBoxItem item = new()
                        {
                            Content = DeliveryWord(channel) + (ready ? "" : configured == null ? "  ·  no channel under Delivery yet" : "  ·  not finished under Delivery"),
                            Tag = channel,
                            ToolTip = ready ? null : "The booth hides this button until the channel is finished under Delivery.",
                        };
                        combo.Items.Add(item);
                    }
                    // Unlike the other pickers, this one compares case-insensitively, so "email"
                    // and "Email" count as the same channel and no extra item is added.
                    if (!string.IsNullOrWhiteSpace(action.Target)
                        && !combo.Items.Cast<ComboBoxItem>().Any(i => string.Equals(i.Tag as string, action.Target, StringComparison.OrdinalIgnoreCase)))
                        combo.Items.Add(new ComboBoxItem { Content = $"{action.Target}  ·  not a channel this build knows", Tag = action.Target });
                    combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag as string, action.Target, StringComparison.OrdinalIgnoreCase));
                    combo.SelectionChanged += (_, _) => { action.Target = (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? ""; MarkEdited(); };
                    block.Children.Add(combo);

                    block.Children.Add(Label("What to send"));
                    ComboBox what = new ComboBox();
                    what.Items.Add(new ComboBoxItem { Content = "The photos", Tag = DeliveryContent.Photos });
                    what.Items.Add(new ComboBoxItem { Content = "A GIF of the photos", Tag = DeliveryContent.Gif, ToolTip = "The session's photos looped as a GIF, in a photo session too. A video session sends its strip instead." });
                    // The session video option is also listed when the action already sends it, so
                    // a saved choice stays selectable while the gate is off.
                    if (PluginGates.SessionRecording || action.Send == DeliveryContent.SessionVideo)
                        what.Items.Add(new ComboBoxItem { Content = "The session video", Tag = DeliveryContent.SessionVideo, ToolTip = "The visit's session recording, stopped first if still running. Needs Session Recording turned on." });
                    // Equals compares the boxed enum values, so the item whose tag equals
                    // action.Send is selected.
                    what.SelectedItem = what.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, action.Send));
                    // When no item is selected, or its tag is not a DeliveryContent, Photos is
                    // stored.
                    what.SelectionChanged += (_, _) => { action.Send = (what.SelectedItem as ComboBoxItem)?.Tag is DeliveryContent d ? d : DeliveryContent.Photos; MarkEdited(); };
                    block.Children.Add(what);
                    return block;
                }

            case ActionType.BeginPaymentSession:
                {
                    // The amount rows, then where each result goes, then the
                    // codes box.
                    StackPanel block = new();
                    block.Children.Add(BuildPaymentAmountEditor(action));

                    // The screen is captured now, so these handlers keep writing to this screen
                    // even if another screen is selected later.
                    Screen? paying = _selectedScreen;
                    // Without a selected screen, the approved/declined routes and the
                    // waiting-screen check are left out. The amount rows and the codes picker
                    // still appear.
                    if (paying != null)
                    {
                        block.Children.Add(Label("If the payment is approved, go to"));
                        ComboBox approved = ScreenPickerCombo(paying.OnPaymentApprovedScreenId, paying.Id);
                        // The route is stored on the screen, not on the action, so every payment
                        // step on this screen shares it. A null tag is stored as null here, not as
                        // "".
                        approved.SelectionChanged += (_, _) => { paying.OnPaymentApprovedScreenId = SelectedTag(approved); MarkEdited(); };
                        block.Children.Add(approved);

                        block.Children.Add(Label("If it is declined, go to"));
                        ComboBox declined = ScreenPickerCombo(paying.OnPaymentDeclinedScreenId, paying.Id);
                        declined.SelectionChanged += (_, _) => { paying.OnPaymentDeclinedScreenId = SelectedTag(declined); MarkEdited(); };
                        block.Children.Add(declined);

                        block.Children.Add(WaitingScreenCheck(paying));
                    }

                    block.Children.Add(Label("Accept discount codes from"));
                    block.Children.Add(DiscountScreenPicker(action));
                    return block;
                }

            case ActionType.ShowOverlay:
                {
                    // For a key on every screen, only this note is returned and Target is left
                    // untouched.
                    if (InEveryScreenKey(action))
                        return Note("Asset overlays belong to one screen, so a key for every screen cannot show one. Put this step on a screen's own key instead.");

                    // Only the selected screen's overlays are offered. With no screen selected the
                    // list is empty.
                    List<ScreenOverlay> overlays = _selectedScreen?.Overlays ?? new List<ScreenOverlay>();
                    ComboBox combo = new();
                    // The empty tag means hide, so an empty Target selects this item.
                    combo.Items.Add(new ComboBoxItem { Content = "(hide the asset overlay)", Tag = "" });
                    foreach (ScreenOverlay overlay in overlays)
                        combo.Items.Add(new ComboBoxItem { Content = overlay.DisplayName, Tag = overlay.Id });
                    // An id this screen no longer has, kept so opening and
                    // saving the editor cannot change which overlay it shows.
                    if (!string.IsNullOrWhiteSpace(action.Target) && overlays.All(o => !string.Equals(o.Id, action.Target, StringComparison.Ordinal)))
                        combo.Items.Add(new ComboBoxItem { Content = $"{action.Target}  ·  not on this screen", Tag = action.Target, ToolTip = "This button asks for an asset overlay this screen no longer has. Add it back, or pick another here." });
                    combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag as string, action.Target, StringComparison.Ordinal));
                    combo.SelectionChanged += (_, _) => { action.Target = (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? ""; MarkEdited(); };

                    StackPanel panel = new();
                    panel.Children.Add(Label("Select asset overlay"));
                    panel.Children.Add(combo);
                    // The hint is added only when this screen has no overlays. The combo is still
                    // shown, holding the hide item and any kept id.
                    if (overlays.Count == 0)
                        panel.Children.Add(Note("This screen has no asset overlays yet. Add a Design asset from the widgets on the left and set it to show as an asset overlay."));
                    return panel;
                }

            case ActionType.StartCountdown:
                return BuildCountdownActionPanel();

            case ActionType.TriggerCapture:
                return Note("Takes the shot, or the whole burst for a kind set to burst. The loop repeats until the session has all its shots.");

            case ActionType.SelectCaptureMode:
                {
                    // Without a profile, fresh CaptureModes and SessionSettings are used to label
                    // the kinds.
                    CaptureModes modes = _profile?.CaptureModes ?? new CaptureModes();
                    ComboBox combo = new ComboBox();
                    foreach (SessionKind kind in CaptureModes.AllKinds)
                    {
                        // Each kind is resolved against the profile's session settings. A disabled
                        // kind is still listed, marked off.
                        bool on = modes.Resolve(kind, _profile?.Session ?? new SessionSettings()).Enabled;
                        // The tag is the enum name, so Target holds a name such as the kind's
                        // ToString().
                        combo.Items.Add(new ComboBoxItem { Content = modes.LabelOf(kind) + (on ? "" : "  (off under Session)"), Tag = kind.ToString() });
                    }
                    // A kind this build does not know, kept so it is not quietly
                    // swapped for the first real one.
                    if (!string.IsNullOrWhiteSpace(action.Target) && !CaptureModes.AllKinds.Any(k => k.ToString() == action.Target))
                        combo.Items.Add(new ComboBoxItem { Content = $"{action.Target}  ·  not a kind this build knows", Tag = action.Target });
                    // Names are compared ordinally, so a saved name that differs only in case from
                    // a known kind is listed as unknown.
                    combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag as string, action.Target, StringComparison.Ordinal));
                    combo.SelectionChanged += (_, _) => { action.Target = (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? ""; MarkEdited(); };
                    return new StackPanel { Children = { combo, Note("Makes this a photo, GIF, boomerang or video session. The capture screen then follows that kind's settings. Usually followed by \"Go to a screen\" to the capture screen.") } };
                }

            case ActionType.ChoosePrintCount:
                return Note("Shows a plus/minus panel for how many prints, up to \"Maximum copies allowed\" under Printers, then prints that many. Canceling stops the rest of the button.");

            case ActionType.TriggerPrint:
                {
                    // One box and one Set, for every print button on this screen.
                    StackPanel printArea = new();
                    // The print count editor always comes first. The printer picker follows it
                    // when there is one.
                    printArea.Children.Add(BuildPrintHowManyEditor(action));
                    // Only once there are two printers: with one there is
                    // nothing to pick between.
                    FrameworkElement? printerPick = PrinterPicker(action);
                    if (printerPick != null) printArea.Children.Add(printerPick);
                    return printArea;
                }
        }

        // Reached by every action type without a case above. The caller gets no editor.
        return null;
    }

    /// <summary>A number typed in the current culture, kept within min and max; fallback when it does not parse.</summary>
    private static double ReadDouble(string text, double fallback, double min, double max) =>
        double.TryParse(text.Trim(), out var value) && double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}
