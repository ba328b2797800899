using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GalnoRel.App.Studio;

/// <summary>
/// Shows a JPEG next to a setting without the UI thread waiting on the disk.
/// </summary>
/// <remarks>
/// Decoding happens on <see cref="Task.Run(Func{Task})"/>, scaled down to the width asked
/// for. The <see cref="BitmapImage"/> it produces is frozen, and a frozen image is
/// thread-safe, so it can be handed back to the thread that owns the control.
///
/// If the file cannot be decoded, the caller's fallback is shown in its place.
/// </remarks>
internal static class ThumbnailLoader
{
    /// <summary>How many files decode at once.</summary>
    private static readonly SemaphoreSlim Gate = new(2, 2);

    /// <summary>
    /// The decode runs off the dispatcher, so the caller gets a container to put into
    /// the grid immediately and the image is swapped in when it is ready.
    ///
    /// The container is a <see cref="Decorator"/> rather than a Border because a Decorator
    /// has nothing to draw of its own: it holds the image, which is the only thing in it.
    /// </summary>
    public static Decorator Load(
        string path,
        int decodeWidth,
        Func<BitmapImage, UIElement> build,
        Func<UIElement> failed)
    {
        var host = new Decorator();
        // Not awaited, so the empty host is returned at once and filled in later.
        _ = PaintAsync();
        return host;

        async Task PaintAsync()
        {
            var image = await Task.Run(async () =>
            {
                await Gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not left open
                    // afterwards and the image can be frozen.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // The height follows the aspect ratio. For example, 4000x3000 decoded at 200
                    // becomes 200x150.
                    bitmap.DecodePixelWidth = decodeWidth;
                    // A relative path throws here and is caught, so the fallback is shown.
                    bitmap.UriSource = new Uri(path, UriKind.Absolute);
                    bitmap.EndInit();
                    // Without Freeze, the bitmap would belong to this pool thread and the UI
                    // thread could not use it.
                    bitmap.Freeze();
                    return bitmap;
                }
                catch (Exception) { return null; }
                finally { Gate.Release(); }
            });

            // After the await, this runs on the caller's context, which is the UI thread when Load
            // is called from there.
            host.Child = image is null ? failed() : build(image);
        }
    }
}
