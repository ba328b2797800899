using System.Globalization;

namespace GalnoRel.Camera.Sony;

/// <summary>Decoders for the raw 32-bit words the shim reports per property,
/// verified against the installed SDK's CrTypes.h macro table. The choice list
/// is the camera's own, supplied per body; only the meaning of each word is
/// fixed by the SDK, so nothing here assumes a camera model or a value set.</summary>
internal static class SonyValues
{
    // CrDeviceProperty_SDK.h sentinels: a camera between exposure decisions
    // reports these instead of a value it does not have.
    private const int FnumberUnknown = 0xFFFE;
    private const int FnumberNothing = 0xFFFF;
    private const uint ShutterBulb = 0;
    private const uint ShutterNothing = 0xFFFFFFFF;

    // CrISOSensitivityMultiFrameNR_Low/High: Multi Frame NR is flagged in the
    // high byte of the same 32-bit word as the rating below it.
    private const uint IsoMultiFrameNr = 0x01;
    private const uint IsoMultiFrameNrHigh = 0x02;
    public const ulong IsoAuto = 0x00FFFFFF;

    /// <summary>Manual focus, the one focus mode whose capture can be waited for:
    /// AF and DMF need a focus to be achieved first, and PF is a different
    /// pre-shoot pose contract (kDirectivity).</summary>
    public const ulong FocusManual = 0x0001;

    public static string FNumber(ulong raw)
    {
        // Only the low 16 bits carry the f-number; higher bits are ignored.
        int value = (int)(raw & 0xFFFF);
        if (value is 0 or FnumberUnknown or FnumberNothing)
            return "--";
        // Hundredths: 560 is f/5.6, a whole 400 is f/4.
        return value % 100 == 0
            ? $"f/{value / 100}"
            : "f/" + (value / 100.0).ToString("0.0", CultureInfo.InvariantCulture);
    }

    public static string ShutterSpeed(ulong raw)
    {
        uint value = (uint)(raw & 0xFFFFFFFF);
        if (value == ShutterBulb)
            return "Bulb";
        if (value == ShutterNothing)
            return "--";

        // Upper word is the numerator of the reported fraction, lower the denominator.
        int numerator = (int)(value >> 16);
        int denominator = (int)(value & 0xFFFF);
        if (denominator == 0)
            return "--";
        if (numerator == 1)
            return $"1/{denominator}";
        return numerator % denominator == 0
            ? $"{numerator / denominator}\""
            : $"{numerator / denominator}.{numerator % denominator}\"";
    }

    /// <summary>The low nibble of the high byte selects Multi Frame NR (1) or
    /// Multi Frame NR High (2); the low 24 bits are the rating. IsoAuto is the
    /// low 24 bits all set, and Multi Frame NR with Auto is a real SDK value,
    /// not an error.</summary>
    public static string Iso(ulong raw)
    {
        uint value = (uint)(raw & 0xFFFFFFFF);
        // Example: 0x01FFFFFF gives prefix Multi Frame NR with rating IsoAuto, so "Multi Frame NR
        // Auto"; 0x00000190 is "ISO 400".
        uint multiFrame = (value >> 24) & 0x0F;
        uint rating = value & 0x00FFFFFF;
        string prefix = multiFrame switch
        {
            IsoMultiFrameNr => "Multi Frame NR ",
            IsoMultiFrameNrHigh => "Multi Frame NR High ",
            _ => "",
        };
        return rating == IsoAuto ? $"{prefix}Auto" : $"{prefix}ISO {rating}";
    }

    /// <summary>Signed thousandth-stops: -3000 is -3.0, 0 is 0.</summary>
    public static string ExposureComp(ulong raw)
    {
        // Casting to short makes the low 16 bits signed, so 0xF448 is -3000 and becomes "-3.0".
        short hundredths = (short)(raw & 0xFFFF);
        double stops = hundredths / 1000.0;
        // Zero prints bare "0" with no sign; others always carry + or - with one decimal.
        return stops == 0 ? "0" : stops.ToString("+0.0;-0.0", CultureInfo.InvariantCulture);
    }

    public static string WhiteBalance(ulong raw)
    {
        ulong value = raw & 0xFFFF;
        return value switch
        {
            0x0000 => "Auto",
            0x0001 => "Underwater auto",
            0x0011 => "Daylight",
            0x0012 => "Shade",
            0x0013 => "Cloudy",
            0x0014 => "Tungsten",
            0x0020 => "Fluorescent",
            0x0021 => "Fluorescent warm white",
            0x0022 => "Fluorescent cool white",
            0x0023 => "Fluorescent day white",
            0x0024 => "Fluorescent daylight",
            0x0030 => "Flash",
            0x0100 => "Color temperature",
            0x0101 => "Custom 1",
            0x0102 => "Custom 2",
            0x0103 => "Custom 3",
            0x0104 => "Custom",
            _ => $"WB {value:X}",
        };
    }

    public static string ExposureProgram(ulong raw)
    {
        ulong value = raw & 0xFFFFFFFF;
        return value switch
        {
            0x00000001 => "M",
            0x00000002 => "P",
            0x00000003 => "A",
            0x00000004 => "S",
            0x00008000 => "Auto",
            0x00008001 => "Auto+",
            _ => $"Mode {value:X}",
        };
    }

    public static string FocusMode(ulong raw)
    {
        ulong value = raw & 0xFFFF;
        return value switch
        {
            0x0001 => "MF",
            0x0002 => "AF-S",
            0x0003 => "AF-C",
            0x0004 => "AF-A",
            0x0005 => "AF-D",
            0x0006 => "DMF",
            0x0007 => "PF",
            _ => $"Focus {value:X}",
        };
    }
}
