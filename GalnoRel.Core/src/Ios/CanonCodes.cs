using System.Linq;

namespace GalnoRel.Core.Ios;

/// <summary>
/// Raw exposure codes back to marked values. The codes step along a ladder: 1/8 stop
/// for ISO and shutter, and 1/16 of a doubling of the f-number for aperture. The
/// exact value on that ladder is snapped to the nearest mark.
/// </summary>
public static class CanonCodes
{
    // ISO marks.
    private static readonly double[] Isos = { 50, 64, 80, 100, 125, 160, 200, 250, 320, 400, 500, 640, 800, 1000,
        1250, 1600, 2000, 2500, 3200, 4000, 5000, 6400, 8000, 10000, 12800, 16000, 20000, 25600, 32000, 40000,
        51200, 102400 };

    // Speeds in 1/s.
    private static readonly double[] Speeds = { 4, 5, 6, 8, 10, 13, 15, 20, 25, 30, 40, 45, 50, 60, 80, 90, 100, 125,
        160, 180, 200, 250, 320, 350, 400, 500, 640, 750, 800, 1000, 1250, 1500, 1600, 2000, 2500, 3000, 3200,
        4000, 5000, 6400, 8000 };

    // f stops.
    private static readonly double[] Stops = { 1, 1.1, 1.2, 1.4, 1.6, 1.8, 2, 2.2, 2.5, 2.8, 3.2, 3.5, 4, 4.5, 5,
        5.6, 6.3, 6.7, 7.1, 8, 9, 9.5, 10, 11, 13, 14, 16, 18, 19, 20, 22, 25, 27, 29, 32, 36, 40, 45 };

    /// <summary>
    /// Each 8 codes double the ISO and code 72 is ISO 100, so code 80 gives 200. The code is cast
    /// to int first so codes below 72 give a negative power instead of wrapping.
    /// </summary>
    public static string Iso(uint code) => code == 0 ? "Auto"
        : $"{Nearest(Isos, 100 * Math.Pow(2, ((int)code - 72) / 8.0)):0}";

    public static string Shutter(uint code)
    {
        // Bulb codes are tested before Auto and before the ladder, which would otherwise read them
        // as long times.
        if (code == 4 || code == 12) return "Bulb";
        if (code == 0) return "Auto";
        // Code 56 is one second and each 8 codes halve it: code 104 gives 1/64 s, shown as "1/60".
        var seconds = Math.Pow(2, (56 - (int)code) / 8.0);
        // Times from 0.3 s up are shown in seconds, with one decimal below a second: code 64 gives
        // 0.5".
        return seconds >= 0.3 ? $"{Math.Round(seconds, seconds < 1 ? 1 : 0)}\""
            : $"1/{Nearest(Speeds, 1 / seconds):0}";
    }

    /// <summary>
    /// Code 8 is f/1 and each 16 codes double the f-number: code 24 gives f/2, code 40 f/4.
    /// </summary>
    public static string Aperture(uint code) =>
        code == 0 ? "Auto" : $"f/{Nearest(Stops, Math.Pow(2, ((int)code - 8) / 16.0)):0.#}";

    // Nearest by ratio rather than by difference, the way marks are spaced.
    private static double Nearest(double[] marked, double exact) =>
        marked.MinBy(m => Math.Abs(Math.Log(m) - Math.Log(exact)));
}
