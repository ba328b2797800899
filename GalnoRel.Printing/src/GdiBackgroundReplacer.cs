/*
 * Apply decodes the print JPEG into a 24-bit bitmap and builds a per-pixel keep mask, where 255
 * keeps the print and 0 shows the new backdrop. The mask comes either from a chroma key, which
 * also despills the pixels, or from an ONNX matting model. The mask is then softened by repeated
 * box blurs, and a cover-scaled, orientation-corrected background is blended in before
 * re-encoding. For the model path, the print is shrunk to the ModelSize result, packed into a
 * normalised NCHW tensor, run through the session, and expanded bilinearly back to full size. The
 * session is opened once, on first use, and shared by later calls.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// Replaces the backdrop of the print JPEG. Keying works in place; a background image needs a person mask from
/// MODNet. Images are resampled to the model's size before inference, while the mask is placed back at the
/// print's own resolution. A missing model or a failed read-back prints the original image.
/// </summary>
public sealed class GdiBackgroundReplacer : IBackgroundReplacer
{
    /// <summary>Side length MODNet brings the smaller image side to.</summary>
    private const int ModelReference = 512;

    private readonly string _modelPath;
    /// <summary>
    /// Lazy caches OpenModel's result, including null, so a model file that appears after the first
    /// AI request is not picked up by this instance; ModelInstalled, by contrast, checks the file
    /// on every read.
    /// </summary>
    private readonly Lazy<InferenceSession?> _session;

    /// <param name="modelPath">Path to modnet.onnx; defaults to the copy shipped next to the executable.</param>
    public GdiBackgroundReplacer(string? modelPath = null)
    {
        _modelPath = modelPath ?? DefaultModelPath;
        _session = new Lazy<InferenceSession?>(OpenModel);
    }

    /// <summary>Where the installer ships the model.</summary>
    public static string DefaultModelPath => Path.Combine(AppContext.BaseDirectory, "models", "modnet.onnx");

    /// <summary>False while the model is missing; real-person images then print unchanged.</summary>
    public bool ModelInstalled => File.Exists(_modelPath);

    public byte[] Apply(byte[] jpeg, BackgroundReplacement settings, string? backgroundPath)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        ArgumentNullException.ThrowIfNull(settings);

        // File.Exists returns false for a null path, so a missing backgroundPath also
        // short-circuits here, which is what makes the later backgroundPath! safe to write.
        if (settings.Mode == BackgroundReplacementMode.Off || !File.Exists(backgroundPath))
        {
            return jpeg;
        }

        try
        {
            using var decoded = new MemoryStream(jpeg, writable: false);
            using var source = new Bitmap(decoded);
            // Cloning to Format24bppRgb fixes the memory layout at three bytes per pixel in B, G,
            // R order, which every LockBits loop below relies on.
            using var front = source.Clone(new Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format24bppRgb);

            // A null mask only comes from the AI path, when no session is available or the model
            // output has an unexpected size; the chroma-key path always yields a mask.
            byte[]? mask = settings.Mode == BackgroundReplacementMode.Ai
                ? PersonMask(front)
                : KeyAndDespill(front, new ChromaKey(settings));
            if (mask is null)
            {
                return jpeg;
            }

            // The slider reads 0-100; the kernel radius scales with the smaller image side.
            var radius = (int)Math.Round(Math.Clamp(settings.Softness, 0, 100) / 100d * Math.Min(front.Width, front.Height) / 150d);
            // Softness 50 on a 3000×2000 print gives 0.5 × 2000 / 150 ≈ 6.67, so radius 7; small
            // prints or low softness can round to 0 and skip blurring.
            if (radius > 0)
            {
                // Two passes of the separable box blur smooth the mask edge more evenly than one.
                BoxBlur(mask, front.Width, front.Height, radius);
                BoxBlur(mask, front.Width, front.Height, radius);
            }

            using var back = Fill(backgroundPath!, front.Width, front.Height);
            Blend(front, back, mask);
            return JpegEncoder.Encode(front);
        }
        catch
        {
            // Any decode, inference or drawing failure falls back to printing the untouched input
            // bytes.
            return jpeg;
        }
    }

    private InferenceSession? OpenModel()
    {
        if (!File.Exists(_modelPath))
        {
            return null;
        }

        try
        {
            // ORT_ENABLE_ALL turns on all graph optimisations; a corrupt or incompatible model
            // makes the constructor throw, which is turned into a null session.
            return new InferenceSession(_modelPath, new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL });
        }
        catch
        {
            return null;
        }
    }

    private unsafe byte[]? PersonMask(Bitmap front)
    {
        var session = _session.Value;
        if (session is null)
        {
            return null;
        }

        // A 3000×2000 print yields a 768×512 model input.
        var (width, height) = ModelSize(front.Width, front.Height);
        using var small = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(small))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(front, new Rectangle(0, 0, width, height));
        }

        // The tensor is NCHW with batch 1, so the three colour planes are stored one after
        // another, each width × height floats.
        var input = new DenseTensor<float>(new[] { 1, 3, height, width });
        var buffer = input.Buffer.Span;
        var plane = width * height;
        var locked = small.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            for (var y = 0; y < height; y++)
            {
                var row = (byte*)locked.Scan0 + y * locked.Stride;
                for (var x = 0; x < width; x++)
                {
                    var pixel = y * width + x;
                    // GDI stores pixels as B, G, R, so byte +2 is red; each byte is mapped
                    // linearly into [-1, 1], where 0 becomes -1 and 255 becomes 1.
                    buffer[pixel] = row[x * 3 + 2] / 127.5f - 1f;
                    buffer[plane + pixel] = row[x * 3 + 1] / 127.5f - 1f;
                    buffer[2 * plane + pixel] = row[x * 3] / 127.5f - 1f;
                }
            }
        }
        finally
        {
            small.UnlockBits(locked);
        }

        // Only the first declared input is fed, and only the first output is read below.
        var inputName = session.InputMetadata.Keys.First();
        using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, input) });
        var alpha = results.First().AsEnumerable<float>().ToArray();
        // The output must hold exactly one value per model pixel; anything else yields null, and
        // Apply then prints the original.
        return alpha.Length == plane ? Upscale(alpha, width, height, front.Width, front.Height) : null;
    }

    /// <summary>
    /// The size MODNet runs on: the smaller side is brought to the 512 px reference unless the image already
    /// straddles it; both sides are cut down to multiples of 32.
    /// </summary>
    internal static (int Width, int Height) ModelSize(int width, int height)
    {
        var w = width;
        var h = height;
        // Resizing happens only when both sides are under 512 or both are over it; 1000×400 keeps
        // its size and is floored to 992×384.
        if (Math.Max(w, h) < ModelReference || Math.Min(w, h) > ModelReference)
        {
            if (w >= h)
            {
                var scaled = (int)Math.Round(width * (double)ModelReference / height);
                h = ModelReference;
                w = scaled;
            }
            else
            {
                h = (int)Math.Round(height * (double)ModelReference / width);
                w = ModelReference;
            }
        }

        // Flooring to a multiple of 32 never goes below 32, so even a tiny image gives a valid
        // size.
        return (Math.Max(32, w - w % 32), Math.Max(32, h - h % 32));
    }

    /// <summary>Bilinear matte expansion, sampled in parallel rows.</summary>
    private static byte[] Upscale(float[] alpha, int sw, int sh, int w, int h)
    {
        var mask = new byte[w * h];
        Parallel.For(0, h, y =>
        {
            // Pixel centres are mapped into source coordinates and clamped to the edge; for sh =
            // 512 and h = 2000, row 0 maps to -0.372, which clamps to 0.
            var sy = Math.Clamp((y + .5f) * sh / h - .5f, 0f, sh - 1f);
            var y0 = (int)sy;
            var y1 = Math.Min(y0 + 1, sh - 1);
            var fy = sy - y0;
            for (var x = 0; x < w; x++)
            {
                var sx = Math.Clamp((x + .5f) * sw / w - .5f, 0f, sw - 1f);
                var x0 = (int)sx;
                var x1 = Math.Min(x0 + 1, sw - 1);
                var fx = sx - x0;
                var top = alpha[y0 * sw + x0] * (1 - fx) + alpha[y0 * sw + x1] * fx;
                var bottom = alpha[y1 * sw + x0] * (1 - fx) + alpha[y1 * sw + x1] * fx;
                // The matte value is scaled to 0..255, rounded by adding 0.5, and clamped, so
                // outputs slightly outside 0..1 still fit in a byte.
                mask[y * w + x] = (byte)Math.Clamp((top * (1 - fy) + bottom * fy) * 255 + .5f, 0, 255);
            }
        });

        return mask;
    }

    /// <summary>Despills the foreground in place and returns the mask of the pixels to keep.</summary>
    private static unsafe byte[] KeyAndDespill(Bitmap front, ChromaKey key)
    {
        var w = front.Width;
        var h = front.Height;
        var mask = new byte[w * h];
        var data = front.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
        try
        {
            var scan = (byte*)data.Scan0;
            var stride = data.Stride;
            // Each row task writes only its own pixel bytes and mask entries.
            Parallel.For(0, h, y =>
            {
                var row = scan + y * stride;
                for (var x = 0; x < w; x++)
                {
                    var pixel = row + x * 3;
                    var r = pixel[2] / 255f;
                    var g = pixel[1] / 255f;
                    var b = pixel[0] / 255f;
                    // Keep's result is scaled by 255 and rounded to give the mask byte; the
                    // despilled colour replaces the pixel in B, G, R order.
                    mask[y * w + x] = (byte)(key.Keep(r, g, b) * 255 + .5f);
                    var (fr, fg, fb) = key.Despill(r, g, b);
                    pixel[0] = (byte)(fb * 255 + .5f);
                    pixel[1] = (byte)(fg * 255 + .5f);
                    pixel[2] = (byte)(fr * 255 + .5f);
                }
            });
        }
        finally
        {
            front.UnlockBits(data);
        }

        return mask;
    }

    /// <summary>One horizontal and one vertical box pass; run twice, they approximate a Gaussian.</summary>
    private static void BoxBlur(byte[] mask, int w, int h, int r)
    {
        // The horizontal pass writes into copy and the vertical pass writes back, so the blurred
        // result ends up in mask.
        var copy = new byte[mask.Length];
        // Horizontal rows and vertical columns are independent, total weights stay within `255 * (2r+1)`.
        Parallel.For(0, h, y => Line(mask, copy, y * w, 1, w, r));
        Parallel.For(0, w, x => Line(copy, mask, x, w, h, r));
    }

    /// <summary>
    /// Walks length samples, step apart from start (step 1 for a row, step w for a column), with a
    /// running window sum; indices past either end repeat the edge sample.
    /// </summary>
    private static void Line(byte[] from, byte[] to, int start, int step, int length, int r)
    {
        var sum = 0;
        for (var i = -r; i <= r; i++)
        {
            sum += from[start + Math.Clamp(i, 0, length - 1) * step];
        }

        var size = 2 * r + 1;
        // Each output is the truncated mean of its window; with r = 1, the row 0, 255, 0 becomes
        // 85, 85, 85.
        for (var i = 0; i < length; i++)
        {
            to[start + i * step] = (byte)(sum / size);
            // Sliding the window adds the next clamped sample and drops the oldest, so each output
            // costs constant time whatever the radius.
            sum += from[start + Math.Min(i + r + 1, length - 1) * step] - from[start + Math.Max(i - r, 0) * step];
        }
    }

    private static Bitmap Fill(string path, int w, int h)
    {
        // GDI+ needs the source stream open while the image is in use, so the stream lives as long
        // as image.
        using var source = new MemoryStream(File.ReadAllBytes(path), writable: false);
        using var image = Image.FromStream(source);
        // Orientation is applied before measuring, because a 90° turn swaps width and height.
        Upright(image);
        // The larger ratio makes the image cover the whole target; for a 1920×1080 photo behind a
        // 3000×2000 print, the scale is 1.852 and the crop is 1620×1080.
        var scale = Math.Max(w / (double)image.Width, h / (double)image.Height);
        var sw = w / scale;
        var sh = h / scale;
        // The crop is centred; in the example above it starts 150 px from the left.
        var rect = new RectangleF((float)((image.Width - sw) / 2), (float)((image.Height - sh) / 2), (float)sw, (float)sh);
        var back = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(back);
        using var attributes = new System.Drawing.Imaging.ImageAttributes();
        // Mirror the source beyond its edges instead of falling back to its edge pixels.
        attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // The three points mark the target's upper-left, upper-right and lower-left corners,
        // stretching the crop over the whole bitmap.
        g.DrawImage(image, [new PointF(0, 0), new PointF(w, 0), new PointF(0, h)], rect, GraphicsUnit.Pixel, attributes);
        return back;
    }

    private static void Upright(Image image)
    {
        // 0x0112 is the EXIF Orientation tag; images without it are left as they are.
        if (!image.PropertyIdList.Contains(0x0112))
        {
            return;
        }

        var value = image.GetPropertyItem(0x0112)?.Value;
        if (value is not { Length: > 0 })
        {
            return;
        }

        // EXIF values 2 to 8 are mapped to the matching rotate or flip; 1 and unknown values mean
        // no change.
        var flip = value[0] switch
        {
            2 => RotateFlipType.RotateNoneFlipX,
            3 => RotateFlipType.Rotate180FlipNone,
            4 => RotateFlipType.Rotate180FlipX,
            5 => RotateFlipType.Rotate90FlipX,
            6 => RotateFlipType.Rotate90FlipNone,
            7 => RotateFlipType.Rotate270FlipX,
            8 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        };
        if (flip != RotateFlipType.RotateNoneFlipNone)
        {
            image.RotateFlip(flip);
        }
    }

    /// <summary>
    /// back must be at least w × h; Fill builds it at exactly the print's size.
    /// </summary>
    private static unsafe void Blend(Bitmap front, Bitmap back, byte[] mask)
    {
        var w = front.Width;
        var h = front.Height;
        var rect = new Rectangle(0, 0, w, h);
        var f = front.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
        var b = back.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var fs = (byte*)f.Scan0;
            var bs = (byte*)b.Scan0;
            var fStride = f.Stride;
            var bStride = b.Stride;
            Parallel.For(0, h, y =>
            {
                var fp = fs + y * fStride;
                var bp = bs + y * bStride;
                for (var x = 0; x < w; x++)
                {
                    // Integer division by 255 replaces a floating-point round trip for each channel.
                    var a = mask[y * w + x];
                    var inv = 255 - a;
                    for (var channel = 0; channel < 3; channel++)
                    {
                        var i = x * 3 + channel;
                        // With a = 128, a front byte of 200 and a back byte of 0 give (25600 +
                        // 127) / 255 = 100; a = 255 keeps the front and a = 0 takes the
                        // background.
                        fp[i] = (byte)((fp[i] * a + bp[i] * inv + 127) / 255);
                    }
                }
            });
        }
        finally
        {
            front.UnlockBits(f);
            back.UnlockBits(b);
        }
    }
}
