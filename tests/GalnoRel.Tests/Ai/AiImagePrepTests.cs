/*
 * Checks how pictures are prepared before they are sent: a large JPEG is scaled down to a fixed
 * long edge, a small one is passed through untouched, and reference pictures become opaque JPEGs.
 */
using System.Drawing;
using System.Drawing.Imaging;
using GalnoRel.Ai;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Tests.Ai;

public class AiImagePrepTests
{
    [Fact]
    public void PrepareForSend_ShrinksALargePhotoToTheLongEdge_AndKeepsASmallJpegAsItIs()
    {
        var large = TestPhotos.Jpeg(2400, 1200);
        var small = TestPhotos.Jpeg();

        var prepared = AiImagePrep.PrepareForSend(large);

        Assert.True(AiImagePrep.IsJpeg(prepared));
        // The 2400×1200 source is scaled by 1536/2400 = 0.64, which gives 1536×768 and keeps the
        // 2:1 ratio.
        Assert.Equal(new Size(1536, 768), TestPhotos.SizeOf(prepared));
        // Assert.Same requires the very same array back, not an equal copy.
        Assert.Same(small, AiImagePrep.PrepareForSend(small));
    }

    [Fact]
    public void References_BecomeOpaqueJpegs_TransparencyOnWhite()
    {
        var clear = TestPhotos.Make(20, 10, ImageFormat.Png, Color.Transparent);

        var refs = AiImagePrep.References(new AiRequest("x", null, [clear]));

        Assert.True(AiImagePrep.IsJpeg(refs[0]));
        using var bitmap = new Bitmap(new MemoryStream(refs[0]));
        var pixel = bitmap.GetPixel(5, 5);
        // A threshold of 240 rather than exact 255 leaves room for JPEG rounding while still
        // proving the transparent area was laid on white.
        Assert.True(pixel.R > 240 && pixel.G > 240 && pixel.B > 240);
        Assert.Empty(AiImagePrep.References(new AiRequest("x")));
    }
}
