/*
 * Builds the kiosk screen's layer surface. It shows one asset overlay (a picture, video or GIF) on
 * the overlay canvas, draws the picture and text layers the screen catalogues, and sets the
 * z-order of both fixed and dynamic layers. Positions are kept as regions in fractions of the
 * hosting canvas, and the layout methods turn them into pixels again whenever that canvas changes
 * size. RenderOverlay stores _overlayRegion for LayoutOverlayLayer to read. Dynamic layers go into
 * _dynamicLayers tagged with their stack key, which is how ApplyLayerOrder finds them and
 * ClearDynamicLayers removes them. ApplyLiveFilter sets the preview filter and the live-view
 * decode width.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.App.Editor;
using GalnoRel.App.Kiosk;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App;

public partial class MainWindow
{
    /// <summary>Show the screen's chosen asset overlay (picture, video or GIF)
    /// over the overlay canvas, after stopping whatever overlay played before.</summary>
    private void RenderOverlay(GalnoRel.Core.Models.Screen screen, string? overlayId)
    {
        // Stopping first means a hidden, missing or failing overlay leaves nothing from the
        // previous one on screen, because each early return below leaves the canvas empty.
        StopOverlayMedia();
        // A null overlayId means no overlay, and ids match case-sensitively.
        var item = overlayId == null ? null : screen.Overlays.FirstOrDefault(o => string.Equals(o.Id, overlayId, StringComparison.Ordinal));
        // Hidden items, items with a blank path and items the screen does not show under the key
        // "overlay:" plus the id are all skipped.
        if (item == null || item.Hidden || string.IsNullOrWhiteSpace(item.Path) || !Shows(screen, "overlay:" + item.Id)) return;
        try
        {
            var resolved = ProfileLoader.ResolveAsset(_profile, item.Path);
            // A missing file is reported as a Profile fault and nothing is shown.
            if (!File.Exists(resolved))
            {
                OnFault(new BoothFault(BoothComponent.Profile, "",
                    $"Asset overlay '{item.DisplayName}' on '{screen.Id}' is missing: {item.Path}"));
                return;
            }

            // A region-less overlay covers the whole canvas. The region is kept in a field so
            // later resizes can lay it out again.
            _overlayRegion = item.Region ?? LayoutRegion.Full();
            // Opacity is held to 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
            var opacity = Math.Clamp(item.Opacity, 0, 1);
            switch (item.Kind)
            {
                case ScreenMediaKind.Video:
                    OverlayVideo.Opacity = opacity;
                    OverlayVideo.Source = new Uri(resolved, UriKind.Absolute);
                    OverlayVideo.Visibility = Visibility.Visible;
                    OverlayVideo.Play();
                    break;
                // The GIF player is created on first use and reused for every later GIF overlay.
                case ScreenMediaKind.AnimatedGif:
                    // A GIF is decoded by AnimatedGifPlayer rather than handed to MediaElement.
                    _overlayGifPlayer ??= CreateOverlayGifPlayer();
                    OverlayGifImage.Opacity = opacity;
                    OverlayGifImage.Visibility = Visibility.Visible;
                    _overlayGifPlayer.Play(resolved);
                    break;
                // Any kind other than video or GIF is treated as a still picture.
                default:
                    OverlayImage.Opacity = opacity;
                    OverlayImage.Source = LoadDesign(resolved);
                    OverlayImage.Visibility = Visibility.Visible;
                    break;
            }
            // If the canvas has no size yet, this returns without placing anything, and
            // SwitchOverlayCanvas_SizeChanged places the layer once the canvas has a size.
            LayoutOverlayLayer();
        }
        catch (Exception ex)
        {
            // An exception from resolving or loading is reported as a Profile fault instead of
            // being thrown to the caller.
            OnFault(new BoothFault(BoothComponent.Profile, "", $"Asset overlay '{item.DisplayName}' on '{screen.Id}' failed to load: {ex.Message}"));
        }
    }

    private AnimatedGifPlayer CreateOverlayGifPlayer()
    {
        var player = new AnimatedGifPlayer(OverlayGifImage);
        // Degraded GIF playback is only logged as an Error event under the profile id. It does not
        // raise a booth fault.
        player.PlaybackDegraded += (_, message) => _eventLogger.Log(_profile.Id, "Error", message);
        return player;
    }

    private void StopOverlayMedia()
    {
        // The player is null until a GIF overlay has played. Sources are cleared as well as
        // hidden, so no earlier media keeps showing or playing.
        _overlayGifPlayer?.Stop();
        OverlayGifImage.Visibility = Visibility.Collapsed;
        OverlayGifImage.Source = null;

        OverlayVideo.Stop();
        OverlayVideo.Source = null;
        OverlayVideo.Visibility = Visibility.Collapsed;

        OverlayImage.Visibility = Visibility.Collapsed;
        OverlayImage.Source = null;
    }

    /// <summary>Size/position the overlay layer shared by the overlay picture and video.</summary>
    private void LayoutOverlayLayer()
    {
        var width = SwitchOverlayCanvas.ActualWidth;
        var height = SwitchOverlayCanvas.ActualHeight;
        // Before the first layout the canvas measures 0×0, and placing layers then would give them
        // zero size.
        if (width <= 0 || height <= 0) return;
        // All three elements get the same rectangle, so whichever one is visible fills the region.
        foreach (var layer in new FrameworkElement[] { OverlayImage, OverlayGifImage, OverlayVideo })
        {
            // For example, a region with X 0.25 and Width 0.5 on a 1920-pixel canvas gives Left
            // 480 and Width 960.
            Canvas.SetLeft(layer, _overlayRegion.X * width);
            Canvas.SetTop(layer, _overlayRegion.Y * height);
            layer.Width = _overlayRegion.Width * width;
            layer.Height = _overlayRegion.Height * height;
        }
    }

    private void SwitchOverlayCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutOverlayLayer();

    /// <summary>Loop the overlay video.</summary>
    private void OverlayVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Rewinding to zero before Play makes the video start again from the beginning once it
        // ends.
        OverlayVideo.Position = TimeSpan.Zero;
        OverlayVideo.Play();
    }

    private void OverlayVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // A video that fails to play is hidden and logged, not raised as a fault the way a missing
        // file is.
        OverlayVideo.Visibility = Visibility.Collapsed;
        _eventLogger.Log(_profile.Id, "Error", "Asset overlay video failed to play: " + e.ErrorException.Message);
    }

    /// <summary>Install (or clear) the preview's picture adjustment and choose the
    /// live-view decode width to go with it.</summary>
    private void ApplyLiveFilter(string filterId)
    {
        // Null coefficients leave the preview unfiltered.
        var coefficients = GalnoRel.Printing.PhotoFilters.CoefficientsFor(filterId, _profile.CustomFilters);
        _liveFilter = coefficients == null ? null : new LiveFilterPreview(coefficients);
        // A filtered preview decodes no wider than the filtered decode width.
        Volatile.Write(ref _liveViewDecodeWidthNow, _liveFilter == null ? _liveViewDecodeWidth : Math.Min(_liveViewDecodeWidth, FilteredLiveViewDecodeWidth));
    }

    /// <summary>Drop every asset layer (a state change or a fresh catalogue).</summary>
    private void ClearDynamicLayers()
    {
        // Only layers added through AddDynamicLayer are removed. The fixed layers in LayersHost
        // stay.
        foreach (var layer in _dynamicLayers) LayersHost.Children.Remove(layer);
        _dynamicLayers.Clear();
    }

    /// <summary>Add one tagged layer (key names it for z-order).</summary>
    private Canvas AddDynamicLayer(string key, FrameworkElement child, bool hitTestable)
    {
        // ApplyLayerOrder matches on the Tag. With hitTestable false, taps pass through to the
        // layers below.
        var layer = new Canvas { Tag = key, IsHitTestVisible = hitTestable };
        layer.Children.Add(child);
        LayersHost.Children.Add(layer);
        _dynamicLayers.Add(layer);
        return layer;
    }

    /// <summary>Lay the layer surface out as the screen's stack says: each key
    /// in order gets the next z-index, whether it names a fixed layer or a
    /// dynamic one.</summary>
    private void ApplyLayerOrder(Screen screen)
    {
        // z starts at 10 and each key adds 10, so the first key gets 20. The gaps leave room for
        // the live view's +1 and +2 offsets.
        var z = 10;
        var firstButton = int.MaxValue;
        foreach (var key in ScreenLayers.OrderedKeys(screen))
        {
            z += 10;
            switch (key)
            {
                // The live view, its watermark and the design overlay stack in that order within a
                // single step.
                case "live":
                    Panel.SetZIndex(LiveViewLayer, z);
                    Panel.SetZIndex(LiveViewWatermark, z + 1);
                    Panel.SetZIndex(DesignOverlayImage, z + 2);
                    break;
                case "strip":
                    Panel.SetZIndex(StripLayer, z);
                    break;
                case "animation":
                    Panel.SetZIndex(AnimationLayer, z);
                    break;
                case "sessionvideo":
                    Panel.SetZIndex(SessionVideoLayer, z);
                    break;
                case "review":
                    Panel.SetZIndex(PhotoReviewBorder, z);
                    break;
                // photo[6..] drops the six-character "photo:" prefix. The shared PhotoPaneHost
                // ends up with the z of the last photo key, while each held pane whose id matches
                // gets its own key's z.
                case var photo when photo.StartsWith("photo:", StringComparison.Ordinal):
                    Panel.SetZIndex(PhotoPaneHost, z);
                    foreach (var held in _photoPanes.Where(p => string.Equals(p.Pane.Id, photo[6..], StringComparison.Ordinal)))
                        Panel.SetZIndex(held.Host, z);
                    break;
                case "sessions":
                    Panel.SetZIndex(SessionBrowserCanvas, z);
                    break;
                case "overlay":
                    Panel.SetZIndex(SwitchOverlayCanvas, z);
                    break;
                case "form":
                    Panel.SetZIndex(FormCanvas, z);
                    break;
                default:
                    // Any other key is matched to dynamic layers by tag. A key with no matching
                    // layer still uses up a z step, and button keys record the lowest z they
                    // received.
                    foreach (var layer in _dynamicLayers.Where(l => Equals(l.Tag, key)))
                        Panel.SetZIndex(layer, z);
                    if (key.StartsWith("button:", StringComparison.Ordinal)) firstButton = Math.Min(firstButton, z);
                    break;
            }
        }

        // The hotspot channel sits just below the first placed button layer,
        // or above everything when no button was placed.
        Panel.SetZIndex(HotspotCanvas, firstButton == int.MaxValue ? z + 10 : firstButton - 1);
    }

    /// <summary>Draw the screen's catalogued assets and texts into the layer
    /// surface. These layers ignore clicks. Missing files skip.</summary>
    private void RenderDesignAssets(Screen screen)
    {
        // Layers are added in the order of screen.Assets, and none of them take taps.
        foreach (var asset in screen.Assets.Where(a => !a.Hidden && !string.IsNullOrWhiteSpace(a.Path) && Shows(screen, "asset:" + a.Id)))
        {
            try
            {
                var resolved = ProfileLoader.ResolveAsset(_profile, asset.Path);
                // Unlike the overlay, a missing asset file is skipped silently.
                if (!File.Exists(resolved)) continue;
                var picture = new Image
                {
                    Source = LoadImage(resolved),
                    Stretch = Stretch.Uniform, Tag = asset,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(asset.Rotation),
                };
                RenderOptions.SetBitmapScalingMode(picture, DesignScaling);
                // The key "asset:" plus the id is the same key ApplyLayerOrder matches in its
                // default case.
                AddDynamicLayer("asset:" + asset.Id, picture, false);
            }
            catch (Exception ex)
            {
                // A failing asset is reported, and the loop goes on to the next one.
                OnFault(new BoothFault(BoothComponent.Profile, "",
                    $"Could not draw the asset '{asset.Path}' on '{screen.Id}': {ex.Message}"));
            }
        }

        // Resolve {{token}}s once for the whole screen's text layers.
        var tokens = _stateMachine.ScreenTokens;
        // Each text sits in a Grid frame that rotates about its centre, and the frame's Tag
        // carries the ScreenText that LayoutDesignAssets reads.
        foreach (var text in screen.Texts.Where(t => !t.Hidden && Shows(screen, "text:" + t.Id)))
        {
            var inlines = new TextBlock
            {
                FontFamily = AppFonts.Resolve(_profile, text.FontFamily),
                FontWeight = text.Bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = ColorPickerWindow.BrushFrom(text.Color, false) ?? Brushes.White,
                TextAlignment = text.Align switch
                {
                    TextAlign.Left => TextAlignment.Left,
                    TextAlign.Right => TextAlignment.Right,
                    _ => TextAlignment.Center,
                },
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            StyledInlines.SetStyled(inlines, text.Text, tokens);
            var frame = new Grid
            {
                Tag = text,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(text.Rotation),
            };
            frame.Children.Add(inlines);
            AddDynamicLayer("text:" + text.Id, frame, false);
        }

        // The layers are placed right away. If LayersHost has no size yet, they are placed on a
        // later resize.
        LayoutDesignAssets();
    }

    /// <summary>Lay the asset layers over the current layer surface (called on
    /// render and on resize - the canvas the layers sit in scales with the
    /// window).</summary>
    private void LayoutDesignAssets()
    {
        var width = LayersHost.ActualWidth;
        var height = LayersHost.ActualHeight;
        if (width <= 0 || height <= 0) return;
        foreach (var layer in _dynamicLayers)
        {
            foreach (var picture in layer.Children.OfType<FrameworkElement>())
            {
                // Only frames tagged with a ScreenAsset or ScreenText can carry a region.
                var region = picture.Tag switch
                {
                    ScreenAsset asset => asset.Region,
                    ScreenText screenText => screenText.Region,
                    _ => null,
                };
                if (region == null) continue;   // positioned by the screen layout
                Canvas.SetLeft(picture, region.X * width);
                Canvas.SetTop(picture, region.Y * height);
                picture.Width = region.Width * width;
                picture.Height = region.Height * height;
                // The font follows the window: FontSize states a fraction of its
                // height, the same way regions state fractions of its width and height.
                if (picture.Tag is ScreenText text
                    && picture is Grid frame && frame.Children.Count > 0
                    && frame.Children[0] is TextBlock inlines)
                {
                    // For example, a FontSize of 0.05 at a height of 1080 gives 54. The result
                    // never drops below 4.
                    inlines.FontSize = Math.Max(4, text.FontSize * height);
                }
            }
        }
    }
}
