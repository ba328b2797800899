/*
 * Builds the settings page's gallery of print designs: a header card with the strip-printing
 * switch, a warning when printing is off, then a wrapping row of cards with the built-in Default
 * first, each named design after it, and a card that starts a new design. Printer media and the
 * session's photo count are worked out once per build and handed to every card, so each card
 * judges its design against the same printer and session. Each design card combines a thumbnail
 * drawn in the background and cached per profile and design with tags derived from the profile,
 * plus buttons that edit, preview, duplicate and delete. The switch writes to the profile and
 * calls RefreshCurrentCategory, so what the page shows follows from the profile at build time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel
{
    /// <summary>
    /// Appends the header card, the optional warning and the card row to CategoryPanel in that
    /// order, so the order of the Add calls below is the order on the page.
    /// </summary>
    private void BuildStripGallery()
    {
        // Media is looked up once here, for the printer the profile names for null, and passed to
        // every card and to the new-design action, so the printer is not asked again per design.
        var media = PrinterMediaForPage(_profile.Printers.NameFor(null));
        // Clamped to at least 1. A frame count of 0 reads as "takes 1 photo", and a design needing
        // 2 photos is then tagged as wanting more than the session takes.
        int sessionPhotos = Math.Max(1, _profile.CaptureModes.Resolve(SessionKind.Stills, _profile.Session).FrameCount);

        // The order of these names is the order of the cards after the Default. Whether the list
        // is empty also picks between two wordings of the hints below.
        var designNames = StripDesignCatalog.Names(_profile);
        var head = new DockPanel();
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The toolbar is docked right and added before the intro, so the intro, added last, fills
        // the rest of the header because a DockPanel fills its last child by default.
        DockPanel.SetDock(toolbar, Dock.Right);
        var open = new Button { Content = "Open profile folder", Style = (Style)ThemeResources.Res(this, "Button.Ghost"), Margin = new Thickness(0, 0, 8, 0) };
        open.Click += (_, _) => OpenProfileFolder();
        var create = new Button { Content = "+ New design", Style = (Style)ThemeResources.Res(this, "Button.Primary") };
        // The click captures the media and photo count of this build, not values read at click
        // time.
        create.Click += (_, _) => CreateStripDesign(media, sessionPhotos);
        toolbar.Children.Add(open);
        toolbar.Children.Add(create);
        head.Children.Add(toolbar);

        var intro = new StackPanel();
        intro.Children.Add(new TextBlock { Text = "Designs", Style = (Style)ThemeResources.Res(this, "Text.SectionHeader") });
        // The first sentence depends on whether any named design exists. The count sentence
        // pluralises: 1 gives "takes 1 photo", 3 gives "takes 3 photos".
        intro.Children.Add(new TextBlock
        {
            Text = (designNames.Count == 0
                ? "The first design is the default and prints for every session. Add another and a button with the action \"Pick a print design\" can offer it. "
                : "The first design is the default. A button with the action \"Pick a print design\", set under Configure, picks another. ") +
                $"The session takes {sessionPhotos} photo{(sessionPhotos == 1 ? "" : "s")}.",
            Style = (Style)ThemeResources.Res(this, "Text.Hint"), Margin = new Thickness(0, 2, 0, 0)
        });

        var enabled = new CheckBox
        {
            Content = "Print sessions as photo strip designs",
            IsChecked = _profile.StripLayout.Enabled,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 0)
        };
        // Writes the switch into the profile, sets a status line telling the user to Save, and
        // rebuilds the category so the hint, warning and badges match the new value. Nothing is
        // saved here.
        var switched = Counted((bool on) =>
        {
            _profile.StripLayout.Enabled = on;
            SetStatus(on ? "Sessions print as designs. Press Save to keep it." : "Sessions print one plain photo per print. Press Save to keep it.");
            RefreshCurrentCategory();
        });
        // Both events go to the same handler, one with true and one with false.
        enabled.Checked += (_, _) => switched(true);
        enabled.Unchecked += (_, _) => switched(false);

        AddSwappedDesigns(intro);
        intro.Children.Add(enabled);
        // Worded once from the checkbox state at build time. It stays current only because
        // toggling rebuilds the page.
        intro.Children.Add(new TextBlock
        {
            Text = enabled.IsChecked == true
                ? (designNames.Count == 0 ? "On: every session prints the Default print below." : "On: every session prints the Default print, or the one a button picks.")
                : "Off: the booth prints one plain photo per print and ignores every design.",
            Style = (Style)ThemeResources.Res(this, "Text.Hint"), Margin = new Thickness(26, 2, 0, 0)
        });

        head.Children.Add(intro);

        var namesCard = new Border { Style = (Style)ThemeResources.Res(this, "Card"), Padding = new Thickness(18, 16, 18, 16), Child = head };
        CategoryPanel.Children.Add(namesCard);

        // Reads the profile rather than the checkbox. The two agree at build time because the
        // checkbox was set from this same value.
        if (!_profile.StripLayout.Enabled)
        {
            var off = new StackPanel();
            off.Children.Add(new TextBlock { Text = "Strip printing is off", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            off.Children.Add(new TextBlock
            {
                Text = "The booth prints one plain photo per print, whichever design is chosen. Check \"Print sessions as photo strip designs\" above to print the designs.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0),
                Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
                FontSize = 12
            });
            var offWarning = new Border
            {
                Background = (Brush)ThemeResources.Res(this, "Brush.WarningSoft"),
                BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Warning"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 11, 14, 12),
                Margin = new Thickness(0, 10, 0, 0),
                Child = off
            };
            CategoryPanel.Children.Add(offWarning);
        }

        var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // The built-in Default first: a session with nothing chosen prints it.
        row.Children.Add(DesignCard(null, _profile.StripLayout, media, sessionPhotos));
        foreach (string name in designNames)
        {
            // Each catalog name is used as a key into StripDesigns for that design's layout.
            row.Children.Add(DesignCard(name, _profile.StripDesigns[name], media, sessionPhotos));
        }
        // The new-design card is added after the loop, so it always ends the row, even when there
        // are no named designs.
        row.Children.Add(NewDesignCard(media, sessionPhotos));
        CategoryPanel.Children.Add(row);
    }

    /// <summary>
    /// One design as the gallery's own card: its picture, its name, its size, tags for what is true of
    /// it, and the buttons that edit, preview, duplicate and delete it.
    /// </summary>
    /// <param name="name">the design's name, or null for the built-in Default</param>
    private Border DesignCard(string? name, StripLayout layout, IReadOnlyList<PrintMedia> media, int sessionPhotos)
    {
        // The Default has no name, so it gets a thumbnail key starting with a NUL character, which
        // keeps it apart from ordinary design names in the cache.
        string key = name ?? "\0default";
        var body = new StackPanel();

        var picture = new Border
        {
            Height = 196,
            Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted"),
            BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12),
            Child = Thumbnail(key, layout)
        };
        // Only the top corners are rounded, so the picture fits the top of the card while its
        // bottom edge meets the text.
        Rounded.SetRadius(picture, new CornerRadius(9, 9, 0, 0));
        body.Children.Add(picture);

        var words = new StackPanel { Margin = new Thickness(14, 12, 14, 14) };

        var titleRow = new DockPanel { LastChildFill = true };
        var menu = new Button
        {
            Content = "···",
            Style = (Style)ThemeResources.Res(this, "Button.Ghost"),
            Padding = new Thickness(8, 0, 8, 2),
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            ToolTip = "Rename, make default, preview the sheet"
        };
        // The menu receives the same name, null for the Default, and layout as the rest of this
        // card.
        menu.Click += (_, _) => OpenCardMenu(menu, name, layout);
        DockPanel.SetDock(menu, Dock.Right);
        titleRow.Children.Add(menu);
        titleRow.Children.Add(new TextBlock
        {
            Text = name ?? "Default print",
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        words.Children.Add(titleRow);

        // With 1 or fewer strips per sheet this reads "one per sheet". With 2 strips on a 4.00 by
        // 6.00 sheet it reads "2 per 4×6", because 0.## drops trailing zeros, while 2.5 stays
        // "2.5".
        string geometry = layout.StripsPerSheet <= 1
            ? "one per sheet"
            : $"{layout.StripsPerSheet} per {layout.SheetWidthInches:0.##}×{layout.SheetHeightInches:0.##}";
        // A full line reads, for example, "2×6 in · 2 per 4×6 · 4 photos", where the photo count
        // is the number of slots.
        words.Children.Add(new TextBlock
        {
            Text = $"{layout.StripWidthInches:0.##}×{layout.StripHeightInches:0.##} in · {geometry} · {layout.Slots.Count} photo{(layout.Slots.Count == 1 ? "" : "s")}",
            Style = (Style)ThemeResources.Res(this, "Text.Mono"),
            Margin = new Thickness(0, 2, 0, 0)
        });

        // What is true of this design right now, as tags: this is the one a session prints when no
        // button is chosen, the buttons and events that pick it, the printer's media, missing artwork,
        // a photo the session does not take.
        var notes = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 9, 0, 0) };
        // These tags appear only on the Default card. Its layout is the profile's StripLayout, so
        // its Enabled flag is the global strip-printing switch.
        if (name == null)
        {
            notes.Children.Add(Badge("Prints when nothing is chosen", "Badge.Accent", "Brush.Accent"));
            if (!layout.Enabled)
            {
                notes.Children.Add(Badge("Strip printing off", "Badge", "Brush.Danger"));
            }
        }
        // The Default is looked up under an empty name, since it has none of its own.
        var buttons = StripDesignCatalog.ButtonsFor(_profile, name ?? "");
        // The Default never lists events; only named designs are looked up.
        var events = name == null ? (IReadOnlyList<string>)new List<string>() : StripDesignCatalog.EventsFor(_profile, name);
        if (buttons.Count > 0)
        {
            notes.Children.Add(Badge("Button " + string.Join(", ", buttons), "Badge", "Brush.TextSecondary"));
        }
        if (events.Count > 0)
        {
            notes.Children.Add(Badge("Event " + string.Join(", ", events.Select(e => $"'{e}'")), "Badge", "Brush.TextSecondary"));
        }
        // Only a named design that no button and no event picks is tagged as unused. The Default
        // never gets this tag.
        if (name != null && buttons.Count == 0 && events.Count == 0)
        {
            notes.Children.Add(Badge("Not on a button yet", "Badge", "Brush.TextMuted"));
        }
        // No media tag at all when the printer reported no sizes. A null match gives a warning
        // naming the sheet size the design needs.
        if (media.Count > 0)
        {
            var match = PrintMediaCatalog.MatchSheet(media, layout, 0.25);
            notes.Children.Add(match != null
                ? Badge("✓ Printer holds " + match.Media.Describe(), "Badge", "Brush.Success")
                : Badge($"⚠ Needs {layout.SheetWidthInches:0.##}×{layout.SheetHeightInches:0.##} media", "Badge", "Brush.Warning"));
        }
        // A design wanting 4 photos in a session that takes 3 shows "Wants 4 photos, session takes
        // 3".
        if (layout.RequiredPhotoCount > sessionPhotos)
        {
            notes.Children.Add(Badge($"⚠ Wants {layout.RequiredPhotoCount} photos, session takes {sessionPhotos}", "Badge", "Brush.Warning"));
        }
        string aiId = layout.AiFilterId;
        // The AI tag appears only when the id resolves to a filter in the profile. An id that does
        // not resolve adds no tag.
        if (!string.IsNullOrEmpty(aiId))
        {
            var filter = _profile.FindAiFilter(aiId!);
            if (filter != null)
            {
                notes.Children.Add(Badge("✦ AI: " + filter.Name, "Badge.Accent", "Brush.Accent"));
            }
        }
        // One danger tag for each missing file, showing only its file name.
        foreach (string missing in MissingArtwork(layout))
        {
            notes.Children.Add(Badge("⚠ Missing " + missing, "Badge", "Brush.Danger"));
        }
        words.Children.Add(notes);

        var commands = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var edit = new Button
        {
            Content = "Edit",
            Style = (Style)ThemeResources.Res(this, "Button.Primary"),
            Padding = new Thickness(16, 6, 16, 6),
            Margin = new Thickness(0, 0, 8, 0)
        };
        edit.Click += (_, _) => OpenStripDesigner(name);
        var preview = new Button { Content = "Preview", Padding = new Thickness(11, 6, 11, 6), ToolTip = "The whole sheet as it would print, with the last session's photos." };
        // The preview window gets the layout captured when the card was built, titled "Default
        // print" for the Default.
        preview.Click += (_, _) => StripSheetPreview.Show(Window.GetWindow(this), _profile, layout, name ?? "Default print");
        commands.Children.Add(edit);
        commands.Children.Add(preview);
        words.Children.Add(commands);

        var manage = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 7, 0, 0) };
        var duplicate = new Button
        {
            Content = "Duplicate",
            Style = (Style)ThemeResources.Res(this, "Button.Ghost"),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = name == null ? "Saves the default as a design of its own, so a button can offer it." : "An independent copy to work on."
        };
        duplicate.Click += (_, _) => DuplicateDesign(name, layout);
        manage.Children.Add(duplicate);
        // Delete is disabled only on the Default, and only while no named design exists. Deleting
        // a named design is always offered.
        bool lastOne = name == null && _profile.StripDesigns.Count == 0;
        var remove = new Button
        {
            Content = "Delete",
            Style = (Style)ThemeResources.Res(this, "Button.Ghost"),
            Padding = new Thickness(10, 5, 10, 5),
            Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger"),
            IsEnabled = !lastOne,
            ToolTip = lastOne ? "This is the only design. Make another one first."
                : name == null ? "Deletes the default. The next design in the list becomes the default."
                : "Deletes this design. The default is not affected."
        };
        remove.Click += (_, _) => DeleteDesign(name);
        manage.Children.Add(remove);
        words.Children.Add(manage);

        body.Children.Add(words);

        var card = new Border
        {
            Style = (Style)ThemeResources.Res(this, "Card.Interactive"),
            Width = DesignCardWidth,
            Margin = new Thickness(0, 0, 16, 16),
            VerticalAlignment = VerticalAlignment.Top,
            Child = body
        };

        // Clicking the preview is the obvious way into a design, and the Edit button says the rest.
        picture.Cursor = Cursors.Hand;
        // Clicking the picture opens the same designer as the Edit button.
        picture.MouseLeftButtonUp += (_, _) => OpenStripDesigner(name);
        return card;
    }

    /// <summary>The card after the last design, which starts a new one.</summary>
    private Border NewDesignCard(IReadOnlyList<PrintMedia> media, int sessionPhotos)
    {
        var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        inner.Children.Add(new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(19),
            BorderBrush = (Brush)ThemeResources.Res(this, "Brush.BorderStrong"),
            BorderThickness = new Thickness(1.5),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10),
            Child = new TextBlock
            {
                Text = "+",
                FontSize = 22,
                Foreground = (Brush)ThemeResources.Res(this, "Brush.Accent"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -3, 0, 0)
            }
        });
        inner.Children.Add(new TextBlock { Text = "New design", FontWeight = FontWeights.SemiBold, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center });
        inner.Children.Add(new TextBlock { Text = "Pick a print format, name it, open the canvas", Style = (Style)ThemeResources.Res(this, "Text.Hint"), TextAlignment = TextAlignment.Center, Margin = new Thickness(12, 4, 12, 0) });

        var card = new Border
        {
            Style = (Style)ThemeResources.Res(this, "Card.Interactive"),
            Width = DesignCardWidth,
            MinHeight = 300,
            Margin = new Thickness(0, 0, 16, 16),
            VerticalAlignment = VerticalAlignment.Top,
            Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted"),
            Child = inner,
            Cursor = Cursors.Hand
        };
        // The whole card acts like the header's New design button, with the same media and photo
        // count.
        card.MouseLeftButtonUp += (_, _) => CreateStripDesign(media, sessionPhotos);
        return card;
    }

    /// <summary>
    /// A tag whose container style and text colour are looked up by key. Long text is cut with an
    /// ellipsis at 200 pixels wide.
    /// </summary>
    private Border Badge(string text, string badgeStyle, string foregroundKey) => new Border
    {
        Style = (Style)ThemeResources.Res(this, badgeStyle),
        Margin = new Thickness(0, 0, 6, 6),
        Child = new TextBlock
        {
            Text = text,
            Style = (Style)ThemeResources.Res(this, "Text.Badge"),
            Foreground = ThemeResources.Ink(this, foregroundKey),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 200
        }
    };

    /// <summary>
    /// The media the page should match a design against, read once per printer rather than once per
    /// design. When the printer's media is not known yet, it is fetched for the page.
    /// </summary>
    private IReadOnlyList<PrintMedia> PrinterMediaForPage(string? printerName)
    {
        // The peeked media is returned as it is only when the printer is known and its list is
        // complete. Otherwise a background read is started below.
        bool known = PrinterCatalog.TryPeekMedia(printerName, out var peeked, out bool complete);
        if (known && complete)
        {
            return peeked;
        }
        // Read in the background; the page is rebuilt when the sizes differ from these. The page
        // is drawn with them either way, so they count as known: a printer that gives no sizes
        // (none named, or one that does not answer) would otherwise rebuild the page, and be read
        // again, without end.
        _ = RefreshPrinterMediaAsync(printerName, true, peeked);
        // The page is drawn with whatever was peeked, even when the list is incomplete.
        return peeked;
    }

    /// <summary>The file names of a design's images that cannot be found.</summary>
    private IEnumerable<string> MissingArtwork(StripLayout layout)
    {
        // Checks the background, the foreground and every asset path. The method is an iterator,
        // so these checks run each time the result is enumerated.
        foreach (string reference in new[] { layout.BackgroundImage, layout.ForegroundImage }
            .Concat(layout.Assets.Select(a => a.Path)))
        {
            // Blank references mean no image was chosen, so they are not reported as missing.
            if (string.IsNullOrWhiteSpace(reference))
            {
                continue;
            }
            string path;
            try
            {
                path = ProfileLoader.ResolveAsset(_profile, reference);
            }
            catch (Exception)
            {
                // A reference that cannot be resolved is skipped, not reported. Only a resolved
                // path that does not exist counts as missing.
                continue;
            }
            if (!File.Exists(path))
            {
                // Yields just the file name of the reference, so "art/frame.png" shows as
                // "frame.png".
                yield return Path.GetFileName(reference);
            }
        }
    }

    /// <summary>
    /// The picture of a design for its card, cached per profile and design for as long as the layout
    /// is unchanged.
    /// </summary>
    private UIElement Thumbnail(string key, StripLayout layout)
    {
        // The stamp is the layout serialised to JSON, so any change to a serialised property makes
        // the cached picture stale.
        string stamp = JsonSerializer.Serialize(layout);
        // The profile's folder is part of the key, so designs with the same name in different
        // profiles do not share a picture.
        string cacheKey = _profile.SourceDirectory + "|" + key;
        lock (StripThumbnails)
        {
            // The shared cache is read under a lock. A hit counts only when its stamp matches the
            // current layout.
            if (StripThumbnails.TryGetValue(cacheKey, out var cached) && cached.Stamp == stamp)
            {
                // Each hit builds a new element around the cached bitmap, because a WPF element
                // can have only one parent and every page build needs its own.
                return ThumbnailPicture(cached.Picture);
            }
        }
        // A plain Decorator keeps the picture's own size rather than filling the tile, so the sheet
        // keeps its real proportions.
        var host = new Decorator { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The clone, the tokens and the folder are captured now and handed to the loader, together
        // with the stamp taken from the same layout.
        var copy = layout.Clone();
        var tokens = TextTokens.Sample(_profile, DateTime.Now, null, PluginGates.JalleDor);
        string profileFolder = _profile.SourceDirectory;
        // Not awaited: the empty host is returned at once, and the loader is given the host, cache
        // key and stamp.
        _ = LoadStripThumbnailAsync(copy, profileFolder, tokens, cacheKey, stamp, host);
        return host;
    }

    /// <summary>
    /// A null bitmap means drawing failed, and the card shows a short hint instead of a picture.
    /// </summary>
    private UIElement ThumbnailPicture(BitmapImage? image)
    {
        if (image == null)
        {
            return new TextBlock { Text = "Could not draw this design", Style = (Style)ThemeResources.Res(this, "Text.Hint"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        var img = new Image { Source = image, Stretch = Stretch.Uniform };
        // The sheet is scaled down uniformly to fit the tile, using WPF's low-quality bitmap
        // scaling mode.
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.LowQuality);
        // An edge of its own, so the design reads as a rectangle against the card.
        return new Border
        {
            Child = img,
            BorderBrush = (Brush)ThemeResources.Res(this, "Brush.BorderStrong"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
