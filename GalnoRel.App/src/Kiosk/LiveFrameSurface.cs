using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// One decoded camera <i>preview</i> frame, ready to lock into a <see cref="WriteableBitmap"/>.
/// </summary>
internal sealed class FramePixels
{
    public int Width;
    public int Height;
    public byte[] Pixels = Array.Empty<byte>();
}

/// <summary>
/// Shows one WPF <see cref="System.Windows.Controls.Image"/> worth of camera preview frames, on the UI thread.
/// </summary>
internal sealed class LiveFrameSurface
{
    private WriteableBitmap? _bitmap;
    private readonly FramePixels _pixels = new();

    /// <remarks>
    /// The bitmap is only replaced when the preview size changes; otherwise each frame is written into the same
    /// <see cref="WriteableBitmap"/>.
    /// </remarks>
    public BitmapSource Present(byte[] jpeg, int decodeWidth)
    {
        // Decodes on the calling thread into this surface's single buffer, then shows it.
        Decode(jpeg, decodeWidth, _pixels);
        return Show(_pixels);
    }

    public BitmapSource Show(FramePixels frame)
    {
        // The bitmap is rebuilt only when the frame size changes. Otherwise the same instance is
        // returned, and its pixels change under whoever holds it.
        if (_bitmap is null || _bitmap.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height)
        {
            _bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr32, null);
        }

        // A stride of Width*4 matches Bgr32. The buffer may be longer than the frame, because it
        // only grows, but only Height rows are read.
        _bitmap.WritePixels(
            new System.Windows.Int32Rect(0, 0, frame.Width, frame.Height),
            frame.Pixels, frame.Width * 4, 0);
        return _bitmap;
    }

    /// <remarks>
    /// <para>Frames wider than <paramref name="decodeWidth"/> are scaled down to it, keeping the aspect ratio.</para>
    /// <para>Decoded into <paramref name="into"/>'s own buffer, because allocating a new one per displayed frame would be
    /// garbage at every tick, for the whole of every preview.</para>
    /// </remarks>
    public static void Decode(byte[] jpeg, int decodeWidth, FramePixels into)
    {
        using var stream = new MemoryStream(jpeg, writable: false);
        using var bitmap = new Bitmap(stream);
        Bitmap source = bitmap;
        Bitmap? resized = null;
        // A decodeWidth of zero or less means the native size. Narrower frames are never scaled
        // up.
        if (decodeWidth > 0 && bitmap.Width > decodeWidth)
        {
            // For example, 1920x1080 at decodeWidth 640 gives 640x360. Math.Max keeps a very wide,
            // short frame from rounding to a height of zero.
            int height = Math.Max(1, (int)Math.Round(bitmap.Height * (decodeWidth / (double)bitmap.Width)));
            resized = new Bitmap(bitmap, new System.Drawing.Size(decodeWidth, height));
            source = resized;
        }
        try
        {
            int width = source.Width;
            int stride = width * 4;
            int needed = stride * source.Height;
            // The buffer only grows. A smaller frame reuses a larger buffer, so Width and Height,
            // not Pixels.Length, give the frame's extent.
            if (into.Pixels.Length < needed)
            {
                into.Pixels = new byte[needed];
            }
            BitmapData data = source.LockBits(
                new Rectangle(0, 0, width, source.Height),
                ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            try
            {
                // A 32bpp DIB is near always stride == width*4, but honor the stride rather than assume it.
                if (data.Stride == stride)
                {
                    Marshal.Copy(data.Scan0, into.Pixels, 0, needed);
                }
                else
                {
                    for (int row = 0; row < source.Height; row++)
                    {
                        Marshal.Copy(data.Scan0 + (row * data.Stride), into.Pixels, row * stride, stride);
                    }
                }
            }
            finally
            {
                source.UnlockBits(data);
            }
            // These are set only after a complete copy. A throw leaves the old dimensions in place
            // over partly overwritten pixels.
            into.Width = width;
            into.Height = source.Height;
        }
        finally
        {
            resized?.Dispose();
        }
    }
}
