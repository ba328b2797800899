/*
 * Exercises the GDI photo steps: filter looks, the vignette, brightness and warmth adjustments,
 * crop framing, the trial watermark, GIF animation and green-screen background replacement. Most
 * checks decode the output with Pictures and sample pixels at fractional positions within a
 * tolerance, since JPEG coding shifts colours a little. Several checks assert that the very same
 * byte array comes back when a setting has nothing to do. That is how these steps show a
 * pass-through.
 */
using System.Drawing;
using System.Drawing.Imaging;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Printing;

public class PhotoLookTests
{
    /// <summary>
    /// Distinct channel values, so a look that only reorders or scales channels still changes this
    /// colour.
    /// </summary>
    private static readonly Color Sample = Color.FromArgb(180, 120, 60);

    /// <summary>The colour a row-vector 5×5 matrix makes of <paramref name="c"/>.</summary>
    private static Color Through(float[] m, Color c)
    {
        // Red, green and blue become 0..1, followed by alpha 1 and a constant 1 that lets the
        // fifth matrix row act as an offset added to every channel.
        float[] v = [c.R / 255f, c.G / 255f, c.B / 255f, 1f, 1f];
        // Output channel col is the sum of v[row] × m[row*5+col], clamped to 0..1 and scaled back
        // to 0..255; an identity matrix gives red 180/255 × 255 = 180.
        int Channel(int col) => (int)Math.Round(Math.Clamp(Enumerable.Range(0, 5).Sum(row => v[row] * m[row * 5 + col]), 0f, 1f) * 255);
        return Color.FromArgb(Channel(0), Channel(1), Channel(2));
    }

    [Fact]
    public void Each_look_changes_the_pixels_as_its_coefficients_say()
    {
        var photo = Pictures.Solid(Sample);
        var filter = new GdiPhotoFilter();
        // Each built-in look is checked twice. Its filtered centre must match what its matrix
        // predicts, and the prediction must differ from the sample.
        foreach (var look in PhotoFilters.All)
        {
            // The null-forgiving operator assumes every built-in look has coefficients.
            var m = PhotoFilters.CoefficientsFor(look.Id, null)!;
            using var result = Pictures.Open(filter.Apply(photo, look.Id, null));
            // The centre, where a vignette leaves the picture alone.
            Pictures.Near(Through(m, Sample), Pictures.At(result, 0.5, 0.5));
            // Rules out a look whose matrix leaves this sample unchanged.
            Assert.NotEqual(Through(m, Sample), Sample);
        }

        // A look of the booth's own wins over a built-in of the same id, and the original changes nothing.
        var own = new CustomFilter { Id = "warm", Tone = FilterTone.BlackAndWhite };
        // The id is asked for as "WARM" while the custom look is "warm", yet the grey result shows
        // the custom black-and-white look was used, so matching ignores case.
        using (var grey = Pictures.Open(filter.Apply(photo, "WARM", [own])))
        {
            var c = Pictures.At(grey, 0.5, 0.5);
            // Grey means red and blue within 4 of each other.
            Assert.True(Math.Abs(c.R - c.B) <= 4, $"not grey: {c}");
        }
        // The original id returns the input array itself, even with custom looks present, and has
        // no coefficients.
        Assert.Same(photo, filter.Apply(photo, Profile.OriginalFilterId, [own]));
        Assert.Null(PhotoFilters.CoefficientsFor(Profile.OriginalFilterId, [own]));
        // An unknown id also passes the photo through untouched.
        Assert.Same(photo, filter.Apply(photo, "gone", null));
    }

    [Fact]
    public void A_vignette_darkens_the_corners_and_leaves_the_centre()
    {
        var grey = Color.FromArgb(160, 160, 160);
        // Vignette 100 on a 200×200 grey picture.
        using var result = Pictures.Open(PhotoFilters.Apply(Pictures.Solid(grey, 200, 200), new CustomFilter { Vignette = 100 }));
        Pictures.Near(grey, Pictures.At(result, 0.5, 0.5));
        // A corner of the 160 grey drops below 60 red while the centre stays near 160.
        Assert.True(Pictures.At(result, 0, 0).R < 60);
    }

    [Fact]
    public void Adjustments_and_framing_change_only_what_they_are_set_to()
    {
        var photo = Pictures.Solid(Color.FromArgb(100, 100, 100), 200, 100);
        var adjuster = new GdiPhotoAdjuster();
        // Default adjustments return the same array instance.
        Assert.Same(photo, adjuster.Apply(photo, new ImageAdjustments()));
        using (var brighter = Pictures.Open(adjuster.Apply(photo, new ImageAdjustments { Brightness = 60 })))
            Assert.True(Pictures.At(brighter, 0.5, 0.5).R > 140);
        using (var warmer = Pictures.Open(adjuster.Apply(photo, new ImageAdjustments { Warmth = 100 })))
        {
            var c = Pictures.At(warmer, 0.5, 0.5);
            // Warmth 100 pushes red more than 30 above blue in a neutral grey.
            Assert.True(c.R > c.B + 30, $"not warmer: {c}");
        }

        var framer = new GdiPhotoFramer();
        // Framing the whole frame is a pass-through.
        Assert.Same(photo, framer.Apply(photo, CaptureFraming.WholeFrame()));
        // The right half of a 200×100 photo is cropped to 100×100.
        var half = new CaptureFraming { X = 0.5, Y = 0, Width = 0.5, Height = 1 };
        using (var cropped = Pictures.Open(framer.Apply(photo, half)))
            Assert.Equal((100, 100), (cropped.Width, cropped.Height));
        // With AppliesToCapture off, even a real crop is skipped and the input comes back.
        half.AppliesToCapture = false;
        Assert.Same(photo, framer.Apply(photo, half));
    }

