/*
 * Builds the settings cards for sound devices, live device status, cloud storage and collapsible
 * advanced sections. StatusCard is the shared builder. DeviceCard, AddCloudStatusCard and the
 * pending placeholder all produce their Border through it, choosing a headline, numbered steps, an
 * optional tutorial link and at most one action button. Device cards start as a pending card
 * inside a ContentControl on CategoryPanel, which LoadDeviceCard later fills. Combo callbacks
 * write straight into the live _profile settings objects. Whether advanced sections start open
 * depends on ShowAdvanced at build time, so RevealAdvanced sets that flag before it rebuilds the
 * category.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using GalnoRel.App.Studio;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel
{
    /// <summary>One device-status entry: the button's words, whether it is the continue action, and what it does.</summary>
    private sealed record StatusAction(string Label, bool Primary, System.Action<Button> Click);

    /// <summary>Raised when every advanced section is opened.</summary>
    public event EventHandler? AdvancedNeeded;

    // -------------------------------------------------------------------------
    // Sound: microphone for Record audio, speaker for Play a sound.
    // -------------------------------------------------------------------------
    private void BuildSound()
    {
        // The extra sentence appears only when the JalleDor gate is on, because only then does
        // session recording have its own microphone setting.
        var card = AddCard("Microphone and speaker",
            "What the Record audio and Play a sound steps use." +
            (PluginGates.JalleDor ? " Session recording has its own microphone under JalleDor Features." : ""));

        // The list always starts with the default entry, so a count of 1 below means the PC
        // reported no microphone at all.
        var grid = AddGrid(card);
        var audio = _profile.Audio;
        var microphones = new List<string> { DefaultMicrophoneChoice };
        microphones.AddRange(Microphones.Names());
        // A saved microphone missing from the current list is shown as the default, but the stored
        // name is not changed until the operator picks something. For example, a saved "USB Mic"
        // that is unplugged shows as the default while audio.Microphone still holds "USB Mic".
        var microphoneChoice = string.IsNullOrWhiteSpace(audio.Microphone) || !microphones.Contains(audio.Microphone)
            ? DefaultMicrophoneChoice
            : audio.Microphone;
        // The default entry is stored as an empty string, which is also what the selection logic
        // above reads as the default.
        AddComboField(grid, "Microphone", microphones.ToArray(), microphoneChoice,
            v => audio.Microphone = v == DefaultMicrophoneChoice ? "" : v,
            "A chosen microphone that is unplugged falls back to the default.");

        var speakers = new List<string> { DefaultSpeakerChoice };
        // Same pattern as the microphone list: the default entry first, then whatever speakers
        // this PC reports right now.
        speakers.AddRange(GalnoRel.Printing.Audio.Speakers.Names());
        var speakerChoice = string.IsNullOrWhiteSpace(audio.Speaker) || !speakers.Contains(audio.Speaker)
            ? DefaultSpeakerChoice
            : audio.Speaker;
        AddComboField(grid, "Speaker", speakers.ToArray(), speakerChoice,
            v => audio.Speaker = v == DefaultSpeakerChoice ? "" : v,
            "A chosen speaker that is unplugged falls back to the default.");
        // Only the default entry is present, so no real device was listed.
        if (microphones.Count == 1)
        {
            AddHint(grid, "This PC reports no microphone. Record audio steps will record nothing.");
        }
        if (speakers.Count == 1)
        {
            AddHint(grid, "This PC reports no speaker. Play a sound steps will play nothing.");
        }

        var test = new Button
        {
            Content = "Test: record 3 seconds, then play it back",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var result = new TextBlock
        {
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // The handler captures the same AudioSettings object the combos write to, so the test uses
        // whatever devices are selected at the moment of the click, even if they have not been
        // saved.
        test.Click += async (_, _) => await TestSoundAsync(audio, test, result);
        card.Children.Add(test);
        card.Children.Add(result);

        AddHint(card, "Sounds play with the Play a sound step on a button or screen. Recordings are saved as " +
                      "audio.wav with the session's photos and come with the event download.");
    }

    private async Task TestSoundAsync(AudioSettings audio, Button button, TextBlock result)
    {
        // Guards against a second run starting while the first is still recording or playing,
        // since both runs would share the same temp file.
        if (_soundTestRunning)
        {
            return;
        }
        _soundTestRunning = true;
        button.IsEnabled = false;
        // A fixed name in the temp folder, so each test overwrites the previous recording instead
        // of leaving files behind.
        var path = Path.Combine(Path.GetTempPath(), "GalnoRel-sound-test.wav");
        GalnoRel.Printing.Audio.WaveOutPlayer? player = null;
        try
        {
            result.Text = "Recording 3 seconds. Say something...";
            var recorder = new GalnoRel.Printing.Audio.WavRecorder();
            // Recording finishes before playback starts, so the file is complete when the player
            // opens it.
            await recorder.RecordAsync(new GalnoRel.Core.Abstractions.AudioRecordingRequest(path, audio.Microphone, 3));
            result.Text = "Playing it back...";
            // The speaker is passed as a function, so it is read when playback happens rather than
            // when the player is created.
            player = new GalnoRel.Printing.Audio.WaveOutPlayer(() => audio.Speaker);
            player.Play(path);
            // Waits slightly longer than the 3-second clip so playback can finish before the
            // player is disposed in the finally block.
            await Task.Delay(TimeSpan.FromSeconds(3.5));
            result.Text = "Done. If you heard yourself, both devices work.";
        }
        catch (Exception ex)
        {
            // Any failure in recording or playback ends up here. The message is shown in place of
            // the progress text, and the finally block still restores the button.
            result.Text = "That did not work: " + ex.Message;
        }
        finally
        {
            // The player is null if recording failed, so only a player that was actually created
            // gets disposed.
            player?.Dispose();
            button.IsEnabled = true;
            _soundTestRunning = false;
        }
    }

    /// <summary>
    /// Cables, drivers and ports do not survive moving machines, so nothing here may be assumed
    /// from the saved settings: every reading is taken on this PC, right now, on a worker thread.
    /// Each card opens on "Checking..." and is filled in when its own probe returns.
    /// </summary>
    private void AddDeviceStatusCard(string device)
    {
        // The placeholder is added at its final position in the panel now, so the finished card
        // replaces it in place instead of being appended at the end.
        var slot = new ContentControl
        {
            Content = StatusCard(StatusKind.Pending, "Checking the " + device.ToLowerInvariant(), "", Array.Empty<string>())
        };
        CategoryPanel.Children.Add(slot);

        // The reading is taken off the UI thread and lands only on the page it was asked for.
        LoadDeviceCard(device, slot);
    }

    /// <summary>Turns one device reading into its card, with the step the operator can take next.</summary>
    private Border DeviceCard(string device, ConnectionReading reading)
    {
        // Everything after this depends on the reduced kind, not the raw state. The device string
        // picks one of three branches: "Camera", "Printer", or anything else, which is treated as
        // the payment reader.
        var kind = StatusPill.KindOf(reading.State);
        var navigate = SettingLinks.NavigatorFor(this);
        // Navigation may be unavailable. Then the null-conditional call does nothing, and the
        // button stays visible but inert.
        var openTesting = new StatusAction("Open Testing", false, _ => navigate?.Invoke("Testing", null!));

        if (device == "Camera")
        {
            switch (kind)
            {
                case StatusKind.Ok:
                    return StatusCard(kind, "Camera connected", reading.Detail, Array.Empty<string>(), null,
                        new StatusAction("Take a test photo", false, _ => navigate?.Invoke("Hardware check", null!)));
                case StatusKind.Test:
                    return StatusCard(kind, "Test mode: stand-in camera", reading.Detail,
                        new[]
                        {
                            "The booth draws a test card instead of taking photos. This page still opens the real camera.",
                            "Turn off \"Use a stand-in camera\" under Testing before an event."
                        },
                        TestModeTutorial, openTesting);
                default:
                    // The tutorial link is offered only when the camera provider matches this one
                    // string, ignoring case. Other providers get the steps without a tutorial.
                    var canon = _profile.Camera.Provider.Equals("canonedsdk", StringComparison.OrdinalIgnoreCase);
                    return StatusCard(kind, "Camera not found", reading.Detail,
                        new[]
                        {
                            "Turn the camera on and plug its USB cable into this PC.",
                            "Set it to take photos, not playback or Wi-Fi mode.",
                            "Check \"Camera type\" below matches it."
                        },
                        canon ? CanonTutorial : null,
                        new StatusAction("Check again", true, _ => RefreshCurrentCategory()));
            }
        }

        if (device == "Printer")
        {
            var printer = _profile.Printers.Default;
            // With no default printer there is nothing to test, so the card has no action.
            // Otherwise the test button is the primary action whenever the printer is not reported
            // ready.
            var printTest = printer is null
                ? null
                : new StatusAction("Print a test strip", kind != StatusKind.Ok,
                    async button => await PrintTestSheetAsync(printer, button));
            switch (kind)
            {
                case StatusKind.Ok:
                    return StatusCard(kind, "Printer ready", reading.Detail, Array.Empty<string>(), null, printTest);
                case StatusKind.Test:
                    return StatusCard(kind, "Test mode: stand-in printer", reading.Detail,
                        new[]
                        {
                            "Nothing prints on paper while the stand-in is on.",
                            "Turn off \"Use a stand-in printer\" under Testing before an event."
                        },
                        TestModeTutorial, openTesting);
                case StatusKind.Attention:
                    return StatusCard(kind, "Printer needs paper or ribbon", reading.Detail,
                        new[]
                        {
                            "Load a new roll of paper and ribbon.",
                            "Close every door and cover.",
                            "Print a test strip to check."
                        },
                        null, printTest);
                default:
                    return StatusCard(kind, "Printer not ready", reading.Detail,
                        new[]
                        {
                            "Switch the printer on and check its USB cable.",
                            "Check Windows lists it under Settings, Printers & scanners.",
                            "Choose it in the printer list below."
                        },
                        null, new StatusAction("Check again", true, _ => RefreshCurrentCategory()));
            }
        }

        // The provider string decides both the retry label and which failure card is shown below.
        var stripe = _profile.Payment.Provider.Equals("Stripe QR", StringComparison.OrdinalIgnoreCase);
        var retry = new StatusAction(stripe ? "Check again" : "Find reader", true, _ => RefreshCurrentCategory());
        switch (kind)
        {
            // A ready reader needs no steps and no action, so its card shows only the badge,
            // headline and detail.
            case StatusKind.Ok:
                return StatusCard(kind, stripe ? "Stripe QR ready" : "Card reader found", reading.Detail,
                    Array.Empty<string>(), null, null);
            case StatusKind.Test:
                return StatusCard(kind, "Test mode: no money is taken", reading.Detail,
                    new[]
                    {
                        "The stand-in reader approves every session without a card.",
                        "Turn off \"Use a stand-in card reader\" under Testing before an event."
                    },
                    TestModeTutorial, openTesting);
            // An Off reading is shown as Attention rather than Off. Because StatusCard highlights
            // only Test and Off, this card gets no coloured edge.
            case StatusKind.Off:
                return StatusCard(StatusKind.Attention, "Stand-in reader: no money is taken", reading.Detail,
                    new[] { "Choose your terminal under \"Reader\" below." },
                    PaymentTutorial, null);
            default:
                return stripe
                    ? StatusCard(kind, "Stripe QR cannot take payments", reading.Detail,
                        new[]
                        {
                            "Paste a restricted key under \"Stripe restricted key\" below.",
                            "Press \"Test the key\"."
                        },
                        null, retry)
                    : StatusCard(kind, "Card reader not found", reading.Detail,
                        new[]
                        {
                            "Plug the bridge's USB cable into this PC.",
                            "Check the card reader has power and its screen is on.",
                            "Pick the bridge under \"Serial port\" below."
                        },
                        PaymentTutorial, retry);
        }
    }

    /// <summary>
    /// Shows whether cloud storage is off, connected, or still waiting for its keys.
    /// </summary>
    private void AddCloudStatusCard()
    {
        var cloud = _profile.Cloud;
        // Takes the first Cloud-category issue the operator has not acknowledged. Acknowledged
        // issues are skipped, so they no longer block the connected state.
        var openIssue = PluginGates.Issues(_profile)
            .FirstOrDefault(i => i.Category.Equals("Cloud", StringComparison.OrdinalIgnoreCase)
                                 && !_profile.AcknowledgedIssues.Contains(i.Key));
        // Three outcomes. A disabled cloud shows Off. An enabled cloud with a connection and no
        // open issue shows Ok. Anything else shows Attention, including a working connection that
        // still has an unacknowledged issue. In that last case the issue headline replaces the
        // default detail text.
        var card = !cloud.Enabled
            ? StatusCard(StatusKind.Off, "Cloud storage is off",
                "Photo links work only on the booth's Wi-Fi while the booth is on.", Array.Empty<string>(),
                tutorial: CloudTutorial)
            : cloud.HasConnection && openIssue is null
                ? StatusCard(StatusKind.Ok, "Cloud storage connected",
                    "Bucket " + (HideSecrets ? "hidden" : cloud.Bucket), Array.Empty<string>())
                : StatusCard(StatusKind.Attention, "Cloud storage not connected",
                    openIssue?.Headline ?? "Photos stay on the booth until the keys are in.",
                    new[]
                    {
                        "Fill in the keys under \"Cloudflare R2 storage\" below.",
                        "Press \"Test connection\"."
                    },
                    tutorial: CloudTutorial);
        CategoryPanel.Children.Add(card);
    }

    /// <summary>
    /// The card everything above is built from: a status mark, a headline with its plain-words
    /// state, the detail from the last real look at the device, and what to do next. The detail
    /// line is omitted when it is empty.
    /// </summary>
    private Border StatusCard(StatusKind kind, string headline, string detail, string[] steps, string? tutorial = null,
        StatusAction? action = null)
    {
        var grid = new Grid();
        // The fixed 64-pixel column holds the 48-pixel badge with room to spare. The star column
        // takes the rest of the width for the text.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var badge = StatusPill.Badge(kind, size: 48);
        badge.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(badge);

        var body = new StackPanel();
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        var title = new WrapPanel();
        title.Children.Add(new TextBlock
        {
            Text = headline,
            Style = (Style)ThemeResources.Res(this, "Text.SectionHeader"),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        title.Children.Add(StatusPill.Pill(kind));
        body.Children.Add(title);

        // An empty detail adds nothing, so cards built with "" (such as the pending card) carry no
        // blank line.
        if (detail.Length > 0)
        {
            body.Children.Add(new TextBlock
            {
                Text = detail,
                Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        var navigate = SettingLinks.NavigatorFor(this);
        // Steps are numbered from 1. The first row gets a larger top gap to separate the list from
        // the headline block.
        for (var i = 0; i < steps.Length; i++)
        {
            var row = new DockPanel { Margin = new Thickness(0, i == 0 ? 10 : 4, 0, 0) };
            var number = new TextBlock { Text = $"{i + 1}.", FontWeight = FontWeights.SemiBold, Width = 20, VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(number, Dock.Left);
            row.Children.Add(number);
            // Step text goes through SettingLinks.Fill with the page navigator, so a step can
            // carry its own link to another settings page.
            row.Children.Add(SettingLinks.Fill(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 }, steps[i], navigate));
            body.Children.Add(row);
        }

        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        if (tutorial is not null)
        {
            var open = new Button
            {
                Content = "Open tutorial",
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = tutorial
            };
            open.Click += (_, _) =>
            {
                // Opening the tutorial uses the shell, so the default handler opens the address. A
                // failure is reported in the status line instead of being thrown from the click
                // handler.
                try
                {
                    Process.Start(new ProcessStartInfo(tutorial) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    SetStatus("Could not open the browser: " + ex.Message);
                }
            };
            buttons.Children.Add(open);
        }
        if (action is not null)
        {
            var press = new Button
            {
                Content = action.Label,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0)
            };
            if (action.Primary)
            {
                press.Style = (Style)ThemeResources.Res(this, "Button.Primary");
            }
            // The button itself is passed to the action, so an action such as the test print can
            // work with the button that was pressed.
            press.Click += (_, _) => action.Click(press);
            buttons.Children.Add(press);
        }
        // The button row is added only when it holds a tutorial link or an action, so cards
        // without either have no empty gap at the bottom.
        if (buttons.Children.Count > 0)
        {
            body.Children.Add(buttons);
        }

        var edge = StatusPill.Colors(kind).Edge;
        var highlighted = kind is StatusKind.Test or StatusKind.Off;
        var card = new Border { Style = (Style)ThemeResources.Res(this, "Card"), Child = grid };
        if (highlighted)
        {
            card.BorderBrush = edge;
            card.BorderThickness = new Thickness(1.5);
        }
        return card;
    }

    /// <summary>
    /// Settings that are almost never changed are collapsed behind a link so the rows the
    /// operator actually uses stay readable. The returned panel carries the marker tag and is
    /// hidden while collapsed.
    /// </summary>
    private StackPanel AddAdvanced(Panel card)
    {
        // The tag marks this panel as advanced; InHiddenAdvanced finds advanced rows by looking
        // for it among an element's ancestors.
        var rows = new StackPanel { Tag = AdvancedTag };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        header.Children.Add(new TextBlock
        {
            Text = "Advanced",
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        header.Children.Add(new Border
        {
            Style = (Style)ThemeResources.Res(this, "Badge.Neutral"),
            Child = new TextBlock { Text = "Most booths leave these alone", Style = (Style)ThemeResources.Res(this, "Text.Badge"), Foreground = (Brush)ThemeResources.Res(this, "Brush.NeutralText") }
        });
        var section = new StackPanel { Children = { header, rows } };
        Place(card, section, true);

        // When advanced settings are already shown, the section stays visible and no reveal link
        // is created.
        if (ShowAdvanced)
        {
            return rows;
        }
        section.Visibility = Visibility.Collapsed;

        var run = new Run();
        var link = new Hyperlink(run);
        var reveal = new TextBlock(link) { Margin = new Thickness(0, 12, 0, 0), FontSize = 12.5 };
        // The link opens this one section and then hides itself. Other collapsed sections on the
        // page stay closed.
        link.Click += (_, _) =>
        {
            section.Visibility = Visibility.Visible;
            reveal.Visibility = Visibility.Collapsed;
        };

        // The rows the link reveals are created as the page is built, after this point. Count
        // them when something is actually collapsed, so the wording is right.
        reveal.Loaded += (_, _) =>
        {
            // Counts check boxes and field labels as settings, with a floor of 1 so the link never
            // reads "Show 0". For example, two field labels and one check box give "Show 3
            // advanced settings". Because the text is set on Loaded, it is recounted whenever the
            // link is loaded again.
            var hidden = Math.Max(1, Descendants(rows).Count(d => d is CheckBox
                || (d is TextBlock t && t.Style == (Style)ThemeResources.Res(this, "Text.FieldLabel"))));
            run.Text = hidden == 1 ? "Show 1 advanced setting" : $"Show {hidden} advanced settings";
        };
        Place(card, reveal, true);
        return rows;
    }

    /// <summary>True while a row is hidden solely because its advanced section is collapsed.</summary>
    private bool InHiddenAdvanced(DependencyObject element)
    {
        // With ShowAdvanced on, no advanced section is collapsed, so nothing can be hidden by one.
        if (ShowAdvanced)
        {
            return false;
        }
        var inAdvanced = Ancestors(element).OfType<FrameworkElement>().Any(a => a.Tag == AdvancedTag);
        // Both conditions come from the ancestor chain: at least one ancestor carries the advanced
        // tag, and at least one ancestor is not Visible.
        return inAdvanced && Ancestors(element).OfType<UIElement>().Any(a => a.Visibility != Visibility.Visible);
    }

    /// <summary>
    /// Opens every advanced section and rebuilds the category.
    /// </summary>
    private void RevealAdvanced()
    {
        // Subscribers are notified before the flag changes and before the page is rebuilt.
        AdvancedNeeded?.Invoke(this, EventArgs.Empty);
        // The flag must be set before the rebuild, because AddAdvanced reads it to decide whether
        // to collapse each section.
        ShowAdvanced = true;
        RefreshCurrentCategory();
        // Forces layout right away, so the rebuilt rows have sizes and positions before this
        // method returns.
        CategoryPanel.UpdateLayout();
    }
}
