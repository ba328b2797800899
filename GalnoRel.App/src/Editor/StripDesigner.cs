/*
 * Supplies the helpers behind the photo-strip template designer: a gesture state list for the
 * designer window, a wrapper that treats photo cells, image assets and text blocks alike, an inch
 * ruler and a full-sheet preview window. StripItem reads and writes straight through to the model
 * it wraps, so moves, resizes, stacking steps, copies and removals change the StripLayout lists
 * directly. AllOf builds the bottom-to-top stack the designer works from, while Nudge and
 * DuplicateInto reorder or grow those same lists. The ruler redraws only when Set receives a
 * changed length or scale, and the preview renders the layout to PNG before showing it in a
 * separate window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Delivery;
using GalnoRel.Printing;
using ImageStretch = System.Windows.Media.Stretch;

namespace GalnoRel.App.Editor;

/// <summary>
/// A photo-strip template, laid out physically: the strip is the paper — a ruled page you put
/// photo cells, text, and image assets on. Gestures: press on an item moves it, marquee a
/// region, pull a handle to resize/rotate.
/// </summary>
public partial class StripDesignerWindow : Window, IColorPickerHost
{
    private enum Gesture
    {
        None,
        PendingMove,
        Move,
        PendingMarquee,
        Marquee,
        Resize,
        Rotate
    }
}

/// <summary>
/// One manipulable thing on the page — a photo cell, an image asset or a text block, with the
/// uniform geometry accessors the selection and the gestures need.
/// </summary>
internal sealed class StripItem
{
    /// <summary>
    /// The wrapped layout object. The constructors fix it together with Kind, and it is get-only,
    /// so the two always agree.
    /// </summary>
    public object Model { get; }
    public StripItemKind Kind { get; }

    public StripItem(StripSlot slot) { Model = slot; Kind = StripItemKind.Photo; }
    public StripItem(StripAsset asset) { Model = asset; Kind = StripItemKind.Image; }
    public StripItem(StripText text) { Model = text; Kind = StripItemKind.Text; }

    public StripSlot Slot => Model as StripSlot;
    public StripAsset Asset => Model as StripAsset;
    public StripText Text => Model as StripText;

    public double X
    {
        // Each geometry accessor dispatches on the model type. The default arm reads 0 and the
        // setter drops the value, but the constructors only admit the three handled types.
        get => Model switch { StripSlot s => s.X, StripAsset a => a.X, StripText t => t.X, _ => 0 };
        set { switch (Model) { case StripSlot s: s.X = value; break; case StripAsset a: a.X = value; break; case StripText t: t.X = value; break; } }
    }

    public double Y
    {
        get => Model switch { StripSlot s => s.Y, StripAsset a => a.Y, StripText t => t.Y, _ => 0 };
        set { switch (Model) { case StripSlot s: s.Y = value; break; case StripAsset a: a.Y = value; break; case StripText t: t.Y = value; break; } }
    }

    public double Width
    {
        get => Model switch { StripSlot s => s.Width, StripAsset a => a.Width, StripText t => t.Width, _ => 0 };
        set { switch (Model) { case StripSlot s: s.Width = value; break; case StripAsset a: a.Width = value; break; case StripText t: t.Width = value; break; } }
    }

    public double Height
    {
        get => Model switch { StripSlot s => s.Height, StripAsset a => a.Height, StripText t => t.Height, _ => 0 };
        set { switch (Model) { case StripSlot s: s.Height = value; break; case StripAsset a: a.Height = value; break; case StripText t: t.Height = value; break; } }
    }

    public double Rotation
    {
        get => Model switch { StripSlot s => s.Rotation, StripAsset a => a.Rotation, StripText t => t.Rotation, _ => 0 };
        set { switch (Model) { case StripSlot s: s.Rotation = value; break; case StripAsset a: a.Rotation = value; break; case StripText t: t.Rotation = value; break; } }
    }

    public bool AbovePhotos
    {
        // Photo cells carry no such flag, so they read as false here and the setter ignores them.
        get => Model is StripAsset a ? a.AbovePhotos : Model is StripText t && t.AbovePhotos;
        set { if (Model is StripAsset a) a.AbovePhotos = value; else if (Model is StripText t) t.AbovePhotos = value; }
    }

    public Rect Bounds
    {
        get => new(X, Y, Width, Height);
        // Writes the four values one after another onto the model.
        set { X = value.X; Y = value.Y; Width = value.Width; Height = value.Height; }
    }

    /// <summary>
    /// Photo cells are named by their PhotoIndex, for example "Photo 2". Blank asset names and
    /// blank text fall back to the kind word.
    /// </summary>
    public string Name => Model switch
    {
        StripSlot => "Photo " + Slot!.PhotoIndex,
        StripAsset a => string.IsNullOrWhiteSpace(a.Name) ? "Image" : a.Name!,
        StripText t => string.IsNullOrWhiteSpace(t.Text) ? "Text" : t.Text,
        _ => "?"
    };

    /// <summary>
    /// Model is typed as object, so this is a reference comparison. AllOf creates fresh wrappers on
    /// every call, so callers match items by model identity and not by wrapper.
    /// </summary>
    public bool Is(object model) => Model == model;

    /// <summary>
    /// A fixed colour for each kind, with Text taking the default arm.
    /// </summary>
    public static Color ColorOf(StripItemKind kind) => kind switch
    {
        StripItemKind.Photo => Color.FromRgb(96, 165, 250),
        StripItemKind.Image => Color.FromRgb(247, 144, 9),
        _ => Color.FromRgb(126, 106, 245)
    };

    /// <summary>Below-photos assets and text first, then the cells, then above-photos assets and
    /// text — each sublist in its own slot/asset/text order (the top of the stack is the end).</summary>
    public static List<StripItem> AllOf(StripLayout layout)
    {
        // A layout with one below-photos asset, two slots and one above-photos text yields [asset,
        // slot 1, slot 2, text].
        var items = new List<StripItem>();
        foreach (var a in layout.Assets.Where(a => !a.AbovePhotos)) items.Add(new(a)); // backs photos and text
        foreach (var t in layout.Texts.Where(t => !t.AbovePhotos)) items.Add(new(t));
        foreach (var slot in layout.Slots) items.Add(new(slot));
        foreach (var a in layout.Assets.Where(a => a.AbovePhotos)) items.Add(new(a));          // overlays
        foreach (var t in layout.Texts.Where(t => t.AbovePhotos)) items.Add(new(t));
        return items;
    }

    /// <summary>
    /// Removes the model from its own list and leaves the layout unchanged if the model is not in
    /// it.
    /// </summary>
    public void RemoveFrom(StripLayout layout)
    {
        switch (Model)
        {
            case StripSlot s: layout.Slots.Remove(s); break;
            case StripAsset a: layout.Assets.Remove(a); break;
            case StripText t: layout.Texts.Remove(t); break;
        }
    }

    /// <summary>A copy of the item (slot, asset or text), added to the same layout next to the original.</summary>
    public StripItem DuplicateInto(StripLayout layout)
    {
        if (Model is StripSlot slot)
        {
            var copy = slot.Clone();
            // Places the copy right after the original. With the original at index 2 of 3, the
            // copy goes in at 3, the end. If the original is missing, IndexOf gives -1 and the
            // copy lands at index 0; Math.Min keeps the index within Count.
            layout.Slots.Insert(Math.Min(layout.Slots.Count, layout.Slots.IndexOf(slot) + 1), copy);
            return new StripItem(copy);
        }
        if (Model is StripAsset asset)
        {
            var copy = asset.Clone();
            layout.Assets.Insert(Math.Min(layout.Assets.Count, layout.Assets.IndexOf(asset) + 1), copy);
            return new StripItem(copy);
        }
        // Anything that is neither a slot nor an asset is treated as text.
        var text = (StripText)Model;
        var textCopy = text.Clone();
        layout.Texts.Insert(Math.Min(layout.Texts.Count, layout.Texts.IndexOf(text) + 1), textCopy);
        return new StripItem(textCopy);
    }

    /// <summary>Steps the item one stacking level (−1 back, +1 forward) within its own list —
    /// photos among photos, assets among assets, text among text.</summary>
    public bool Nudge(StripLayout layout, int direction) => Model switch
    {
        StripSlot s => NudgeIn(layout.Slots, s, direction),
        StripAsset a => NudgeIn(layout.Assets, a, direction),
        StripText t => NudgeIn(layout.Texts, t, direction),
        _ => false
    };

    /// <summary>
    /// Swaps the item with its neighbour. Nudging b forward in [a, b, c] removes it at index 1 to
    /// get [a, c], then inserts it at 2 to get [a, c, b]. It returns false and leaves the list
    /// untouched when the item is missing or already at that end.
    /// </summary>
    private static bool NudgeIn<T>(List<T> list, T item, int direction)
    {
        var i = list.IndexOf(item);
        var target = i + direction;
        if (i < 0 || target < 0 || target >= list.Count) return false;
        list.RemoveAt(i);
        list.Insert(target, item);
        return true;
    }
}

/// <summary>A page ruler in inches: ticks subdivided as finely as the zoom allows, with a label
/// at every whole inch.</summary>
internal sealed class StripRuler : FrameworkElement
{
    private static readonly Typeface Face = new("Segoe UI");
    private static readonly Brush Ink = Frozen(Color.FromRgb(154, 160, 170));
    private static readonly Pen Major = new(Frozen(Color.FromRgb(138, 144, 156)), 1), Minor = new(Frozen(Color.FromRgb(91, 97, 112)), 1);
    private static readonly Brush Ground = Frozen(Color.FromRgb(42, 42, 48));

    /// <summary>True for the top and bottom strips (ruled left to right), false for the side strips.</summary>
    public bool Horizontal { get; init; } = true;

    /// <summary>
    /// The scale starts at 84 pixels per inch and the length at 0 until Set is first called.
    /// </summary>
    private double _pixelsPerInch = 84, _inches;

    /// <summary>
    /// The pens are shared by every ruler, so they are frozen once, which makes them immutable and
    /// cheaper to render.
    /// </summary>
    static StripRuler() { Major.Freeze(); Minor.Freeze(); }

    private static Brush Frozen(Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; }

    public void Set(double inches, double pixelsPerInch)
    {
        // Changes smaller than these tolerances skip the redraw.
        if (Math.Abs(inches - _inches) < 0.0001 && Math.Abs(pixelsPerInch - _pixelsPerInch) < 0.01) return;
        _inches = inches;
        _pixelsPerInch = pixelsPerInch;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Length runs along the ruler and thickness across it, so one drawing routine serves both
        // orientations.
        double length = Horizontal ? ActualWidth : ActualHeight, thickness = Horizontal ? ActualHeight : ActualWidth;
        dc.DrawRectangle(Ground, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (length <= 0 || _pixelsPerInch <= 0) return;
        // Picks the finest division that keeps ticks at least 5 pixels apart. At 84 ppi, 84/16 =
        // 5.25 gives sixteenths. At 60 ppi, 3.75 is too tight but 7.5 allows eighths. At 30 ppi it
        // falls back to quarters.
        int subdivisions = _pixelsPerInch / 16 >= 5 ? 16 : _pixelsPerInch / 8 >= 5 ? 8 : 4;
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The 0.001 margin keeps the final whole-inch tick from being lost to rounding, and the
        // offset check below stops drawing once past the visible length.
        for (int step = 0; step <= _inches * subdivisions + 0.001; step++)
        {
            double offset = step * _pixelsPerInch / subdivisions;
            if (offset > length + 0.5) break;
            bool major = step % subdivisions == 0;
            // subdivisions/2 is 8, 4 or 2, so this marks every half inch.
            bool half = step % (subdivisions / 2) == 0;
            // Whole inches get 55% of the thickness, half inches 30% and all other ticks 16%.
            double tick = major ? thickness * 0.55 : half ? thickness * 0.3 : thickness * 0.16;
            var pen = major ? Major : Minor;
            // Rounding and then adding half a pixel centres the one-pixel line on a device pixel
            // so it draws sharp.
            var at = Math.Round(offset) + 0.5;
            if (Horizontal) dc.DrawLine(pen, new Point(at, thickness), new Point(at, thickness - tick));
            else dc.DrawLine(pen, new Point(thickness, at), new Point(thickness - tick, at));
            if (!major) continue;
            // Integer division turns the step back into the whole inch number, for example step 32
            // at sixteenths gives 2.
            var label = new FormattedText((step / subdivisions).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, 9, Ink, pixelsPerDip);
            if (Horizontal) dc.DrawText(label, new Point(at + 3, 1));
            else dc.DrawText(label, new Point(2, at + 1));
        }
    }
}

/// <summary>Renders the layout as a sheet (with the latest session's photos when there are any)
/// in a scrollable preview window.</summary>
internal static class StripSheetPreview
{
    public static void Show(Window owner, Profile profile, StripLayout layout, string title)
    {
        // Any failure while loading photos, rendering or building the window ends in a message box
        // with the exception text.
        try
        {
            // Looks at up to 12 photos from the latest session, drops unreadable files and keeps
            // as many as the layout requires, but at least one.
            var photos = CaptureLibrary.LatestSessionPhotos(profile.Id, take: 12)
                .Select(ReadAllBytesOrNull).Where(bytes => bytes != null).Select(bytes => bytes!).Take(Math.Max(1, layout.RequiredPhotoCount)).ToList();
            // Asset paths are resolved against the profile, and watermark text is passed only when
            // the license state is watermarked. Null photos are passed when none could be read,
            // and the text tokens are filled with sample values for the current time.
            var png = StripPreviewRenderer.RenderSheet(layout, path => ProfileLoader.ResolveAsset(profile, path),
                App.License.State.IsWatermarked ? "GALNOREL TRIAL" : null,
                photos.Count > 0 ? photos : null,
                textValues: TextTokens.Sample(profile, DateTime.Now, screen: null, showPremiumText: GalnoRel.App.Studio.PluginGates.JalleDor));
            var image = new BitmapImage();
            using (var stream = new MemoryStream(png))
            {
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, which is why the stream can be
                // disposed when the using block closes.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // For example, a 1800-pixel-wide sheet is decoded at 1600 pixels, while narrower
                // sheets keep their own width.
                image.DecodePixelWidth = Math.Min(layout.SheetPixelWidth, 1600); // light on screen
                image.StreamSource = stream;
                image.EndInit();
            }
            // Freezing makes the decoded image read-only.
            image.Freeze();
            var imageView = new System.Windows.Controls.Image { Source = image, Stretch = ImageStretch.Uniform, Margin = new(16) };
            var window = new Window
            {
                Title = $"{title}  ·  {layout.SheetWidthInches:0.##} × {layout.SheetHeightInches:0.##} in at {layout.Dpi} dpi  ·  {layout.SheetPixelWidth} × {layout.SheetPixelHeight} px",
                Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = Math.Min(1100, (owner?.ActualWidth ?? 1200) * 0.8), Height = Math.Min(1000, (owner?.ActualHeight ?? 900) * 0.9),
                Background = new SolidColorBrush(Color.FromRgb(42, 47, 56)),
                Content = new ScrollViewer { Content = imageView, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };
            // Shown modeless, so the designer stays usable while the preview is open.
            window.Show();
        }
        catch (Exception ex) { MessageBox.Show(owner, "Could not render the preview: " + ex.Message, "Preview failed"); }
    }

    /// <summary>
    /// Any read error yields null, and the caller filters those out.
    /// </summary>
    private static byte[]? ReadAllBytesOrNull(string path)
    {
        try { return File.ReadAllBytes(path); }
        catch (Exception) { return null; }
    }
}
