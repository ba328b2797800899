/*
 * Shows and edits the kiosk exit button on the screen canvas, and builds the Flow panel that lays
 * out a screen's actions in the order they run. The exit button has three views: a draggable box
 * in _boxes, a properties card and a layer row. Each edits _profile.Security.ShowExitButton,
 * screen.HideExitButton or screen.ExitButtonRegion, then calls MarkEdited, RenderCanvasForScreen
 * and SelectExitButton in that order, so the canvas and panel are rebuilt from the stored values.
 * The Flow panel has a header and a body of step groups split around the per-photo loop. Its Fill
 * rebuilds the body and resets _flowRefresh, which the step rows fill again and edits use to
 * refresh their summaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GalnoRel.App.Kiosk;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    /// <summary>
    /// Holds a screen id and a tab index; OpenOnFlowTab sets the index to 1 for the Flow tab.
    /// </summary>
    private (string Screen, int Tab) _panelTab;
    private System.Windows.ResourceDictionary? _flowStyles;
    private bool _pretendOn;
    private SessionKind _pretendKind;
    private bool _pretendPaid;
    private Profile? _profile;
    private string? _profileDirectory;
    private Screen? _selectedScreen;
    private Hotspot? _selectedHotspot;
    private bool _isDrawing;
    private Point _drawStart;
    private System.Windows.Shapes.Rectangle? _draftRect;
    private EditableBox? _selectedBox;
    private readonly SideColumns _sideColumns;
    private Profile? _undoSnapshot;
    private bool _undoAwaitingRemoval;
    private DispatcherTimer? _autoSaveTimerField;
    private bool _autoSaveStopped;
    private bool _screensListRefreshQueued;
    private bool _zoomedByHand;
    private bool _restoringPreferences;
    private AnimatedGifPlayer? _countdownPreviewGif;
    private const double MinimumDragPixels = 18;
    private bool _dragPassedThreshold;
    private int _gesturesUnderway;
    private bool _gestureEdited;
    private Panel? _cardHost;
    private const string LayerDragFormat = "GalnoRel.LayerKey";
    private Action? _pendingPropertiesRebuild;
    private UIElement? _pendingPropertiesPanelFirstChild;
    private bool _propertiesRebuildQueued;

    /// <summary>
    /// Loaded on first use and cached, so every flow card merges the same dictionary instance
    /// instead of parsing the XAML again.
    /// </summary>
    private ResourceDictionary FlowStyles =>
        _flowStyles ??= new ResourceDictionary { Source = new Uri("pack://application:,,,/GalnoRel;component/Editor/FlowPanelStyles.xaml") };

    // The exit button is drawn over everything, so it is the last box and so the one mouse events reach first.
    private void AddExitButtonVisual(Screen screen)
    {
        // With no profile, or when the exit button is not in use, no box is added, and
        // SelectExitButton then finds no box to highlight.
        if (_profile is null || !KioskExitButton.IsInUse(_profile))
        {
            return;
        }

        var region = KioskExitButton.RegionFor(screen);
        // A button switched off for this screen is still drawn and editable, but in a dimmer red
        // and labelled as invisible.
        var hidden = !KioskExitButton.ShowsOn(_profile, screen);
        var box = new EditableBox(
            HotspotCanvas,
            CanvasHost.Width,
            CanvasHost.Height,
            new Rect(region.X, region.Y, region.Width, region.Height),
            ExitRed,
            hidden ? Color.FromRgb(154, 85, 85) : ExitRed,
            hidden ? "Exit (invisible)" : "Exit",
            true,
            BuildExitButtonPreview(hidden)) { Tag = ExitButtonTag };

        // Changed fires while the box is dragged or resized. Each time, the stored region is
        // replaced by Constrain's result, so the screen only ever holds a constrained region, even
        // though the box itself may be outside it.
        box.Changed += bounds =>
        {
            screen.ExitButtonRegion = KioskExitButton.Constrain(new LayoutRegion
            {
                X = bounds.X,
                Y = bounds.Y,
                Width = bounds.Width,
                Height = bounds.Height
            });
        };
        // Runs once the gesture ends. The drawn bounds and stored region are compared with a small
        // tolerance: a stored X of 0.90 against a drawn X of 0.95 differs by 0.05, above 0.0005,
        // so the canvas is redrawn.
        box.Committed += () =>
        {
            MarkEdited();
            var stored = KioskExitButton.RegionFor(screen);
            var drawn = box.Bounds;
            // The stored region was constrained, so redraw the box where the button really ended up.
            if (Math.Abs(stored.X - drawn.X) > 0.0005 || Math.Abs(stored.Y - drawn.Y) > 0.0005
                || Math.Abs(stored.Width - drawn.Width) > 0.0005 || Math.Abs(stored.Height - drawn.Height) > 0.0005)
            {
                // Deferred to Background priority so the redraw runs after this handler returns,
                // rather than replacing the box while it is still raising its own Committed event.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // The user may have moved to another screen before the deferred call runs;
                    // redrawing would then show the wrong screen.
                    if (!ReferenceEquals(_selectedScreen, screen))
                    {
                        return;
                    }
                    RenderCanvasForScreen(screen);
                    SelectExitButton(screen);
                }));
            }
        };
        // Picking the box selects it and moves focus back to the canvas.
        box.Picked += () =>
        {
            SelectExitButton(screen);
            FocusCanvas();
        };
        _boxes.Add(box);
    }

    /// <summary>
    /// A white cross scaled uniformly inside a 28-pixel margin on a rounded red tile. Opacity is
    /// 0.3 when hidden and 0.92 otherwise, matching the dimmer box colour.
    /// </summary>
    private static UIElement BuildExitButtonPreview(bool hidden)
    {
        var cross = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 0,0 L 10,10 M 10,0 L 0,10"),
            Stroke = Brushes.White,
            StrokeThickness = 2.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(28)
        };
        return new Border
        {
            Background = new SolidColorBrush(ExitRed),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            Opacity = hidden ? 0.3 : 0.92,
            Child = cross
        };
    }

    /// <summary>
    /// Clears any hotspot selection and finds the exit box by its tag. If there is none,
    /// FirstOrDefault gives null and every box is un-highlighted.
    /// </summary>
    private void SelectExitButton(Screen screen)
    {
        _selectedHotspot = null;
        _selectedBox = _boxes.FirstOrDefault(b => b.Tag == ExitButtonTag);
        foreach (var b in _boxes)
        {
            b.Highlight(b == _selectedBox);
        }
        RefreshSelectionTools();
        ShowExitButtonProperties(screen);
    }

    /// <summary>
    /// Rebuilds the properties panel from scratch: the add section and element list come first,
    /// then the exit button card.
    /// </summary>
    private void ShowExitButtonProperties(Screen screen)
    {
        PropertiesPanel.Children.Clear();
        BuildAddSection(screen);
        BuildElementList(screen);

        var card = Card("Exit button", "How an attendant leaves kiosk mode from this screen. Pressing it asks for the admin password.");
        card.Children.Add(Note("On every screen while \"Require the password to leave kiosk mode\" is on under Security. Drag the box to move it. The booth always draws it on top."));

        // Reselecting the button rebuilds this whole panel, so the checkboxes, note and reset
        // button reflect the new values after every change.
        void Changed()
        {
            MarkEdited();
            RenderCanvasForScreen(screen);
            SelectExitButton(screen);
        }

        // Its initial state is set before the handlers below are attached, so building the card
        // does not itself count as an edit. With no profile it shows as checked.
        var everywhere = new CheckBox
        {
            Content = "Show the exit button on every screen",
            IsChecked = _profile?.Security.ShowExitButton ?? true,
            Margin = new Thickness(0, 10, 0, 0),
            ToolTip = "The same switch as \"Show the red exit button on the screens\" under Security."
        };
        // Both handlers do nothing without a profile, so the checkbox can drift from the stored
        // value until the panel is rebuilt.
        everywhere.Checked += (_, _) =>
        {
            if (_profile is null) { return; }
            _profile.Security.ShowExitButton = true;
            Changed();
        };
        everywhere.Unchecked += (_, _) =>
        {
            if (_profile is null) { return; }
            _profile.Security.ShowExitButton = false;
            Changed();
        };
        card.Children.Add(everywhere);

        // Greyed out while the profile-wide switch is off. The per-screen flag keeps its value and
        // applies again once that switch is turned back on.
        var onThisScreen = new CheckBox
        {
            Content = "Show it on this screen",
            IsChecked = !screen.HideExitButton,
            IsEnabled = _profile?.Security.ShowExitButton ?? true,
            Margin = new Thickness(0, 6, 0, 0)
        };
        onThisScreen.Checked += (_, _) =>
        {
            screen.HideExitButton = false;
            Changed();
        };
        onThisScreen.Unchecked += (_, _) =>
        {
            screen.HideExitButton = true;
            Changed();
        };
        card.Children.Add(onThisScreen);

        // The profile-wide switch is checked first, so when it is off, that note wins over the
        // per-screen one.
        card.Children.Add(Note(_profile?.Security.ShowExitButton == false
            ? "Invisible on every screen. Guests see nothing, but tapping this spot still asks for the admin password."
            : screen.HideExitButton
                ? "Invisible on this screen. Tapping this spot still asks for the admin password, so remember where you put it."
                : "Hide it to make it invisible to guests. It stays where it is and still works when tapped."));

        // Enabled only when the screen stores its own region. Clearing the region makes RegionFor
        // fall back to its default position, which the button text gives as the top-left corner.
        var reset = new Button
        {
            Content = "Put it back in the top-left corner",
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = screen.ExitButtonRegion is not null
        };
        reset.Click += (_, _) =>
        {
            screen.ExitButtonRegion = null;
            Changed();
        };
        card.Children.Add(reset);
    }

    /// <summary>
    /// Returns null when the button is not in use, so the caller gets no row.
    /// </summary>
    private FrameworkElement? BuildExitButtonLayerRow(Screen screen)
    {
        if (_profile is null || !KioskExitButton.IsInUse(_profile))
        {
            return null;
        }

        // Copied to a non-null local so the click handler uses this profile even if _profile
        // changes later.
        var profile = _profile;
        var hiddenEverywhere = !profile.Security.ShowExitButton;
        // Hidden if either the profile-wide switch is off or this screen hides it; the label picks
        // the profile-wide case first.
        var hidden = hiddenEverywhere || screen.HideExitButton;

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = hiddenEverywhere ? "Exit button  (invisible everywhere)" : hidden ? "Exit button  (invisible)" : "Exit button",
            FontWeight = FontWeights.Medium,
            Foreground = ThemeResources.Res(this, hidden ? "Brush.TextSecondary" : "Brush.TextPrimary")
        });
        text.Children.Add(new TextBlock
        {
            Text = "Always on top  ·  asks for the admin password",
            FontSize = 11,
            Foreground = ThemeResources.Res(this, "Brush.TextSecondary"),
            Margin = new Thickness(0, 2, 0, 0)
        });

        var dock = new DockPanel { LastChildFill = true };
        var stripe = new Border
        {
            Width = 4,
            Background = new SolidColorBrush(ExitRed),
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 0, 10, 0)
        };
        DockPanel.SetDock(stripe, Dock.Left);
        dock.Children.Add(stripe);

        // Reads "Show" whenever the button is hidden for either reason, and "Hide" only when it is
        // visible.
        var toggle = new Button
        {
            Content = hiddenEverywhere ? "Show" : screen.HideExitButton ? "Show" : "Hide",
            Padding = new Thickness(10, 2, 10, 2),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = hiddenEverywhere
                ? "Shows the exit button on every screen again."
                : screen.HideExitButton
                    ? "Shows the exit button on this screen."
                    : "Makes the exit button invisible on this screen. Its spot still asks for the password when tapped."
        };
        toggle.Click += (_, e) =>
        {
            e.Handled = true;
            // When hidden everywhere, Show turns the profile-wide switch back on and leaves the
            // per-screen flag alone. So a screen that also hid the button stays hidden after this
            // click, and a second Show is needed.
            if (hiddenEverywhere)
            {
                profile.Security.ShowExitButton = true;
                StatusText.Text = "Exit button shown on every screen. Press Save to keep it.";
            }
            else
            {
                screen.HideExitButton = !screen.HideExitButton;
                StatusText.Text = screen.HideExitButton
                    ? "Exit button invisible on this screen, still tappable. Press Save to keep it."
                    : "Exit button shown on this screen. Press Save to keep it.";
            }
            // The same refresh order as the properties card. The row is rebuilt with the new label
            // and the exit button becomes the selection.
            MarkEdited();
            RenderCanvasForScreen(screen);
            SelectExitButton(screen);
        };
        // Order matters for the DockPanel: the stripe docks left and the toggle right before the
        // text is added last, so the text fills the space between them.
        DockPanel.SetDock(toggle, Dock.Right);
        dock.Children.Add(toggle);
        dock.Children.Add(text);

        var row = new Border
        {
            Child = dock,
            Padding = new Thickness(8, 7, 8, 7),
            Margin = new Thickness(0, 0, 0, 6),
            CornerRadius = new CornerRadius(6),
            Background = ThemeResources.Res(this, "Brush.CardMuted"),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Select the exit button on this screen"
        };
        // Clicking anywhere on the row selects the exit button on the canvas and opens its card.
        row.MouseLeftButtonUp += (_, _) => SelectExitButton(screen);
        return row;
    }

    /// <summary>
    /// Each call makes a new brush and freezes it, so it can no longer be changed, and WPF skips
    /// change tracking for it.
    /// </summary>
    private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Makes the window open on the Flow tab for the given screen.
    /// </summary>
    public void OpenOnFlowTab(string screenId) => _panelTab = (screenId, 1);

    /// <summary>
    /// The card goes into _cardHost when one is set, otherwise straight into the properties panel.
    /// </summary>
    private void BuildFlowSection(Screen screen)
    {
        var stack = new System.Windows.Controls.StackPanel();
        var card = new Border { Child = stack };
        card.Resources.MergedDictionaries.Add(FlowStyles);
        AutomationProperties.SetName(card, "Flow panel");
        (_cardHost ?? PropertiesPanel).Children.Add(card);
        // Assigned before Fill first runs; Fill reads it on every rebuild to clear and refill the
        // steps.
        System.Windows.Controls.StackPanel body = null!;
        // An edit redraws the step summaries; a change of shape rebuilds through Fill.
        FollowEdits(card, () => RefreshActionStatus(_flowRefresh));
        stack.Children.Add(BuildFlowHeader(screen));
        body = new System.Windows.Controls.StackPanel();
        stack.Children.Add(body);
        Fill();

        void Fill()
        {
            body.Children.Clear();
            // Fill passes itself to the step builders as their rebuild action, so adding or moving
            // a step rebuilds only the body. The header stays as first built.
            _flowRefresh.Clear();
            BuildFlowSteps(screen, body, Fill);
            // The screen's own keys come after its steps.
            body.Children.Add(BuildKeybinds(screen, Fill));
        }
    }

    private FrameworkElement BuildFlowHeader(Screen screen)
    {
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 0, 14) };

        // Finds the screen in the profile's Flow section: the third of five screens reads "STEP 3
        // OF 5". A screen outside that section is labelled by whether it is an interruption.
        string StepLabel()
        {
            var label = "NOT IN THE FLOW";
            if (_profile is { } profile)
            {
                var steps = ScreenGraph.Sections(profile)
                    .FirstOrDefault(s => s.Kind == ScreenSectionKind.Flow)?.Screens.ToList();
                if (steps is not null && steps.Contains(screen))
                {
                    label = $"STEP {steps.IndexOf(screen) + 1} OF {steps.Count}";
                }
                else if (screen.IsInterruption)
                {
                    label = "SHOWN BY THE BOOTH ITSELF";
                }
            }
            return label;
        }
        panel.Children.Add(FlowText(StepLabel(), 11, FlowMuted, bold: false, caps: true));

        // A blank name falls back to the screen id, so the header never shows an empty title.
        string ScreenName(Screen s) => string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name;
        var name = FlowText(ScreenName(screen), 18, FlowTextInk, bold: false, caps: false);
        name.FontWeight = FontWeights.SemiBold;
        name.Margin = new Thickness(0, 2, 0, 8);
        panel.Children.Add(name);

        if (_profile is not null)
        {
            // Draws a path of chips: where the screen is entered from, an arrow, the screen itself
            // highlighted, another arrow, and where it goes next.
            var flow = ScreenGraph.FlowOf(_profile, screen);
            var path = new WrapPanel();
            void Chip(string text, bool current)
            {
                path.Children.Add(new Border
                {
                    Background = current ? FlowAccentSoft : Frozen(242, 244, 247),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(0, 0, 4, 4),
                    Child = FlowText(text, 11.5, current ? FlowAccentInk : Frozen(52, 64, 84), bold: current, caps: false)
                });
            }
            void Arrow() => path.Children.Add(new TextBlock
            {
                Text = "\uE72A",
                FontFamily = Glyphs,
                FontSize = 10,
                Foreground = FlowMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 4)
            });

            // A start screen shows the start chip even if other screens also lead to it.
            if (flow.IsStart)
            {
                Chip("The booth starts here", current: false);
            }
            else if (flow.From.Count > 0)
            {
                Chip(Shortened(flow.From), current: false);
            }
            else
            {
                Chip("Nothing leads here", current: false);
            }
            Arrow();
            Chip("This screen", current: true);
            Arrow();
            // No outgoing screens means the visit ends here.
            Chip(flow.To.Count > 0 ? Shortened(flow.To) : "Ends the visit", current: false);

            panel.Children.Add(path);
        }

        return panel;
    }

    /// <summary>
    /// More than two names keep the first two plus a count: ["Welcome", "Pick", "Shoot", "Print"]
    /// becomes "Welcome, Pick +2". Two or fewer are simply joined.
    /// </summary>
    private static string Shortened(IReadOnlyList<string> names) =>
        names.Count > 2 ? $"{names[0]}, {names[1]} +{names.Count - 2}" : string.Join(", ", names);

    /// <summary>
    /// The screen's actions laid out as they run: what happens once the screen opens, the group that repeats
    /// for every photo taken, and what happens after the last photo. Each group gets its own "+ Add step".
    /// </summary>
    private void BuildFlowSteps(Screen screen, Panel host, Action rebuild)
    {
        // The same list object the screen stores, so add rows and step rows edit the screen's
        // actions directly.
        var actions = screen.OnEnterActions;
        // When a loop is found, First and Last are inclusive indices. With run (1, 2) and four
        // actions, the opening group covers index 0, the loop covers 1 and 2, and the after group
        // covers 3.
        var loop = PhotoLoop.Range(actions);

        if (loop is { } run)
        {
            // A loop starting at index 0 leaves no opening group to show, so only an add button
            // that inserts at 0 appears.
            if (run.First > 0)
            {
                host.Children.Add(FlowSection("WHEN THE SCREEN OPENS", "once", screen, actions, 0, run.First,
                    rebuild, "+ Add step", () => run.First, () => new BoothAction { Type = ActionType.Wait }));
            }
            else
            {
                host.Children.Add(FlowAddButton("+ Add a step before the photos", actions, rebuild,
                    () => 0, () => new BoothAction { Type = ActionType.Wait }, new Thickness(0, 0, 0, 10)));
            }
            host.Children.Add(FlowLoopBox(screen, actions, run, rebuild));
            // insertAt is a function, not a number, so the end of the list is read when it is
            // called, after any steps added since the panel was built.
            host.Children.Add(FlowSection("AFTER THE LAST PHOTO", "once", screen, actions, run.Last + 1, actions.Count,
                rebuild, "+ Add step", () => actions.Count, () => new BoothAction { Type = ActionType.GoToScreen }));
        }
        else
        {
            // Without a loop, every action sits in one group, and new steps default to going to
            // another screen.
            host.Children.Add(FlowSection("WHEN THE SCREEN OPENS", "once", screen, actions, 0, actions.Count,
                rebuild, "+ Add step", () => actions.Count, () => new BoothAction { Type = ActionType.GoToScreen }));
        }

        // The countdown notice is added only when the builder returns one for these on-enter
        // actions.
        if (BuildCountdownNotice(actions, screen, "on-enter", rebuild) is { } notice)
        {
            host.Children.Add(notice);
        }

        // The order tip is added only when ActionRunOrder reports problems with the actions.
        if (ActionRunOrder.Problems(actions).Count > 0)
        {
            host.Children.Add(BuildOrderTip(actions, rebuild));
        }

        if (_profile is not null)
        {
            // One warning row is added for each rule warning on this screen.
            foreach (var warning in RuleWarnings.All(_profile, screen))
            {
                host.Children.Add(FlowWarningRow(screen, warning, rebuild));
            }
        }
    }

    /// <summary>
    /// The steps that run again for every photo, in a box of their own so the loop reads as one
    /// thing. Steps added here are marked to run for each photo.
    /// </summary>
    private FrameworkElement FlowLoopBox(Screen screen, List<BoothAction> actions, (int First, int Last) run, Action rebuild)
    {
        var stack = new System.Windows.Controls.StackPanel();
        var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = false };
        heading.Children.Add(new TextBlock
        {
            Text = "\uE72C", FontFamily = Glyphs, FontSize = 12, Foreground = FlowAccentInk,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        });
        heading.Children.Add(FlowText("FOR EVERY PHOTO", 11.5, FlowAccentInk, bold: true));
        var tag = FlowText("repeats", 11, FlowMuted, caps: true);
        tag.SetValue(DockPanel.DockProperty, Dock.Right);
        heading.Children.Add(tag);
        stack.Children.Add(heading);

        // The range end is exclusive (Last + 1), while the loop bounds passed after it are
        // inclusive.
        AddSteps(stack, screen, actions, run.First, run.Last + 1, rebuild, run.First, run.Last, _flowRefresh);
        // New loop steps are inserted right after the loop's last step, at index 3 for run (1, 2).
        // They are marked EachPhoto, so they join the loop.
        stack.Children.Add(FlowAddRow("+ Add a step for every photo", actions, rebuild, () => run.Last + 1,
            () => new BoothAction { Type = ActionType.Wait, EachPhoto = true }, true, new Thickness(0, 2, 0, 0)));

        return new Border
        {
            Background = FlowLoopGround,
            BorderBrush = FlowLoopLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 14),
            Child = stack,
        };
    }

    /// <summary>
    /// A group of steps under its own heading, with a rail along its edge and its own add row.
    /// </summary>
    private FrameworkElement FlowSection(string title, string tag, Screen screen, List<BoothAction> actions,
        int from, int to, Action rebuild, string addText, Func<int> insertAt, Func<BoothAction> create)
    {
        // Used for the groups before and after the photo loop. from and to bound the slice of
        // actions shown, with to exclusive.
        var section = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 0, 14) };

        var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = false };
        var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = Frozen(152, 162, 179) };
        dot.Margin = new Thickness(0, 0, 8, 0);
        dot.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(dot);

        var headingText = FlowText(title, 11.5, FlowSectionInk, bold: true, caps: false);
        heading.Children.Add(headingText);

        var tagText = FlowText(tag, 11, FlowMuted, bold: false, caps: true);
        tagText.SetValue(DockPanel.DockProperty, Dock.Right);
        heading.Children.Add(tagText);
        section.Children.Add(heading);

        var steps = new System.Windows.Controls.StackPanel();
        // to - 1 turns the exclusive end into an inclusive last index. An empty group, with from
        // equal to to, shows no steps but still gets its add row.
        AddSteps(steps, screen, actions, from, to, rebuild, from, to - 1, _flowRefresh);
        var add = FlowAddRow(addText, actions, rebuild, insertAt, create, false, new Thickness(0, 2, 0, 0));
        steps.Children.Add(add);

        // A 2-pixel left border draws the rail down the group's steps.
        section.Children.Add(new Border
        {
            BorderBrush = FlowRail,
            BorderThickness = new Thickness(2, 0, 0, 0),
            Margin = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(12, 0, 0, 0),
            Child = steps
        });

        return section;
    }
}
