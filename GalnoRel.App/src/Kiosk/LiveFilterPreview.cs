using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// Renders a camera frame through the shop's live-view colour matrix, on the CPU, for a preview that
/// cannot use the booth's shader effect.
///
/// One reusable buffer and bitmap per size, so a 30 fps camera does not allocate 30 frames a second.
/// </summary>
internal sealed class LiveFilterPreview
{
    private readonly float[] _m;
    private WriteableBitmap? _target;
    private byte[] _pixels = Array.Empty<byte>();

    public LiveFilterPreview(float[] coefficients)
    {
        if (coefficients.Length != 25)
            throw new ArgumentException("A color matrix has 25 coefficients.", nameof(coefficients));
        // The array is kept, not copied, so later changes to it show on the next frame.
        _m = coefficients;
    }

    /// <summary>The frame with the matrix applied. Safe to paint on the next dispatcher pass.</summary>
    public BitmapSource Apply(BitmapSource frame)
    {
        // Work in 32-bit BGR(A); any other format is converted first.
        var source = frame.Format == PixelFormats.Bgra32 || frame.Format == PixelFormats.Bgr32
            ? frame
            : new FormatConvertedBitmap(frame, PixelFormats.Bgr32, null, 0);
        int width = source.PixelWidth, height = source.PixelHeight;
        // Four bytes per pixel holds for both Bgra32 and Bgr32.
        int stride = width * 4;

        int length = stride * height;
        // The buffer only grows. A smaller frame uses just its first length bytes.
        if (_pixels.Length < length) _pixels = new byte[length];
        source.CopyPixels(_pixels, stride, 0);

        // Copied out once, rather than indexed into _m for every pixel.
        float m00 = _m[0], m01 = _m[1], m02 = _m[2];
        float m10 = _m[5], m11 = _m[6], m12 = _m[7];
        float m20 = _m[10], m21 = _m[11], m22 = _m[12];
        // Row four holds the offsets in 0–1 units, scaled to byte range, so an offset of 0.1 adds
        // 25.5.
        float r0 = _m[20] * 255, r1 = _m[21] * 255, r2 = _m[22] * 255;
        byte[] p = _pixels;
        for (int i = 0; i < length; i += 4)
        {
            float b = p[i], g = p[i + 1], r = p[i + 2];
            // The alpha row and column are left out: the frame is opaque, and alpha is not touched.
            float ro = r * m00 + g * m10 + b * m20 + r0;
            float go = r * m01 + g * m11 + b * m21 + r1;
            float bo = r * m02 + g * m12 + b * m22 + r2;
            p[i] = Clamp(bo); p[i + 1] = Clamp(go); p[i + 2] = Clamp(ro);
        }

        // The same bitmap is reused while the size stays the same, so the next Apply overwrites
        // the frame returned now.
        if (_target is null || _target.PixelWidth != width || _target.PixelHeight != height)
            _target = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
        _target.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), p, stride, 0);
        return _target;
    }

    /// <summary>
    /// Values are clamped to 0–255 and rounded half up, so 127.6 becomes 128 and -3 becomes 0.
    /// </summary>
    private static byte Clamp(float value) => value <= 0 ? (byte)0 : value >= 255 ? (byte)255 : (byte)(value + 0.5f);
}