    [Fact]
    public void The_trial_watermark_marks_a_photo_only_while_the_booth_is_in_trial()
    {
        var trial = true;
        // The lambda captures the local trial, so flipping it later changes IsActive without a new
        // watermarker.
        var watermarker = new TrialWatermarker(() => trial);
        var photo = Pictures.Solid(Color.FromArgb(40, 40, 40), 400, 300);
        Assert.True(watermarker.IsActive);
        using (var marked = Pictures.Open(watermarker.Apply(photo)))
        using (var plain = Pictures.Open(photo))
        {
            var lighter = 0;
            // Samples every fourth pixel, 100 × 75 = 7500 points, and counts those whose red rose
            // more than 15 over the dark 40-grey photo.
            for (var y = 0; y < 300; y += 4)
                for (var x = 0; x < 400; x += 4)
                    if (marked.GetPixel(x, y).R > plain.GetPixel(x, y).R + 15) lighter++;
            Assert.True(lighter > 50, $"only {lighter} samples were marked");
        }
        trial = false;
        Assert.False(watermarker.IsActive);
    }

    [Fact]
    public void Stills_become_a_looping_gif_and_a_boomerang_plays_back()
    {
        var frames = new[] { Pictures.Solid(Color.Red, 400, 300), Pictures.Solid(Color.Lime, 400, 300), Pictures.Solid(Color.Blue, 400, 300) };
        var animator = new GdiSessionAnimator();

        // Three 400×300 stills come out at 200×150, so the longer side is fitted to 200 with the
        // 4:3 shape kept. The boomerang has 4 frames: red, lime, blue, then lime again. It plays
        // forward and back without repeating the end frames.
        using var gif = Pictures.Open(animator.Compose(frames, SessionAnimation.Boomerang, 250, 200));
        Assert.Equal(ImageFormat.Gif.Guid, gif.RawFormat.Guid);
        Assert.Equal((200, 150), (gif.Width, gif.Height));
        var dimension = new FrameDimension(gif.FrameDimensionsList[0]);
        Assert.Equal(4, gif.GetFrameCount(dimension));
        var seen = new List<Color>();
        for (var i = 0; i < 4; i++)
        {
            gif.SelectActiveFrame(dimension, i);
            seen.Add(Pictures.At(gif, 0.5, 0.5));
        }
        Pictures.Near(Color.Red, seen[0], 20);
        Pictures.Near(Color.Lime, seen[1], 20);
        Pictures.Near(Color.Blue, seen[2], 20);
        Pictures.Near(Color.Lime, seen[3], 20);

        // A plain GIF keeps its 3 frames, and with 800 asked for the width stays at 400, so stills
        // are not enlarged.
        using var plain = Pictures.Open(animator.Compose(frames, SessionAnimation.Gif, 250, 800));
        Assert.Equal(3, plain.GetFrameCount(new FrameDimension(plain.FrameDimensionsList[0])));
        Assert.Equal(400, plain.Width);
    }

    [Fact]
    public void A_green_screen_gives_way_to_the_background_and_the_guest_stays()
    {
        using var temp = new TempFolder();
        var folder = temp.Path;
        var background = Path.Combine(folder, "beach.png");
        File.WriteAllBytes(background, Pictures.Solid(Color.Blue, format: ImageFormat.Png));
        byte[] shot;
        using (var bitmap = new Bitmap(200, 100))
        {
            using (var g = Graphics.FromImage(bitmap))
            {
                // The red square covers pixels 70–129 across and 20–79 down. The centre (99, 49)
                // falls inside it, while x = 0.1 (pixel 19) lies in the green.
                g.Clear(Color.FromArgb(30, 200, 40));
                g.FillRectangle(Brushes.Red, 70, 20, 60, 60);
            }
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            shot = stream.ToArray();
        }

        // Softness 0 gives a hard key edge, so green turns fully to the blue background.
        var settings = new BackgroundReplacement { Mode = BackgroundReplacementMode.Chroma, Softness = 0 };
        using var result = Pictures.Open(new GdiBackgroundReplacer().Apply(shot, settings, background));
        Pictures.Near(Color.Blue, Pictures.At(result, 0.1, 0.5), 20);
        Pictures.Near(Color.Red, Pictures.At(result, 0.5, 0.5), 20);

        // The person matte's model (models/modnet.onnx) is not installed: the photo prints as taken.
        var person = new BackgroundReplacement { Mode = BackgroundReplacementMode.Ai };
        // The model path points into the empty temp folder, so ModelInstalled is false and Ai mode
        // returns the shot array unchanged.
        var replacer = new GdiBackgroundReplacer(Path.Combine(folder, "modnet.onnx"));
        Assert.False(replacer.ModelInstalled);
        Assert.Same(shot, replacer.Apply(shot, person, background));
    }
}
