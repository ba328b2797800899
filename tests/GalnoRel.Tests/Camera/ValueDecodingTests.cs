/*
 * Checks how raw camera values are turned into display text: Sony words decoded by arithmetic,
 * Canon byte codes looked up in tables, and a Nikon live-view buffer cut down to the JPEG it
 * carries. Each assertion pairs one input with the exact text or bytes expected, so these cases
 * pin the formats other code depends on.
 */
using GalnoRel.Camera.Edsdk;
using GalnoRel.Camera.Nikon;
using GalnoRel.Camera.Sony;

namespace GalnoRel.Tests.Camera;

/// <summary>The makers' raw words and buffers, turned into what the controls panel and the live view show.</summary>
public class ValueDecodingTests
{
    [Fact]
    public void Sony_words_read_as_the_camera_prints_them()
    {
        // The aperture word is in hundredths: 560 gives f/5.6, and 400 gives f/4 with no trailing
        // .0.
        Assert.Equal("f/5.6", SonyValues.FNumber(560));
        Assert.Equal("f/4", SonyValues.FNumber(400));
        Assert.Equal("--", SonyValues.FNumber(0xFFFE));
        // The upper 16 bits are the numerator and the lower 16 the denominator: 0x0001 over 0x00FA
        // is 1/250.
        Assert.Equal("1/250", SonyValues.ShutterSpeed(0x0001_00FA));
        // 0x19 over 0x0A is 25/10, so the speed is 2.5 seconds, printed with a seconds mark.
        Assert.Equal("2.5\"", SonyValues.ShutterSpeed(0x0019_000A));
        Assert.Equal("Bulb", SonyValues.ShutterSpeed(0));
        Assert.Equal("ISO 400", SonyValues.Iso(0x190));
        Assert.Equal("Multi Frame NR Auto", SonyValues.Iso(0x01FF_FFFF));
        // The word read as a signed 16-bit value is -3000, in thousandths, so -3.0; zero prints as
        // a bare 0.
        Assert.Equal("-3.0", SonyValues.ExposureComp(0xF448));
        Assert.Equal("0", SonyValues.ExposureComp(0));
        // A white-balance value with no name prints as its hex digits after WB.
        Assert.Equal("WB 99", SonyValues.WhiteBalance(0x99));
    }

    [Fact]
    public void Canon_encodings_have_their_labels()
    {
        // Canon values are keys into lookup tables, not numbers to compute with.
        Assert.Equal("100", EdsdkValues.Iso[0x48]);
        Assert.Equal("Auto", EdsdkValues.Iso[0x00]);
        Assert.Equal("-1", EdsdkValues.ExposureComp[0xf8]);
        Assert.Equal("+1/3", EdsdkValues.ExposureComp[0x03]);
    }

    [Fact]
    public void A_Nikon_live_view_frame_is_the_jpeg_after_its_header()
    {
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
        // 384 zero bytes stand before the JPEG's start marker, and Extract must return only the
        // bytes from that marker on.
        byte[] buffer = [.. new byte[384], .. jpeg];

        Assert.Equal(jpeg, NikonLiveViewFrame.Extract(buffer, buffer.Length));
        // A buffer with no start marker gives an empty result rather than throwing.
        Assert.Empty(NikonLiveViewFrame.Extract(new byte[64], 64));
        // A marker past the search window is not looked for.
        byte[] late = [.. new byte[NikonLiveViewFrame.SearchWindow], .. jpeg];
        // The marker sits exactly at SearchWindow, one byte past the last position searched, so
        // nothing is found.
        Assert.Empty(NikonLiveViewFrame.Extract(late, late.Length));
    }
}
