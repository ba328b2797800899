using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GalnoRel.App.Studio;

/// <summary>
/// Debug hook so the running booth window can be saved as a PNG without a screen
/// share catching up with it. Nothing happens unless the
/// GALNOREL_SNAPSHOT_DIR environment variable names an existing folder.
/// </summary>
internal static class SnapshotHook
{
    /// <summary>
    /// Each call starts its own timer for one window, so several windows can each answer requests.
    /// The folder is checked only here, so a folder created later is not picked up by a window that
    /// is already attached.
    /// </summary>
    public static void Attach(Window window)
    {
        string? dir = Environment.GetEnvironmentVariable("GALNOREL_SNAPSHOT_DIR");
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            return;
        }

        // Polling every 700 ms answers a request within about that long once the dispatcher is
        // free.
        var timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(700),
        };
        timer.Tick += (_, _) =>
        {
            string marker = Path.Combine(dir, "snapshot.request");
            if (!File.Exists(marker))
            {
                return;
            }

            string request;
            try
            {
                // Reading and then deleting makes one request produce one image. If either step
                // throws IOException, the marker stays for the next tick.
                request = File.ReadAllText(marker).Trim();
                File.Delete(marker);
            }
            catch (IOException)
            {
                return;
            }

            // "name.png@title" saves only the window whose title contains "title".
            int at = request.IndexOf('@');
            string file = at < 0 ? request : request[..at];
            string? title = at < 0 ? null : request[(at + 1)..];
            // A window whose title does not match writes the request back so another window's hook
            // can take it. For example, "shot.png@settings" waits for a window whose title
            // contains "Settings".
            if (title is not null && !window.Title.Contains(title, StringComparison.OrdinalIgnoreCase))
            {
                try { File.WriteAllText(marker, request); } catch (IOException) { }
                return;
            }
            // A request such as "@Settings" has an empty name and falls back to this default.
            if (file.Length == 0)
            {
                file = "snapshot.png";
            }

            try
            {
                // Before the first layout the sizes are zero. The request has already been
                // consumed by then, so nothing is saved for it.
                if (window.Content is not FrameworkElement element
                    || element.ActualWidth < 1 || element.ActualHeight < 1)
                {
                    return;
                }

                // At 96 DPI one pixel equals one device-independent unit, so an element 800.4
                // units wide gives an 801-pixel image.
                var bitmap = new RenderTargetBitmap(
                    (int)Math.Ceiling(element.ActualWidth),
                    (int)Math.Ceiling(element.ActualHeight),
                    96, 96, PixelFormats.Pbgra32);

                // The root element carries no background of its own (the window
                // draws it), so fill that first or the image comes out transparent.
                var visual = new DrawingVisual();
                using (DrawingContext context = visual.RenderOpen())
                {
                    context.DrawRectangle(
                        window.Background ?? Brushes.White, null,
                        new Rect(0, 0, element.ActualWidth, element.ActualHeight));
                    context.DrawRectangle(
                        new VisualBrush(element), null,
                        new Rect(0, 0, element.ActualWidth, element.ActualHeight));
                }
                bitmap.Render(visual);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using FileStream stream = File.Create(Path.Combine(dir, file));
                encoder.Save(stream);
            }
            catch (Exception)
            {
                // Diagnostics must never disturb the booth.
            }
        };
        timer.Start();
        // Stopping on Closed keeps the timer from polling for a window that is gone.
        window.Closed += (_, _) => timer.Stop();
    }
}
