/*
 * Holds the small context objects that the settings panel's controls bind their event handlers to.
 * Each one captures the settings object it edits, the panel that owns it, and the controls it
 * updates. Its handlers write user input into the profile model, then either raise ProfileEdited,
 * rebuild the page with RefreshCurrentCategory, or redraw the session timeline with
 * RedrawSessionRun. Work that touches the network, another profile or printers catches its own
 * failures and reports them in a message box or text block instead of letting them escape the
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using GalnoRel.Ai;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Printing;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel
{
    private sealed partial class wz
    {
        /// <summary>
        /// Confirms with the user, swaps in a fresh monitor key and updates the page. If cloud
        /// storage is configured and there was an old key, it then retires the old folder and
        /// publishes under the new key. The reset button is disabled for the whole upload and
        /// re-enabled in the finally block, even when the upload fails.
        /// </summary>
        internal async void RegenerateLink(object a, System.Windows.RoutedEventArgs b)
        {
            if (MessageBox.Show(Window.GetWindow(fdv), "Make a new private link?\n\nThe current address stops working. " +
                "Your website and bookmarks need the new embed code, and other booths on this page need the new code.",
                "New private link", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // Captured before the new key is assigned, because the old folder has to be retired
            // under its own key.
            var oldKey = cloud.MonitorKey;
            cloud.MonitorLinkKey = CloudSettings.NewMonitorKey();
            codeBox.Text = cloud.MonitorKey;
            fdv.ProfileEdited?.Invoke(fdv, EventArgs.Empty);
            fdx();
            result.Text = "New link made. Press Save to keep it, then replace the embed code on your site.";
            var storage = GalnoRel.Delivery.S3.R2Storage.FromSettings(cloud);
            // With no storage configured, or no previous key, there is no old address to retire,
            // so only the local change is made.
            if (storage is null || oldKey.Length == 0) return;
            reset.IsEnabled = false;
            try
            {
                var pin = fdv._profile.Monitor.RemoteControlPin;
                // The token is only derived when the remote-control PIN can sign; otherwise null
                // is passed to the retire call. Derive runs through Task.Run so it stays off the
                // UI thread, and only the second item of its tuple is used.
                var oldToken = RemoteControl.CanSign(pin)
                    ? await Task.Run(() => ContactsVault.Derive(pin, oldKey, booth.Id).Item2)
                    : null;
                // The names of the design template files are passed so that retiring the old
                // folder can deal with those files too.
                var designNames = OverlaySwaps.Designs(fdv._profile).Select(d => OverlaySwaps.TemplateFile(d.Name)).ToList();
                // The old folder is retired before the new pages are published. Passing default
                // means neither upload can be cancelled.
                await MonitorPublisher.RetireFolderAsync(storage, oldKey, booth, oldToken, designNames, default);
                await MonitorPublisher.PublishAsync(storage, fdv._profile, booth, default);
                result.Text = "New link made and uploaded. The old address shows \"retired\". Press Save to keep it, " +
                    "then replace the embed code on your site.";
            }
            catch (Exception ex)
            {
                result.Text = "New link made, but the old address could not be retired yet: " + ex.Message +
                    " Press Save to keep it. The booth uploads the new pages when it next starts.";
            }
            finally { reset.IsEnabled = true; }
        }
        /// <summary>
        /// Rebuilds the hint list from scratch for the current platform, so switching platforms
        /// never leaves the previous platform's steps behind. Any platform string not matched below
        /// gets the generic two-line advice.
        /// </summary>
        internal void ShowPlatformSteps()
        {
            steps.Children.Clear();
            var lines = platform switch
            {
                "WordPress" => new[]
                {
                    "Edit the page, add a block, choose Custom HTML, paste, and update.",
                    "Keep it on a page only signed-in people can open: a members or employee page, or at least " +
                        "Visibility: Password protected. The link inside the frame is the key, so never post it anywhere public.",
                    "WordPress.com's free plan removes frames. A self-hosted site or a paid plan shows them."
                },
                "Wix" => new[]
                {
                    "In the editor: Add → Embed code → Embed HTML. Choose Code and paste, then drag the box to size.",
                    "To keep it private: make the page members-only or password protected in Page settings."
                },
                "Squarespace" => new[]
                {
                    "Add a Code block, paste, and save.",
                    "Frames need the Core plan or higher. The Personal plan allows neither frames nor scripts, " +
                        "so there is no way to embed on it.",
                    "To keep it private: Page settings → Password."
                },
                "Google Sites" => new[]
                {
                    "Insert → Embed → By URL, and paste just the address from inside the quotes.",
                    "Restrict who can view the site from the Share button."
                },
                _ => new[]
                {
                    "Any site builder with an HTML, Embed or iframe block takes this as-is.",
                    "Or skip the website: open the page address on your phone and bookmark it."
                }
            };
            // Each step is added as its own hint, prefixed with a bullet.
            foreach (var line in lines) fdv.AddHint(steps, "•  " + line);
        }
        internal void OnPlatformPicked(object a, System.Windows.Controls.SelectionChangedEventArgs b)
        {
            // Only string items change the platform. A null or non-string selection leaves both
            // the platform and the shown steps as they were.
            if ((picker.SelectedItem as string) is { } p) { platform = p; ShowPlatformSteps(); }
        }
    }

    /// <summary>
    /// Copies the settings named by keys from another profile into the current one, after the user
    /// confirms.
    /// </summary>
    private sealed class CopySettingsContext
    {
        public System.Windows.Controls.ComboBox picker;
        public SettingsPanel owner;
        public string what;
        public System.Collections.Generic.IReadOnlyList<string> keys;
        internal void OnCopyClick(object a, System.Windows.RoutedEventArgs b)
        {
            // Items whose Tag is not an IntegrationSource do nothing.
            if ((picker.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is not IntegrationSource source) return;
            if (MessageBox.Show(Window.GetWindow(owner), $"Copy {what} from '{source.Name}' into this profile?\n\n" +
                "This page's current settings and keys are replaced.",
                "Copy settings", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // If loading the source profile throws, CopyInto is never reached, which is what lets
            // the warning say nothing was copied.
            try { ProfileIntegrations.CopyInto(ProfileLoader.Load(source.Directory), owner._profile, keys); }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(owner), $"'{source.Name}' could not be read, so nothing was copied.\n\n{ex.Message}",
                    "Copy failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Runs only after a successful copy. It rebuilds the page so the controls show the
            // copied values.
            owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
            owner.RefreshCurrentCategory();
        }
    }

    /// <summary>
    /// Binds one alert row's message box, preview text and checkbox to the alert rule stored for
    /// its kind.
    /// </summary>
    private sealed class AlertRowContext
    {
        public MonitoringSettings m;
        public AlertKind kind;
        public System.Windows.Controls.TextBox box;
        public string boothName;
        public System.Windows.Controls.TextBlock preview;
        public System.Action<string> onMessage;
        public System.Action<bool> onEnabled;
        internal AlertRule Rule()
        {
            // Creates the rule lazily on first use, enabled by the kind's default and with its
            // current message, and stores it in the dictionary. Later reads and writes then hit
            // the same object. Any read through Rule therefore also adds the entry.
            if (!m.Alerts.TryGetValue(kind.Id, out var rule))
                m.Alerts[kind.Id] = rule = new AlertRule { Enabled = kind.DefaultOn, Message = AlertKinds.MessageFor(m, kind.Id) };
            return rule;
        }
        internal void SetMessage(string value) => Rule().Message = value;
        internal void UpdatePreview()
        {
            var shown = AlertKinds.Render(box.Text, boothName, kind.Sample);
            // An empty rendered message shows a notice instead of an empty preview line.
            preview.Text = shown.Length == 0 ? "Empty. The default wording is sent instead." : "Your phone gets:  " + shown;
        }
        /// <summary>
        /// The raw box text is handed to onMessage first, and the preview is re-rendered from the
        /// same text afterwards.
        /// </summary>
        internal void OnMessageChanged(object a, System.Windows.Controls.TextChangedEventArgs b) { onMessage(box.Text); UpdatePreview(); }
        internal void SetEnabled(bool value) => Rule().Enabled = value;
        /// <summary>
        /// Passes the new state on to onEnabled. When the alert is off, it disables the message box
        /// and dims both the box and the preview to 0.55 opacity.
        /// </summary>
        internal void ApplyEnabled(bool on)
        {
            onEnabled(on);
            box.IsEnabled = on;
            box.Opacity = preview.Opacity = on ? 1d : 0.55;
        }
        internal void OnChecked(object a, System.Windows.RoutedEventArgs b) => ApplyEnabled(true);
        internal void OnUnchecked(object a, System.Windows.RoutedEventArgs b) => ApplyEnabled(false);
    }

    /// <summary>
    /// Edits the rule that moves prints from one printer to another as the source roll runs low,
    /// and builds that rule's printer pickers and status line.
    /// </summary>
    private sealed class PrinterSwapContext
    {
        public PrinterSwap swap;
        public PrinterSet roster;
        public SettingsPanel owner;
        public System.Action read;
        public System.Windows.Controls.TextBox percent;
        public System.Action<int> storePercent;
        public string expected;
        public MediaRoll roll;
        public GalnoRel.Core.Models.BoothPrinter from;
        public GalnoRel.Core.Models.BoothPrinter to;
        public MediaCounter counter;
        public System.Windows.Controls.TextBlock reading;

        /// <summary>
        /// Switching on repairs the two printer ids; switching off leaves them untouched. The
        /// source falls back to the roster default's id, or "", if it is missing or disabled. The
        /// target must exist, be enabled and differ from the source; otherwise it becomes the first
        /// active printer that is not the source. For example, if the source was removed, the
        /// default is A and the target is A, the source becomes A and the target becomes the next
        /// active printer, or "" if there is none.
        /// </summary>
        internal void SetSwapEnabled(bool v)
        {
            swap.Enabled = v;
            if (v)
            {
                var from = roster.Find(swap.FromPrinterId);
                if (from is null || !from.Enabled) swap.FromPrinterId = roster.Default?.Id ?? "";
            }
            if (v)
            {
                var to = roster.Find(swap.ToPrinterId);
                // Checked after the source is repaired, so the comparison uses the final source
                // id.
                if (to is null || !to.Enabled || SamePrinter(swap.ToPrinterId, swap.FromPrinterId))
                    swap.ToPrinterId = roster.Active.FirstOrDefault(IsNotSource)?.Id ?? "";
            }
            owner.RefreshCurrentCategory();
        }

        internal bool IsNotSource(GalnoRel.Core.Models.BoothPrinter p) => !SamePrinter(p.Id, swap.FromPrinterId);

        /// <summary>
        /// Lists the active printers and preselects the one matching id. If id matches no active
        /// printer, nothing is selected.
        /// </summary>
        internal System.Windows.Controls.ComboBox PrinterPicker(string id, string spokenAs, System.Action<string> pick)
        {
            var combo = new System.Windows.Controls.ComboBox
            {
                MinWidth = 170,
                Margin = new Thickness(0, 0, 8, 6),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            foreach (var printer in roster.Active)
                combo.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = printer.DisplayName,
                    Tag = printer.Id,
                    IsSelected = SamePrinter(printer.Id, id)
                });
            AutomationProperties.SetName(combo, spokenAs);
            // pick is wrapped by owner.Counted once, outside the handler, and every later
            // selection calls that wrapper.
            var counted = owner.Counted(pick);
            combo.SelectionChanged += (_, _) =>
            {
                // Choosing the printer the picker was built with does nothing; any other choice is
                // stored and the page is rebuilt.
                if (combo.SelectedItem is not System.Windows.Controls.ComboBoxItem item ||
                    item.Tag is not string chosen || SamePrinter(chosen, id)) return;
                counted(chosen);
                owner.RefreshCurrentCategory();
            };
            return combo;
        }

        internal void SetPercent(int v)
        {
            swap.AtPercent = v;
            read?.Invoke();
        }

        internal void OnPercentChanged(object a, System.Windows.Controls.TextChangedEventArgs b)
        {
            // Only whole numbers inside ProfileLimits.SwapPercent are stored. Anything else keeps
            // the last stored value and marks the box with the expected hint.
            if (int.TryParse(percent.Text, out var p) && ProfileLimits.SwapPercent.Contains(p))
            {
                SettingsPanel.MarkValid(percent);
                storePercent(p);
            }
            else owner.MarkInvalid(percent, expected);
        }

        internal void SetFrom(string id) => swap.FromPrinterId = id;

        internal void SetTo(string id) => swap.ToPrinterId = id;

        internal void UpdateReading()
        {
            // Uses integer arithmetic, so the result is truncated. For example, 10% of a 700-print
            // roll gives 70, and 15% of 350 gives 5250 / 100 = 52.
            var threshold = swap.AtPercent * roll.RollSize / 100;
            var readingLine = $"{from.DisplayName}: about {roll.Remaining:N0} of {roll.RollSize:N0} prints left " +
                $"({roll.Remaining * 100 / roll.RollSize}%). Prints move to {to.DisplayName} at {threshold:N0} or fewer.";
            // Asks the roster which printer serves prints from the source right now, given the
            // counter's current value.
            var serving = roster.SwapFor(from.Id, counter.Peek);
            // There are three outcomes. If the target is already serving, the line says so. If the
            // roll is at or below the threshold but the target is not serving, the target is
            // reported as counted empty. Otherwise only the reading is shown. For example, with 40
            // prints remaining, a threshold of 70 and the source still serving, the second wording
            // is chosen.
            reading.Text = SamePrinter(serving, to.Id)
                ? $"{readingLine} Printing on {to.DisplayName} now."
                : roll.Remaining <= threshold
                    ? $"{readingLine} {to.DisplayName} is counted empty, so prints stay on {from.DisplayName}."
                    : readingLine;
        }
    }

    /// <summary>
    /// Selection handler for a printer picker. It uses the same guard as the picker built in
    /// PrinterPicker and reaches the panel through parent.
    /// </summary>
    private sealed class PrinterPickContext
    {
        public System.Windows.Controls.ComboBox combo;
        public string id;
        public System.Action<string> counted;
        public SettingsPanel.PrinterSwapContext parent;

        internal void OnSelectionChanged(object a, System.Windows.Controls.SelectionChangedEventArgs b)
        {
            if (combo.SelectedItem is not System.Windows.Controls.ComboBoxItem item ||
                item.Tag is not string chosen || SamePrinter(chosen, id)) return;
            counted(chosen);
            parent.owner.RefreshCurrentCategory();
        }
    }

    private sealed class PrinterStatusContext
    {
        public string name;
        public StripLayout layout;
        public System.Windows.Shapes.Ellipse dot;
        public SettingsPanel owner;
        public System.Windows.Controls.TextBlock line;

        /// <summary>
        /// Falls back to the Windows default printer when no name is set. It then checks that the
        /// printer is installed and ready, and, when the strip layout is enabled and the driver
        /// lists media, whether any sheet matches the layout within 0.25. It touches no controls,
        /// and any exception becomes a not-ready result with its message.
        /// </summary>
        internal (bool, string) Check()
        {
            try
            {
                var n = string.IsNullOrWhiteSpace(name) ? PrinterCatalog.DefaultPrinterName() : name;
                if (string.IsNullOrWhiteSpace(n))
                    return (false, "No printer chosen, and Windows has no default.");
                if (!PrinterCatalog.Exists(n))
                    return (false, $"'{n}' is not installed on this PC.");
                var ready = PrinterCatalog.CheckReadiness(n);
                var status = ready.IsReady ? "Ready" : ready.Message ?? "not ready";
                if (ready.IsReady && layout.Enabled)
                {
                    var media = PrinterCatalog.MediaFor(n);
                    if (media.Count > 0)
                    {
                        var match = PrintMediaCatalog.MatchSheet(media, layout, 0.25);
                        // Appends either the mismatch note or the matched media and the strip
                        // count, using "strip" for exactly one and "strips" otherwise.
                        status += match is null
                            ? $" · does not hold the {layout.SheetWidthInches:0.##}×{layout.SheetHeightInches:0.##} sheet the strip needs"
                            : $" · holds {match.Media.Describe()} · {layout.StripsPerSheet} strip{(layout.StripsPerSheet == 1 ? "" : "s")} per sheet";
                    }
                }
                return (ready.IsReady, status);
            }
            catch (Exception ex) { return (false, "Could not be checked: " + ex.Message); }
        }

        /// <summary>
        /// Expects a completed task, because Result is read directly.
        /// </summary>
        internal void Show(System.Threading.Tasks.Task<(bool Ready, string Line)> t)
        {
            var (ready, text) = t.Result;
            // A mismatch is detected by finding the "does not hold" wording that Check appends, so
            // the two texts must stay identical.
            var mismatch = ready && text.Contains("does not hold", StringComparison.Ordinal);
            // Red when the printer is not ready, amber when it is ready but the sheet does not
            // match, and green otherwise.
            dot.Fill = ThemeResources.Res(owner, !ready ? "Brush.Danger" : mismatch ? "Brush.Warning" : "Brush.Success");
            line.Text = text;
        }
    }

    /// <summary>
    /// Binds the AI section's toggle, service picker, test button and numeric limits to the
    /// profile's AI settings.
    /// </summary>
    private sealed class AiSettingsContext
    {
        public AiSettings ai;
        public SettingsPanel owner;
        public AiService current;
        public System.Windows.Controls.ComboBox picker;
        public System.Collections.Generic.IReadOnlyList<AiService> options;
        public System.Windows.Controls.TextBlock testResult;
        public System.Windows.Controls.Button testButton;

        internal void SetEnabled(bool v)
        {
            ai.Enabled = v;
            owner.RefreshCurrentCategory();
        }
        internal bool IsCurrent(System.Windows.Controls.ComboBoxItem i) => Equals(i.Tag, current.Id);
        internal void OnServicePicked(object a, System.Windows.Controls.SelectionChangedEventArgs b)
        {
            var tag = (picker.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag;
            // Ignores non-string tags, and ignores picking the service that already resolves from
            // the settings, so rebuilding the page raises no spurious edit.
            if (tag is not string id || id == AiServices.Resolve(ai).Id) return;
            // The id is expected to come from options; First throws if it does not.
            AiServices.Choose(ai, options.First(o => o.Id == id));
            owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
            owner.RefreshCurrentCategory();
        }
        internal async void OnTestClick(object a, System.Windows.RoutedEventArgs b)
        {
            var using_ = AiProviders.Create(ai, null);
            // A null provider is reported as a missing key, and no request is sent.
            if (using_ is null)
            {
                testResult.Text = "Fill in the key first.";
                testResult.Foreground = ThemeResources.Res(owner, "Brush.WarningText");
                return;
            }
            testButton.IsEnabled = false;
            testResult.Foreground = ThemeResources.Res(owner, "Brush.TextSecondary");
            testResult.Text = "Sending a small test picture…";
            var start = DateTime.UtcNow;
            AiResult answer;
            try
            {
                // The test allows at least 10 seconds whatever the setting, so a stored timeout of
                // 5 gives a 10-second limit. When the limit passes, the resulting
                // OperationCanceledException is turned into a failed result below.
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(10, ai.TimeoutSeconds)));
                answer = await using_.TransformAsync(SettingsPanel.TestCardJpeg(),
                    new AiRequest("Make this picture a little brighter. Change nothing else.",
                        AiServices.ModelFor(ai)), limit.Token);
            }
            catch (OperationCanceledException) { answer = AiResult.Failed("No answer within the time limit", DateTime.UtcNow - start); }
            catch (Exception ex) { answer = AiResult.Failed(ex.Message, DateTime.UtcNow - start); }
            testButton.IsEnabled = true;
            // Measured after the answer arrives, so it includes the whole round trip.
            var seconds = (DateTime.UtcNow - start).TotalSeconds;
            // Changed counts as connected and Unchanged as reached-but-declined; every other
            // outcome is shown as a connection failure with its reason.
            testResult.Text = answer.Outcome switch
            {
                AiOutcome.Changed => $"Connected. A picture came back in {seconds:0.#} s.",
                AiOutcome.Unchanged => "The key works, but the service declined the test picture: " + answer.Reason,
                _ => "Could not connect: " + answer.Reason
            };
            testResult.Foreground = ThemeResources.Res(owner,
                answer.Outcome == AiOutcome.Changed ? "Brush.Accent"
                : answer.Outcome == AiOutcome.Unchanged ? "Brush.WarningText" : "Brush.Danger");
            // The flag is set on the first success only, and the page is rebuilt just that once.
            if (answer.Outcome == AiOutcome.Changed && !owner._aiTestPassed)
            { owner._aiTestPassed = true; owner.RefreshCurrentCategory(); }
        }
        /// <summary>
        /// A negative cap is stored as 0.
        /// </summary>
        internal void SetEventCap(int v) => ai.EventCap = Math.Max(0, v);
        internal void SetDailyCap(int v) => ai.DailyCap = Math.Max(0, v);
        /// <summary>
        /// Clamped to 5–600 seconds, so 2 becomes 5 and 1000 becomes 600.
        /// </summary>
        internal void SetTimeout(int v) => ai.TimeoutSeconds = Math.Clamp(v, 5, 600);
        internal void SetRetryOnFailure(bool v) => ai.RetryOnFailure = v;
        internal void SetKeepFacesClause(string v) => ai.KeepFacesClause = v;
    }

    /// <summary>
    /// Predicate object for finding a service whose Id equals id.
    /// </summary>
    private sealed class ServiceIdMatch
    {
        public string id;
        internal bool Matches(AiService o) => o.Id == id;
    }

    /// <summary>
    /// Writes one provider field into ai.Settings under key. The indexer adds the entry or
    /// overwrites it, and all three entry points store the value the same way.
    /// </summary>
    private sealed class AiFieldContext
    {
        public string key;
        public SettingsPanel.AiSettingsContext parent;

        internal void StoreValue(string v) => parent.ai.Settings[key] = v;
        internal void StoreSecretValue(string v) => parent.ai.Settings[key] = v;
        internal void StorePickedValue(string v) => parent.ai.Settings[key] = v;
    }

    /// <summary>
    /// Setters that change session timing call RedrawSessionRun, setters that change which controls
    /// are shown call RefreshCurrentCategory, and the rest only store the value.
    /// </summary>
    private sealed class CaptureModeContext
    {
        public CaptureModeSettings mode;
        public SettingsPanel owner;
        public System.Windows.Controls.ComboBox picker;
        internal void SetEnabled(bool v) { mode.Enabled = v; owner.RefreshCurrentCategory(); }
        internal void SetLabel(string v) => mode.Label = v;
        internal void SetFrameCount(int v)
        {
            mode.FrameCount = v;
            owner.RedrawSessionRun();
        }
        internal void SetCaptureMode(string value)
        {
            // Any choice text starting with "One" selects Single capture; every other text selects
            // Async.
            mode.CaptureMode = value.StartsWith("One", StringComparison.Ordinal) ? CaptureMode.Single : CaptureMode.Async;
            owner.RefreshCurrentCategory();
        }
        internal void SetDelayBeforeFirst(int v)
        {
            mode.DelayBeforeFirstMs = v;
            owner.RedrawSessionRun();
        }
        internal void SetDelayBetween(int v)
        {
            mode.DelayBetweenMs = v;
            owner.RedrawSessionRun();
        }
        internal void SetPreviewDuration(int v)
        {
            mode.PreviewDurationMs = v;
            owner.RedrawSessionRun();
        }
        internal void SetFlashOnCapture(bool v) { mode.FlashOnCapture = v; owner.RefreshCurrentCategory(); }
        /// <summary>
        /// Flash shorter than 30 ms is raised to 30.
        /// </summary>
        internal void SetFlashDuration(int v) => mode.FlashDurationMs = Math.Max(30, v);
        internal void SetFlashColor(string v) => mode.FlashColor = v;
        /// <summary>
        /// Frame delay has a floor of 20 ms; the burst interval below has a floor of 50 ms.
        /// </summary>
        internal void SetFrameDelay(int v) => mode.FrameDelayMs = Math.Max(20, v);
        internal void SetDeliverAnimation(bool v) => mode.DeliverAnimation = v;
        internal void SetBurstInterval(int v)
        {
            mode.BurstIntervalMs = Math.Max(50, v);
            owner.RedrawSessionRun();
        }
        internal void SetMaxWidth(int v) => mode.MaxWidth = v;
        internal bool IsAfterCaptureScreen(System.Windows.Controls.ComboBoxItem i)
            => Equals(i.Tag, mode.AfterCaptureScreenId ?? "");
        internal void OnAfterCaptureScreenPicked(object a, System.Windows.Controls.SelectionChangedEventArgs b)
        {
            var tag = (picker.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
            // An empty or missing tag is stored as null, the reverse of the comparison in
            // IsAfterCaptureScreen.
            mode.AfterCaptureScreenId = string.IsNullOrEmpty(tag) ? null : tag;
            owner.ProfileEdited?.Invoke(owner, EventArgs.Empty);
            owner.RedrawSessionRun();
        }
    }

    /// <summary>
    /// Binds the session-recording controls to the profile's recording settings. Setters whose
    /// value changes which other controls apply also rebuild the page.
    /// </summary>
    private sealed class RecordingContext
    {
        public SessionRecordingSettings rec;
        public SettingsPanel owner;

        internal void SetEnabled(bool v) { rec.Enabled = v; owner.RefreshCurrentCategory(); }
        /// <summary>
        /// Only the first entry of ShapeChoices selects Square; any other choice selects Portrait.
        /// </summary>
        internal void SetShape(string v) { rec.Shape = v == SettingsPanel.ShapeChoices[0] ? VideoShape.Square : VideoShape.Portrait; owner.RefreshCurrentCategory(); }
        /// <summary>
        /// Expects a numeric choice; int.Parse throws on anything else.
        /// </summary>
        internal void SetSize(string v) { rec.Size = int.Parse(v); owner.RefreshCurrentCategory(); }
        internal void SetMaxMinutes(int v) => rec.MaxMinutes = v;
        internal void SetRecordSound(bool v) { rec.RecordSound = v; owner.RefreshCurrentCategory(); }
        /// <summary>
        /// The default-microphone choice is stored as an empty string.
        /// </summary>
        internal void SetMicrophone(string v) => rec.Microphone = v == DefaultMicrophoneChoice ? "" : v;
        internal void SetIncludeAudioForGuests(bool v) => rec.IncludeAudioForGuests = v;
        internal void SetShowRecDot(bool v) => rec.ShowRecDot = v;
        internal void SetFollowFilter(bool v) => rec.FollowFilter = v;
        internal void SetFramesPerSecond(int v) => rec.FramesPerSecond = v;
        internal void SetDeleteIfNeverSent(bool v) { rec.DeleteIfNeverSent = v; owner.RefreshCurrentCategory(); }
    }

    private sealed partial class za
    {
        public Profile profile;
        public SettingsPanel fnq;
        public int generation;
        public string device;
        public System.Windows.Controls.ContentControl slot;
        public Func<ConnectionReading, bool> fnr;
    }
}
