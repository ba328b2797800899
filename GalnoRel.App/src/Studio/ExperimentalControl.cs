/*
 * Builds a panel with two cards, each holding a checkbox that turns one experimental feature on or
 * off for this PC, plus a hint line that describes the box's current state. Clicking a box loads
 * the stored ExperimentalSettings again, changes that one flag and saves. If the save throws, the
 * box is flipped back and a message box is shown. Otherwise the hint text is rewritten. The
 * constructor never sets IsChecked or the hint texts, so Refresh has to be called before the panel
 * shows real state.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using GalnoRel.Core.CustomCode;

namespace GalnoRel.App.Studio
{
    /// <summary>
    /// The desk's experimental panel: a row of switches for features still being tried out. Each
    /// one stays off until it is switched on here, on this PC, so a booth built the old way is
    /// unchanged.
    /// </summary>
    public sealed class ExperimentalControl : UserControl
    {
        private readonly CheckBox _customCode;
        private readonly TextBlock _note;
        private readonly CheckBox _iosBuilder;
        private readonly TextBlock _iosNote;

        public ExperimentalControl()
        {
            _customCode = new CheckBox
            {
                Content = "Custom Code screens",
                FontWeight = FontWeights.SemiBold,
            };
            // Click is raised by user toggles, not when code sets IsChecked. So Refresh and the
            // rollback after a failed save can set the box without starting another save.
            _customCode.Click += (_, _) => Save();
            // The left margin of 26 indents the note under the checkbox label. The note stays
            // empty until Refresh or a successful save fills it.
            _note = new TextBlock { Margin = new Thickness(26, 6, 0, 0) };
            _note.SetResourceReference(StyleProperty, "Text.Hint");

            var badge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(10, 4, 10, 4),
            };
            badge.SetResourceReference(StyleProperty, "Badge.Warning");
            var badgeText = Styled(new TextBlock { Text = "EXPERIMENTAL" }, "Text.Badge");
            // This is a local resource reference, so it overrides any foreground the Text.Badge
            // style sets and still follows changes to the Brush.WarningText resource.
            badgeText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.WarningText");
            badge.Child = badgeText;

            var cardBody = new Border
            {
                Child = new StackPanel
                {
                    Children =
                    {
                        badge,
                        Styled(new TextBlock { Text = "Experimental features" }, "Text.SectionHeader"),
                        Styled(new TextBlock
                        {
                            Text = "Features still being tried out. Each one stays off until it is " +
                                   "switched on here, on this PC. They don't travel with a profile.",
                        }, "Text.SectionSubtitle"),
                        _customCode,
                        Styled(new TextBlock
                        {
                            Text = "A screen that shows a web page you made, by hand or with " +
                                   "ChatGPT or Claude. The page can run the camera, the countdown, " +
                                   "photo review, payment, texting and printing, using this booth's " +
                                   "own designs and filters. Add one with New screen > Custom Code.",
                            Margin = new Thickness(26, 2, 0, 0),
                        }, "Text.Hint"),
                        _note,
                    },
                },
            };
            cardBody.SetResourceReference(StyleProperty, "Card");

            _iosBuilder = new CheckBox
            {
                Content = "iOS Builder",
                FontWeight = FontWeights.SemiBold,
            };
            _iosBuilder.Click += (_, _) => SaveIosBuilder();
            _iosNote = new TextBlock { Margin = new Thickness(26, 6, 0, 0) };
            _iosNote.SetResourceReference(StyleProperty, "Text.Hint");

            var iosBody = new Border
            {
                Margin = new Thickness(0, 16, 0, 0),
                Child = new StackPanel
                {
                    Children =
                    {
                        Styled(new TextBlock { Text = "Booths for iPad and iPhone" }, "Text.SectionHeader"),
                        Styled(new TextBlock
                        {
                            Text = "Design a booth here and run it on an iPad or iPhone with the Vertex " +
                                   "Photo Booth app. Free to design and demo.",
                        }, "Text.SectionSubtitle"),
                        _iosBuilder,
                        Styled(new TextBlock
                        {
                            Text = "Adds an iOS booths tab to the profiles screen. iOS profiles are kept " +
                                   "apart from Windows ones, and Studio drops the pages for hardware, " +
                                   "which is picked on the device. Publishing to a device comes with the app.",
                            Margin = new Thickness(26, 2, 0, 0),
                        }, "Text.Hint"),
                        _iosNote,
                    },
                },
            };
            iosBody.SetResourceReference(StyleProperty, "Card");

            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new StackPanel
                {
                    MaxWidth = 760,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children = { cardBody, iosBody },
                },
            };
        }

        public void Refresh()
        {
            // Settings are loaded again on each call rather than kept in a field, so the box shows
            // what is stored when the panel is refreshed.
            _customCode.IsChecked = ExperimentalSettings.Load().CustomCode;
            ShowNote();
            // The iOS box reads PluginGates.IosBuilder, not ExperimentalSettings. The box shows
            // whatever the gate reports, even if that differs from the stored flag.
            _iosBuilder.IsChecked = PluginGates.IosBuilder;
            ShowIosNote();
        }

        private void SaveIosBuilder()
        {
            // Loading fresh before changing the single flag means other stored flags, such as
            // CustomCode, are saved back as they are, not from an older copy.
            var settings = ExperimentalSettings.Load();
            settings.IosBuilder = _iosBuilder.IsChecked == true;
            try
            {
                settings.Save();
            }
            catch (Exception ex)
            {
                // settings.IosBuilder holds the value the click asked for, so negating it restores
                // the earlier state. For example, clicking on sets it true, Save throws, and the
                // box goes back to unchecked. The note is not touched, so it still matches the
                // restored box.
                _iosBuilder.IsChecked = !settings.IosBuilder;
                MessageBox.Show(Window.GetWindow(this), "The switch couldn't be saved: " + ex.Message, "iOS Builder");
                return;
            }

            ShowIosNote();
        }

        /// <summary>
        /// The text comes from the checkbox, not from stored settings, so it must run only after
        /// IsChecked has its final value.
        /// </summary>
        private void ShowIosNote() =>
            _iosNote.Text = _iosBuilder.IsChecked == true
                ? "On. The profiles screen shows an iOS booths tab next time it opens."
                : "Off. iOS profiles stay on this PC, hidden until it is switched on again.";

        private void Save()
        {
            // As with the iOS switch, a fresh load keeps the other stored flags unchanged when
            // only CustomCode is written.
            var settings = ExperimentalSettings.Load();
            settings.CustomCode = _customCode.IsChecked == true;
            try
            {
                settings.Save();
            }
            catch (Exception ex)
            {
                // This restores the box to its state before the click. Setting it from code raises
                // no Click, so Save does not run again.
                _customCode.IsChecked = !settings.CustomCode;
                MessageBox.Show(Window.GetWindow(this), "The switch couldn't be saved: " + ex.Message,
                    "Experimental");
                return;
            }

            ShowNote();
        }

        private void ShowNote() =>
            _note.Text = _customCode.IsChecked == true
                ? "On. A booth opened from now on shows Custom Code screens. One already running keeps " +
                  "the setting it opened with."
                : "Off. The booth walks past Custom Code screens as if they were hidden.";

        /// <summary>
        /// The style is attached by resource reference rather than looked up once, so a later
        /// change to that resource restyles the element. The same element is returned so calls can
        /// sit inline in the collection initializers above.
        /// </summary>
        private static T Styled<T>(T element, string style) where T : FrameworkElement
        {
            element.SetResourceReference(StyleProperty, style);
            // Only TextBlocks get wrapping, which keeps long hints inside the 760 maximum width.
            // Other element types get the style alone.
            if (element is TextBlock text)
                text.TextWrapping = TextWrapping.Wrap;
            return element;
        }
    }
}
