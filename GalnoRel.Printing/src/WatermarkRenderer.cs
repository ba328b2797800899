using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace GalnoRel.Printing;

/// <summary>
/// Bakes a word into a picture or a frame: a repeating pattern across the whole sheet in soft white
/// (and slightly dark behind it so it reads on light areas too), plus a solid corner badge.
/// Used to mark the trial edition of GalnoRel's exports.
/// </summary>
/// <remarks>
/// The default word is <c>GALNOREL TRIAL</c>; callers may pass a different word.
/// </remarks>
public static class WatermarkRenderer
{
    public const string DefaultText = "GALNOREL TRIAL";

    /// <summary>
    /// Overlay opacity for the tiled text, 0–255.
    /// </summary>
    const int TileAlpha = 58;

    /// <summary>Diagonal tile font size as a share of the shorter picture dimension.</summary>
    const double TileTextScale = 0.055;

    /// <summary>
    /// Pattern step as a multiple of the measured tile height. Larger values space the repeats
    /// further apart and cost less drawing.
    /// </summary>
    const double TileSpacing = 2.4;

    /// <summary>
    /// Returns a new JPEG with the watermark applied. If anything goes wrong the original bytes
    /// are returned unchanged, so a mark can never stop a picture being produced.
    /// </summary>
    public static byte[] ApplyToJpeg(byte[] jpeg, string text = DefaultText)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        try
        {
            using var stream = new MemoryStream(jpeg, writable: false);
            using var picture = new Bitmap(stream);
            // Copying into a fresh 24-bit bitmap gives a surface Graphics can draw on, whatever
            // the decoded format.
            using var output = new Bitmap(picture.Width, picture.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(output))
            {
                // Width and height are passed so the picture is drawn at its pixel size whatever
                // resolution it claims.
                g.DrawImage(picture, 0, 0, picture.Width, picture.Height);
                DrawTiled(g, picture.Width, picture.Height, text);
                DrawCornerBadge(g, picture.Width, picture.Height, text);
            }
            // The result is always written as JPEG.
            return JpegEncoder.Encode(output);
        }
        catch (Exception)
        {
            // This is the same array that was passed in, not a copy.
            return jpeg;
        }
    }

    /// <summary>
    /// Draws the tiled mark and corner badge directly onto a surface that is being built.
    /// </summary>
    public static void DrawOn(Graphics graphics, int width, int height, string text = DefaultText)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        try
        {
            DrawTiled(graphics, width, height, text);
            DrawCornerBadge(graphics, width, height, text);
        }
        catch (Exception)
        {
            // The frame is still useful without the mark.
        }
    }

    static void DrawTiled(Graphics g, int width, int height, string text)
    {
        var minSide = Math.Min(width, height);
        // A 1080-pixel shorter side gives 59.4 px text. Tiny pictures still get 9 px.
        var tileSize = (float)Math.Max(9.0, minSide * TileTextScale);
        using var font = new Font("Segoe UI", tileSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var light = new SolidBrush(Color.FromArgb(TileAlpha, 255, 255, 255));
        using var shadow = new SolidBrush(Color.FromArgb(TileAlpha / 2, 0, 0, 0));

        // The caller's settings are put back afterwards, so its surface is left as it was.
        var previousText = g.TextRenderingHint;
        var previousSmoothing = g.SmoothingMode;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var state = g.Save();
        try
        {
            // The pattern is rotated about the centre of the picture, not its top-left corner.
            g.TranslateTransform(width * 0.5f, height * 0.5f);
            g.RotateTransform(-30f);
            g.TranslateTransform(-width * 0.5f, -height * 0.5f);

            var measured = g.MeasureString(text, font);
            var stepX = measured.Width * 1.50f;
            var stepY = measured.Height * TileSpacing;
            // A step that truncates to 0 would never advance the loops below. Returning here still
            // restores the surface.
            if ((int)stepX < 1 || (int)stepY < 1) return;
            // The rotated grid is extended 75% of the longer side past every edge, so its corners
            // leave no gaps.
            var overscan = (int)(Math.Max(width, height) * 0.75);

            var row = 0;
            for (var y = -overscan; y < height + overscan; y += (int)stepY, row++)
            {
                // Every other row is shifted half a step, giving a staggered pattern.
                var offset = row % 2 == 0 ? 0f : stepX * 0.5f;
                for (var x = -overscan; x < width + overscan; x += (int)stepX)
                {
                    // The shadow sits 1 px down and right at half opacity, so the mark reads on
                    // light areas.
                    g.DrawString(text, font, shadow, x + offset + 1f, y + 1f);
                    g.DrawString(text, font, light, x + offset, y);
                }
            }
        }
        finally
        {
            g.Restore(state);
            g.TextRenderingHint = previousText;
            g.SmoothingMode = previousSmoothing;
        }
    }

    static void DrawCornerBadge(Graphics g, int width, int height, string text)
    {
        var minSide = Math.Min(width, height);
        // A 1080-pixel shorter side gives about 41 px text, with a minimum of 8 px.
        var fontSize = (float)Math.Max(8.0, minSide * 0.038);
        using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        var measured = g.MeasureString(text, font);

        float pad = fontSize * 0.6f;
        float margin = fontSize * 0.35f;
        float boxWidth = measured.Width + (pad * 2);
        float boxHeight = measured.Height + (margin * 2);
        // The badge sits bottom-right, inset by 2.5% of the shorter side, which is 27 px at 1080.
        float x = width - boxWidth - (minSide * 0.025f);
        float y = height - boxHeight - (minSide * 0.025f);

        using var chip = new SolidBrush(Color.FromArgb(150, 0, 0, 0));
        using var textBrush = new SolidBrush(Color.FromArgb(235, 255, 255, 255));

        // Smoothing is switched on for the badge and put back afterwards.
        var previous = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.FillRectangle(chip, x, y, boxWidth, boxHeight);
        g.DrawString(text, font, textBrush, x + pad, y + margin);
        g.SmoothingMode = previous;
    }
}
