/*
 * Runs a hardware check for a booth profile and shows the results in two places at once: a card of
 * sections in the Results panel, and a plain-text report kept in _report for copying. Run_Click
 * drives the check. It calls Header to open each section; Line, Problem and Note then add to both
 * the open section and the report; CloseSection colours the finished section's badge and counts it
 * toward the summary. The open section, its badge and its state live in fields, so the calls must
 * come in order: Header first, then its lines, then the next Header or a final CloseSection to
 * settle it. The photo and print buttons are enabled by the check and later call Record, which
 * rewrites their report lines, and RefreshReport copies the report into the text box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalnoRel.Camera;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using GalnoRel.Core.Support;
using GalnoRel.Printing;

namespace GalnoRel.App.Studio
{
    public partial class HardwareCheckControl : UserControl
    {
        private readonly Profile _profile;
        /// <summary>
        /// The bytes of the last successful test photo, or null. Run_Click does not clear it, so a
        /// photo taken before a rerun is still used by Print_Click.
        /// </summary>
        private byte[]? _testPhoto;

        // One line of the REPORT at a time. The report is what gets pasted into a
        // support email, so it keeps every check in order.
        private readonly List<string> _report = new List<string>();

        // The CARD is filled in one check at a time instead, so a customer can
        // watch it build while the check is still working.
        private StackPanel? _section;
        /// <summary>
        /// Badge text and its round border for the open section. Header sets both and CloseSection
        /// sets them back to null, which is also how CloseSection tells whether a section is open.
        /// </summary>
        private TextBlock? _glyph;
        private Border? _glyphHost;
        /// <summary>
        /// State of the open section: 0 shows a tick and counts as a pass, 1 shows an exclamation
        /// mark and counts as "to check", 2 shows a cross and counts as a problem. Header resets it
        /// to 0, and Line and Problem raise it to 2.
        /// </summary>
        private int _sectionState;
        /// <summary>
        /// Counts of closed sections by state, read only by the summary line once the last section
        /// is closed.
        /// </summary>
        private int _pass, _warn, _fail;

        /// <summary>
        /// Keeps the profile, which every check and both tests read camera, printer and layout
        /// settings from; nothing runs until the check button is clicked.
        /// </summary>
        public HardwareCheckControl(Profile profile)
        {
            InitializeComponent();
            _profile = profile;
        }

        // ---- running the check -------------------------------------------

        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled first so a second click cannot start another run sharing the
            // same fields while this one awaits the camera. The card, report and counters are then
            // emptied so a rerun starts from a blank view instead of appending to the last one.
            RunButton.IsEnabled = false;
            RunButton.Content = "Checking...";
            StatusLine.Text = "";
            SummaryLine.Visibility = Visibility.Collapsed;
            Results.Children.Clear();
            _report.Clear();
            _section = null;
            _pass = _warn = _fail = 0;

            // An exception from any check lands in catch, leaving the card with whatever sections
            // were built so far and no summary line.
            try
            {
                Header("GalnoRel hardware check");
                // The report carries the local time the check started, to the second.
                Line("When", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Read before anything is started, so the report carries what
                // the machine itself said.
                foreach (var fact in SupportDiagnostics.Gather(_profile))
                    Line(fact.Name, fact.Value);

                Header("Camera");
                await CheckCameraAsync();

                Header("Printer");
                CheckPrinter();

                // Both test lines are written as "not run" so the report keeps their place; Record
                // later overwrites these report lines when a test finishes.
                Header("Test results");
                Line("Test photo", "not run");
                Line("Test print", "not run");

                // Closes the last section, Test results, which no later Header would settle;
                // without this its badge would stay pending and it would not be counted.
                CloseSection();
                // With three sections passing and one problem this reads "Checked <time> · 3 pass
                // · 1 problem". The "to check" and problem parts are left out when their count is
                // zero, and "problem" takes an s for any count but one.
                SummaryLine.Text = $"Checked {DateTime.Now:h:mm tt}  ·  {_pass} pass"
                                 + (_warn > 0 ? $"  ·  {_warn} to check" : "")
                                 + (_fail > 0 ? $"  ·  {_fail} problem{(_fail == 1 ? "" : "s")}" : "");
                SummaryLine.Visibility = Visibility.Visible;
                ResultsCard.Visibility = Visibility.Visible;
                ReportCard.Visibility = Visibility.Visible;
                CopyButton.IsEnabled = true;
                RefreshReport();
                StatusLine.Text = "Checked. Take a test photo and print a test sheet to finish the report.";
            }
            catch (Exception ex)
            {
                // Only the status line shows the failure; the report keeps the lines added before
                // the exception.
                StatusLine.Text = "The check could not finish: " + ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, so the button can always be used again.
                RunButton.IsEnabled = true;
                RunButton.Content = "Run the check again";
            }
        }

        /// <summary>
        /// Writes the Camera section and decides whether the test photo button is enabled. For the
        /// three tethered makes it only checks that their SDK files are found; any other offered
        /// type is treated as a video device that must be plugged in, and the format it would open
        /// at is reported.
        /// </summary>
        private async Task CheckCameraAsync()
        {
            var vendor = CameraVendors.Resolve(_profile.Camera.Provider);
            Line("Camera type", CameraVendors.NameOf(_profile.Camera.Provider));
            Line("How it connects", vendor?.Connection.ToString() ?? "unknown to this build");

            // A camera type that cannot be resolved or is not offered leaves no way to take a
            // photo, so the photo button is turned off and the section is marked as a problem.
            if (vendor is null || !vendor.Offered)
            {
                Problem("This profile names a camera type this build cannot open. "
                      + "Choose a webcam or capture card under Camera & Live View.");
                CaptureButton.IsEnabled = false;
                return;
            }

            // Each make needs different files in its own place, so the check
            // says where it looked rather than just "not found".
            if (vendor.Id.Equals("CanonEdsdk", StringComparison.OrdinalIgnoreCase))
            {
                // The section is marked as a problem only when the SDK cannot be found, and the
                // photo button follows that same result.
                var sdk = CanonSdk.InstalledIn(_profile.Camera.Settings);
                Line("Canon SDK", sdk is null ? "not installed" : $"installed at {sdk}");
                if (sdk is null) Problem("Canon's SDK files are not beside GalnoRel.exe, "
                                       + "so a tethered Canon cannot be opened.");
                CaptureButton.IsEnabled = sdk is not null;
                await Task.CompletedTask;
                return;
            }
            if (vendor.Id.Equals("NikonSdk", StringComparison.OrdinalIgnoreCase))
            {
                var modules = NikonSdk.Modules(_profile.Camera.Settings);
                // Only the file names of the modules found are listed, joined by semicolons.
                Line("Nikon modules", modules.Count == 0
                    ? "none installed"
                    : string.Join("; ", modules.Select(Path.GetFileName)!));
                if (modules.Count == 0) Problem("Nikon's camera modules are not installed with GalnoRel, "
                                              + "so a tethered Nikon cannot be opened.");
                CaptureButton.IsEnabled = modules.Count > 0;
                await Task.CompletedTask;
                return;
            }
            if (vendor.Id.Equals("SonyCrsdk", StringComparison.OrdinalIgnoreCase))
            {
                var sdk = SonySdk.InstalledIn(_profile.Camera.Settings);
                Line("Sony SDK", sdk is null ? "not installed" : $"installed at {sdk}");
                if (sdk is null) Problem("Sony's SDK files are not beside GalnoRel.exe, "
                                       + "so a tethered Sony cannot be opened.");
                else Line("Sony body attached",
                          SonySdk.BodyAttached(_profile.Camera.Settings) ? "yes" : "no");
                CaptureButton.IsEnabled = sdk is not null;
                await Task.CompletedTask;
                return;
            }

            // Every video device is listed, so the report shows what was there even when the
            // chosen one is missing.
            var devices = CameraDevices.All();
            Line("Video devices seen", devices.Count == 0 ? "none" : string.Join("; ", devices.Select(d => d.Name)));

            // Resolve matches the profile's camera settings against the devices just listed. Null
            // means none matched, and Describe then names what the profile asked for.
            var chosen = CameraDevices.Resolve(_profile.Camera.Settings, devices);
            if (chosen is null)
            {
                Line("Chosen camera", $"{CameraDevices.Describe(_profile.Camera.Settings)}: NOT ATTACHED");
                Problem("The camera this profile asks for is not plugged into this PC.");
                CaptureButton.IsEnabled = false;
                return;
            }

            Line("Chosen camera", chosen.Name);

            // What the driver can be asked for, and which of those would be
            // chosen.
            var formats = CameraDevices.ResolutionsOf(chosen.Moniker);
            // At most the first six formats are listed, to keep the line short.
            Line("Capture formats", formats.Count == 0
                ? "the driver did not report any"
                : string.Join("; ", formats.Take(6).Select(f => f.ToString())));
            // PreferredResolution may return null, which the line reports as the driver's default.
            var picked = CameraDevices.PreferredResolution(formats, _profile.Camera.Settings);
            Line("Will open at", picked?.ToString() ?? "whatever the driver defaults to");
            Line("Format pinned", CameraDevices.HasPinnedResolution(_profile.Camera.Settings) ? "yes" : "no, chosen automatically");

            // Reaching here means the chosen device was found, so the photo test can run.
            CaptureButton.IsEnabled = true;
            await Task.CompletedTask;
        }

        // A USB printer that is installed but switched off looks identical to
        // one that is working, so the check asks the printer itself.
        private void CheckPrinter()
        {
            // With printing switched off the rest of the section is skipped and no problem is
            // raised, so the section closes as a pass.
            if (!_profile.PrintOptions.Enabled)
            {
                Line("Printing", "switched off for this profile");
                PrintButton.IsEnabled = false;
                return;
            }

            // Every printer in the booth, not just the one the strip prints on.
            var set = _profile.Printers;
            // The strip's printer is looked up by id. If none resolves, or it has no name, route
            // is empty and the Windows default printer is checked instead, with " (Windows
            // default)" added to its line.
            var strip = set.Resolve(_profile.StripLayout.PrinterId);
            var route = strip?.PrinterName ?? "";
            var name = string.IsNullOrWhiteSpace(route)
                ? PrinterCatalog.DefaultPrinterName()
                : route;

            Line("Printers installed", string.Join("; ", PrinterCatalog.InstalledPrinters().DefaultIfEmpty("none")));

            // Each active printer gets its own line. It is marked default when its id matches the
            // set's default, a blank name falls back to the Windows default, and the verdict is no
            // printer at all, not installed, or the printer's own ready state. "NOT INSTALLED" in
            // a verdict makes Line mark the section as a problem even when the strip printer is
            // fine.
            foreach (var printer in set.Active)
            {
                var marker = printer.Id == set.Default?.Id ? "default" : "also in use";
                var target = string.IsNullOrWhiteSpace(printer.PrinterName)
                    ? PrinterCatalog.DefaultPrinterName()
                    : printer.PrinterName;
                var verdict = string.IsNullOrWhiteSpace(target)
                    ? "none chosen, and Windows has no default"
                    : !PrinterCatalog.Exists(target)
                        ? $"{target}: NOT INSTALLED on this PC"
                        : $"{target}: {(PrinterCatalog.CheckReadiness(target).IsReady ? "ready" : "not ready")}";
                Line($"Printer ({marker})", $"{printer.DisplayName}: {verdict}");
            }

            // Printers that are switched off are listed by name only and are not checked.
            foreach (var printer in set.Printers.Where(p => !p.Enabled))
                Line("Printer (switched off)", printer.DisplayName);

            Line("Strip design prints on", string.IsNullOrWhiteSpace(name)
                ? "none chosen, and Windows has no default"
                : name + (string.IsNullOrWhiteSpace(route) ? " (Windows default)" : ""));

            // Without an installed printer name the readiness, model and media questions below
            // cannot be asked, so the section stops here with the print button off.
            if (string.IsNullOrWhiteSpace(name) || !PrinterCatalog.Exists(name))
            {
                Problem("The printer this profile asks for is not installed on this PC.");
                PrintButton.IsEnabled = false;
                return;
            }

            var readiness = PrinterCatalog.CheckReadiness(name);
            // A "NOT READY" value marks the section as a problem through Line, but the print
            // button is still enabled further down.
            Line("Printer says", readiness.IsReady
                ? "ready"
                : "NOT READY: " + (readiness.Message ?? "no reason given"));

            // What GalnoRel recognises on this printer, and whether it cuts
            // a sheet into strips.
            var caps = PrinterCapabilities.ForPrinterName(name);
            // ForPrinterName returns null for a model with no notes. The cut, note and lifecycle
            // lines are then skipped, and the print warning uses its plain wording.
            Line("Recognized as", caps?.FullName
                 ?? "no notes on this model. It still prints normally");
            if (caps is not null)
            {
                Line("Cuts 2x6 strips", caps.CutsStrips
                    ? $"yes, driver setting '{caps.CutSettingName}'"
                    : "no");
                if (caps.Note.Length > 0) Line("Note", caps.Note);
                var lifecycle = PrinterCapabilities.LifecycleNote(caps);
                if (lifecycle is not null) Line("Lifecycle", lifecycle);
            }

            // The media list is whatever the driver reports; an empty list is shown, but does not
            // by itself mark a problem.
            var media = PrinterCatalog.MediaFor(name);
            Line("Media the driver reports", media.Count == 0
                ? "none. The driver did not answer"
                : string.Join("; ", media.Select(m => m.DescribeWithName())));

            // What the strip sheet needs, against what this printer has. A
            // mismatch prints a strip shrunk and inset.
            var layout = _profile.StripLayout;
            if (!layout.Enabled)
            {
                Line("Strip layout", "off. The booth prints one photo per print");
            }
            else
            {
                // The sheet holds the strips side by side, so its width is the strip width times
                // the count: two 2 x 6 in strips make a 4 x 6 in sheet.
                var sheetW = layout.StripWidthInches * layout.StripsPerSheet;
                var sheetH = layout.StripHeightInches;
                Line("Strip sheet", $"{sheetW:0.##} x {sheetH:0.##} in ({layout.StripsPerSheet} strip(s) per sheet)");

                // Match compares the printer's media with the sheet size. A match may be turned
                // sideways, which its line notes, and a null result is a problem.
                var match = PrintMediaCatalog.Match(media, sheetW, sheetH, 0.25);
                if (match is null)
                {
                    Line("Matches media", "NO MATCH");
                    Problem($"The strip sheet is {sheetW:0.##} x {sheetH:0.##} in and this printer "
                          + "holds nothing that size. Strips will print shrunk and inset.");
                }
                else
                {
                    Line("Matches media", match.Media.DescribeWithName() + (match.Rotated ? ", turned sideways" : ""));

                    // The cut reminder is added only for a matched sheet, as a note that leaves
                    // the section's state alone.
                    var reminder = PrinterCapabilities.StripCutReminder(caps);
                    if (reminder is not null) Note(reminder);
                }
            }

            // Reached whenever the strip printer is installed, ready or not, so the print test is
            // offered with a warning that real media will be used.
            PrintButton.IsEnabled = true;
            PrintWarning.Visibility = Visibility.Visible;
            PrintWarningDetail.Text = caps is not null && caps.CutsStrips
                ? $"One sheet comes out. If '{caps.CutSettingName}' is on in the driver, it is cut into strips. A whole sheet means that setting is off."
                : "One sheet comes out, using real media.";
        }

        // ---- tests that take a real photo or a real print ----------------

        private async void Capture_Click(object sender, RoutedEventArgs e)
        {
            // Takes one real photo over a fresh camera connection, times it, keeps the bytes for
            // the print test and writes the outcome to the report; the button stays disabled while
            // this runs.
            CaptureButton.IsEnabled = false;
            CaptureButton.Content = "Taking...";
            StatusLine.Text = "";

            try
            {
                // CreateCamera returns null for the same camera types CheckCameraAsync rejects,
                // and that is reported as a test that never started.
                var camera = CreateCamera();
                if (camera is null)
                {
                    Record("Test photo", "not started. No camera this build can open");
                    return;
                }

                // The camera is only needed for this one shot, so it is
                // connected fresh and released straight away.
                using (camera as IDisposable)
                {
                    // Bounds the whole connect + capture, so a camera held by
                    // another program cannot leave this button disabled.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    // Timing starts before connecting, so the reported time covers the connect,
                    // the frame wait and the capture together.
                    var started = DateTime.UtcNow;

                    await camera.ConnectAsync(timeout.Token);

                    // Give the camera a moment to deliver a live frame before
                    // the shot is taken.
                    using (var gotFrame = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
                    {
                        // The linked source cancels after 5 seconds or when the 30-second timeout
                        // fires, whichever comes first. WaitForFirstFrameAsync treats that
                        // cancellation as done rather than failing, so a camera that sends no live
                        // frame still goes on to the capture.
                        gotFrame.CancelAfter(TimeSpan.FromSeconds(5));
                        await WaitForFirstFrameAsync(camera, gotFrame.Token);
                    }

                    var bytes = await camera.CaptureAsync(timeout.Token);
                    var captureTime = DateTime.UtcNow - started;
                    _testPhoto = bytes;
                    // Sizes are whole kilobytes by integer division: 245,760 bytes shows as 240
                    // KB.
                    Record("Test photo", $"OK. {bytes.Length / 1024:N0} KB in {captureTime.TotalSeconds:0.0}s");
                    StatusLine.Text = $"Took a photo: {bytes.Length / 1024:N0} KB.";
                }
            }
            catch (Exception ex)
            {
                // A timeout or camera error ends here. Record replaces the report's "Test photo"
                // line, while the card's "not run" row is left as it was.
                Record("Test photo", "FAILED: " + ex.Message);
                StatusLine.Text = "The test photo failed. The reason is in the report.";
            }
            finally
            {
                CaptureButton.IsEnabled = true;
                CaptureButton.Content = "Take a test photo";
                // The report box is refreshed in finally, so it shows the outcome whichever way
                // the test ended.
                RefreshReport();
            }
        }

        /// <summary>
        /// Sends one sheet through the strip printer with the profile's sharpening, layout and
        /// assets, using the test photo or a generated card, and records how long the send took.
        /// </summary>
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            PrintButton.IsEnabled = false;
            PrintButton.Content = "Printing...";
            StatusLine.Text = "";

            try
            {
                // Printing uses the profile's real options: one sheet, through
                // the real driver, with the test photo if one was taken.
                var printer = _profile.Printers.NameFor(_profile.StripLayout.PrinterId);
                // A blank printer name is passed as null rather than as an empty string.
                var provider = new WindowsPrintProvider(
                    name: string.IsNullOrWhiteSpace(printer) ? null : printer,
                    copies: 1,
                    duplex: false,
                    sharpenAmount: _profile.PrintOptions.SharpenAmount,
                    stripLayout: () => _profile.StripLayout,
                    assets: path => GalnoRel.Core.ProfileLoader.ResolveAsset(_profile, path));

                // The same image fills every slot of the strip: four slots give four copies of one
                // photo, and a layout with no slots still gets one.
                var photos = Enumerable.Repeat(_testPhoto ?? TestCard(),
                                   Math.Max(1, _profile.StripLayout.Slots.Count))
                               .ToList();

                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var started = DateTime.UtcNow;
                // The 60-second limit bounds this call, and the measured time runs until
                // PrintAsync returns, which the report words as sent, not as printed.
                await provider.PrintAsync(photos, PrintJob.Single, timeout.Token);
                var printTime = DateTime.UtcNow - started;
                Record("Test print", $"sent to the printer in {printTime.TotalSeconds:0.0}s"
                                   + (_testPhoto is null ? " (using a stand-in image, no test photo was taken)" : " (using the test photo)"));
                StatusLine.Text = "Sent. Check what comes out and where it is cut.";
            }
            catch (Exception ex)
            {
                Record("Test print", "FAILED: " + ex.Message);
                StatusLine.Text = "The test print failed. The reason is in the report.";
            }
            finally
            {
                PrintButton.IsEnabled = true;
                PrintButton.Content = "Print a test sheet";
                RefreshReport();
            }
        }

        /// <summary>
        /// Completes on the first LiveFrameAvailable event or when ct is cancelled, both through
        /// TrySetResult, so the task never faults or cancels and only the first of the two has any
        /// effect. The handler is removed in finally so the camera keeps no reference to this wait.
        /// </summary>
        private static async Task WaitForFirstFrameAsync(ICameraProvider camera, CancellationToken ct)
        {
            var first = new TaskCompletionSource();
            EventHandler<byte[]> handler = (_, _) => first.TrySetResult();
            camera.LiveFrameAvailable += handler;
            try
            {
                using var registration = ct.Register(() => first.TrySetResult());
                // ConfigureAwait(true) resumes on the captured context, so Capture_Click carries
                // on on the UI thread.
                await first.Task.ConfigureAwait(true);
            }
            finally
            {
                camera.LiveFrameAvailable -= handler;
            }
        }

        // Picks the vendor SDK the profile asks for.
        private ICameraProvider? CreateCamera()
        {
            // Uses the same vendor lookup as CheckCameraAsync, so the button state and the camera
            // built here agree. Any offered type that is not one of the three tethered ids becomes
            // a webcam, the only provider also given the JPEG quality.
            var vendor = CameraVendors.Resolve(_profile.Camera.Provider);
            if (vendor is null || !vendor.Offered) return null;

            if (vendor.Id.Equals("CanonEdsdk", StringComparison.OrdinalIgnoreCase))
                return new CanonEdsdkProvider(_profile.Camera.Settings, _profile.LiveView.PreviewFps);
            if (vendor.Id.Equals("SonyCrsdk", StringComparison.OrdinalIgnoreCase))
                return new GalnoRel.Camera.Sony.SonyCameraProvider(_profile.Camera.Settings, _profile.LiveView.PreviewFps);
            if (vendor.Id.Equals("NikonSdk", StringComparison.OrdinalIgnoreCase))
                return new GalnoRel.Camera.Nikon.NikonCameraProvider(_profile.Camera.Settings, _profile.LiveView.PreviewFps);

            return new WebcamProvider(_profile.Camera.Settings, _profile.LiveView.PreviewFps, _profile.LiveView.JpegQuality);
        }

        // A plain card, so a print can still be judged before any photo exists.
        private static byte[] TestCard()
        {
            // A 1200 x 1800 pixel light grey card with "TEST" drawn near its middle, saved as JPEG
            // bytes so it can take a photo's place in Print_Click.
            using var bitmap = new System.Drawing.Bitmap(1200, 1800);
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            {
                g.Clear(System.Drawing.Color.FromArgb(0xDD, 0xDD, 0xDD));
                using var font = new System.Drawing.Font("Segoe UI", 72);
                g.DrawString("TEST", font, System.Drawing.Brushes.DimGray, 380, 820);
            }
            using var stream = new MemoryStream();
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
            return stream.ToArray();
        }

        // ---- report plumbing ---------------------------------------------

        private void Header(string text)
        {
            // Writes a blank line and a dashed title to the report, then closes the previous
            // section before building the new one, so each badge is settled before the next
            // section starts.
            _report.Add("");
            _report.Add("---- " + text + " ----");

            CloseSection();

            // Only the first section on the card has no top margin.
            var host = new Grid { Margin = new Thickness(0, Results.Children.Count == 0 ? 0 : 6, 0, 6) };
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // PENDING until the section is closed, so a card the customer is
            // still looking at never reads as "pass" while a camera is still
            // being asked a question.
            _glyph = new TextBlock
            {
                Text = "…",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextMuted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _glyphHost = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = (System.Windows.Media.Brush)FindResource("Brush.CardMuted"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("Brush.Border"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0),
                Child = _glyph
            };
            host.Children.Add(_glyphHost);

            _section = new StackPanel();
            // The first header, which is the report's title, is labelled "This PC" on the card
            // while the report keeps the full title.
            var label = new TextBlock
            {
                Text = text == "GalnoRel hardware check" ? "This PC" : text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13.5,
                Margin = new Thickness(0, 0, 0, 3)
            };
            var body = new StackPanel();
            body.Children.Add(label);
            body.Children.Add(_section);
            Grid.SetColumn(body, 1);
            host.Children.Add(body);

            var sectionHost = new Border
            {
                BorderBrush = (System.Windows.Media.Brush)FindResource("Brush.Border"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 0, 0, 6),
                Child = host
            };
            Results.Children.Add(sectionHost);
            // A new section starts as a pass until Line or Problem says otherwise.
            _sectionState = 0;
        }

        private void CloseSection()
        {
            // Has no effect when no section is open, so a second call, or a call before any
            // Header, changes nothing.
            if (_glyph is null || _glyphHost is null) return;
            // Any state other than 1 or 2 is shown and counted as a pass.
            var (mark, bg, fg) = _sectionState switch
            {
                1 => ("!", "Brush.WarningSoft", "Brush.Warning"),
                2 => ("✗", "Brush.DangerSoft", "Brush.Danger"),
                _ => ("✓", "Brush.SuccessSoft", "Brush.Success")
            };
            _glyph.Text = mark;
            _glyph.Foreground = (System.Windows.Media.Brush)FindResource(fg);
            _glyphHost.Background = (System.Windows.Media.Brush)FindResource(bg);
            _glyphHost.BorderBrush = (System.Windows.Media.Brush)FindResource(fg);

            // What the summary line counts: something that needs checking is
            // not a pass, but it is also not a problem.
            switch (_sectionState)
            {
                case 1: _warn++; break;
                case 2: _fail++; break;
                default: _pass++; break;
            }
            // With these cleared, later Line, Problem and Note calls go straight into Results
            // until the next Header.
            _glyph = null;
            _glyphHost = null;
            _section = null;
        }

        /// <summary>
        /// Adds "name: value" to the report and a two-column row to the open section, or to Results
        /// when none is open.
        /// </summary>
        private void Line(string name, string value)
        {
            _report.Add(name + ": " + value);

            var row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var nameBlock = new TextBlock
            {
                Text = name,
                Style = (Style)FindResource("Text.Hint"),
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Top
            };
            var valueBlock = new TextBlock
            {
                Text = value,
                Style = (Style)FindResource("Text.Hint"),
                Margin = new Thickness(8, 0, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextPrimary")
            };
            Grid.SetColumn(valueBlock, 1);
            row.Children.Add(nameBlock);
            row.Children.Add(valueBlock);
            (_section ?? Results).Children.Add(row);

            // A value containing the upper-case text "NOT " or "NO MATCH" marks the section as a
            // problem; this is how "NOT ATTACHED", "NOT INSTALLED" and "NOT READY" turn a badge
            // red, while lower-case "not", as in "not run", does not.
            if (value.Contains("NOT ", StringComparison.Ordinal) || value.Contains("NO MATCH", StringComparison.Ordinal))
                _sectionState = 2;
        }

        /// <summary>
        /// Prefixes the report line with "PROBLEM:" and always marks the open section as a problem,
        /// shown on the card in the danger colour.
        /// </summary>
        private void Problem(string text)
        {
            _report.Add("PROBLEM: " + text);
            _sectionState = 2;
            (_section ?? Results).Children.Add(new TextBlock
            {
                Text = text,
                Style = (Style)FindResource("Text.Hint"),
                Foreground = (System.Windows.Media.Brush)FindResource("Brush.Danger"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 6)
            });
        }

        /// <summary>
        /// Like Problem, but prefixed "NOTE:" and leaving the section's state alone.
        /// </summary>
        private void Note(string text)
        {
            _report.Add("NOTE: " + text);
            (_section ?? Results).Children.Add(new TextBlock
            {
                Text = text,
                Style = (Style)FindResource("Text.Hint"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 6)
            });
        }

        /// <summary>
        /// Changes only the report, never the card. It replaces the first line that starts with the
        /// name and a colon, or appends one when there is none, for example when a test runs before
        /// any check.
        /// </summary>
        private void Record(string name, string value)
        {
            // These two come later, so they may replace the "not run" lines that
            // were written at the time.
            var existing = _report.FindIndex(l => l.StartsWith(name + ":", StringComparison.Ordinal));
            var line = name + ": " + value;
            if (existing >= 0) _report[existing] = line;
            else _report.Add(line);
        }

        /// <summary>
        /// The report begins with the blank line Header writes first; TrimStart drops it and any
        /// other leading whitespace.
        /// </summary>
        private void RefreshReport()
        {
            var sb = new StringBuilder();
            foreach (var l in _report) sb.AppendLine(l);
            ReportBox.Text = sb.ToString().TrimStart();
        }

        /// <summary>
        /// Clipboard.SetText can throw when the clipboard cannot be opened, so a failure is shown
        /// along with a way to copy the text by hand.
        /// </summary>
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(ReportBox.Text);
                StatusLine.Text = "Copied. Paste it into Help, or into an email.";
            }
            catch (Exception ex)
            {
                StatusLine.Text = "Could not copy the report: " + ex.Message + " Select the text in the box and copy it by hand.";
            }
        }
    }
}
