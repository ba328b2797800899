using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// Plays an animated GIF in an <see cref="Image"/>, which on its own shows only the first frame.
/// Frames are composed the way the file asks (each frame's place, delay and disposal) once, up
/// front, and then shown in turn on a timer, looping.
/// </summary>
public sealed class AnimatedGifPlayer : IDisposable
{
    /// <summary>Browsers treat a delay under 20 ms as 100 ms; so does this.</summary>
    private static readonly TimeSpan ShortestDelay = TimeSpan.FromMilliseconds(20);
    private static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(100);

    private readonly Image _target;
    private readonly DispatcherTimer _timer;
    private List<(BitmapSource Frame, TimeSpan Delay)> _frames = [];
    private int _index;

    public AnimatedGifPlayer(Image target)
    {
        _target = target;
        _timer = new DispatcherTimer(DispatcherPriority.Render, target.Dispatcher);
        _timer.Tick += (_, _) => Advance();
    }

    /// <summary>Raised when a file can only be shown in part (as a still), with why.</summary>
    public event EventHandler<string>? PlaybackDegraded;

    public void Play(string path)
    {
        using var file = File.OpenRead(path);
        Play(file, Path.GetFileName(path));
    }

    public void Play(Stream stream) => Play(stream, "the animation");

    private void Play(Stream stream, string name)
    {
        Stop();
        var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        try
        {
            _frames = Compose(decoder);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException)
        {
            // Frame data the composer can't read: the first frame as it comes, standing still.
            _frames = [(decoder.Frames[0], DefaultDelay)];
            PlaybackDegraded?.Invoke(this, $"{name} shows as a still picture: {ex.Message}");
        }
        _index = 0;
        _target.Source = _frames[0].Frame;
        if (_frames.Count > 1)
        {
            _timer.Interval = _frames[0].Delay;
            _timer.Start();
        }
    }

    public void Stop()
    {
        _timer.Stop();
        _frames = [];
    }

    public void Dispose()
    {
        Stop();
        _target.Source = null;
    }

    private void Advance()
    {
        if (_frames.Count == 0) return;
        _index = (_index + 1) % _frames.Count;
        _target.Source = _frames[_index].Frame;
        _timer.Interval = _frames[_index].Delay;
    }

    /// <summary>Every frame drawn onto the whole canvas as it looks when shown.</summary>
    private static List<(BitmapSource, TimeSpan)> Compose(GifBitmapDecoder decoder)
    {
        var first = decoder.Frames[0];
        int width = Read<ushort>(decoder.Metadata, "/logscrdesc/Width", (ushort)first.PixelWidth);
        int height = Read<ushort>(decoder.Metadata, "/logscrdesc/Height", (ushort)first.PixelHeight);
        var frames = new List<(BitmapSource, TimeSpan)>();
        BitmapSource? previous = null;
        foreach (var frame in decoder.Frames)
        {
            var metadata = (BitmapMetadata)frame.Metadata;
            var place = new Rect(Read<ushort>(metadata, "/imgdesc/Left", 0), Read<ushort>(metadata, "/imgdesc/Top", 0),
                frame.PixelWidth, frame.PixelHeight);
            var delay = TimeSpan.FromMilliseconds(Read<ushort>(metadata, "/grctlext/Delay", 10) * 10);
            int disposal = Read<byte>(metadata, "/grctlext/Disposal", 0);

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                if (previous is not null) context.DrawImage(previous, new Rect(0, 0, width, height));
                context.DrawImage(frame, place);
            }
            var shown = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            shown.Render(visual);
            shown.Freeze();
            frames.Add((shown, delay < ShortestDelay ? DefaultDelay : delay));

            // What the next frame is drawn over: 2 clears this frame's place, 3 goes back to before it.
            previous = disposal switch
            {
                2 => Cleared(shown, place, width, height),
                3 => previous,
                _ => shown
            };
        }
        return frames;
    }

    private static BitmapSource Cleared(BitmapSource shown, Rect place, int width, int height)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, width, height)), new RectangleGeometry(place)));
            context.DrawImage(shown, new Rect(0, 0, width, height));
        }
        var cleared = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        cleared.Render(visual);
        cleared.Freeze();
        return cleared;
    }

    private static T Read<T>(ImageMetadata? metadata, string query, T fallback) where T : struct =>
        metadata is BitmapMetadata bitmap && bitmap.ContainsQuery(query) && bitmap.GetQuery(query) is T value
            ? value
            : fallback;
}
