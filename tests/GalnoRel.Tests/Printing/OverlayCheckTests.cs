/*
 * Checks that OverlayCheck.Problem accepts a frame picture only when it has the strip's shape and
 * every photo window is clear, and otherwise returns a message. Frame paints PNG frames in memory
 * with chosen windows left clear, so the test can feed Problem a fitting frame, a scaled one, one
 * with a window filled, a wrong shape and bytes that are not a picture.
 */
using System.Drawing;
using System.Drawing.Imaging;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

namespace GalnoRel.Tests.Printing;

public class OverlayCheckTests
{
    /// <summary>A 2×6 strip at 50 dpi with two photo windows.</summary>
    private static StripLayout Layout() => new()
    {
        Enabled = true,
        Dpi = 50,
        Slots =
        [
            new() { PhotoIndex = 1, X = 0.1, Y = 0.05, Width = 0.8, Height = 0.3 },
            new() { PhotoIndex = 2, X = 0.1, Y = 0.45, Width = 0.8, Height = 0.3 },
        ],
    };

    /// <summary>A frame picture: solid everywhere but the windows given, which are left clear.</summary>
    private static byte[] Frame(int width, int height, params RectangleF[] clear)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Navy);
            // SourceCopy makes the transparent fill replace the navy pixels; in the default
            // blending mode a fully transparent brush would draw nothing.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            using var none = new SolidBrush(Color.Transparent);
            // Windows are fractions of the picture: at 100×300 the first window starts at (10, 15)
            // and is 80×90 pixels.
            foreach (var r in clear) g.FillRectangle(none, r.X * width, r.Y * height, r.Width * width, r.Height * height);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    [Fact]
    public void A_swapped_overlay_must_be_a_picture_of_the_strips_shape_that_leaves_every_photo_window_clear()
    {
        var both = new[] { new RectangleF(0.1f, 0.05f, 0.8f, 0.3f), new RectangleF(0.1f, 0.45f, 0.8f, 0.3f) };
        // 100×300 has the strip's 1:3 shape, so both windows line up with the slots and no problem
        // is reported.
        Assert.Null(OverlayCheck.Problem(Frame(100, 300, both), Layout()));
        // Twice the size is the same shape, and fits.
        Assert.Null(OverlayCheck.Problem(Frame(200, 600, both), Layout()));

        // Only the first window is clear, so the message names the slot for photo 2.
        Assert.Contains("photo 2", OverlayCheck.Problem(Frame(100, 300, both[0]), Layout()));
        // A square 300×300 picture is not 1:3, so it is reported as stretched.
        Assert.Contains("stretched", OverlayCheck.Problem(Frame(300, 300, both), Layout()));
        Assert.Equal("The file is not a picture.", OverlayCheck.Problem("not a png"u8.ToArray(), Layout()));
    }
}
