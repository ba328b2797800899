/*
 * Builds the Printing step of the settings panel from the profile's print options and printer
 * roster, with every field's setter writing straight into _profile. Edits that reshape the page,
 * such as adding, removing or defaulting a printer, picking swap printers or loading a roll, call
 * RefreshCurrentCategory so the page is built again from the changed profile instead of being
 * patched in place. Paper counts live in one MediaCounter held in _media: BuildPrinterList loads
 * it, and the swap rule and each printer's gauge reuse it. Roll sizes typed but not yet applied
 * wait in _pendingRollSize, keyed by Windows printer name, so they survive those rebuilds. The
 * printer status line is read on a background task that posts its result back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

/// <summary>
/// The Printing step's pages: copies, confirmation, reprints, the printer
/// list with its paper gauges, and the printer swap.
/// </summary>
public partial class SettingsPanel
{
    private void BuildCopiesAndReprints()
    {
        // Every setter lambda below writes through print, so an edit changes the profile's print
        // options as soon as the field accepts it.
        var print = _profile.PrintOptions;

        var confirm = AddCard("How prints come out", "Copies, confirmation and sharpening. These apply to every printer.");
        var confirmGrid = AddGrid(confirm);
        // ProfileLimits.Copies is passed as the field's allowed range, and the same holds for each
        // ProfileLimits argument below.
        AddIntField(confirmGrid, "Copies per print", print.Copies, v => print.Copies = v,
                    "A two-up strip layout already puts two strips on one sheet, so one copy gives the guest two strips.", "copies", ProfileLimits.Copies);
        AddIntField(confirmGrid, "Maximum copies allowed", print.MaxCopies, v => print.MaxCopies = v,
                    "The most a guest can choose on a screen that lets them pick.", null, ProfileLimits.MaxCopies);
        AddIntField(confirmGrid, "Maximum prints per session", print.MaxPrintsPerSession, v => print.MaxPrintsPerSession = v,
                    "The most one guest's session can print, however many times they press print. Number pickers stop at what is left, and print buttons do nothing once it is used up. 0 means no limit.", "prints", ProfileLimits.MaxPrintsPerSession);
        AddCheckField(confirmGrid, "Confirm before printing", print.ConfirmBeforePrint, v => print.ConfirmBeforePrint = v,
                      "Asks in a pop-up before every print, in the pop-up look under Look and feel. No, or no answer before the timeout, skips the print.");
        AddStyledTextField(confirmGrid, "Confirmation question", print.ConfirmTitle, v => print.ConfirmTitle = v,
                           "Empty asks \"Print your photo?\"");
        AddStyledTextField(confirmGrid, "Confirmation detail", print.ConfirmSubtitle, v => print.ConfirmSubtitle = v,
                           "A smaller line under the question. Empty for none.");
        AddTextField(confirmGrid, "Yes button", print.ConfirmYesText, v => print.ConfirmYesText = v,
                     "Empty says \"Yes, print\"");
        AddTextField(confirmGrid, "No button", print.ConfirmNoText, v => print.ConfirmNoText = v,
                     "Empty says \"Cancel\"");

        // The advanced grid sits inside the confirmation card, so sharpening, the timeout and
        // duplex appear with it but stay folded away.
        var advancedGrid = AddGrid(AddAdvanced(confirm));
        AddIntField(advancedGrid, "Sharpen amount", print.SharpenAmount, v => print.SharpenAmount = v,
                    "Dye-sub prints come out slightly soft, so a modest amount helps. Too much draws white edges around people.", "of 100", ProfileLimits.SharpenAmount);
        AddIntField(advancedGrid, "Confirm timeout", print.ConfirmTimeoutSeconds, v => print.ConfirmTimeoutSeconds = v,
                    "How long the confirmation waits before skipping the print.", "s", ProfileLimits.ConfirmTimeoutSeconds);
        AddCheckField(advancedGrid, "Duplex (double-sided) printing", print.Duplex, v => print.Duplex = v,
                      "Only on printers that support it. Dye-sub booth printers do not.");

        // Reprints.
        var reprintCard = AddCard("Reprints", "Lets a guest print a strip they already took. Off by default to save paper.");
        var reprintGrid = AddGrid(reprintCard);
        AddCheckField(reprintGrid, "Allow reprints", print.AllowReprints, v => print.AllowReprints = v);
        // The unit text tells the user that 0 offers every session, whatever its age.
        AddIntField(reprintGrid, "Only offer the last", print.ReprintWindowHours, v => print.ReprintWindowHours = v,
                    "Keeps other events' photos off tonight's reprint screen.", "hours (0 = everything)", ProfileLimits.ReprintWindowHours);
        AddHint(reprintGrid, "Make a screen a reprint screen under Screens, on that screen's card. Studio can reprint any session from Gallery.");
    }

    // ---- The printer list ---------------------------------------------

    private void BuildPrinterList()
    {
        // Repair runs before HasChoice, the count and the printer boxes read the roster, so all of
        // them see the roster in the state Repair leaves it.
        var roster = _profile.Printers;
        roster.Repair();

        // The subtitle depends on HasChoice, so a booth with one printer gets the simpler wording.
        var card = AddCard("Printers", roster.HasChoice
            ? "Everything prints on the default unless a button or a print design says otherwise."
            : "Which printer the finished photo or strip is sent to.");

        if (roster.Printers.Count == 0)
            AddNotice(card, "Warning", "This booth has no printer.",
                      "Add one below, or turn prints off at the top of the page.");

        // The paper counts are loaded again on each build, so gauges and the swap reading show
        // what is saved now; later builders reuse _media and load only when it is null.
        _media = MediaCounter.Load();

        // The loop walks a copy of the list, and handlers inside the boxes that change
        // roster.Printers run later and rebuild the page.
        foreach (var printer in roster.Printers.ToList())
            card.Children.Add(PrinterBox(printer));

        var add = new Button
        {
            Content = "+ Add a printer",
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 4, 0, 0),
            ToolTip = "A second printer for a different paper size, or a spare for when a roll runs out.",
        };
        add.Click += (_, _) =>
        {
            // A null PrinterName counts as an empty name here, and names compare without regard to
            // case.
            var known = roster.Printers.Select(x => x.PrinterName ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The first installed printer not yet listed is picked. With none free, an empty
            // roster still gets an entry with an empty name, the system default, while a non-empty
            // roster gets null. For example, with A and B installed and A listed, the pick is B;
            // with only A installed and A listed, the pick is null.
            var pick = PrinterCatalog.InstalledPrinters().FirstOrDefault(n => !known.Contains(n))
                       ?? (roster.Printers.Count == 0 ? "" : null);
            if (pick is null)
            {
                SetStatus("Every installed printer is already listed. Install the new printer's driver, then press Refresh.");
                return;
            }
            // The new entry starts enabled, so it is in use without a second step.
            var printer = new BoothPrinter { Id = roster.NextId(pick), PrinterName = pick, Enabled = true };
            roster.Printers.Add(printer);
            // The kiosk, reprints and the preflight print only through the Windows route.
            _profile.Print.Provider = "windows";
            // Repair runs after the entry is added, then listeners hear of the edit, and the
            // status is set before the rebuild shows the new box.
            roster.Repair();
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            SetStatus($"Added {printer.DisplayName}. Press Save to keep it.");
            RefreshCurrentCategory();
        };
        card.Children.Add(add);

        // The hint follows HasChoice, matching the card's subtitle.
        if (roster.HasChoice)
            AddHint(card, "To send a print design to another printer, set \"Prints on\" under Photo Strip. To send one button's prints, set the printer on its Print action under Screens.");
        else
            AddHint(card, "Add a second printer and every print design and Print button gets a \"Prints on\" choice. Two printers with the same paper can also swap when one runs low.");

        AddRefreshPrintersButton(card);
    }

    // ---- Swapping to a second printer ----------------------------------

    /// <summary>
    /// The rule that prints to a second printer when the first runs low.
    /// </summary>
    private void BuildPrinterSwap()
    {
        // A line of words with the menus and the numbers wrapping among them,
        // so the rule reads like the sentence it is.
        TextBlock Words(string text) => new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 6),
        };

        // The ??= stores a new PrinterSwap on the roster when none exists, so opening this page
        // alone gives the roster a swap object and the setters below always have one to write to.
        var roster = _profile.Printers;
        var swap = roster.Swap ??= new PrinterSwap();
        var card = AddCard("Printer swap", "For two printers loaded with the same paper. When one runs low, the other takes over.");

        AddCheckField(card, "Swap printers when the paper runs low", swap.Enabled, v => swap.Enabled = v,
                      "Checked before every print against the booth's paper count, so the first printer needs its roll size set. Test sheets still print where you send them.");
        // While the rule is off only the checkbox is built, so the sentence and its warnings
        // appear only for an enabled rule.
        if (!swap.Enabled) return;

        var percentBox = NumberBox(swap.AtPercent.ToString());
        percentBox.Width = 72;
        percentBox.Margin = new Thickness(0, 0, 4, 6);
        percentBox.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(percentBox, "Percent of paper left");
        // read stays null until the page gets as far as the reading line; if a warning ends the
        // build first, edits still store the percent but refresh nothing.
        Action? read = null;
        // Counted wraps the setter once, outside the handler, and every accepted edit goes through
        // that one wrapper.
        var storePercent = Counted<int>(v => swap.AtPercent = v);
        var expected = $"Enter a whole number from {ProfileLimits.SwapPercent.Describe()}.";
        percentBox.TextChanged += (_, _) =>
        {
            // The text is parsed with the invariant culture after trimming. A number outside
            // ProfileLimits.SwapPercent is clamped to the nearer end before it is stored, while
            // the box keeps the typed text; text that does not parse, including an empty box,
            // stores nothing and shows the expected range.
            if (int.TryParse(percentBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var at))
            {
                storePercent((int)ProfileLimits.SwapPercent.Clamp(at));
                read?.Invoke();
            }
            else
                SetStatus(expected);
        };

        // "When  [printer ▾]  has  [10] % left, print on  [printer ▾]  instead."
        var sentence = new WrapPanel { Margin = new Thickness(0, 6, 0, 4) };
        sentence.Children.Add(Words("When"));
        // A pick stores the printer's id and rebuilds, so the checks below run again against the
        // new pair.
        sentence.Children.Add(SwapPrinterPicker(swap.FromPrinterId,
            "Printer to watch", v => { swap.FromPrinterId = v; RefreshCurrentCategory(); }));
        sentence.Children.Add(Words("has"));
        sentence.Children.Add(percentBox);
        sentence.Children.Add(Words("% of its paper left, print on"));
        sentence.Children.Add(SwapPrinterPicker(swap.ToPrinterId,
            "Printer to switch to", v => { swap.ToPrinterId = v; RefreshCurrentCategory(); }));
        sentence.Children.Add(Words("instead."));
        card.Children.Add(sentence);

        // A printer counts only when its id is found and it is enabled; an unknown or disabled id
        // becomes null.
        var from = roster.Find(swap.FromPrinterId) is { Enabled: true } f ? f : null;
        var to = roster.Find(swap.ToPrinterId) is { Enabled: true } t ? t : null;
        // The pair is compared by id and also by Windows name, so two entries that point at the
        // same Windows printer are refused, as are two blank names, which both mean the system
        // default.
        if (from is null || to is null || SamePrinter(from.Id, to.Id) || SamePrinter(from.PrinterName, to.PrinterName))
        {
            AddNotice(card, "Warning", "Choose two different printers that are in use.",
                      "Nothing swaps until then.");
            return;
        }

        // The counts loaded by BuildPrinterList are reused, and they are loaded here only when
        // _media is still null.
        var counter = _media ??= MediaCounter.Load();
        // Roll counts are looked up by Windows printer name, not by entry id, the same key the
        // paper gauge uses.
        var roll = counter.Peek(from.PrinterName);
        // A missing count and one that exists but is not configured both end the build with the
        // warning.
        if (roll is null || !roll.IsConfigured)
        {
            AddNotice(card, "Warning", $"{from.DisplayName} has no paper count yet.",
                      "The booth cannot tell when it is low, so it never swaps. Set \"Prints on a full roll\" in its box above and press New roll loaded.");
            return;
        }

        var reading = new TextBlock
        {
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            TextWrapping = TextWrapping.Wrap,
        };
        Refresh();
        // Runs at build time and again after every accepted percent edit.
        void Refresh()
        {
            // A roll with FractionUsed 0.25 reads as 75% left; the 0 format rounds to a whole
            // percent.
            reading.Text = $"{from.DisplayName} holds {roll.Remaining} of its roll, {(1 - roll.FractionUsed) * 100:0}% left.";
        }
        read = Refresh;
        card.Children.Add(reading);
        AddHint(card, $"Prints return to {from.DisplayName} when you press New roll loaded on it.");
    }

    /// <summary>
    /// One printer's whole box: its Windows printer, a live look at the printer,
    /// the paper gauge, and the buttons on a printer.
    /// </summary>
    private Border PrinterBox(BoothPrinter printer)
    {
        var roster = _profile.Printers;
        // When the roster has no default, no box is drawn as the default.
        var isDefault = roster.Default?.Id == printer.Id;

        var body = new StackPanel();

        // Name of this printer, and the star when it is the default.
        var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The dot starts in the neutral border colour, and ReadPrinterInto may turn it to the
        // warning colour later.
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = (System.Windows.Media.Brush)ThemeResources.Res(this, "Brush.BorderStrong"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        DockPanel.SetDock(dot, Dock.Left);
        titleRow.Children.Add(dot);
        // The badge is docked right and added before the name, because a DockPanel gives its last
        // child the space left over, so the name's ellipsis trims before the badge does.
        if (isDefault)
        {
            var star = new Border { Style = (Style)ThemeResources.Res(this, "Badge.Accent"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            star.Child = new TextBlock { Text = "Default", Style = (Style)ThemeResources.Res(this, "Text.Badge") };
            DockPanel.SetDock(star, Dock.Right);
            titleRow.Children.Add(star);
        }
        titleRow.Children.Add(new TextBlock
        {
            Text = printer.DisplayName,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        body.Children.Add(titleRow);

        // Reading the printer can take a second or more, so the box opens with
        // a placeholder and the reading fills it in from the background.
        var status = new TextBlock
        {
            Text = printer.Enabled ? "Checking the printer…" : "Not in use tonight.",
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(18, -6, 0, 10),
        };
        body.Children.Add(status);
        // A disabled printer is never read, so its line keeps the not-in-use text and its dot
        // stays neutral.
        if (printer.Enabled)
            ReadPrinterInto(printer, dot, status);

        AddPrinterNamePicker(body, printer);

        // What it is called on the swap picker and in the log, when there is
        // more than one printer and telling them apart matters.
        var names = AddGrid(body);
        AddTextField(names, "Name it", printer.Label, v => printer.Label = v,
                     "Shown on the \"Prints on\" list and in the log, like \"Strip printer\". Blank uses the Windows printer's name.");

        BuildPaperGauge(body, printer);

        // Buttons: make it the default, test it, set the sheet, remove it.
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Only a printer that is not already the default gets this button.
        if (!isDefault)
        {
            var makeDefault = new Button
            {
                Content = "Make this the default",
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(12, 5, 12, 5),
                ToolTip = "Everything without a printer of its own prints here.",
            };
            makeDefault.Click += (_, _) =>
            {
                // Making a printer the default also turns it on, so the default is always a
                // printer in use once this runs.
                roster.DefaultPrinterId = printer.Id;
                printer.Enabled = true;
                roster.Repair();
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                SetStatus($"{printer.DisplayName} is now the default printer. Press Save to keep it.");
                RefreshCurrentCategory();
            };
            actions.Children.Add(makeDefault);
        }

        var test = new Button
        {
            Content = "Print a test sheet",
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 5, 12, 5),
            IsEnabled = printer.Enabled,
            ToolTip = "Prints one sheet of the strip design with a stand-in picture. Uses real paper.",
        };
        // PrintTestSheetAsync catches its own failures and reports them as status, so this async
        // handler lets nothing escape.
        test.Click += async (_, _) => await PrintTestSheetAsync(printer, test);
        actions.Children.Add(test);

        // A blank name resolves to the Windows default printer's name through a new
        // PrinterSettings, so calibration is saved and loaded under a real spooler name rather
        // than an empty one.
        var spoolerName = string.IsNullOrWhiteSpace(printer.PrinterName)
            ? new System.Drawing.Printing.PrinterSettings().PrinterName
            : printer.PrinterName;

        var calibrate = new Button
        {
            Content = "Move the picture",
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 5, 12, 5),
            IsEnabled = printer.Enabled,
            ToolTip = "Moves the picture on the paper when a strip has a thinner margin on one side. Saved per printer on this PC.",
        };
        calibrate.Click += (_, _) =>
        {
            // The window gets a callback that sends a test sheet with the nudge being tried, so
            // the user can print while adjusting and before saving.
            var w = new CutCalibrationWindow(
                spoolerName, printer.DisplayName, _profile.StripLayout,
                StripPreviewForMargins(),
                nudge => SendTestSheetAsync(printer, nudge))
            { Owner = Window.GetWindow(this) };
            // ShowDialog blocks until the window closes, so Saved is read only after the user is
            // done.
            w.ShowDialog();

            // A saved position changes the line under the buttons, so rebuild.
            if (w.Saved)
                RefreshCurrentCategory();
        };
        actions.Children.Add(calibrate);

        // Remove is offered only with more than one printer, so the last printer cannot be taken
        // off from here.
        if (roster.Printers.Count > 1)
        {
            var remove = new Button
            {
                Content = "Remove",
                Padding = new Thickness(12, 5, 12, 5),
                Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger"),
                ToolTip = "Takes this printer off the booth. Anything pointing at it falls back to the default.",
            };
            remove.Click += (_, _) =>
            {
                // The list names every design and button that prints on this id, so the question
                // can say what will move to the default.
                var uses = ThingsPrintingTo(printer.Id);
                var ask = uses.Count == 0
                    ? $"Remove {printer.DisplayName}?"
                    : $"Remove {printer.DisplayName}?\n\n{string.Join("\n", uses.Select(t => "  • " + t))}\n\nThose will print on the default instead.";
                // No is the default button, and any answer but Yes, closing the box included,
                // leaves the printer in place.
                if (MessageBox.Show(Window.GetWindow(this), ask, "Remove printer",
                                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                    != MessageBoxResult.Yes) return;
                // The entry is removed, then Repair runs on what is left before listeners hear of
                // the change and the page is rebuilt.
                roster.Printers.Remove(printer);
                roster.Repair();
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                SetStatus($"Removed {printer.DisplayName}. Press Save to keep it.");
                RefreshCurrentCategory();
            };
            actions.Children.Add(remove);
        }
        body.Children.Add(actions);

        // How this printer's picture is sitting, when it is worth saying.
        var calibration = PrinterCalibration.Load().For(spoolerName);
        if (!calibration.IsZero)
            body.Children.Add(new TextBlock
            {
                Text = "Picture position: " + calibration.Describe(),
                Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });

        // The on/off switch is shown only for a printer that is not the default among several, so
        // the default cannot be switched off here.
        if (roster.Printers.Count > 1 && !isDefault)
            AddCheckField(body, "Use this printer tonight", printer.Enabled, v => { printer.Enabled = v; RefreshCurrentCategory(); },
                          "Off keeps it set up but unused. Anything pointing at it prints on the default, and its faults are not reported.");

        // A disabled printer's box is drawn at 60% opacity, and the default gets a 2-pixel accent
        // border in place of the plain 1-pixel one.
        var box = new Border
        {
            Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted"),
            BorderBrush = (Brush)ThemeResources.Res(this, isDefault ? "Brush.Accent" : "Brush.Border"),
            BorderThickness = new Thickness(isDefault ? 2 : 1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Opacity = printer.Enabled ? 1.0 : 0.6,
            Child = body,
        };
        return box;
    }

    // ---- The Windows printer this entry sends to -----------------------

    /// <summary>
    /// The picker of installed printers, which names the one to print to.
    /// </summary>
    private void AddPrinterNamePicker(Panel body, BoothPrinter printer)
    {
        // The installed list is read once and used both for the rows and for the missing check.
        var installed = PrinterCatalog.InstalledPrinters();
        AddLabel(body, "Windows printer", "\"(system default)\" follows Windows, which on a booth PC is often a PDF writer. Choose the booth's own printer.");

        var picker = new ComboBox();
        // The empty tag stands for the system default and is what PrinterName holds when this row
        // is chosen.
        picker.Items.Add(new ComboBoxItem { Content = "(system default)", Tag = "" });
        foreach (var name in installed)
            picker.Items.Add(new ComboBoxItem { Content = name, Tag = name });

        // A designation that is not installed here stays as a row, marked as
        // missing, so choosing a different printer is not the only way out.
        var chosen = printer.PrinterName ?? "";
        // The check ignores case, so a stored name that differs from the installed one only in
        // case is not marked missing.
        var missing = chosen.Length > 0 && !installed.Contains(chosen, StringComparer.OrdinalIgnoreCase);
        if (missing)
            picker.Items.Add(new ComboBoxItem { Content = chosen + " (not installed on this PC)", Tag = chosen });

        // The selection is set before SelectionChanged is attached, so building the picker never
        // stores anything. A stored name always has a matching row, because a missing name gets
        // its own, and the fallback is the system default row.
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, chosen, StringComparison.OrdinalIgnoreCase))
            ?? picker.Items.Cast<ComboBoxItem>().First();

        // Choosing a printer also sets the provider to windows, as adding a printer does.
        var onChange = Counted<string>(v => { printer.PrinterName = v; _profile.Print.Provider = "windows"; });
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is ComboBoxItem { Tag: string name })
            {
                onChange(name);
                RefreshCurrentCategory();
            }
        };
        body.Children.Add(picker);

        // With nothing installed the missing-name warning and the size list are skipped, because
        // there is no printer to read sizes from.
        if (installed.Count == 0)
        {
            AddNotice(body, "Warning", "No printers are installed on this PC.",
                      "The booth has nothing to print to. Install the printer's Windows driver, then press Refresh.");
            return;
        }
        if (missing)
            AddNotice(body, "Warning", $"'{chosen}' is not installed on this PC.",
                      "Prints would fall back to the system default, often a PDF writer. Choose an installed printer, or install this one's driver.");

        // The sizes are read here on the UI thread while the page builds, unlike the status line,
        // which is read in the background.
        DescribeStockedMedia(body, chosen);
    }

    /// <summary>
    /// Reads the printer off the dialog's thread, then fills in the status
    /// line under its name and turns its dot to a warning when it needs a look.
    /// </summary>
    private void ReadPrinterInto(BoothPrinter printer, System.Windows.Shapes.Ellipse dot, TextBlock line)
    {
        // The name and layout are taken on the UI thread before the task starts, and the task
        // works only on those.
        var name = printer.PrinterName ?? "";
        var layout = _profile.StripLayout;
        // The task is not awaited; its result reaches the page only through the continuation.
        _ = Task.Run<(bool, string)>(() =>
        {
            var media = PrinterCatalog.MediaFor(name);
            // A printer that reports no paper sizes is flagged for attention, which turns the dot
            // to the warning colour.
            if (media.Count == 0)
                return (true, "Something is wrong with this printer: it did not report its paper sizes.");
            // With a strip in use, the single size nearest the strip's sheet width and height is
            // shown; without one, the first size reported.
            IReadOnlyList<PrintMedia> nearest = layout.Enabled
                ? PrintMediaCatalog.Nearest(media, layout.SheetWidthInches, layout.SheetHeightInches, 1)
                : media.Take(1).ToList();
            return (false, "Ready. Paper: " + string.Join(" · ", nearest.Select(m => m.Describe())) + ".");
        }).ContinueWith(t =>
        {
            // The continuation runs on the scheduler captured from the UI thread's context when
            // ReadPrinterInto is called, so the line and the dot are changed on that thread.
            var (attention, text) = t.Result;
            line.Text = text;
            if (attention)
                dot.Fill = (Brush)ThemeResources.Res(this, "Brush.Warning");
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Lists under the printer picker the paper sizes the printer reports,
    /// nearest to the strip's sheet first when a strip is in use.
    /// </summary>
    private void DescribeStockedMedia(Panel body, string printerName)
    {
        var media = PrinterCatalog.MediaFor(printerName);
        if (media.Count == 0)
        {
            AddHint(body, "This printer did not report its paper sizes, so the strip cannot be checked against it. Prints go out at the driver's default size.");
            return;
        }

        var layout = _profile.StripLayout;
        // At most five sizes are shown, nearest to the strip's sheet first when a strip is in use.
        IReadOnlyList<PrintMedia> shown = layout.Enabled
            ? PrintMediaCatalog.Nearest(media, layout.SheetWidthInches, layout.SheetHeightInches, 5)
            : media.Take(5).ToList();

        // The label gives the total only when some sizes are left out; a printer reporting 8 sizes
        // shows 5 and says "8 in total".
        AddLabel(body, media.Count == shown.Count
            ? "Sizes this printer holds"
            : $"Sizes this printer holds ({media.Count} in total, nearest first)", null);
        body.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", shown.Select(m => m.Describe())),
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        });
    }

    /// <summary>A button that reads the installed printers again, for one added since the page opened.</summary>
    private void AddRefreshPrintersButton(Panel body)
    {
        var refresh = new Button { Content = "Refresh the list", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // The rebuild reads the installed printers again, because each printer picker asks for
        // them afresh every time it is built.
        refresh.Click += (_, _) => RefreshCurrentCategory();
        Place(body, refresh, fullWidth: true);
    }

    /// <summary>
    /// Two ids or Windows names for the same printer, ignoring case. A blank Windows name is the
    /// system default, so two blanks are one printer, as PrinterSet.SwapFor counts them.
    /// </summary>
    private static bool SamePrinter(string? a, string? b) =>
        string.Equals(a?.Trim() ?? "", b?.Trim() ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>A menu of the printers in use for the swap sentence. Picking the one it was built with stores nothing.</summary>
    private ComboBox SwapPrinterPicker(string id, string spokenAs, Action<string> pick)
    {
        // The picker lists only the printers in use; if the stored id is not among them, no row
        // starts selected.
        var combo = new ComboBox { MinWidth = 170, Margin = new Thickness(0, 0, 8, 6), VerticalAlignment = VerticalAlignment.Center };
        // Selected while the items are added, before the handler, so building never calls pick.
        foreach (var printer in _profile.Printers.Active)
            combo.Items.Add(new ComboBoxItem { Content = printer.DisplayName, Tag = printer.Id, IsSelected = SamePrinter(printer.Id, id) });
        System.Windows.Automation.AutomationProperties.SetName(combo, spokenAs);
        var counted = Counted(pick);
        combo.SelectionChanged += (_, _) =>
        {
            // Choosing the printer the picker was built with stores nothing; any other pick goes
            // through the counted callback, and the callers then rebuild.
            if (combo.SelectedItem is not ComboBoxItem { Tag: string chosen } || SamePrinter(chosen, id)) return;
            counted(chosen);
        };
        return combo;
    }

    /// <summary>
    /// How much paper this printer's roll has left, counted on this PC: the size of a full roll,
    /// and the button pressed when a new one goes in.
    /// </summary>
    private void BuildPaperGauge(StackPanel body, BoothPrinter printer)
    {
        var counter = _media ??= MediaCounter.Load();
        var name = printer.PrinterName ?? "";
        // Peek may return null when this name has no count yet, and the checks below treat that
        // the same as an unconfigured roll.
        var roll = counter.Peek(name);
        var grid = AddGrid(body);
        // A size typed but not yet loaded survives a rebuild of the page.
        int size = _pendingRollSize.TryGetValue(name, out var typed) ? typed : roll?.RollSize ?? 0;
        // The field writes only to _pendingRollSize, never to the counter, so a typed size does
        // nothing until New roll loaded is pressed.
        AddIntField(grid, "Prints on a full roll", size, v => _pendingRollSize[name] = v,
            "Kept on this PC. Takes effect when you press New roll loaded.", "prints", ProfileLimits.RollSize, counted: false);
        if (roll is { IsConfigured: true })
        {
            // The bar runs from 0 to 1 and shows the share left, so a fresh roll fills it and a
            // used-up roll empties it.
            var gauge = new ProgressBar { Height = 8, Minimum = 0, Maximum = 1, Value = 1 - roll.FractionUsed, Margin = new Thickness(0, 8, 0, 4) };
            Place(body, gauge, fullWidth: true);
            AddHint(body, roll.Describe());
        }
        else AddHint(body, "No paper count yet, so the booth cannot warn when the roll runs low.");
        var loaded = new Button { Content = "New roll loaded", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        loaded.Click += (_, _) =>
        {
            // The size is chosen in the same order as the field's starting value: the typed size,
            // then the saved roll size, then 0.
            int full = _pendingRollSize.TryGetValue(name, out var t) ? t : roll?.RollSize ?? 0;
            // A size of zero or less is refused, so a roll is never reloaded without a count.
            if (full <= 0) { SetStatus("Type how many prints a full roll makes first."); return; }
            // The count is reloaded under this printer's Windows name, tied to the default
            // printer's name, and saved before the typed size is dropped.
            counter.For(name).Reload(full);
            counter.MirrorDefault(_profile.Printers.Default?.PrinterName);
            counter.SaveQuietly();
            // The typed size is dropped once saved, so the rebuilt field shows the saved roll size
            // instead.
            _pendingRollSize.Remove(name);
            SetStatus($"{printer.DisplayName}: a full roll of {full} prints.");
            RefreshCurrentCategory();
        };
        Place(body, loaded, fullWidth: true);
    }

    /// <summary>Prints one sheet of the default print with stand-in pictures on this printer. Uses real paper.</summary>
    private async Task PrintTestSheetAsync(BoothPrinter printer, Button button)
    {
        // The button stays disabled while the sheet is sent, so a second click cannot start
        // another sheet, and the finally block turns it back on even after a failure.
        button.IsEnabled = false;
        SetStatus($"Printing a test sheet on {printer.DisplayName}…");
        try
        {
            await SendTestSheetAsync(printer, null);
            SetStatus("Sent. Check what comes out and where it is cut.");
        }
        catch (Exception ex) { SetStatus("The test sheet did not print: " + ex.Message); }
        finally { button.IsEnabled = true; }
    }

    /// <summary>
    /// The test sheet itself, through the booth's own printing, with the picture moved by
    /// <paramref name="nudge"/> or, without one, by what is saved for this printer.
    /// </summary>
    private Task SendTestSheetAsync(BoothPrinter printer, PrinterNudge? nudge)
    {
        // A blank name is passed as null, and the sharpening amount comes from the print options,
        // so the test sheet is sharpened like a real print. The layout is passed as a function, so
        // the provider reads the layout as it is when it prints.
        var provider = new WindowsPrintProvider(
            string.IsNullOrWhiteSpace(printer.PrinterName) ? null : printer.PrinterName,
            1, false, _profile.PrintOptions.SharpenAmount,
            () => _profile.StripLayout, path => ProfileLoader.ResolveAsset(_profile, path)) { Nudge = nudge };
        // Every slot gets the stand-in scene; a layout with no slots still gets one picture.
        var photos = Enumerable.Repeat(StandInScene(), Math.Max(1, _profile.StripLayout.Slots.Count)).ToList();
        // The print is given a 60-second limit through this token.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        return provider.PrintAsync(photos, PrintJob.Single, timeout.Token);
    }

    /// <summary>One strip of the default print with its slots grey, for judging where the paper is cut.</summary>
    private byte[] StripPreviewForMargins() =>
        StripPreviewRenderer.RenderStripThumbnail(_profile.StripLayout, path => ProfileLoader.ResolveAsset(_profile, path),
            TextTokens.Sample(_profile, DateTime.Now, null, GalnoRel.App.Studio.PluginGates.JalleDor), 640);

    /// <summary>What prints on a printer by name: the designs and the Print buttons that name it.</summary>
    private List<string> ThingsPrintingTo(string printerId)
    {
        // Each check compares through SamePrinter, so ids match with surrounding spaces trimmed
        // and without regard to case.
        var things = new List<string>();
        if (SamePrinter(_profile.StripLayout.PrinterId, printerId)) things.Add("The default print");
        foreach (var (name, layout) in _profile.StripDesigns)
            if (SamePrinter(layout.PrinterId, printerId)) things.Add($"The design '{name}'");
        // A button is listed once even when several of its Print actions name this printer, since
        // only whether any does is checked.
        foreach (var screen in _profile.Screens)
            foreach (var hotspot in screen.Hotspots)
                if (hotspot.Actions.Any(a => a.Type == ActionType.TriggerPrint && SamePrinter(a.Target, printerId)))
                    things.Add($"The button '{hotspot.Id}' on {ScreenTitle(screen)}");
        return things;
    }
}
