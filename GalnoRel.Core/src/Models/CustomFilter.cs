using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// A filter made in the editor: a color treatment plus vignette and grain
/// effects applied to pixels.
/// </summary>
public sealed class CustomFilter
{
    public const string IdPrefix = "my-";

    /// <summary>
    /// Every field is a value type or a string, so the shallow copy shares nothing mutable.
    /// </summary>
    public CustomFilter Clone() => (CustomFilter)MemberwiseClone();

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>The filter's tone: normal, black-and-white or sepia.</summary>
    public FilterTone Tone { get; set; }

    /// <summary>Signed exposure (-100 to 100) — up to a stop brighter or darker.</summary>
    public int Exposure { get; set; }

    /// <summary>Signed brightness offset.</summary>
    public int Brightness { get; set; }

    /// <summary>Signed contrast — spreads or flattens tones around mid-grey.</summary>
    public int Contrast { get; set; }

    /// <summary>Signed saturation — -100 goes grey.</summary>
    public int Saturation { get; set; }

    /// <summary>Signed warmth — positive pushes orange, negative pushes blue.</summary>
    public int Warmth { get; set; }

    /// <summary>Signed tint — positive pushes magenta, negative pushes green.</summary>
    public int Tint { get; set; }

    /// <summary>Fade (0-100) — lifts the blacks and lowers the whites;
    /// values below zero have no effect.</summary>
    public int Fade { get; set; }

    /// <summary>Dark corners (0-100).</summary>
    public int Vignette { get; set; }

    /// <summary>Film grain (0-100).</summary>
    public int Grain { get; set; }

    /// <summary>Detail pop (0-100).</summary>
    public int Sharpen { get; set; }

    /// <summary>Every color value sits at its neutral position.</summary>
    [JsonIgnore]
    public bool HasNeutralColor =>
        Tone == FilterTone.Color && Exposure == 0 && Brightness == 0 && Contrast == 0 &&
        Saturation == 0 && Warmth == 0 && Tint == 0 && Fade == 0;

    /// <summary>Neither vignette nor grain is set, so
    /// <see cref="ApplyEffects"/> has nothing to do.</summary>
    [JsonIgnore]
    public bool HasNoEffects => Vignette <= 0 && Grain <= 0;

    /// <summary>
    /// Id and Name are left out, so a renamed copy still matches. A new look setting must be added
    /// here.
    /// </summary>
    public bool SameLookAs(CustomFilter other) =>
        Tone == other.Tone && Exposure == other.Exposure && Brightness == other.Brightness &&
        Contrast == other.Contrast && Saturation == other.Saturation && Warmth == other.Warmth &&
        Tint == other.Tint && Fade == other.Fade && Vignette == other.Vignette &&
        Grain == other.Grain && Sharpen == other.Sharpen;

    /// <summary>The filter's color treatment as a row-major 5x5 matrix
    /// (row vectors, the fifth row holding the constant offsets).</summary>
    public float[] ColorMatrix()
    {
        // 150 gives 1 and -40 gives -0.4.
        float Unit(int value) => Math.Clamp(value, -100, 100) / 100f;
        var m = Identity();

        // Exposure: per-channel gain of up to one stop either way.
        var gain = MathF.Pow(2f, Unit(Exposure));
        // Exposure 100 doubles each channel, -100 halves it, and 50 multiplies by about 1.41.
        m = Multiply(m, Scale(gain, gain, gain));

        // Warmth and tint: per-channel gains on red, green and blue.
        var wr = Unit(Warmth) * 0.25f;
        var tg = Unit(Tint) * 0.15f;
        // Warmth 100 gives red 1.25 and blue 0.75. Tint 100 gives red and blue 1.075 with green
        // 0.85, and -100 gives green 1.15.
        m = Multiply(m, Scale(1f + wr + tg * 0.5f, 1f - tg, 1f - wr + tg * 0.5f));

        // Saturation -100 gives 0 (grey), and 100 gives 2.
        m = Multiply(m, Saturate(1f + Unit(Saturation)));

        // Black-and-white and sepia go in on top of exposure and color.
        if (Tone == FilterTone.BlackAndWhite) m = Multiply(m, Saturate(0f));
        else if (Tone == FilterTone.Sepia) m = Multiply(m, Sepia());

        // Contrast pivots on mid-grey; brightness shifts by up to a third.
        var scale = 1f + Unit(Contrast) * 0.6f;
        // Channels run 0..1, so the offset keeps 0.5 fixed. Contrast 100 gives gain 1.6 and offset
        // -0.3.
        m = Multiply(m, Affine(scale, (1f - scale) * 0.5f));
        m = Multiply(m, Affine(1f, Unit(Brightness) * 0.33f));

        // Fade: lifts the blacks and lowers the whites, growing with the amount.
        var fade = Math.Clamp(Fade, 0, 100) / 100f;
        var lift = 0.15f * fade;
        // Applied last, so it bounds the final range: Fade 100 maps 0 to 0.15 and 1 to 0.94.
        m = Multiply(m, Affine(1f - lift - 0.06f * fade, lift));
        return m;
    }

    /// <summary>
    /// Darkens the corners of the image in <paramref name="pixels"/> by
    /// <see cref="Vignette"/> and adds <see cref="Grain"/> noise to its first
    /// three channels. Does nothing when neither is set.
    /// </summary>
    public void ApplyEffects(byte[] pixels, int width, int height, int stride, int bytesPerPixel)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        if (HasNoEffects || width <= 0 || height <= 0) return;

        // At most 85% darkening at the corners.
        var vignette = Math.Clamp(Vignette, 0, 100) / 100f * 0.85f;
        // At most 36 levels of grain either way.
        var grain = Math.Clamp(Grain, 0, 100) / 100f * 36f;

