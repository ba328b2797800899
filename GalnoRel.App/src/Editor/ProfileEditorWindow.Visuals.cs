using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.App.Kiosk;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow
{
    private void AddElementVisual(Screen screen, ScreenElement element)
    {
        // Elements with a hotspot are drawn as buttons; the rest as layout regions.
        if (element.Hotspot is { } hotspot)
        {
            AddHotspotVisual(hotspot);
            return;
        }

        AddLayoutRegionVisual(screen, element);
    }

    /// <summary>
    /// The box of everything on a screen that is not a button: pictures and words with their
    /// artwork in it, the rest as a coloured region. Dragging it stores the new place on the
    /// model object the box stands for, or on the screen for a built-in element.
    /// </summary>
    private void AddLayoutRegionVisual(Screen screen, ScreenElement element)
    {
        var kind = element.Kind;
        // The tag is what selection and removal look the box up by: the model object where there
        // is one, the kind for a built-in element.
        var tag = (object?)element.Asset ?? element.Text ?? element.Overlay ?? (object?)element.PhotoPane ?? kind;
        // No region means the whole screen for the camera and an asset overlay, the unplaced
        // strip for a strip, and the element's default box for the rest.
        var region = element.Region ?? kind switch
        {
            ScreenElementKind.LiveView or ScreenElementKind.Overlay => LayoutRegion.Full(),
            ScreenElementKind.PhotoStrip => ScreenElements.UnplacedStripRegion(),
            _ => ScreenElements.DefaultRegionFor(kind),
        };
        var colour = element.Hidden ? Color.FromRgb(110, 110, 118) : ElementColour(kind);
        var box = new EditableBox(HotspotCanvas, CanvasHost.Width, CanvasHost.Height,
            new Rect(region.X, region.Y, region.Width, region.Height), colour, colour,
            element.Hidden ? element.Name + "  (hidden)" : element.Name, true, Artwork(screen, element)) { Tag = tag };
        box.Rotation = element.Asset?.Rotation ?? element.Text?.Rotation
            ?? (kind == ScreenElementKind.PhotoStrip && element.PhotoPane is null ? screen.StripPreviewRotation : 0);

        box.Changed += bounds =>
        {
            switch (tag)
            {
                case ScreenAsset asset:
                    (asset.X, asset.Y, asset.Width, asset.Height) = (bounds.X, bounds.Y, bounds.Width, bounds.Height);
                    break;
                case ScreenText text:
                    (text.X, text.Y, text.Width, text.Height) = (bounds.X, bounds.Y, bounds.Width, bounds.Height);
                    break;
                case ScreenOverlay overlay:
                    overlay.Region = RegionOf(bounds);
                    break;
                case PhotoPane pane:
                    pane.Region = RegionOf(bounds);
                    break;
                default:
                    StoreRegion(screen, kind, bounds);
                    break;
            }
        };
        box.Committed += MarkEdited;
        box.Picked += () => { SelectElement(screen, element); FocusCanvas(); };
        _boxes.Add(box);
    }

    /// <summary>
    /// What a box shows of its element: the picture, the words, or the countdown artwork. An asset
    /// overlay's picture is drawn by AddOverlayVisual when the screen opens with it.
    /// </summary>
    private UIElement? Artwork(Screen screen, ScreenElement element)
    {
        if (element.Asset is { } asset)
        {
            return LoadArtwork(asset.Path) is { } picture ? new Image { Source = picture, Stretch = Stretch.Fill } : null;
        }
        if (element.Text is { } text)
        {
            return new TextBlock
            {
                Text = StyledText.Plain(text.Text),
                Foreground = ColorPickerWindow.BrushFrom(text.Color) ?? Brushes.White,
                FontFamily = AppFonts.Resolve(_profile, text.FontFamily),
                FontWeight = text.Bold ? FontWeights.Bold : FontWeights.Normal,
                // The size is a fraction of the screen's height.
                FontSize = Math.Max(1, text.FontSize * CanvasHost.Height),
                TextAlignment = text.Align switch { TextAlign.Left => TextAlignment.Left, TextAlign.Right => TextAlignment.Right, _ => TextAlignment.Center },
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        if (element.Kind == ScreenElementKind.Countdown && _profile?.Session is { HasCountdownImage: true } look)
        {
            var image = new Image { Stretch = Stretch.Uniform };
            if (ScreenMedia.KindOf(look.CountdownImage) == ScreenMediaKind.AnimatedGif)
            {
                StopCountdownPreview();
                _countdownPreviewGif = new AnimatedGifPlayer(image);
                _countdownPreviewGif.Play(ProfileLoader.ResolveAsset(_profile, look.CountdownImage));
            }
            else
            {
                image.Source = LoadArtwork(look.CountdownImage);
            }
            return image;
        }
        return null;
    }

    /// <summary>
    /// The asset overlay a screen opens with, drawn under the boxes the way the guest sees it on
    /// arrival. Its box is drawn with the other elements.
    /// </summary>
    private void AddOverlayVisual(Screen screen, ScreenOverlay overlay)
    {
        if (overlay.Hidden || overlay.Kind != ScreenMediaKind.Image
            || !string.Equals(overlay.Id, screen.DefaultOverlayId, StringComparison.Ordinal)
            || LoadArtwork(overlay.Path) is not { } picture)
        {
            return;
        }

        var region = overlay.Region ?? LayoutRegion.Full();
        var image = new Image
        {
            Source = picture,
            Stretch = Stretch.Fill,
            Width = region.Width * CanvasHost.Width,
            Height = region.Height * CanvasHost.Height,
            Opacity = Math.Clamp(overlay.Opacity, 0, 1),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(image, region.X * CanvasHost.Width);
        Canvas.SetTop(image, region.Y * CanvasHost.Height);
        HotspotCanvas.Children.Add(image);
    }
}
