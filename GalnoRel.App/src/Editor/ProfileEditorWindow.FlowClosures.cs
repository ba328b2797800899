/*
 * Holds the state and event handlers behind the profile editor's flow panel, where each small
 * class keeps a screen, the window and its own controls. Most handlers write the picked value into
 * the screen or action model and then call MarkEdited. FlowBody rebuilds the whole panel from the
 * screen. StepCard and PaymentOutcomes open and close by toggling a key in the window's _flowOpen:
 * the action object for a step card, and the string "payment" for the payment section. WaysOut
 * supplies pairs of summary text and target name, plus sheet builders, for each way of leaving a
 * screen. SkipSheet redraws itself after a skip rule is added or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using GalnoRel.App.Design;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    private sealed partial class ua
    {
        /// <summary>
        /// Stores the selected tag as the action's Target and marks the profile edited. When a
        /// screen is selected, it then redraws that screen's canvas, whether or not a QR region was
        /// added below.
        /// </summary>
        internal void OnTargetChanged(object sender, SelectionChangedEventArgs e)
        {
            elj.action.Target = ProfileEditorWindow.SelectedTag(combo);
            elj.ekh.MarkEdited();
            GalnoRel.Core.Models.Screen selectedScreen = elj.ekh._selectedScreen;
            if (selectedScreen != null)
            {
                // The comparison ignores case, so "qr" also counts. A screen that already has a
                // QrRegion keeps it. Without a region it gets the default one, which is a second
                // edit and is marked again.
                if (string.Equals(elj.action.Target, "Qr", StringComparison.OrdinalIgnoreCase) && selectedScreen.QrRegion == null)
                {
                    selectedScreen.QrRegion = ScreenElements.DefaultRegionFor(ScreenElementKind.Qr);
                    elj.ekh.MarkEdited();
                    elj.ekh.StatusText.Text = "A QR code box is on the screen. Drag it to where guests scan it.";
                }
                elj.ekh.RenderCanvasForScreen(selectedScreen);
            }
        }

        /// <summary>
        /// Only a selected ComboBoxItem whose Tag is a DeliveryContent counts. A null selection,
        /// another tag type or the value already in Send leaves the action alone and marks nothing
        /// edited.
        /// </summary>
        internal void OnSendChanged(object sender, SelectionChangedEventArgs e)
        {
            object obj = (what.SelectedItem as ComboBoxItem)?.Tag;
            if (obj is DeliveryContent deliveryContent && deliveryContent != elj.action.Send)
            {
                elj.action.Send = deliveryContent;
                elj.ekh.MarkEdited();
            }
        }
    }

    /// <summary>
    /// Holds one channel name so Matches can be passed as a predicate over ProviderConfig entries.
    /// </summary>
    private sealed class ProviderFilter
    {
        public string channel;

        internal bool Matches(ProviderConfig c)
        {
            // The match ignores case. A null channel matches only a config whose Provider is also
            // null, because string.Equals treats two nulls as equal.
            return string.Equals(c.Provider, channel, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Keeps two route combos for one paying screen. Each handler copies its combo's selected tag
    /// into the matching screen id and marks the edit through step.ekh.
    /// </summary>
    private sealed class PaymentRoutePickers
    {
        public Screen paying;

        public System.Windows.Controls.ComboBox approved;

        public System.Windows.Controls.ComboBox declined;

        public tr step;

        internal void OnApprovedChanged(object sender, SelectionChangedEventArgs e)
        {
            paying.OnPaymentApprovedScreenId = ProfileEditorWindow.SelectedTag(approved);
            step.ekh.MarkEdited();
        }

        internal void OnDeclinedChanged(object sender, SelectionChangedEventArgs e)
        {
            paying.OnPaymentDeclinedScreenId = ProfileEditorWindow.SelectedTag(declined);
            step.ekh.MarkEdited();
        }
    }

    private sealed class FlowBody
    {
        public ProfileEditorWindow window;

        public System.Windows.Controls.StackPanel body;

        public Screen screen;

        /// <summary>
        /// Loops over a ToList copy so that a callback may add to or remove from _flowRefresh
        /// during the loop without breaking the enumeration.
        /// </summary>
        internal void RefreshAll()
        {
            foreach (Action action in window._flowRefresh.ToList())
            {
                action();
            }
        }

        /// <summary>
        /// Rebuilds the screen's flow from scratch in a fixed order: steps, then payment outcomes
        /// if needed, then keybinds, then ways out. BuildFlowSteps and BuildKeybinds both receive
        /// Rebuild itself as their callback, so they can ask for a full redraw.
        /// </summary>
        internal void Rebuild()
        {
            body.Children.Clear();
            // Cleared together with the children, so RefreshAll afterwards runs only entries added
            // from this point on.
            window._flowRefresh.Clear();
            window.BuildFlowSteps(screen, body, delegate
            {
                Rebuild();
            });
            // The payment outcome section is added only when at least one on-enter action is a
            // RequestPayment.
            if (screen.OnEnterActions.Any((BoothAction a) => a.Type == ActionType.RequestPayment))
            {
                body.Children.Add(window.BuildPaymentOutcomes(screen));
            }
            body.Children.Add(window.BuildKeybinds(screen, new System.Action(Rebuild)));
            body.Children.Add(window.BuildWaysOut(screen));
        }
    }

    /// <summary>
    /// State for one collapsible card over a single action in list. Its open state is keyed in
    /// _flowOpen by the action object itself.
    /// </summary>
    private sealed class StepCard
    {
        public TextBlock name;

        public BoothAction action;

        public TextBlock detail;

        public ProfileEditorWindow window;

        public Screen screen;

        public Border chip;

        public TextBlock chipText;

        public TextBlock chevron;

        public Border card;

        public List<BoothAction> list;

        public System.Windows.Controls.Button header;

        public Border sheet;

        public int index;

        public System.Action rebuild;

        public int lo;

        public int hi;

        public StackPanel stack;

        internal void Refresh()
        {
            name.Text = ActionCatalog.NameOf(action.Type);
            // Detail text is empty while no profile is loaded.
            detail.Text = ((window._profile == null) ? "" : ActionSummary.Detail(action, window._profile, screen));
            // The condition chip, its short text and its tooltip all depend on action.When and are
            // cleared together when there is no rule.
            chip.Visibility = ((action.When == null) ? Visibility.Collapsed : Visibility.Visible);
            chipText.Text = ((action.When == null) ? "" : ("only if: " + RuleText.Short(action.When, window._profile)));
            chip.ToolTip = ((action.When == null) ? null : ("Only if " + RuleText.Describe(action.When, window._profile)));
            bool isOpen = window._flowOpen.Contains(action);
            chevron.Text = (isOpen ? "\ue70e" : "\ue70d");
            card.BorderBrush = (isOpen ? FlowLineOpen : FlowLine);
            // The card's position is looked up again in list rather than taken from index. A step
            // that PretendRuns reports as not running is drawn at 0.45 opacity.
            bool flag = window.PretendRuns(list, list.IndexOf(action));
            card.Opacity = (flag ? 1.0 : 0.45);
            // The "runs" or "skipped" help text is set only while _pretendOn is true. Otherwise it
            // is an empty string.
            AutomationProperties.SetHelpText(header, window._pretendOn ? (flag ? "runs" : "skipped") : "");
            AutomationProperties.SetName(header, name.Text + ": " + detail.Text);
            AutomationProperties.SetItemStatus(header, isOpen ? "open" : "closed");
        }

        /// <summary>
        /// Builds the editor sheet lazily, the first time the card opens while no sheet exists.
        /// After that the same sheet is only shown or hidden, so it is built at most once per card,
        /// using the index, lo and hi held at that time. Refresh then updates the header.
        /// </summary>
        internal void Sync()
        {
            bool isOpen = window._flowOpen.Contains(action);
            if (isOpen && sheet == null)
            {
                sheet = ProfileEditorWindow.InCard(window.BuildActionEditorBody(action, list, index, rebuild, lo, hi));
                stack.Children.Add(sheet);
            }
            if (sheet != null)
            {
                sheet.Visibility = (isOpen ? Visibility.Visible : Visibility.Collapsed);
            }
            Refresh();
        }

        internal void OnHeaderClick(object sender, RoutedEventArgs e)
        {
            // Remove returns false when the action was not open, and the action is then added.
            // Each click therefore flips the card between open and closed.
            if (!window._flowOpen.Remove(action))
            {
                window._flowOpen.Add(action);
            }
            Sync();
        }
    }

    /// <summary>
    /// The approved and declined tuples hold a row element, its button (Item2) and the button's
    /// route text (Item3). Refresh keeps these texts and the buttons' accessible names in step with
    /// the screen ids.
    /// </summary>
    private sealed class PaymentOutcomes
    {
        public Screen screen;

        public System.Windows.Controls.ComboBox approvedCombo;

        public ProfileEditorWindow window;

        public System.Windows.Controls.ComboBox declinedCombo;

        public System.ValueTuple<FrameworkElement, System.Windows.Controls.Button, TextBlock> approved;

        public System.ValueTuple<FrameworkElement, System.Windows.Controls.Button, TextBlock> declined;

        public Border sheet;

        internal void OnApprovedChanged(object sender, SelectionChangedEventArgs e)
        {
            screen.OnPaymentApprovedScreenId = ProfileEditorWindow.SelectedTag(approvedCombo);
            window.MarkEdited();
        }

        internal void OnDeclinedChanged(object sender, SelectionChangedEventArgs e)
        {
            screen.OnPaymentDeclinedScreenId = ProfileEditorWindow.SelectedTag(declinedCombo);
            window.MarkEdited();
        }

        internal void Refresh()
        {
            // An unset approved route reads "stays here" and an unset declined route reads "back
            // to the start". RouteName receives these as its fallback text.
            approved.Item3.Text = window.RouteName(screen.OnPaymentApprovedScreenId, "Not set: stays here");
            declined.Item3.Text = window.RouteName(screen.OnPaymentDeclinedScreenId, "Not set: back to the start");
            // The section's open state uses the string key "payment" in the same _flowOpen
            // collection that holds action objects for step cards.
            sheet.Visibility = (window._flowOpen.Contains("payment") ? Visibility.Visible : Visibility.Collapsed);
            AutomationProperties.SetName(approved.Item2, "Approved: " + approved.Item3.Text);
            AutomationProperties.SetName(declined.Item2, "Declined: " + declined.Item3.Text);
        }

        internal void OnHeaderClick(object sender, RoutedEventArgs e)
        {
            // Same toggle as the step cards: removing the key closes the section, and adding it
            // opens it.
            if (!window._flowOpen.Remove("payment"))
            {
                window._flowOpen.Add("payment");
            }
            Refresh();
        }
    }

    /// <summary>
    /// Each *Summary method returns the "when" text and a target name, or null when there is no
    /// target. sessionDefault is the session-wide idle return in seconds, and zero or less means it
    /// is off.
    /// </summary>
    private sealed class WaysOut
    {
        public Screen screen;

        public ProfileEditorWindow window;

        public int sessionDefault;

        internal System.ValueTuple<string, string> AutoAdvanceSummary()
        {
            string autoAdvanceScreenId = screen.AutoAdvanceScreenId;
            // A null or empty target means auto-advance is off, whatever delay is stored.
            if (autoAdvanceScreenId == null || autoAdvanceScreenId.Length <= 0)
            {
                return new System.ValueTuple<string, string>("Off: waits for a tap or a step above", null);
            }
            int valueOrDefault = screen.AutoAdvanceDelayMs.GetValueOrDefault();
            // A null, zero or negative delay reads "Straight away". For example, 1500 ms gives
            // "After 1.5 s" and 2000 ms gives "After 2 s", because the 0.## format drops trailing
            // zeros.
            string item = ((valueOrDefault > 0) ? $"After {(double)valueOrDefault / 1000.0:0.##} s" : "Straight away");
            // RouteName is given the raw id as its fallback text.
            return new System.ValueTuple<string, string>(item, window.RouteName(autoAdvanceScreenId, autoAdvanceScreenId));
        }

        internal void BuildAutoAdvanceSheet(StackPanel sheet)
        {
            sheet.Children.Add(ProfileEditorWindow.Note("Goes to the screen below after the wait. Leave the screen empty to wait for a tap."));
            sheet.Children.Add(ProfileEditorWindow.Label("Go to"));
            System.Windows.Controls.ComboBox autoCombo = window.ScreenPickerCombo(screen.AutoAdvanceScreenId, screen.Id);
            autoCombo.SelectionChanged += delegate
            {
                screen.AutoAdvanceScreenId = ProfileEditorWindow.SelectedTag(autoCombo);
                window.MarkEdited();
            };
            sheet.Children.Add(autoCombo);
            sheet.Children.Add(ProfileEditorWindow.Label("After (milliseconds)"));
            System.Windows.Controls.TextBox delayBox = new System.Windows.Controls.TextBox
            {
                Text = screen.AutoAdvanceDelayMs?.ToString() ?? ""
            };
            AutomationProperties.SetName(delayBox, "Move on after milliseconds");
            delayBox.TextChanged += delegate
            {
                // Any text that is not a whole number, including an empty box, stores null.
                // Negative numbers parse and are stored as typed, and the summary then shows them
                // as "Straight away".
                screen.AutoAdvanceDelayMs = ((!int.TryParse(delayBox.Text, out var value)) ? ((int?)null) : new int?(value));
                window.MarkEdited();
            };
            sheet.Children.Add(delayBox);
            // The route override notice is added only when BuildRouteOverrideNotice returns an
            // element.
            FrameworkElement frameworkElement = window.BuildRouteOverrideNotice(screen);
            if (frameworkElement != null)
            {
                sheet.Children.Add(frameworkElement);
            }
        }

        internal System.ValueTuple<string, string> TimeoutSummary()
        {
            int? idleTimeoutSeconds = screen.IdleTimeoutSeconds;
            // A positive per-screen timeout, with a profile loaded, is resolved through
            // ScreenTimeout.For. If that returns null, the method falls through to the session
            // default checks below.
            if (idleTimeoutSeconds.HasValue && idleTimeoutSeconds.GetValueOrDefault() > 0 && window._profile != null)
            {
                ScreenTimeout screenTimeout = ScreenTimeout.For(window._profile, screen, false);
                if (screenTimeout != null)
                {
                    return new System.ValueTuple<string, string>($"After {screenTimeout.Seconds} s with no tap", window.RouteName(screenTimeout.ScreenId, screenTimeout.ScreenId));
                }
            }
            // The start screen, or a session default of zero or less, reads as off. With no
            // profile loaded the start-screen test fails unless the screen id is null. Otherwise,
            // a sessionDefault of 60 gives "Session default: after 60 s", leading to the start.
            if (sessionDefault <= 0 || string.Equals(screen.Id, window._profile?.StartScreenId, StringComparison.Ordinal))
            {
                return new System.ValueTuple<string, string>("Off: waits until somebody taps", null);
            }
            return new System.ValueTuple<string, string>($"Session default: after {sessionDefault} s", "The start");
        }

        internal void BuildTimeoutSheet(StackPanel sheet)
        {
            // The note's second sentence depends on whether the session default is on.
            sheet.Children.Add(ProfileEditorWindow.Note("Goes to the screen below when nobody taps for this long. " + ((sessionDefault > 0) ? $"Left empty, it returns to the start after {sessionDefault} s, the Session default." : "Left empty, it waits for a tap, because \"Return to the start after\" under Session is off.")));
            if (screen.OnEnterActions.Any((BoothAction a) => a.Type == ActionType.RequestPayment))
            {
                sheet.Children.Add(ProfileEditorWindow.Note($"While asking for a card it waits at least {45} s, so the reader is never stopped mid-sale."));
            }
            sheet.Children.Add(ProfileEditorWindow.Label("After (seconds)"));
            System.Windows.Controls.TextBox idleBox = new System.Windows.Controls.TextBox
            {
                Text = screen.IdleTimeoutSeconds?.ToString() ?? ""
            };
            AutomationProperties.SetName(idleBox, "Timeout seconds");
            idleBox.TextChanged += delegate
            {
                // Empty, non-numeric, zero or negative input stores null. Larger values are capped
                // at ProfileLimits.InactivitySeconds.Max, so input above the cap is stored as the
                // cap.
                screen.IdleTimeoutSeconds = ((!int.TryParse(idleBox.Text, out var value) || value <= 0) ? ((int?)null) : new int?(Math.Min(value, (int)ProfileLimits.InactivitySeconds.Max)));
                window.MarkEdited();
            };
            sheet.Children.Add(idleBox);
            sheet.Children.Add(ProfileEditorWindow.Label("Go to"));
            System.Windows.Controls.ComboBox idleCombo = window.ScreenPickerCombo(screen.IdleTimeoutScreenId, screen.Id);
            // Only the first picker entry is relabelled, and only if it is a ComboBoxItem.
            if (idleCombo.Items[0] is ComboBoxItem comboBoxItem)
            {
                comboBoxItem.Content = "The start screen";
            }
            idleCombo.SelectionChanged += delegate
            {
                screen.IdleTimeoutScreenId = ProfileEditorWindow.SelectedTag(idleCombo);
                window.MarkEdited();
            };
            sheet.Children.Add(idleCombo);
        }

        internal System.ValueTuple<string, string> SkipSummary()
        {
            Rule skipWhen = screen.SkipWhen;
            // Only a rule with at least one check counts. A SkipWhen rule with no checks still
            // reads "Never: always shows".
            if (skipWhen is { Checks.Count: > 0 })
            {
                // The start screen reports "Never" even when it has a skip rule.
                if (string.Equals(screen.Id, window._profile?.StartScreenId, StringComparison.Ordinal))
                {
                    return new System.ValueTuple<string, string>("Never: the start screen always shows", null);
                }
                string value = "When " + RuleText.Describe(skipWhen, window._profile);
                // The target comes from ScreenGraph.RuleSkipTargetOf. When that returns null, the
                // summary says the skip has nowhere to go.
                string text = ScreenGraph.RuleSkipTargetOf(screen);
                if (text == null)
                {
                    return new System.ValueTuple<string, string>(value + ", but it has nowhere to go", null);
                }
                return new System.ValueTuple<string, string>(value, window.RouteName(text, text));
            }
            return new System.ValueTuple<string, string>("Never: always shows", null);
        }

        internal void BuildSkipSheet(StackPanel sheet)
        {
            // Hands the panel and this WaysOut to a SkipSheet, which keeps both so it can rebuild
            // the panel after the rule changes.
            SkipSheet skipSheet = new SkipSheet();
            skipSheet.waysOut = this;
            skipSheet.sheet = sheet;
            skipSheet.Build();
        }

        internal System.ValueTuple<string, string> DigitalSummary()
        {
            string digitalScreenId = screen.DigitalScreenId;
            // A null or empty id reports the screen as shown unchanged.
            if (digitalScreenId == null || digitalScreenId.Length <= 0)
            {
                return new System.ValueTuple<string, string>("Not set: shows this screen", null);
            }
            return new System.ValueTuple<string, string>("Swaps to", window.RouteName(digitalScreenId, digitalScreenId));
        }

        internal void BuildDigitalSheet(StackPanel sheet)
        {
            sheet.Children.Add(ProfileEditorWindow.Note("Swaps to this screen whenever the session is digital-only, so a booth that cannot print never says \"Printing your photo\"."));
            sheet.Children.Add(ProfileEditorWindow.Label("Show instead when nothing is being printed"));
            System.Windows.Controls.ComboBox digitalCombo = window.ScreenPickerCombo(screen.DigitalScreenId, screen.Id);
            digitalCombo.SelectionChanged += delegate
            {
                screen.DigitalScreenId = ProfileEditorWindow.SelectedTag(digitalCombo);
                window.MarkEdited();
            };
            sheet.Children.Add(digitalCombo);
        }

        internal System.ValueTuple<string, string> PaymentSummary()
        {
            // Looks only at the two route ids, not at the screen's actions. With neither set it
            // reports "not used", and with either set it reports the routes as set but unused.
            if (screen.OnPaymentApprovedScreenId == null && screen.OnPaymentDeclinedScreenId == null)
            {
                return new System.ValueTuple<string, string>("Not used: this screen asks for no payment", null);
            }
            return new System.ValueTuple<string, string>("Set, but nothing here asks for payment", null);
        }

        internal void BuildPaymentSheet(StackPanel sheet)
        {
            sheet.Children.Add(ProfileEditorWindow.Note("Only used when this screen asks for payment in its steps."));
            sheet.Children.Add(ProfileEditorWindow.Label("If it is approved, go to"));
            System.Windows.Controls.ComboBox approvedCombo = window.ScreenPickerCombo(screen.OnPaymentApprovedScreenId, screen.Id);
            // These handlers write the same two screen ids as PaymentOutcomes and
            // PaymentRoutePickers.
            approvedCombo.SelectionChanged += delegate
            {
                screen.OnPaymentApprovedScreenId = ProfileEditorWindow.SelectedTag(approvedCombo);
                window.MarkEdited();
            };
            sheet.Children.Add(approvedCombo);
            sheet.Children.Add(ProfileEditorWindow.Label("If it is declined, go to"));
            System.Windows.Controls.ComboBox declinedCombo = window.ScreenPickerCombo(screen.OnPaymentDeclinedScreenId, screen.Id);
            declinedCombo.SelectionChanged += delegate
            {
                screen.OnPaymentDeclinedScreenId = ProfileEditorWindow.SelectedTag(declinedCombo);
                window.MarkEdited();
            };
            sheet.Children.Add(declinedCombo);
        }
    }

    private sealed class SkipSheet
    {
        public StackPanel sheet;

        public WaysOut waysOut;

        internal void Build()
        {
            // Clearing first lets Build run again after a rule is added or removed, replacing the
            // panel's content instead of adding to it.
            sheet.Children.Clear();
            sheet.Children.Add(ProfileEditorWindow.Note("Skips this screen while the rule is true, like a free happy hour skipping the payment screen from 5 to 7 pm. It goes where the screen leads, or where you choose below. A payment screen goes where an approval would. The start screen is never skipped."));
            Rule skipWhen = waysOut.screen.SkipWhen;
            // Without a rule, the panel shows only the note and a link to add one, then returns.
            if (skipWhen == null)
            {
                Hyperlink hyperlink = new Hyperlink(new Run("Skip this screen when…"));
                hyperlink.Click += OnAddSkipRule;
                sheet.Children.Add(new TextBlock(hyperlink)
                {
                    FontSize = 12.0,
                    Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
                });
                return;
            }
            sheet.Children.Add(new Border
            {
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
                Child = waysOut.window.BuildRuleEditor(skipWhen, true, delegate
                {
                    RemoveSkipRule();
                })
            });
            sheet.Children.Add(ProfileEditorWindow.Label("Go to instead"));
            System.Windows.Controls.ComboBox skipCombo = waysOut.window.ScreenPickerCombo(waysOut.screen.SkipToScreenId, waysOut.screen.Id);
            // The first picker entry is relabelled "Where it would lead" when it is a
            // ComboBoxItem.
            if (skipCombo.Items[0] is ComboBoxItem comboBoxItem)
            {
                comboBoxItem.Content = "Where it would lead";
            }
            AutomationProperties.SetName(skipCombo, "Skip to");
            skipCombo.SelectionChanged += delegate
            {
                waysOut.screen.SkipToScreenId = ProfileEditorWindow.SelectedTag(skipCombo);
                waysOut.window.MarkEdited();
            };
            sheet.Children.Add(skipCombo);

            Hyperlink hyperlink2 = new Hyperlink(new Run("Remove the skip rule"));
            hyperlink2.Click += delegate
            {
                RemoveSkipRule();
            };
            sheet.Children.Add(new TextBlock(hyperlink2)
            {
                FontSize = 12.0,
                Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
            });
        }

        internal void OnAddSkipRule(object sender, RoutedEventArgs e)
        {
            // The new rule has a single DateTime Between check from "17:00" to "19:00", the
            // happy-hour example from the note. After marking the edit, Build redraws the panel in
            // its with-rule form.
            waysOut.screen.SkipWhen = new Rule
            {
                Checks =
                {
                    new RuleCheck
                    {
                        Subject = CheckSubject.DateTime,
                        Op = CheckOp.Between,
                        Value = "17:00",
                        Value2 = "19:00"
                    }
                }
            };
            waysOut.window.MarkEdited();
            Build();
        }

        /// <summary>
        /// Clears SkipToScreenId together with SkipWhen, so no skip target is left behind without a
        /// rule, and then redraws the panel in its no-rule form.
        /// </summary>
        internal void RemoveSkipRule()
        {
            waysOut.screen.SkipWhen = null;
            waysOut.screen.SkipToScreenId = null;
            waysOut.window.MarkEdited();
            Build();
        }

        internal void OnRemoveSkipRule(object sender, RoutedEventArgs e)
        {
            RemoveSkipRule();
        }
    }

    private sealed partial class uu
    {
        /// <summary>
        /// Has the same (text, target) tuple shape that the WaysOut summary methods return.
        /// </summary>
        public Func<System.ValueTuple<string, string>> summary;

        public TextBlock whenText;

        public TextBlock targetText;

        public StackPanel target;

        public TextBlock titleText;

        public ProfileEditorWindow window;

        public string key;

        public TextBlock chevron;

        public Border sheet;

        public StackPanel sheetBody;

        /// <summary>
        /// Takes a StackPanel, matching the signature of the WaysOut Build*Sheet methods.
        /// </summary>
        public System.Action<StackPanel> buildSheet;

        public StackPanel row;

        public System.Windows.Controls.Button header;

        public string title;
    }
}
