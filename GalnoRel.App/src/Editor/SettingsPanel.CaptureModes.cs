/*
 * Builds the editor tab for one capture mode and the countdown-artwork field, writing every edit
 * straight into the profile's settings objects through setter lambdas. The tab shows a
 * description, an on/off switch, and then either the clip fields or the photo and animation
 * fields, depending on the mode. Then comes a picker for the screen the guest goes to next, and a
 * live chip row showing the steps of the run. The tab builder stores the chip panel, its two
 * notes, the kind and the mode in fields that RedrawSessionRun reads, so they must be set before
 * it draws. Tab and CardIn are small builders for tab headers and section cards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.App.Studio;
using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.Delivery;
using GalnoRel.Payment;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel : UserControl
{
    /// <summary>
    /// Adds every control for one capture kind to body. When the mode is on, it ends by pointing
    /// the shared run-preview fields at this tab and drawing the run once.
    /// </summary>
    private void BuildCaptureModeTab(Panel body, SessionKind kind,
        CaptureModeSettings mode)
    {
        string name = CaptureModes.NameOf(kind);
        // Only the stills kind drives the printed strip. This flag switches field labels and
        // units, and hides the playback and scale-down controls, which only animations use.
        bool strip = kind == SessionKind.Stills;
        body.Children.Add(new TextBlock
        {
            Text = kind switch
            {
                SessionKind.Gif => "Frames that loop. Best as a quick "
                    + "burst after one countdown.",
                SessionKind.Boomerang => "Frames that play forward, then back. "
                    + "A burst of 6 to 10 frames a fifth of a second apart "
                    + "bounces smoothly.",
                SessionKind.Video =>
                    "A short clip with sound, recorded after one countdown. "
                    + "Nothing prints. The guest gets it by text, email or QR "
                    + "code.",
                _ => "Posed shots for the printed strip, with a countdown "
                    + "before each."
            },
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Margin = new Thickness(0, 0, 0, 6)
        });

        AddCheckField(body, "Offer " + name + " on this booth", mode.Enabled,
            v => mode.Enabled = v, null);

        // With the mode off, the method stops here, so no picker or run preview is built. The
        // _sessionRun fields keep whatever a previous build left, and RedrawSessionRun's
        // CategoryPanel check stops it drawing into a panel that is no longer shown.
        if (!mode.Enabled)
        {
            AddHint(body, "Off. Guests cannot pick " + name + ", and a button "
                + "that offers it is flagged before the booth opens.");
            return;
        }

        // Clips get their own field set but still fall through to the next-screen picker and run
        // preview below.
        if (CaptureModes.IsVideo(kind))
        {
            BuildVideoFields(body, mode, name);
        }
        else
        {
            var grid = AddGrid(body);
            AddTextField(grid, "What guests see it called", mode.Label,
                v => mode.Label = v, "Shown on the button that picks it. "
                + "Empty uses \"" + name + "\".");
            // The field is limited by ProfileLimits.PhotosPerSession, and its label and unit read
            // photos for a strip and frames for an animation.
            AddIntField(grid, strip ? "Photos per session" : "Frames",
                mode.FrameCount, v => mode.FrameCount = v,
                strip
                    ? "The strip needs a slot for each. Use Match session "
                      + "under Photo Strip."
                    : "Six to ten frames make a smooth loop. More makes a "
                      + "bigger file.",
                strip ? "photos" : "frames",
                ProfileLimits.PhotosPerSession);
            // The combo hands back its display text. Any text starting with "One" (ordinal) maps
            // to OneCountdownThenBurst and every other text to CountdownEachShot, so the option
            // labels and this test must change together.
            AddComboField(grid, "How the shots are taken",
                ["Count down before every shot", "One countdown, then a burst"],
                mode.CaptureMode == Core.Models.CaptureMode.OneCountdownThenBurst
                    ? "One countdown, then a burst"
                    : "Count down before every shot",
                v => mode.CaptureMode = v.StartsWith("One", StringComparison.Ordinal)
                    ? Core.Models.CaptureMode.OneCountdownThenBurst
                    : Core.Models.CaptureMode.CountdownEachShot,
                "A countdown before every shot gives posed photos. One "
                + "countdown then a burst captures motion, which suits a GIF "
                + "or boomerang.");
            AddSecondsField(grid, "Countdown before the first shot",
                mode.DelayBeforeFirstMs, v => mode.DelayBeforeFirstMs = v,
                "Long enough for a group to arrange itself, around 3 seconds.",
                ProfileLimits.CountdownSeconds);
            // The between-shots countdown is hidden for a burst, but DelayBetweenMs stays on the
            // mode untouched.
            if (mode.CaptureMode != Core.Models.CaptureMode.OneCountdownThenBurst)
            {
                AddSecondsField(grid, "Countdown between shots",
                    mode.DelayBetweenMs, v => mode.DelayBetweenMs = v,
                    "Shorter than the first. People are already posed.",
                    ProfileLimits.CountdownSeconds);
            }

            AddSecondsField(grid, "Show each shot for",
                mode.PreviewDurationMs, v => mode.PreviewDurationMs = v,
                "How long the guest sees each shot. Zero goes straight on. "
                + "Not shown between burst frames.", ProfileLimits.ReviewSeconds);
            AddCheckField(grid, "Flash the screen when the shutter fires",
                mode.FlashOnCapture, v => mode.FlashOnCapture = v,
                "Fills the screen with light as the photo is taken, to light "
                + "the guest's face in a dark room.");
            // The flash length and color only appear while the flash is on.
            if (mode.FlashOnCapture)
            {
                AddSecondsField(grid, "Flash lasts", mode.FlashDurationMs,
                    v => mode.FlashDurationMs = v,
                    "The shutter fires while the screen is lit. A quarter of a "
                    + "second is enough.",
                    new NumberRange(0.03, 3.0, "s"));
                AddColorField(grid, "Flash color", mode.FlashColor,
                    v => mode.FlashColor = v,
                    "White is brightest. A warmer white flatters skin under "
                    + "tungsten light.");
                // The count comes from Math.Max(1, FrameCount). A frame count of 8 reads "8
                // times", and 0 or a negative count still reads "1 times".
                if (mode.CaptureMode == Core.Models.CaptureMode.OneCountdownThenBurst)
                {
                    AddHint(grid, "This is a burst, so the screen flashes once "
                        + "per frame: "
                        + Math.Max(1, mode.FrameCount)
                        + " times in quick succession. Consider leaving it off "
                        + "on a walk-up booth.");
                }
            }

            // Reaching this point with strip false means a non-video animation kind such as a GIF
            // or boomerang, since video took the other branch.
            if (!strip)
            {
                body.Children.Add(new TextBlock
                {
                    Text = "Playback",
                    Style = (Style)ThemeResources.Res(this, "Text.FieldLabel"),
                    Margin = new Thickness(0, 14, 0, 0)
                });
                var playback = AddGrid(body);
                AddSecondsField(playback, "Hold each frame for",
                    mode.FrameDelayMs, v => mode.FrameDelayMs = v,
                    "Around 0.15 s is the usual photo-booth flicker. "
                    + "A boomerang likes 0.09 s.",
                    new NumberRange(0.02, 2.0, "s"));
                AddCheckField(playback, "Send the animation to the guest, "
                    + "not a strip of its frames",
                    mode.DeliverAnimation, v => mode.DeliverAnimation = v,
                    "Off: sends a strip of the first frames instead. The "
                    + "animation is saved beside the photos either way.");
            }

            // The advanced section is only created when it will hold something: the burst gap, the
            // scale-down width, or both. A posed strip gets none.
            bool burst = mode.CaptureMode == Core.Models.CaptureMode.OneCountdownThenBurst;
            if (burst || !strip)
            {
                var extra = AddGrid(AddAdvanced(body));
                if (burst)
                {
                    AddSecondsField(extra, "Gap between burst frames",
                        mode.BurstIntervalMs, v => mode.BurstIntervalMs = v,
                        "A quarter of a second reads as motion. A full second "
                        + "reads as separate poses.",
                        new NumberRange(0.05, 5.0, "s"));
                }

                if (!strip)
                {
                    AddIntField(extra, "Scale frames down to",
                        mode.MaxWidth, v => mode.MaxWidth = v,
                        "A full-size GIF runs to tens of megabytes. "
                        + "600 px is a good balance.",
                        "px wide", ProfileLimits.AnimationWidth);
                }
            }
        }

        // This picker is built for every enabled kind, video included.
        var end = AddGrid(body);
        AddLabel(end, CaptureModes.IsVideo(kind)
            ? "After recording, go to"
            : "After the last shot, go to",
            "Where the guest goes after the last shot. Empty follows the "
            + "capture screen's own next step.");
        var picker = new ComboBox();
        // The first entry's empty Tag stands for following the capture screen's own next step, and
        // it is written back to the mode as "".
        picker.Items.Add(new ComboBoxItem
        {
            Content = "(the capture screen's own next step)", Tag = ""
        });
        foreach (Screen screen in _profile.Screens)
        {
            picker.Items.Add(new ComboBoxItem
            {
                Content = screen.Name + " (" + screen.Id + ")", Tag = screen.Id
            });
        }

        // The selection is matched by ordinal comparison of Tag against AfterCaptureScreenId. A
        // null id, or the id of a screen no longer in the profile, matches nothing, and the combo
        // opens with no selection.
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(
            item => string.Equals(item.Tag as string,
                mode.AfterCaptureScreenId, StringComparison.Ordinal));
        // Writes the chosen Tag back, or "" when the selection is cleared. It then redraws so the
        // last chip names the new screen.
        picker.SelectionChanged += (_, _) =>
        {
            mode.AfterCaptureScreenId = (picker.SelectedItem as ComboBoxItem)
                ?.Tag as string ?? "";
            RedrawSessionRun();
        };
        Place(end, picker, fullWidth: true);

        // The whole sequence, so a designer sees what a guest will
        // experience and why the booth would pause. It changes as the
        // fields above do.
        body.Children.Add(new TextBlock
        {
            Text = "The run, as the guest will live it",
            Style = (Style)ThemeResources.Res(this, "Text.FieldLabel"),
            Margin = new Thickness(0, 16, 0, 0)
        });
        // Fresh preview elements are made on each build and stored in fields, so RedrawSessionRun
        // always draws into the tab built most recently.
        _sessionRun = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        _sessionRunNote = new TextBlock
        {
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        _sessionRunAdvice = new TextBlock
        {
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            Foreground = (Brush)ThemeResources.Res(this, "Brush.WarningText"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        body.Children.Add(_sessionRun);
        body.Children.Add(_sessionRunNote);
        body.Children.Add(_sessionRunAdvice);
        // Kind and mode must be stored before the first RedrawSessionRun, which reads them instead
        // of taking parameters.
        _sessionRunKind = kind;
        _sessionRunMode = mode;
        RedrawSessionRun();
    }

    // A clip has no frame count and no burst and no playback: it is one
    // length, at one size and rate, with sound or not. Offering the frame
    // controls here would promise settings that do nothing.
    private void BuildVideoFields(Panel body, CaptureModeSettings mode, string name)
    {
        // Adds the clip fields. Each change calls RedrawSessionRun because the countdown, length,
        // size, rate and sound all feed the run preview and its total.
        var grid = AddGrid(body);
        AddTextField(grid, "What guests see it called", mode.Label,
            v => mode.Label = v, "Shown on the button that picks it. "
            + "Empty uses \"" + name + "\".");
        AddSecondsField(grid, "Countdown before recording",
            mode.DelayBeforeFirstMs, v =>
            {
                mode.DelayBeforeFirstMs = v;
                RedrawSessionRun();
            }, "Long enough for a group to get ready, around 3 seconds.",
            ProfileLimits.CountdownSeconds);
        // Clip length is a whole number of seconds, limited by ProfileLimits.ClipSeconds.
        AddIntField(grid, "Clip length", mode.ClipSeconds,
            v =>
            {
                mode.ClipSeconds = v;
                RedrawSessionRun();
            }, "10 to 15 seconds suits a message or a dance. Longer clips "
            + "take longer to send.",
            "seconds", ProfileLimits.ClipSeconds);
        AddCheckField(grid, "Record sound", mode.RecordSound,
            v =>
            {
                mode.RecordSound = v;
                RedrawSessionRun();
            }, "From the PC's microphone, including a webcam's built-in mic. "
            + "With no microphone the clip is silent.");
        // Preset picture widths with their labels. The stored width is the value written back; the
        // label is only what the combo shows.
        var sizes = new (int Width, string Label)[]
        {
            (640, "640 wide (smallest)"), (960, "960 wide"),
            (1280, "720p (recommended)"), (1920, "1080p (largest)")
        };
        // A width that no preset matches is appended as a custom entry, so the combo can show it
        // and the First lookup below cannot throw. For example, 800 adds (800, "800 wide
        // (custom)").
        if (!sizes.Any(o => o.Width == mode.VideoWidth))
        {
            sizes = sizes.Append((mode.VideoWidth, $"{mode.VideoWidth} wide (custom)")).ToArray();
        }
        (int Width, string Label) resolution = sizes.First(o => o.Width == mode.VideoWidth);
        AddComboField(grid, "Picture size", sizes.Select(o => o.Label).ToArray(),
            resolution.Label, v =>
            {
                // Maps the chosen label back to its width. The labels stay distinct because a
                // custom entry is only added for a width no preset has.
                mode.VideoWidth = sizes.First(o => o.Label == v).Width;
                RedrawSessionRun();
            }, "Never bigger than the camera's live view. 720p is about "
            + "3 MB for 10 seconds. 1080p is twice that and works the PC harder.");
        // Frame rates follow the same pattern as sizes. For example, a stored 25 adds "25
        // (custom)" so it stays selectable.
        var rates = new (int Fps, string Label)[] { (15, "15 (lightest)"), (24, "24 (recommended)"), (30, "30 (smoothest)") };
        if (!rates.Any(o => o.Fps == mode.VideoFps))
        {
            rates = rates.Append((mode.VideoFps, $"{mode.VideoFps} (custom)")).ToArray();
        }
        (int Fps, string Label) rate = rates.First(o => o.Fps == mode.VideoFps);
        AddComboField(grid, "Frames a second", rates.Select(o => o.Label).ToArray(),
            rate.Label, v =>
            {
                mode.VideoFps = rates.First(o => o.Label == v).Fps;
                RedrawSessionRun();
            }, "A tethered camera may send fewer frames than this. The clip "
            + "still plays at the right speed.");
        AddHint(body, "The clip gets the booth's framing, color correction and "
            + "the guest's filter. AI looks are not applied to video. Video "
            + "sessions never print, so send them to a screen with a text, "
            + "email or QR button.");
    }

    // The run, drawn from what is in the fields. One chip per step in the
    // order a guest meets it, joined by a small arrow, so a designer sees
    // at a glance that a countdown caused a pause rather than guessing at
    // it from a percentage.
    private void RedrawSessionRun()
    {
        // Returns the second word of a step's text split on spaces, or "" when there is one word
        // or none. A text such as "Photo 2 of 4" gives "2".
        static string PhotoNumber(string text)
        {
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 1)
            {
                return "";
            }
            return parts[1];
        }

        // Nothing to draw until a tab build has set all four fields.
        if (_sessionRun is null || _sessionRunMode is null
            || _sessionRunNote is null || _sessionRunAdvice is null)
        {
            return;
        }
        // If the stored chip panel has left CategoryPanel, its tab was replaced, so drawing would
        // only touch controls no one sees.
        if (!_sessionRun.IsDescendantOf(CategoryPanel))
        {
            return;
        }

        CaptureModeSettings mode = _sessionRunMode;
        SessionKind kind = _sessionRunKind;
        // CaptureSequence turns the mode, kind and session settings into the ordered steps. This
        // method only chooses how each step looks.
        IReadOnlyList<CaptureStep> steps = CaptureSequence.Describe(
            mode, kind, _profile.Session);

        // The row is rebuilt from scratch on every call rather than updated in place.
        _sessionRun.Children.Clear();
        bool first = true;
        foreach (CaptureStep step in steps)
        {
            // Arrows sit only between chips: before every chip but the first.
            if (!first)
            {
                _sessionRun.Children.Add(new TextBlock
                {
                    Text = "›",
                    Foreground = (Brush)ThemeResources.Res(this, "Brush.TextMuted"),
                    FontSize = 16,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 6, 6)
                });
            }
            first = false;

            string caption;
            string subtitle;
            string style;
            string ink;
            switch (step.Kind)
            {
                // Milliseconds are shown as seconds with at most one decimal. 3000 shows "3 s" and
                // 1500 shows "1.5 s".
                case "countdown":
                    (caption, subtitle, style, ink) =
                        ($"{step.Milliseconds / 1000.0:0.#} s", "countdown", "Badge",
                            "Brush.TextSecondary");
                    break;
                case "photo":
                    (caption, subtitle, style, ink) =
                        ("📷 " + PhotoNumber(step.Text), "shot", "Badge.Accent",
                            "Brush.AccentHover");
                    break;
                // The burst chip takes its count from the mode's FrameCount, with a floor of 1,
                // rather than from the step.
                case "burst":
                    (caption, subtitle, style, ink) =
                        ("📷📷 " + Math.Max(1, mode.FrameCount),
                            "burst", "Badge.Accent", "Brush.AccentHover");
                    break;
                case "review":
                    (caption, subtitle, style, ink) =
                        ($"{step.Milliseconds / 1000.0:0.#} s", "shows", "Badge",
                            "Brush.TextSecondary");
                    break;
                case "record":
                    (caption, subtitle, style, ink) =
                        ($"● {step.Milliseconds / 1000.0:0.#} s", "recording", "Badge.Accent",
                            "Brush.AccentHover");
                    break;
                // Any step kind not named above, including an unknown one, is drawn as the
                // next-screen chip, showing the chosen screen's name or "Next".
                default:
                    (caption, subtitle, style, ink) =
                        ((!string.IsNullOrWhiteSpace(mode.AfterCaptureScreenId))
                            ? ScreenNameOf(mode.AfterCaptureScreenId!)
                            : "Next", "next screen", "Badge.Success",
                            "Brush.Success");
                    break;
            }

            // The chip's tooltip carries the step's full text, which the short caption leaves out.
            var chip = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 6),
                ToolTip = step.Text
            };
            chip.Children.Add(new Border
            {
                Style = (Style)ThemeResources.Res(this, style),
                Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = caption,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12.5,
                    Foreground = ThemeResources.Ink(this, ink)
                }
            });
            chip.Children.Add(new TextBlock
            {
                Text = subtitle,
                Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                Margin = new Thickness(0, 2, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            _sessionRun.Children.Add(chip);
        }

        // The total is rounded to whole seconds with Math.Round's default midpoint-to-even rule.
        // 7400 ms shows 7, and 6500 ms shows 6.
        double seconds = Math.Round(CaptureSequence.TotalMilliseconds(mode, kind,
            _profile.Session) / 1000.0);
        _sessionRunNote.Text = CaptureModes.IsVideo(kind)
            ? $"About {seconds} s from the countdown to the end of the clip."
            : $"About {seconds} s from the first countdown to the last shot, "
                + "not counting camera time.";

        // A disabled strip layout passes 0 slots, so Advice is given no strip to check the frame
        // count against.
        int stripSlots = _profile.StripLayout.Enabled
            ? _profile.StripLayout.RequiredPhotoCount : 0;
        string? advice = CaptureSequence.Advice(mode, kind, stripSlots);
        // A null advice clears the text and collapses the line, so it takes no space.
        _sessionRunAdvice.Text = advice is null ? "" : "⚠  " + advice;
        _sessionRunAdvice.Visibility = advice is null
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Falls back to the raw id when no screen has it, so a deleted screen still shows something in
    /// the final chip.
    /// </summary>
    private string ScreenNameOf(string id)
        => _profile.Screens.FirstOrDefault(sc => sc.Id == id)?.Name ?? id;

    /// <summary>
    /// Builds a tab header. The title is primary when selected, secondary when on and muted when
    /// off. The detail line turns to the warning color when the mode is off.
    /// </summary>
    private FrameworkElement Tab(string title, string detail, bool selected,
        bool on, Action pick)
    {
        var face = new StackPanel();
        face.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = (Brush)ThemeResources.Res(this,
                selected ? "Brush.TextPrimary"
                : on ? "Brush.TextSecondary" : "Brush.TextMuted")
        });
        face.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 11,
            Foreground = (Brush)ThemeResources.Res(this, on ? "Brush.TextMuted" : "Brush.WarningText"),
            Margin = new Thickness(0, 1, 0, 0)
        });
        // The tab has no bottom border and is moved down one pixel. The selected tab takes the
        // background and border brushes, while the others stay transparent.
        var tab = new Border
        {
            Child = face,
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(0, 0, 2, 0),
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            Background = selected ? (Brush)ThemeResources.Res(this, "Brush.Background") : Brushes.Transparent,
            BorderBrush = selected ? (Brush)ThemeResources.Res(this, "Brush.Border") : Brushes.Transparent,
            BorderThickness = new Thickness(1, 1, 1, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            RenderTransform = new TranslateTransform(0, 1)
        };
        // The hover tint is wired only on unselected tabs, so the selected tab keeps its
        // background.
        if (!selected)
        {
            tab.MouseEnter += (_, _) => tab.Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted");
            tab.MouseLeave += (_, _) => tab.Background = Brushes.Transparent;
        }
        return FlatButton.Wrap(tab, pick, title);
    }

    /// <summary>
    /// Puts a card in the given grid column and returns its inner stack for the caller to fill. A
    /// null or empty subtitle adds no subtitle line.
    /// </summary>
    private StackPanel CardIn(Grid parent, int column, string title,
        string? subtitle = null)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            Style = (Style)ThemeResources.Res(this, "Text.SectionHeader")
        });
        if (!string.IsNullOrEmpty(subtitle))
        {
            stack.Children.Add(new TextBlock
            {
                Text = subtitle,
                Style = (Style)ThemeResources.Res(this, "Text.SectionSubtitle")
            });
        }

        var card = new Border { Style = (Style)ThemeResources.Res(this, "Card"), Child = stack };
        Grid.SetColumn(card, column);
        parent.Children.Add(card);
        return stack;
    }

    // A GIF shown in place of the numbers. It is copied into the profile's
    // assets folder once chosen, so it moves with the profile.
    private void BuildCountdownArtworkField(Panel body, SessionSettings s)
    {
        AddLabel(body, "Picture instead of the numbers",
            "A still or animated GIF drawn in place of the numbers. A GIF "
            + "restarts at each shot's countdown. At the moment of the shot, "
            + "the \"When the shot is taken\" words show instead.");
        var file = new TextBlock
        {
            Text = s.HasCountdownImage ? s.CountdownImage : "None. The booth "
                   + "counts in numbers.",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
            Margin = new Thickness(0, 4, 0, 0)
        };
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var pick = new Button { Content = "Choose a picture...", Padding = new Thickness(10, 4, 10, 4) };
        pick.Click += (_, _) =>
        {
            // A null result means nothing was picked, and the handler leaves the settings alone.
            string? picked = MediaPicker.Pick(Window.GetWindow(this), _profile,
                _profileDirectory, "Choose countdown artwork",
                "Pictures and GIFs|*.gif;*.png;*.jpg;*.jpeg;*.webp|Animated GIF|*.gif|Still pictures|*.png;*.jpg;*.jpeg;*.webp|All files|*.*");
            if (picked is null) return;
            try
            {
                // The stored path is whatever CopyInto returns for the copy in the profile's
                // assets folder. The refresh rebuilds this field, so the file name and the
                // back-to-numbers button appear.
                s.CountdownImage = ProfileAssets.CopyInto(_profileDirectory, "assets", picked);
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                RefreshCurrentCategory();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this),
                    "Could not copy that picture into the profile: " + ex.Message,
                    "Countdown picture");
            }
        };
        buttons.Children.Add(pick);
        if (s.HasCountdownImage)
        {
            var clear = new Button
            {
                Content = "Back to numbers",
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(8, 0, 0, 0)
            };
            clear.Click += (_, _) =>
            {
                // Setting the path to "" and refreshing rebuilds the field without the clear
                // button and the picture options.
                s.CountdownImage = "";
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                RefreshCurrentCategory();
            };
            buttons.Children.Add(clear);
        }

        Place(body, buttons, fullWidth: true);
        Place(body, file, fullWidth: true);
        // With no picture chosen, only the buttons and the "None" line are shown. The height and
        // overlay fields are skipped.
        if (!s.HasCountdownImage) return;

        bool missing;
        try
        {
            // A path that cannot be resolved counts as missing, the same as a file that is gone.
            missing = !File.Exists(ProfileLoader.ResolveAsset(_profile, s.CountdownImage));
        }
        catch (Exception)
        {
            missing = true;
        }

        if (missing)
        {
            Place(body, new TextBlock
            {
                Text = "That file is no longer in the profile, so the booth "
                       + "counts in numbers. Choose it again.",
                Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger"),
                TextWrapping = TextWrapping.Wrap
            }, fullWidth: true);
        }

        // Each entered height is passed through SafeCountdownImageHeight before it is stored.
        AddIntField(body, "Picture height", s.CountdownImageHeight,
            v => s.CountdownImageHeight = SessionSettings.SafeCountdownImageHeight(v),
            "Height on the booth's screen. The width follows the picture's shape.",
            "px", ProfileLimits.CountdownImageHeight);
        AddCheckField(body, "Draw the numbers over it",
            s.CountdownNumbersOverImage,
            v => s.CountdownNumbersOverImage = v,
            "On when the picture is a frame or backdrop. Off when the artwork "
            + "has its own numbers.");
    }
}
