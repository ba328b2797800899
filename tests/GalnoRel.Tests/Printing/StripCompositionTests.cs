/*
 * Tests how session photos become printed strips. SessionImageComposer places photos in slots,
 * fills caption tokens and adds a watermark whenever its callback returns text. With the design
 * off it returns the last photo alone. StripPreviewRenderer draws full sheets with artwork, and
 * thumbnails. An overlay swap covers the photos, and StripCompositor's template keeps the slots
 * transparent. Layout builds a fresh layout on each call, so a test can change its copy without
 * affecting others.
 */
using System.Drawing;
using System.Drawing.Imaging;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Printing;

public class StripCompositionTests
{
    /// <summary>A 2×6 strip at 100 dpi: two photos stacked, a caption with a token, over a yellow background.</summary>
    private static StripLayout Layout() => new()
    {
        Enabled = true,
        Dpi = 100,
        StripsPerSheet = 2,
        BackgroundColor = "#FFFF00",
        Slots =
        [
            new() { PhotoIndex = 1, X = 0.1, Y = 0.05, Width = 0.8, Height = 0.3 },
            new() { PhotoIndex = 2, X = 0.1, Y = 0.45, Width = 0.8, Height = 0.3 },
        ],
        Texts = [new() { Text = "{name}", Color = "#000000", X = 0.05, Y = 0.8, Width = 0.9, Height = 0.15, FontSize = 0.06 }],
    };

    /// <summary>
    /// Fills the {name} caption token.
    /// </summary>
    private static readonly Dictionary<string, string> Tokens = new() { ["name"] = "MM" };

    [Fact]
    public void A_strip_puts_each_photo_in_its_slot_fills_its_tokens_and_marks_a_trial()
    {
        var photos = new[] { Pictures.Solid(Color.Red), Pictures.Solid(Color.Blue) };
        string? watermark = null;
        // The watermark lambda is read on each Compose, so setting the local later turns marking
        // on for the next call.
        var composer = new SessionImageComposer(Layout, _ => null, 0, () => watermark);

        var plain = composer.Compose(photos, Tokens);
        using (var strip = Pictures.Open(plain))
        {
            // A 2×6 inch strip at 100 dpi is 200×600 pixels.
            Assert.Equal((200, 600), (strip.Width, strip.Height));
            // Height 0.2 lies in the first slot (0.05–0.35) and 0.6 in the second (0.45–0.75). x =
            // 0.02 is left of both slots (they start at 0.1), so it shows the yellow background.
            Pictures.Near(Color.Red, Pictures.At(strip, 0.5, 0.2));
            Pictures.Near(Color.Blue, Pictures.At(strip, 0.5, 0.6));
            Pictures.Near(Color.Yellow, Pictures.At(strip, 0.02, 0.4));
            // The caption's token was filled: the text band holds dark ink.
            var ink = Enumerable.Range(0, 180).Count(x => strip.GetPixel(10 + x, 525).GetBrightness() < 0.3f);
            Assert.True(ink > 10, $"the caption left {ink} dark pixels");
        }

        watermark = WatermarkRenderer.DefaultText;
        using var marked = Pictures.Open(composer.Compose(photos, Tokens));
        using var unmarked = Pictures.Open(plain);
        var changed = 0;
        // A 5-pixel grid gives 40 × 120 = 4800 samples; a change in brightness above 0.04 counts
        // as marked.
        for (var y = 0; y < 600; y += 5)
            for (var x = 0; x < 200; x += 5)
                if (Math.Abs(marked.GetPixel(x, y).GetBrightness() - unmarked.GetPixel(x, y).GetBrightness()) > 0.04f) changed++;
        Assert.True(changed > 100, $"the watermark changed only {changed} samples");
    }

    [Fact]
    public void With_the_strip_design_off_the_last_photo_goes_out_on_its_own()
    {
        var layout = Layout();
        layout.Enabled = false;
        var photos = new[] { Pictures.Solid(Color.Red), Pictures.Solid(Color.Blue) };
        // With the design off, the last photo's own array is returned, and the watermark text "X"
        // is not applied.
        Assert.Same(photos[1], new SessionImageComposer(() => layout, _ => null, 0, () => "X").Compose(photos));
    }

    [Fact]
    public void Artwork_an_overlay_swap_and_the_sheet_follow_the_layout()
    {
        using var temp = new TempFolder();
        var folder = temp.Path;
        File.WriteAllBytes(Path.Combine(folder, "frame.png"), Pictures.Solid(Color.Green, format: ImageFormat.Png));
        File.WriteAllBytes(Path.Combine(folder, "swap.png"), Pictures.Solid(Color.Magenta, format: ImageFormat.Png));
        var layout = Layout();
        // Artwork under the photos shows round them; the full-strip frame above them would cover all.
        layout.Assets.Add(new StripAsset { Path = "frame.png", X = 0, Y = 0, Width = 0.5, Height = 1, AbovePhotos = false });
        Func<string, string?> resolve = name => Path.Combine(folder, name);
        var photos = new[] { Pictures.Solid(Color.Red) };

        // The sheet is rendered with the one photo only; the next checks show it filling both
        // slots.
        var png = StripPreviewRenderer.RenderSheet(layout, resolve, null, photos, Tokens);
        using (var sheet = Pictures.Open(png))
        {
            Assert.Equal((layout.SheetPixelWidth, layout.SheetPixelHeight), (sheet.Width, sheet.Height));
            // Both strips on the sheet, the one photo in both slots, the artwork beside it.
            foreach (var left in new[] { 0.0, 0.5 })
            {
                // Each strip is half the sheet. left + 0.02 is 0.04 of a strip, on the green
                // artwork. left + 0.48 is 0.96 of a strip, past the artwork and on yellow. left +
                // 0.25 is the strip's centre, inside both slots.
                Pictures.Near(Color.Green, Pictures.At(sheet, left + 0.02, 0.4));
                Pictures.Near(Color.Yellow, Pictures.At(sheet, left + 0.48, 0.4));
                Pictures.Near(Color.Red, Pictures.At(sheet, left + 0.25, 0.2));
                Pictures.Near(Color.Red, Pictures.At(sheet, left + 0.25, 0.6));
            }
        }

        // An overlay swap takes the foreground's place, over the photos.
        layout.OverlaySwap = new StripOverlaySwap { Path = "swap.png" };
        // The magenta swap picture is drawn above the photos, so the first slot's centre shows
        // magenta instead of red.
        using (var swapped = Pictures.Open(new SessionImageComposer(() => layout, resolve, 0, () => null).Compose(photos)))
            Pictures.Near(Color.Magenta, Pictures.At(swapped, 0.5, 0.2));

        // The thumbnail fits its longer side to the size asked for.
        using (var thumbnail = Pictures.Open(StripPreviewRenderer.RenderStripThumbnail(Layout(), resolve, Tokens, 300)))
            Assert.Equal((100, 300), (thumbnail.Width, thumbnail.Height));
    }

    [Fact]
    public void A_template_leaves_the_slots_clear()
    {
        using var template = Pictures.Open(StripCompositor.ComposeTemplate(Layout(), _ => null, Tokens));
        // Inside the first slot the template is fully transparent (alpha 0), while the background
        // beside the slots is opaque (alpha 255).
        Assert.Equal(0, Pictures.At(template, 0.5, 0.2).A);
        Assert.Equal(255, Pictures.At(template, 0.02, 0.4).A);
    }
}