        // Grain in square blocks that grow with images larger than 1200 pixels.
        var cell = Math.Max(1, Math.Max(width, height) / 1200);

        // Per-column radial term shared by every scanline.
        var dxs = new float[width];
        for (var x = 0; x < width; x++)
        {
            // Pixel centers map into -1..1, and halving the square lets dx+dy approach 1 only at
            // the corners.
            var nx = (x + 0.5f) / width * 2f - 1f;
            dxs[x] = nx * nx / 2f;
        }

        // Rows run in parallel, each writing from y*stride onward. Stride must be at least
        // width*bytesPerPixel, and bytesPerPixel at least 3, so rows neither overlap nor overrun.
        Parallel.For(0, height, y =>
        {
            var ny = (y + 0.5f) / height * 2f - 1f;
            var dy = ny * ny / 2f;
            var row = y * stride;
            var blockY = (uint)(y / cell);
            for (var x = 0; x < width; x++)
            {
                // t reaches 1 at the corners and 0.5 at edge midpoints, then 3t²-2t³ smooths it.
                // Full Vignette leaves corners at 0.15 and edge midpoints at 0.575 of their value.
                var t = Math.Min(1f, dxs[x] + dy);
                var v = 1f - vignette * t * t * (3f - 2f * t);
                // One value per block goes to all three channels, so grain shifts brightness, not
                // color, and repeats exactly on every call.
                var noise = grain == 0f ? 0f
                    : Noise((uint)(x / cell), blockY) * grain;
                // Only the first three bytes of each pixel change; a fourth channel is left as is.
                var i = row + x * bytesPerPixel;
                pixels[i] = ToByte(pixels[i] * v + noise);
                pixels[i + 1] = ToByte(pixels[i + 1] * v + noise);
                pixels[i + 2] = ToByte(pixels[i + 2] * v + noise);
            }
        });
    }

    /// <summary>Deterministic grain sample in [-1, 1] for one block.</summary>
    private static float Noise(uint x, uint y)
    {
        var h = x * 374761393u + y * 668265263u;
        h = (h ^ (h >> 13)) * 1274126177u;
        // The low 16 bits, 0 to 65535, map onto -1 to 1.
        return ((h ^ (h >> 16)) & 0xFFFF) / 32767.5f - 1f;
    }

    private static byte ToByte(float v) => v <= 0f ? (byte)0 : v >= 255f ? (byte)255 : (byte)(v + 0.5f);

    /// <summary>A lowercase id for <paramref name="name"/>, prefixed with
    /// <see cref="IdPrefix"/> and numbered so it is not in <paramref name="taken"/>.</summary>
    public static string IdFor(string name, IEnumerable<string> taken)
    {
        // Anything but an ASCII letter or digit becomes a dash, so "Café Noir!" ends as "caf-noir"
        // after trimming and collapsing.
        var slug = new string((name ?? "").ToLowerInvariant()
                .Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray())
            .Trim('-');
        for (; slug.Contains("--"); slug = slug.Replace("--", "-")) { }
        // A name with no ASCII letters or digits gets "filter".
        var stem = IdPrefix + (slug.Length == 0 ? "filter" : slug);
        var used = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        var id = stem;
        // Numbering starts at 2, giving "my-filter", then "my-filter-2". Taken ids compare
        // case-insensitively.
        for (var n = 2; used.Contains(id); n++) id = $"{stem}-{n}";
        return id;
    }

    private static float[] Identity() => Scale(1f, 1f, 1f);

    private static float[] Scale(float r, float g, float b) =>
        [r, 0, 0, 0, 0, 0, g, 0, 0, 0, 0, 0, b, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1];

    /// <summary>A gain on each RGB channel with a constant added to each —
    /// what contrast and brightness reduce to in the matrix layout.</summary>
    private static float[] Affine(float gain, float offset)
    {
        var m = Scale(gain, gain, gain);
        // Indices 20 to 22 form the fifth row, the constants added to red, green and blue.
        m[20] = m[21] = m[22] = offset;
        return m;
    }

    /// <summary>Blend toward luma (0.299, 0.587, 0.114 weights): 0 is grey,
    /// 1 is identity.</summary>
    private static float[] Saturate(float amount)
    {
        var luma = new[] { 0.299f, 0.587f, 0.114f };
        var m = Identity();
        for (var r = 0; r < 3; r++)
            for (var c = 0; c < 3; c++)
                m[r * 5 + c] = luma[r] * (1f - amount) + (r == c ? amount : 0f);
        return m;
    }

    /// <summary>The sepia matrix: luma tinted toward a warm brown.</summary>
    public static float[] Sepia()
    {
        var luma = new[] { 0.299f, 0.587f, 0.114f };
        var tone = new[] { 1f, 0.89f, 0.69f };
        var m = Identity();
        for (var row = 0; row < 3; row++)
            for (var col = 0; col < 3; col++)
                m[row * 5 + col] = luma[row] * tone[col];
        return m;
    }

    /// <summary>Row-major 5x5 matrices; <paramref name="a"/> applies first.</summary>
    private static float[] Multiply(float[] a, float[] b)
    {
        // With row vectors v·a·b, a applies first, so Multiply(m, x) adds x after everything
        // already in m.
        var result = new float[25];
        for (var i = 0; i < 5; i++)
            for (var j = 0; j < 5; j++)
            {
                var sum = 0f;
                for (var k = 0; k < 5; k++)
                    sum += a[i * 5 + k] * b[k * 5 + j];
                result[i * 5 + j] = sum;
            }
        return result;
    }
}
