/*
 * Nested handler classes for the settings panel's editors. Each instance holds the controls and
 * model objects for one row or picker, writes the user's edits into the owning SettingsPanel's
 * profile, and usually raises ProfileEdited. Most handlers return early while owner._building is
 * set, so events fired while controls are being filled in are not taken as edits. Edits that
 * change the layout (switching a delivery service, reordering or adding blocks, opening a row) set
 * panel state such as _openRow and call RefreshCurrentCategory, which builds the category again.
 * Other edits update only their own controls. Camera editors also write values to the live camera
 * when it implements ICameraControls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel : UserControl
{
    private sealed partial class aah
    {
        internal bool IsChosen(ComboBoxItem item)
        {
            // object.Equals does not throw when Tag or chosen is null, and otherwise uses the
            // Tag's own Equals, so a boxed value matches an equal value boxed separately.
            return object.Equals(item.Tag, chosen);
        }
        internal void OnFrameRatePicked(object sender, SelectionChangedEventArgs e)
        {
            // Selections made while the panel is being built are ignored, so they are not saved as
            // the user's choice.
            if (fsz._building) { return; }
            // The as casts give null when nothing is selected or the Tag is not a boxed int, and
            // that null is what gets passed on.
            GalnoRel.Camera.CameraDevices.RememberFrameRate(fsz._profile.Camera.Settings, (picker.SelectedItem as ComboBoxItem)?.Tag as int?);
            // The live camera is closed and _cameraAutoConnectTried is cleared before the refresh,
            // so the rebuilt category starts with no open camera and the flag reset.
            fsz.CloseLiveCamera();
            fsz._cameraAutoConnectTried = false;
            fsz.ProfileEdited?.Invoke(fsz, EventArgs.Empty);
            fsz.RefreshCurrentCategory();
        }
    }
    /// <summary>
    /// Edits one camera control shown as a list of fixed choices, where each ComboBoxItem's Tag
    /// holds the int value it stands for.
    /// </summary>
    private sealed class ChoiceControlEditor
    {
        public int value;
        public SettingsPanel owner;
        public ComboBox picker;
        public GalnoRel.Core.Abstractions.CameraControl control;
        internal bool IsCurrent(ComboBoxItem item)
        {
            // Used to pick the item to preselect: object.Equals compares the boxed Tag with the
            // boxed value by value, so a Tag of 3 matches a value of 3.
            return object.Equals(item.Tag, value);
        }
        internal void OnChoicePicked(object sender, SelectionChangedEventArgs e)
        {
            // Skips events raised during the build, and selections with no item or with a Tag that
            // is not an int.
            if (owner._building || !((picker.SelectedItem as ComboBoxItem)?.Tag is int num))
            {
                return;
            }
            // A choice is always a manual setting. The indexer replaces any earlier setting stored
            // under this control's Id.
            owner._profile.CameraTuning.Controls[control.Id] = new CameraControlSetting
            {
                Value = num,
                Auto = false
            };
            ICameraControls cameraControls = owner._liveCamera as ICameraControls;
            // With no live camera, or one without ICameraControls, only the profile changes. A
            // false result from Write is reported in the status line.
            if (cameraControls != null && !cameraControls.Write(control.Id, new CameraControlReading(num, false)))
            {
                // The control name is lowercased to fit the sentence, so a control named Focus
                // gives "refused that focus".
                owner.SetStatus("The camera refused that " + control.Name.ToLowerInvariant() + ". Its mode dial may be locking it.");
            }
            owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Edits one camera control shown as a slider, with an optional auto checkbox that hands the
    /// value over to the camera.
    /// </summary>
    private sealed class SliderControlEditor
    {
        public Slider slider;
        /// <summary>
        /// Value last applied. Slider events whose value truncates to this same int are skipped, so
        /// moving from 50.2 to 50.7 writes nothing.
        /// </summary>
        public int lastReported;
        public SettingsPanel owner;
        public GalnoRel.Core.Abstractions.CameraControl control;
        public TextBlock readout;
        /// <summary>
        /// Handed by reference to owner.CountOncePerSave on every apply.
        /// </summary>
        public int countedAt;
        public CheckBox autoBox;
        /// <summary>
        /// Stores and sends the slider's value together with the auto flag. The value is kept even
        /// in auto mode, so the slider keeps its position.
        /// </summary>
        internal void Apply(bool isAuto)
        {
            CameraControlSetting cameraControlSetting = new CameraControlSetting
            {
                Value = (int)slider.Value,
                Auto = isAuto
            };
            lastReported = cameraControlSetting.Value;
            owner._profile.CameraTuning.Controls[control.Id] = cameraControlSetting;
            readout.Text = (isAuto ? "auto" : cameraControlSetting.Value.ToString());
            // The slider is disabled while auto is on, so the camera's own choice is not fought
            // from the panel.
            slider.IsEnabled = !isAuto;
            ICameraControls cameraControls = owner._liveCamera as ICameraControls;
            if (cameraControls != null)
            {
                cameraControls.Write(control.Id, new CameraControlReading(cameraControlSetting.Value, isAuto));
            }
            owner.CountOncePerSave(ref countedAt);
        }
        internal void OnSliderMoved(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!owner._building)
            {
                CheckBox checkBox = autoBox;
                // autoBox is null for controls with no auto mode, and that counts as unchecked.
                // While auto is checked, slider movement is ignored.
                if (!((checkBox != null) ? checkBox.IsChecked.GetValueOrDefault() : false) && (int)slider.Value != lastReported)
                {
                    Apply(isAuto: false);
                }
            }
        }
        internal void OnAutoChecked(object sender, RoutedEventArgs e)
        {
            if (!owner._building)
            {
                Apply(isAuto: true);
            }
        }
        internal void OnAutoUnchecked(object sender, RoutedEventArgs e)
        {
            if (!owner._building)
            {
                Apply(isAuto: false);
            }
        }
    }
    /// <summary>
    /// One row of the custom price list. It keeps its CustomPrice and the row's controls so that
    /// edits and removal affect just this entry.
    /// </summary>
    private sealed class CustomPriceRow
    {
        public CustomPrice price;
        public TextBox name;
        public SettingsPanel owner;
        public TextBlock note;
        public TextBox amount;
        public Panel list;
        public StackPanel row;
        internal void OnNameChanged(object sender, TextChangedEventArgs e)
        {
            // The name is copied as typed, without trimming.
            price.Name = name.Text;
            owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
        }
        internal void UpdateNote()
        {
            // Steps that currently charge this price decide which note is shown.
            List<string> list = owner.StepsCharging(price);

            // The cases are checked in order. An amount of 0 asks for a price. A price no step
            // uses says so. Otherwise the steps are listed, for example "Charged on Print, Video".
            note.Text = ((price.Amount <= 0) ? "Write a price, like 3.00" : ((list.Count == 0) ? "Not used by any step yet" : ("Charged on " + string.Join(", ", list))));
        }
        internal void OnAmountChanged(object sender, TextChangedEventArgs e)
        {
            // Text that fails to parse, zero and negative amounts all become 0, which the note
            // treats as no price yet.
            decimal num = (SessionValueNumbers.TryParse(amount.Text, out decimal value) && value > 0m) ? value : 0m;
            // Clamped first and then rounded to cents away from zero: "2.345" gives 2.35, and
            // "700" gives 655.35.
            price.Amount = Math.Round(Math.Min(num, 655.35m), 2, MidpointRounding.AwayFromZero);
            UpdateNote();
            // num still holds the amount before clamping, so this detects an over-limit entry and
            // replaces the note UpdateNote just wrote.
            if (num > 655.35m)
            {
                note.Text = "A card reader takes at most $" + SessionValueNumbers.Money(655.35m) + ", so this charges that";
            }
            owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
        }
        internal void OnAmountLostFocus(object sender, RoutedEventArgs e)
        {
            // On leaving the box the text is shown in canonical form, so "3" becomes "3.00" and a
            // zero amount empties the box.
            string text = (price.Amount > 0m) ? price.Amount.ToString("0.00", CultureInfo.InvariantCulture) : "";
            // Assigning Text fires OnAmountChanged, so it is only done when the text actually
            // changes. Parsing the formatted text gives back the same amount.
            if (amount.Text != text)
            {
                amount.Text = text;
            }
        }
        internal void OnRemoveClicked(object sender, RoutedEventArgs e)
        {
            List<string> steps = owner.StepsCharging(price);
            // Confirmation is asked only when some step charges this price. No is the default
            // button, and any answer other than Yes keeps the price.
            if (steps.Count > 0 && System.Windows.MessageBox.Show(Window.GetWindow(owner), $"'{price.DisplayName}' is charged on {string.Join(", ", steps)}. Guests cannot pay there until each of those steps is given another price.\n\nRemove it anyway?", "Remove custom price", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            // The entry leaves the profile and its row leaves the list directly, without
            // rebuilding the category.
            owner._profile.PaymentOptions.CustomPrices.Remove(price);
            list.Children.Remove(row);
            owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Edits one delivery channel. It holds the service choices for the picker and callbacks that
    /// adapt the layout to the panel's width.
    /// </summary>
    private sealed class DeliveryChannelEditor
    {
        public DeliveryService current;
        public ComboBox picker;
        public ProviderConfig channel;
        public IReadOnlyList<DeliveryService> options;
        public SettingsPanel owner;
        /// <summary>
        /// Each callback receives true when the panel is narrower than 320 and false otherwise.
        /// </summary>
        public List<Action<bool>> fits;
        internal bool IsCurrent(ComboBoxItem i)
        {
            return object.Equals(i.Tag, current.Id);
        }
        internal void OnServicePicked(object sender, SelectionChangedEventArgs e)
        {
            // Acts only when the picked id differs from the service the channel resolves to now.
            // Reselecting the current service, including the selection made while the category is
            // rebuilt, does nothing.
            if (((picker.SelectedItem as ComboBoxItem)?.Tag is string id) && !(id == DeliveryServices.Resolve(channel).Id))
            {
                // First throws InvalidOperationException when no option carries the id, so the
                // picker's tags must come from options.
                DeliveryServices.Choose(channel, options.First((DeliveryService o) => o.Id == id));
                owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
                // Recording the channel as the open row keeps it expanded after the rebuild, since
                // ExpandableRow.Open compares _openRow with its model.
                owner._openRow = channel;
                owner.RefreshCurrentCategory();
            }
        }
        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height-only changes are ignored. A new width of 300 passes true to every callback,
            // and a width of 400 passes false.
            if (e.WidthChanged)
            {
                fits.ForEach(delegate (Action<bool> fit)
                {
                    fit(e.NewSize.Width < 320.0);
                });
            }
        }
    }
    /// <summary>
    /// Predicate that matches a service by its Id.
    /// </summary>
    private sealed class ServiceIdMatch
    {
        public string id;
        internal bool Matches(DeliveryService o)
        {
            return o.Id == id;
        }
    }
    /// <summary>
    /// Writes one named setting of the channel edited by the given DeliveryChannelEditor, keyed in
    /// its Settings dictionary.
    /// </summary>
    private sealed class ChannelSettingEditor
    {
        public string key;
        public DeliveryChannelEditor editor;
        internal void SetFlag(bool v)
        {
            // Flags are stored as the strings "true" and "false".
            editor.channel.Settings[key] = (v ? "true" : "false");
        }
        internal void SetText(string v)
        {
            editor.channel.Settings[key] = v;
        }
        internal void SetChoice(string v)
        {
            editor.channel.Settings[key] = v;
        }
    }
    /// <summary>
    /// Edits one weekly opening rule and keeps its warning text current against the other rules in
    /// the schedule.
    /// </summary>
    private sealed class WeeklyHoursEditor
    {
        public WeeklyOpening hours;
        public TextBlock problem;
        public ActivitySchedule schedule;
        public SettingsPanel owner;
        internal void ShowProblem()
        {
            // The checks run in order and only the first problem found is shown: no days, then a
            // length of zero or less, then overlaps with other rules.
            string value = (hours.Days.Count == 0) ? "Pick at least one day." : ((hours.Length <= TimeSpan.Zero) ? "Opening and closing at the same time does nothing. For an evening past midnight, set closing earlier than opening, like 8:00 PM to 1:00 AM." : DescribeOverlap());
            problem.Text = value;
            // An empty message hides the warning block.
            problem.Visibility = (string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible);
        }
        internal string DescribeOverlap()
        {
            // Reference inequality leaves this rule out of its own overlap list.
            List<WeeklyOpening> against = schedule.WeeklyHours.Where((WeeklyOpening other) => other != hours && hours.OverlapsWith(other)).ToList();
            if (against.Count == 0)
            {
                return "";
            }
            // Overlapping rules that disagree with this one about printing are the ones that
            // change what guests get.
            List<WeeklyOpening> list = against.Where((WeeklyOpening other) => other.PrintingAllowed != hours.PrintingAllowed).ToList();
            // Finds the first enabled, valid rule in schedule order among this rule and the ones
            // it overlaps. With rules [A, this] where A overlaps, is enabled and is valid, A is
            // found, giving "the rule above wins". If A is disabled, this rule is found instead.
            string text = ((schedule.WeeklyHours.FirstOrDefault((WeeklyOpening o) => o.Enabled && o.IsValid && (o == hours || against.Contains(o))) != hours) ? "the rule above wins" : "these hours win");
            if (list.Count <= 0)
            {
                // When every overlapping rule agrees about printing, all of them are listed.
                return $"These hours overlap {string.Join(" and ", against.Select((WeeklyOpening o) => o.Describe()))}. They agree " + $"about printing, so nothing changes for guests. Only one rule applies, and {text}.";
            }
            // Only the rules that disagree are listed. The first of them sets the "does print" or
            // "does not print" wording.
            return $"These hours overlap {string.Join(" and ", list.Select((WeeklyOpening o) => o.Describe()))}, which {(list[0].PrintingAllowed ? "does print" : "does not print")} while these {((!hours.PrintingAllowed) ? "do not" : "do")}. Only one can apply, and {text}.";
        }
        internal void Changed()
        {
            // The warning is refreshed even during the build, but ProfileEdited is raised only for
            // user edits.
            ShowProblem();
            if (!owner._building)
            {
                owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
            }
        }
        internal void SetStart(TimeSpan v)
        {
            hours.Start = v;
            Changed();
        }
        internal void SetEnd(TimeSpan v)
        {
            hours.End = v;
            Changed();
        }
        internal void SetPrinting(bool v)
        {
            hours.PrintingAllowed = v;
            Changed();
        }
        internal void SetEnabled(bool v)
        {
            hours.Enabled = v;
            Changed();
        }
    }
    /// <summary>
    /// Checkbox for one weekday of a weekly rule.
    /// </summary>
    private sealed class DayToggle
    {
        public DayOfWeek chosen;
        public WeeklyHoursEditor hoursEditor;
        internal void OnChecked(object sender, RoutedEventArgs e)
        {
            // Guards against adding the same day twice if Checked fires again.
            if (!hoursEditor.hours.Days.Contains(chosen))
            {
                hoursEditor.hours.Days.Add(chosen);
            }
            hoursEditor.Changed();
        }
        internal void OnUnchecked(object sender, RoutedEventArgs e)
        {
            // Removing a day that is not in the list does nothing, but the rule is still
            // re-checked.
            hoursEditor.hours.Days.Remove(chosen);
            hoursEditor.Changed();
        }
    }
    private sealed class TimePickerHandler
    {
        public SettingsPanel owner;
        public ComboBox picker;
        public Action<TimeSpan> onChange;
        internal void Commit()
        {
            // Pickers no longer inside CategoryPanel, such as ones dropped by a rebuild that then
            // lose focus, write nothing. TryParse uses the current culture. Text like "8:00 PM"
            // gives a TimeOfDay of 20:00, and text that does not parse is ignored.
            if (!owner._building && picker.IsDescendantOf(owner.CategoryPanel) && DateTime.TryParse(picker.Text, out DateTime result))
            {
                onChange(result.TimeOfDay);
            }
        }
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Commit();
        }
        internal void OnLostFocus(object sender, RoutedEventArgs e)
        {
            Commit();
        }
    }
    /// <summary>
    /// A collapsible row. The closed view shows a summary, and the open view holds an editor built
    /// on demand. The owner tracks the open model in _openRow.
    /// </summary>
    private sealed class ExpandableRow
    {
        public Action onDuplicate;
        public TextBlock title;
        public Func<string> summary;
        public TextBlock sub;
        public Func<string> detail;
        public SettingsPanel owner;
        public object model;
        public Action revert;
        public Func<Action> snapshot;
        public StackPanel editor;
        public Action<StackPanel> buildEditor;
        public DockPanel closed;
        public StackPanel open;
        public Border frame;
        public Action onRemove;
        internal void OnDuplicateClicked(object sender, RoutedEventArgs e)
        {
            onDuplicate();
        }
        internal void RefreshSummary()
        {
            title.Text = summary();
            sub.Text = detail();
        }
        /// <summary>
        /// If another model is marked open, this one is recorded and the category is rebuilt
        /// instead of opening in place. When _openRow already equals this model, the editor is
        /// built directly.
        /// </summary>
        internal void Open()
        {
            if (owner._openRow != model)
            {
                owner._openRow = model;
                owner.RefreshCurrentCategory();
                return;
            }
            // The snapshot is taken before the editor is built, so Cancel can restore the values
            // as they were when the row opened.
            revert = snapshot();
            // The editor is built again on each open, so its controls reflect the current model.
            editor.Children.Clear();
            buildEditor(editor);
            closed.Visibility = Visibility.Collapsed;
            open.Visibility = Visibility.Visible;
            frame.BorderBrush = (Brush)ThemeResources.Res(owner, "Brush.Accent");
        }
        internal void Close()
        {
            // Clearing _openRow and dropping revert means a later Cancel cannot undo edits already
            // accepted with Done.
            owner._openRow = null;
            revert = null;
            open.Visibility = Visibility.Collapsed;
            closed.Visibility = Visibility.Visible;
            frame.BorderBrush = (Brush)ThemeResources.Res(owner, "Brush.Border");
            RefreshSummary();
        }
        internal void OnOpenClicked(object sender, RoutedEventArgs e)
        {
            Open();
        }
        internal void OnDoneClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
        internal void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            // revert is null if the row was never opened. ProfileEdited is raised because the
            // restored values differ from what was last reported.
            revert?.Invoke();
            owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
            Close();
        }
        internal void OnRemoveClicked(object sender, RoutedEventArgs e)
        {
            onRemove();
        }
    }
    /// <summary>
    /// Edits one dated event window and shows its warnings against the other events in the
    /// schedule.
    /// </summary>
    private sealed class EventEditor
    {
        public ActivityWindow window;
        public ActivitySchedule schedule;
        public TextBlock problem;
        public SettingsPanel owner;
        public string[] designNames;
        public TextBlock designText;
        internal void ShowProblem()
        {
            List<string> list = new List<string>();
            if (!window.IsValid)
            {
                list.Add("This event ends before it starts, so the booth never opens for it.");
            }
            // Overlap is checked only for valid windows. Both messages are joined into one line.
            if (window.IsValid && schedule.Windows.Any((ActivityWindow other) => other != window && window.OverlapsWith(other)))
            {
                list.Add("This overlaps another event. The earlier one wins, so the other one's printing setting is ignored.");
            }
            problem.Text = string.Join(" ", list);
            problem.Visibility = ((list.Count == 0) ? Visibility.Collapsed : Visibility.Visible);
        }
        internal void Changed()
        {
            ShowProblem();
            if (!owner._building)
            {
                owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
            }
        }
        internal void SetName(string v)
        {
            window.Name = v;
            Changed();
        }
        internal void SetClient(string v)
        {
            window.Client = v;
            Changed();
        }
        internal DateTime GetStart()
        {
            return window.Start;
        }
        /// <summary>
        /// The old duration is read before Start changes. For a 10:00 to 12:00 event moved to start
        /// at 13:00, the end becomes 15:00. If the duration was zero or less, two hours are used.
        /// </summary>
        internal void SetStart(DateTime value)
        {
            TimeSpan duration = window.Duration;
            window.Start = value;
            if (window.End <= window.Start)
            {
                window.End = window.Start + ((duration > TimeSpan.Zero) ? duration : TimeSpan.FromHours(2.0));
            }
            Changed();
        }
        internal DateTime GetEnd()
        {
            return window.End;
        }
        internal void SetEnd(DateTime value)
        {
            // An end at or before the start is replaced by start plus two hours. For a start of
            // 18:00 and a requested end of 17:00, the end becomes 20:00 and the status says 8:00
            // PM. The category is rebuilt so the pickers show the corrected end.
            if (value <= window.Start)
            {
                window.End = window.Start + TimeSpan.FromHours(2.0);
                owner.SetStatus($"'{window.Name}' cannot end before it starts. The end moved to {window.End:h:mm tt}.");
                Changed();
                owner.RefreshCurrentCategory();
            }
            else
            {
                window.End = value;
                Changed();
            }
        }
        internal void SetStripDesign(string v)
        {
            // The first design name means no design and is stored as null.
            window.StripDesign = ((v == designNames[0]) ? null : v);
            Changed();
        }
        internal void OnChooseDesignClicked(object sender, RoutedEventArgs e)
        {
            string textToLoad = MediaPicker.Pick(Window.GetWindow(owner), owner._profile, owner._profileDirectory, "Choose a start screen design for this event", "Images|*.jpg;*.jpeg;*.png");
            // A null path means nothing was picked, and the window is left unchanged.
            if (textToLoad != null)
            {
                try
                {
                    // The file is copied under screens/events in the profile folder. The value
                    // CopyInto returns is what gets stored and shown.
                    window.StartScreenImage = ProfileAssets.CopyInto(owner._profileDirectory, Path.Combine("screens", "events"), textToLoad);
                    designText.Text = window.StartScreenImage;
                    Changed();
                }
                catch (Exception ex)
                {
                    // A failed copy leaves StartScreenImage as it was and raises no ProfileEdited.
                    System.Windows.MessageBox.Show(Window.GetWindow(owner), "Could not copy that design into the profile: " + ex.Message, "Event design");
                }
            }
        }
        internal void OnClearDesignClicked(object sender, RoutedEventArgs e)
        {
            window.StartScreenImage = null;
            designText.Text = "None - the booth's own start screen";
            Changed();
        }
        internal void SetGatesTrading(bool v)
        {
            window.GatesTrading = v;
            Changed();
        }
        internal void SetPrinting(bool v)
        {
            window.PrintingAllowed = v;
            Changed();
        }
    }
    /// <summary>
    /// Joins a date picker and a time combo into one local DateTime, passed to onChange.
    /// </summary>
    private sealed class DateTimePickerHandler
    {
        public SettingsPanel owner;
        public StackPanel row;
        public DatePicker date;
        public ComboBox time;
        public Func<DateTime> read;
        public Action<DateTime> onChange;
        internal void Commit()
        {
            // Does nothing while building, after a rebuild has removed the row, or when no date is
            // picked.
            if (owner._building || !row.IsDescendantOf(owner.CategoryPanel) || !date.SelectedDate.HasValue)
            {
                return;
            }
            DateTime day = date.SelectedDate.Value;
            // Time text that does not parse falls back to the current value's time of day from
            // read. Text "7:30 PM" with a picked day gives that day at 19:30.
            TimeSpan timeOfDay = DateTime.TryParse(time.Text, out DateTime result) ? result.TimeOfDay : read().TimeOfDay;
            // The result is marked Local, whatever Kind the picked day carried.
            onChange(DateTime.SpecifyKind(day.Date + timeOfDay, DateTimeKind.Local));
        }
        internal void OnDateChanged(object sender, SelectionChangedEventArgs e)
        {
            Commit();
        }
        internal void OnTimeChanged(object sender, SelectionChangedEventArgs e)
        {
            Commit();
        }
        internal void OnTimeLostFocus(object sender, RoutedEventArgs e)
        {
            Commit();
        }
    }
    /// <summary>
    /// Edits one microsite block. index is its position when the category was built. Every move or
    /// removal rebuilds the category, so new editors get fresh indexes.
    /// </summary>
    private sealed class MicrositeBlockEditor
    {
        public MicrositeBlock block;
        public int index;
        public MicrositeSettings s;
        public SettingsPanel owner;
        internal bool IsKind(ValueTuple<string, string> k)
        {
            return k.Item1 == block.Kind;
        }
        internal void Move(int delta)
        {
            int target = index + delta;
            // Moves past either end do nothing, so Up on the first block is ignored.
            if (target >= 0 && target < s.Blocks.Count)
            {
                (s.Blocks[index], s.Blocks[target]) = (s.Blocks[target], s.Blocks[index]);
                owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
                owner.RefreshCurrentCategory();
            }
        }
        internal void OnUpClicked(object sender, RoutedEventArgs e)
        {
            Move(-1);
        }
        internal void OnDownClicked(object sender, RoutedEventArgs e)
        {
            Move(1);
        }
        internal void OnRemoveClicked(object sender, RoutedEventArgs e)
        {
            s.Blocks.RemoveAt(index);
            owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
            owner.RefreshCurrentCategory();
        }
        internal void SetHeading(string v)
        {
            block.Text = v;
        }
        internal void SetText(string v)
        {
            block.Text = v;
        }
        internal void SetButtonUrl(string v)
        {
            // URLs are trimmed. Headings and text are stored as typed.
            block.Url = v.Trim();
        }
        internal void SetPrimary(bool v)
        {
            block.Primary = v;
        }
        internal void SetLinkUrl(string v)
        {
            block.Url = v.Trim();
        }
    }
    private sealed class MicrositeBlockAdder
    {
        public ComboBox combo;
        public MicrositeSettings s;
        public SettingsPanel owner;
        /// <summary>
        /// Adds a block of the selected kind with starter content. Kinds other than heading, text
        /// and button get no defaults.
        /// </summary>
        internal void OnAddClicked(object sender, RoutedEventArgs e)
        {
            if ((combo.SelectedItem as ComboBoxItem)?.Tag is string kind)
            {
                MicrositeBlock microsite = new MicrositeBlock
                {
                    Kind = kind
                };
                if (kind == "heading")
                {
                    microsite.Text = "Heading";
                }
                else if (kind == "text")
                {
                    microsite.Text = "Some text";
                }
                else if (kind == "button")
                {
                    microsite.Text = "Visit our website";
                    // The button starts with just the scheme, for the user to complete.
                    microsite.Url = "https://";
                }
                s.Blocks.Add(microsite);
                owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
                owner.RefreshCurrentCategory();
            }
        }
    }
    private sealed partial class acw
    {
        public AiFilter filter;
        public Action<string> promptChange;
        public TextBox prompt;
        public List<string> options;
        public AiService service;
        public SettingsPanel owner;
        public Image sampleThumb;
        public WrapPanel refs;
        internal void SetName(string v)
        {
            // Names and descriptions are trimmed. The prompt is kept as typed.
            filter.Name = v.Trim();
        }
        internal void SetPrompt(string v)
        {
            filter.Prompt = v;
        }
        internal void OnPromptChanged(object sender, TextChangedEventArgs e)
        {
            // Forwards the prompt box's text to promptChange on every keystroke.
            promptChange(prompt.Text);
        }
        internal void SetKeepFaces(bool v)
        {
            filter.KeepFaces = v;
        }
        internal void SetGuestPromptField(string v)
        {
            // The first option means no guest prompt field and is stored as null.
            filter.GuestPromptFieldId = ((v == options[0]) ? null : v);
        }
        internal void SetDescription(string v)
        {
            filter.Description = v.Trim();
        }
        internal bool IsOverride(AiModel m)
        {
            // Model ids are compared ignoring case.
            return string.Equals(m.Id, filter.ModelOverride, StringComparison.OrdinalIgnoreCase);
        }
        internal void SetModel(string v)
        {
            // Picker entries read "Name  -  Cost", with two spaces on each side of the dash, so
            // the model is found by rebuilding that text.
            AiModel aiModel = service.Models.FirstOrDefault((AiModel m) => m.Name + "  -  " + m.Cost == v);
            AiFilter aiFilter = filter;
            string modelOverride;
            // The default entry clears the override. Text that matches no model keeps the existing
            // override.
            if (!(v == "The model under AI Setup"))
            {
                modelOverride = aiModel?.Id ?? filter.ModelOverride;
            }
            else
            {
                modelOverride = null;
            }
            aiFilter.ModelOverride = modelOverride;
        }
        internal void SetEnabled(bool v)
        {
            filter.Enabled = v;
        }
        internal void OnChooseSampleClicked(object sender, RoutedEventArgs e)
        {
            string textToLoad = MediaPicker.Pick(Window.GetWindow(owner), owner._profile, owner._profileDirectory, "Choose a sample picture", "Images|*.png;*.jpg;*.jpeg;*.webp|All files|*.*");
            if (textToLoad != null)
            {
                try
                {
                    // The picture is copied into the profile's assets folder and the thumbnail
                    // shows the copy. A failure goes to the status line and leaves SampleImage
                    // unchanged.
                    filter.SampleImage = ProfileAssets.CopyInto(owner._profileDirectory, "assets", textToLoad);
                    owner.TryShowImage(sampleThumb, filter.SampleImage);
                    owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    owner.SetStatus("Could not copy the picture: " + ex.Message);
                }
            }
        }
        internal void OnClearSampleClicked(object sender, RoutedEventArgs e)
        {
            filter.SampleImage = null;
            // Clearing hides the thumbnail rather than loading an empty image.
            sampleThumb.Visibility = Visibility.Collapsed;
            owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
        }
    }
}
