using GalnoRel.App;
using GalnoRel.Camera;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.Core.Models;
using GalnoRel.Data;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    /// <summary>
    /// Any kind not listed falls back to its enum name, so a newly added kind still shows a word,
    /// just an unpolished one.
    /// </summary>
    static string KindWord(FormFieldKind kind) => kind switch
    {
        FormFieldKind.Text => "Text",
        FormFieldKind.Email => "Email address",
        FormFieldKind.Phone => "Phone number",
        FormFieldKind.Number => "Number",
        FormFieldKind.Choice => "One of a list",
        FormFieldKind.YesNo => "Yes or no",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Comparison ignores case, so "Email" and "email" count as the same id. The field being
    /// renamed is passed as self so it does not clash with its own current id. Suffixes always go
    /// on the wanted name, never on the last try: with "email" and "email_2" taken, the result is
    /// "email_3", not "email_2_3". Numbering starts at 2.
    /// </summary>
    static string UniqueFieldId(GuestForm form, string wanted, FormField? self = null)
    {
        var id = wanted;
        var n = 2;
        while (form.Fields.Any(f => !ReferenceEquals(f, self)
                                    && string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            id = $"{wanted}_{n}";
            n++;
        }
        return id;
    }

    void BuildLiveViewSettings(Screen screen, StackPanel body)
    {
        // No region is treated the same as a full-screen region.
        var fullScreen = screen.LiveViewRegion is null || screen.LiveViewRegion.IsFullScreen;

        // Only shown while the camera is full screen. The saved setting is kept either way.
        var transparent = new CheckBox
        {
            Content = "Draw the design on top of the camera",
            IsChecked = screen.DesignAboveLiveView,
            Visibility = fullScreen ? Visibility.Visible : Visibility.Collapsed,
        };
        transparent.Checked += (_, _) => { screen.DesignAboveLiveView = true; MarkEdited(); };
        transparent.Unchecked += (_, _) => { screen.DesignAboveLiveView = false; MarkEdited(); };
        body.Children.Add(transparent);

        body.Children.Add(Note(fullScreen
            ? "The camera fills the screen and hides the design. Check the box to draw the design over the camera, using a transparent PNG. Or drag the box smaller to put the camera in a window."
            : "The camera sits in a box, so the design shows around it. Drag the box to the full screen for edge-to-edge camera."));
    }

    // A past-sessions screen.
    void BuildPastSessionsSettings(Screen screen, StackPanel body)
    {
        body.Children.Add(Label("What a tap does"));

        var pick = new ComboBox();
        pick.Items.Add(new ComboBoxItem { Content = "Look at it", Tag = SessionBrowserMode.Gallery });
        pick.Items.Add(new ComboBoxItem { Content = "Print it again", Tag = SessionBrowserMode.Reprint });

        // The guest gallery takes this over so the booth cannot make strips nobody comes to collect.
        if (screen.SessionBrowser == SessionBrowserMode.GuestGallery)
        {
            // Only listed when the screen is already a gallery, and disabled, so it shows the
            // current mode but can never be picked from here.
            pick.Items.Add(new ComboBoxItem
            {
                Content = "The ready-made guest gallery",
                Tag = SessionBrowserMode.GuestGallery,
                IsEnabled = false,
                Opacity = 0.45,
                ToolTip = "This screen is built by the booth. Everything on it is set under Guest gallery.",
            });
        }

        // A mode with no matching entry selects the first item, "Look at it".
        pick.SelectedItem = pick.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, screen.SessionBrowser))
                            ?? pick.Items.Cast<ComboBoxItem>().First();
        pick.SelectionChanged += (_, _) =>
        {
            // Any item without a mode tag is saved as Display.
            screen.SessionBrowser = pick.SelectedItem is ComboBoxItem { Tag: SessionBrowserMode mode }
                ? mode
                : SessionBrowserMode.Gallery;
            MarkEdited();

            // Rebuilds the panel so the reprint warning below shows or hides for the new mode, but
            // only while this screen is still the one selected.
            if (ReferenceEquals(_selectedScreen, screen))
            {
                SelectScreen(screen);
            }
        };
        body.Children.Add(pick);

        // "Print it again" does nothing while reprints are off, so say so here rather than let the
        // guest try it and wonder.
        if (screen.SessionBrowser == SessionBrowserMode.Reprint && _profile?.PrintOptions is { AllowReprints: false })
        {
            body.Children.Add(new TextBlock
            {
                Text = "⚠  Reprints are off, so this screen tells guests so. Turn on \"Allow reprints\" under Printers.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5,
                Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger"),
                Margin = new Thickness(0, 8, 0, 0),
            });
        }

        body.Children.Add(Note("Shows the strips this booth has already made, newest first. How far back it looks is set under Printers."));
    }

    /// <summary>Rebuilds the properties panel after the admin has paused for a moment.
    ///
    /// A field's own content does not change while the admin types in it, so rebuilding on every
    /// keystroke only ever moved focus on to somebody else's copy. Anything else that rebuilds the
    /// panel puts it back, and so does letting go of the field.
    ///
    /// Queued with BeginInvoke rather than done from the edit itself, because the edit's own bubbling
    /// has not finished yet when the handler runs and rebuilding in there has left the panel
    /// half-built, with its lower half empty.
    ///
    /// Skipped if the window is no longer loaded, or if something else rebuilt the panel first.</summary>
    void ShowPropertiesSoon(Action rebuild)
    {
        // Only the latest request survives. Earlier ones that have not fired yet are dropped, not
        // run in turn.
        _pendingPropertiesRebuild = rebuild;
        // Snapshot of the current first child, compared when the queued rebuild fires.
        _pendingPropertiesPanelFirstChild = PropertiesPanel.Children.Count > 0 ? PropertiesPanel.Children[0] : null;

        if (_propertiesRebuildQueued)
        {
            return; // one is already on its way, and it will run whatever is pending by the time it fires
        }

        _propertiesRebuildQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Cleared before pending() runs, so a rebuild that asks for another one queues a fresh
            // pass instead of being swallowed.
            _propertiesRebuildQueued = false;
            var pending = _pendingPropertiesRebuild;
            _pendingPropertiesRebuild = null;

            if (pending is null || !IsLoaded)
            {
                return;
            }

            // Reference check on the first child. If it changed, the panel was rebuilt after this
            // request was queued and the pending rebuild would redo it for nothing.
            if ((PropertiesPanel.Children.Count > 0 ? PropertiesPanel.Children[0] : null) != _pendingPropertiesPanelFirstChild)
            {
                return; // something else rebuilt the panel and put in the current fields already
            }

            pending();
        });
    }

    // ── Button panel ─────────────────────────────────────────────────────────

    void ShowHotspotProperties(Hotspot hotspot)
    {
        // With no screen selected there is nothing to attach the panel to, so nothing is drawn.
        if (_selectedScreen is not { } screen)
        {
            return;
        }

        PropertiesPanel.Children.Clear();
        BuildAddSection(screen);
        BuildElementList(screen);

        var card = (Panel)Card("Button", "Selected. Drag its box on the screen to move or resize it.");

        card.Children.Add(Label("Text on the button"));

        // The label defaults to the id, but the admin chose that id deliberately and kept it, so
        // filling it in here leaves the two independent. A closed button leaves it empty, so the
        // guest only ever sees the part of the design the admin drew.
        var labelBox = new TextBox { Text = hotspot.Label };
        labelBox.TextChanged += (_, _) =>
        {
            hotspot.Label = labelBox.Text;
            MarkEdited();
        };

        // Redraw when they leave the box, not on every key, because the box wants to keep the word
        // they were halfway through typing when the canvas rebuilds. They may well have come in here
        // after clicking the button on the screen, and they want to see the word appear where they
        // put their finger.
        labelBox.LostFocus += (_, _) =>
        {
            RenderCanvasForScreen(screen);
            // A blank label falls back to the id, so the selection line never goes empty.
            SelectionLabel.Text = "Button: " + (string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label);
        };

        card.Children.Add(labelBox);
        card.Children.Add(Note("The booth draws the button as a dark panel with white type. Leave it empty for an invisible tap area over a button the design already shows."));

        card.Children.Add(Label("Name (guests never see it)"));

        // Defaults to "action_1"-style names, fine while there is one. The moment there are two the
        // name is what tells them apart, and the check at the top of the action list refuses an
        // empty name before the booth opens.
        var idBox = new TextBox { Text = hotspot.Id };
        idBox.LostFocus += (_, _) =>
        {
            // A blank or unchanged name is ignored and the id stays as it was.
            var newId = idBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(newId) || newId == hotspot.Id)
            {
                return;
            }

            // Unlike field ids, button names compare case-sensitively and only against buttons on
            // this screen.
            if (screen.Hotspots.Any(h => !ReferenceEquals(h, hotspot) && string.Equals(h.Id, newId, StringComparison.Ordinal)))
            {
                // On a clash the box goes back to the current name and the id is left untouched.
                idBox.Text = hotspot.Id;
                StatusText.Text = $"Another button on this screen is already called '{newId}'. Pick a different name.";
                return;
            }

            var oldKey = "button:" + hotspot.Id;
            var newKey = "button:" + newId;
            // Anything left under the new key is dropped first, so the rekey moves the old entries
            // onto an empty key instead of mixing with stale ones.
            ScreenLayers.Forget(screen, newKey);
            ScreenLayers.Rekey(screen, oldKey, newKey);

            hotspot.Id = newId;
            MarkEdited();

            // Redraw before the properties panel, because the selection handle is looked up by the
            // id the hotspot had when the canvas was drawn, and rebuilding the panel first asks the
            // canvas for an element that is about to stop existing under that name. Doing it the
            // other way round finds it, redraws, and then leaves the new name unselectable.
            RenderCanvasForScreen(screen);

            // Reselection waits for the redraw to settle and is skipped if the admin has moved on
            // to another button.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                if (ReferenceEquals(_selectedHotspot, hotspot))
                {
                    SelectHotspot(hotspot);
                }
            });
        };
        card.Children.Add(idBox);

        // Has to be here, not just as a button on the canvas. A button that is tucked away has been
        // removed from the screen, so it will not show up under Layers and Add element, which are the
        // only lists left of it - there is nothing for Reconnect's dead end to offer, nothing for
        // "Hidden drawings" to list, and nothing for the check at the top of the action list to tick
        // off. Its name still cannot be given to anything new, because taking on one of those keys
        // is refused unless it has a drawing, and a hidden one keeps its drawing; the check lists its
        // name and asks it to be unplugged from here, which this does.
        var hide = new CheckBox
        {
            Content = "Hide this button",
            IsChecked = hotspot.Hidden,
            Margin = new Thickness(0, 14, 0, 0),
        };
        hide.Checked += (_, _) => SetHotspotHidden(hotspot, true);
        hide.Unchecked += (_, _) => SetHotspotHidden(hotspot, false);
        card.Children.Add(hide);
        card.Children.Add(Note("The booth neither draws it nor lets it be tapped. Everything about it is kept for when it is shown again."));

        // The key is built from the id as it is now. A rename reselects the button, which rebuilds
        // this picker under the new key.
        card.Children.Add(
            BuildShowWhenPicker(screen, "button:" + hotspot.Id, () => SelectHotspot(hotspot)));

        card.Children.Add(new TextBlock
        {
            Text = "When it is tapped",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 18, 0, 2),
        });
        card.Children.Add(Note("These run in order, top to bottom."));
        // The chain key is built from the button's id, which ties any disregarded countdown notice
        // to this button's name.
        card.Children.Add(BuildActionsEditor(hotspot.Actions, screen, ActionRunOrder.ChainKeyForButton(hotspot.Id)));

        var delete = new Button
        {
            Content = "Delete this button",
            Margin = new Thickness(0, 16, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 6, 12, 6),
        };
        delete.Click += (_, _) => RemoveElement(screen, ScreenElementKind.Button, hotspot);
        card.Children.Add(delete);

        // Buttons are set aside as a group, so whichever one is selected leaves Buttons showing and
        // clicking it on the screen lands inside the group already open.
        FoldScreenSections(screen);
    }
    /// <summary>
    /// Edits the given list in place. Without chainKey the countdown notice has no key, so it
    /// cannot be disregarded and always shows.
    /// </summary>
    private FrameworkElement BuildActionsEditor(
        List<BoothAction> actions, Screen? owner = null, string? chainKey = null)
    {
        // The screen the actions belong to. Left out for a whole screen's own actions.
        var panel = new StackPanel();
        var refresh = new List<Action>();

        void Rebuild()
        {
            panel.Children.Clear();
            // Cards from the previous build are dropped, so status refreshes only reach rows that
            // are on screen.
            refresh.Clear();

            // Only the ordering notices sit above the steps.
            if (BuildCountdownNotice(actions, owner, chainKey, Rebuild) is { } notice)
            {
                panel.Children.Add(notice);
            }
            if (BuildOrderTip(actions, Rebuild) is { } tip)
            {
                panel.Children.Add(tip);
            }

            // Each step is a card that opens to its settings, the same cards the Flow tab draws;
            // its refresher lands in refresh, so only rows on screen are redrawn.
            AddSteps(panel, owner!, actions, 0, actions.Count, Rebuild, 0, actions.Count - 1, refresh);

            if (actions.Count == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Nothing happens when they tap it.",
                    FontSize = 11,
                    Foreground = (Brush)Application.Current.FindResource("Brush.TextMuted"),
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }

            panel.Children.Add(FlowAddRow("+ Add step", actions, Rebuild, () => actions.Count, () => new BoothAction(), false, new Thickness(0, 2, 0, 0)));
        }

        // Runs for edits anywhere in the panel: every card's header is redrawn from its step.
        FollowEdits(panel, () => RefreshActionStatus(refresh));

        Rebuild();
        return panel;
    }

    /// <summary>Redraws what the cards of a chain show, over a copy, since a refresher may rebuild the chain.</summary>
    private static void RefreshActionStatus(List<Action> refresh)
    {
        foreach (var update in refresh.ToList()) update();
    }

    FrameworkElement? BuildCountdownNotice(
        List<BoothAction> actions, Screen? owner, string? chainKey, Action rebuild)
    {
        if (!ActionRunOrder.CountsDownWithoutCapturing(actions))
        {
            return null;
        }

        var countdown = actions.FindIndex(a => a.Type == ActionType.StartCountdown);

        var key = chainKey is null ? null : ActionRunOrder.CountdownNoticeKey(chainKey);
        // Disregarding needs both a screen and a key. Without either, the notice always shows and
        // the Disregard button is left out further down.
        if (owner is not null && key is not null && ScreenWarnings.IsDisregarded(owner, key))
        {
            return null;
        }

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "This counts down but never takes the photo",
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Foreground = OrderWarningInk,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "The booth reaches one and stops. Add \"Take the photo\" after it, or disregard this if the shot is taken on the next screen.",
            FontSize = 11,
            Foreground = OrderWarningInk,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };

        var take = new Button
        {
            Content = "Add \"Take the photo\"",
            Padding = new Thickness(10, 4, 10, 4),
            ToolTip = "Adds it right after the countdown.",
        };
        take.Click += (_, _) =>
        {
            // Goes in right after the first countdown, as found when this notice was built.
            actions.Insert(countdown + 1, new BoothAction { Type = ActionType.TriggerCapture });
            MarkEdited();
            rebuild();
            StatusText.Text = "Added \"Take the photo\" after the countdown. Press Save to keep it.";
        };
        buttons.Children.Add(take);

        if (owner is not null && key is not null)
        {
            var skip = new Button
            {
                Content = "Disregard",
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(10, 4, 10, 4),
                Style = (Style)ThemeResources.Res(this, "Button.Ghost"),
                ToolTip = "Hides this notice here and in the check before the booth opens.",
            };
            skip.Click += (_, _) =>
            {
                ScreenWarnings.Disregard(owner, key);
                MarkEdited();
                rebuild();
                StatusText.Text = "Countdown notice disregarded. Press Save to keep it.";
            };
            buttons.Children.Add(skip);
        }

        panel.Children.Add(buttons);

        return new Border
        {
            Child = panel,
            Background = OrderWarningFill,
            BorderBrush = OrderWarningEdge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 8, 8),
            Margin = new Thickness(0, 6, 0, 2),
        };
    }

    FrameworkElement? BuildOrderTip(List<BoothAction> actions, Action rebuild)
    {
        var issues = ActionRunOrder.Problems(actions);
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 2) };

        // With no problems this still returns a panel holding the plain ordering tip, never null.
        if (issues.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Actions run top to bottom. Put what the guest chose first, then what the booth does with it, and leave \"Go to a screen\" until last.",
                FontSize = 11,
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
            });

            return panel;
        }

        var inner = new StackPanel();
        inner.Children.Add(new TextBlock
        {
            Text = issues.Count == 1
                ? "These actions run in the wrong order"
                : $"These actions run in the wrong order ({issues.Count} things)",
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Foreground = OrderWarningInk,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
        });

        foreach (var issue in issues)
        {
            inner.Children.Add(new TextBlock
            {
                Text = "•  " + issue,
                FontSize = 11,
                Foreground = OrderWarningInk,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 3),
            });
        }

        var fix = new Button
        {
            Content = "Put them in this order",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
            ToolTip = "Sorts these actions into the order the booth needs. Nothing is added or removed.",
        };
        fix.Click += (_, _) =>
        {
            // Materialised before the list is cleared, since the sequence may still be reading
            // from actions. Clearing first could leave nothing to add back.
            var ordered = ActionRunOrder.Recommended(actions).ToList();
            // Refilled in place rather than replaced, because the hotspot and every closure built
            // here hold this same list instance.
            actions.Clear();
            actions.AddRange(ordered);
            MarkEdited();
            rebuild();
        };
        inner.Children.Add(fix);

        panel.Children.Add(new Border
        {
            Child = inner,
            Background = OrderWarningFill,
            BorderBrush = OrderWarningEdge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 8, 8),
        });

        return panel;
    }

    // The icon of an action's type, with the name of its group as the tooltip.
    static TextBlock ActionGroupIcon(ActionType type) => new()
    {
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        FontSize = 14,
        Text = ActionCatalog.IconOf(type),
        Foreground = (Brush)Application.Current.FindResource("Brush.TextSecondary"),
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = ActionCatalog.NameOf(ActionOrder.GroupOf(type)),
    };

    // The groupings here, bolded with their icon beside them, so the list reads as categories rather
    // than as two long flat runs. They are disabled, so none of them can be picked.
    static ComboBoxItem ActionGroupHeading(ActionGroup? group)
    {
        // One muted brush for both icon and name, so the heading reads as a single unit.
        var ink = (Brush)Application.Current.FindResource("Brush.TextMuted");

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Text = ActionCatalog.IconOf(group),
            Foreground = ink,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        content.Children.Add(new TextBlock
        {
            Text = ActionCatalog.NameOf(group).ToUpperInvariant(),
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = ink,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Disabled and not focusable, so neither mouse nor keyboard can land on a heading. Opacity
        // stays at 1, unlike the 0.45 used for the gallery entry, so headings are not faded like
        // an unavailable choice.
        return new ComboBoxItem
        {
            Content = content,
            IsEnabled = false,
            Focusable = false,
            Opacity = 1,
            Padding = new Thickness(6, 4, 6, 2),
        };
    }
}
