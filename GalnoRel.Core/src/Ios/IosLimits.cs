using GalnoRel.Core.Models;

namespace GalnoRel.Core.Ios;

/// <summary>
/// What one lens will take. ISO is a float and shutter a fraction of a second.
/// </summary>
public sealed record IosLensLimits(float MinIso, float MaxIso,
    double MinShutter, double MaxShutter, float MinBias, float MaxBias);

/// <summary>One state of the exposure controls, in the device's own terms.</summary>
/// <remarks>
/// ISO and shutter are kept as device values, not as the "ISO 100" and "1/125" a
/// photographer reads: those are labels and list positions, and rounding a value
/// through them and back loses it.
/// </remarks>
public sealed class IosExposure
{
    public bool Auto { get; set; } = true;
    public float Bias { get; set; }
    public float Iso { get; set; } = 100f;
    public double ShutterSeconds { get; set; } = 1.0 / 125.0;

    public IosExposure Clone() => new()
    {
        Auto = Auto, Iso = Iso, ShutterSeconds = ShutterSeconds, Bias = Bias
    };

    /// <summary>
    /// Math.Clamp throws when a lens minimum is above its maximum. Bias stays within ±2 even if the
    /// lens allows more.
    /// </summary>
    public IosExposure Clamped(IosLensLimits lens) => new()
    {
        Auto = Auto,
        Iso = Math.Clamp(Iso, lens.MinIso, lens.MaxIso),
        ShutterSeconds = Math.Clamp(ShutterSeconds, lens.MinShutter, lens.MaxShutter),
        Bias = Math.Clamp(Bias, Math.Max(-2f, lens.MinBias), Math.Min(2f, lens.MaxBias))
    };

    /// <summary>
    /// Manual states compare only ISO and shutter, and auto states only bias. ISO may differ by
    /// under half a unit and shutter by under 1e-7 s.
    /// </summary>
    public bool SameAs(IosExposure other) => Auto == other.Auto &&
        (!Auto ? Math.Abs(Iso - other.Iso) < 0.5 && Math.Abs(ShutterSeconds - other.ShutterSeconds) < 1e-7
               : Math.Abs(Bias - other.Bias) < 0.01);

    /// <summary>
    /// One second and longer shows as seconds, anything shorter as a rounded reciprocal: 0.008
    /// gives "1/125".
    /// </summary>
    public static string ShutterLabel(double seconds) =>
        seconds >= 1 ? $"{Math.Round(seconds, 1):0.#}\"" : $"1/{Math.Round(1 / seconds):0}";

    /// <summary>
    /// Third-stop times, fastest first.
    /// </summary>
    private static readonly double[] Thirds =
    {
        1.0 / 8000, 1.0 / 6400, 1.0 / 5000, 1.0 / 4000, 1.0 / 3200, 1.0 / 2500, 1.0 / 2000, 1.0 / 1600,
        1.0 / 1250, 1.0 / 1000, 1.0 / 800, 1.0 / 640, 1.0 / 500, 1.0 / 400, 1.0 / 320, 1.0 / 250, 1.0 / 200,
        1.0 / 160, 1.0 / 125, 1.0 / 100, 1.0 / 80, 1.0 / 60, 1.0 / 50, 1.0 / 40, 1.0 / 30, 1.0 / 25, 1.0 / 20,
        1.0 / 15, 1.0 / 13, 1.0 / 10, 1.0 / 8, 1.0 / 6, 1.0 / 5, 1.0 / 4, 1.0 / 3, 1.0 / 2.5, 1.0 / 2,
        1.0 / 1.6, 1.0 / 1.3, 1.0 / 1
    };

    /// <summary>
    /// The 1e-12 slack keeps a stop that equals a limit after division.
    /// </summary>
    public static IReadOnlyList<double> ShutterStops(double minShutter, double maxShutter) =>
        Thirds.Where(s => s >= minShutter - 1e-12 && s <= maxShutter + 1e-12).ToList();

    /// <summary>
    /// The result is never empty: with no mark in range it holds min alone.
    /// </summary>
    public static IReadOnlyList<float> IsoStops(float min, float max) =>
        new[] { 25f, 32, 50, 64, 80, 100, 125, 160, 200, 250, 320, 400, 500, 640, 800, 1000, 1250, 1600,
                2000, 2500, 3200, 4000, 5000, 6400, 8000, 10000, 12800 }
            .Where(i => i >= min && i <= max).DefaultIfEmpty(min).ToList();
}

/// <summary>
/// One camera's settings for a profile. They are numbers, so a profile carries them
/// with no camera attached.
/// </summary>
public sealed class IosCameraSettings
{
    public IosCameraSource Source { get; set; }

    /// <summary>Whether the saved photo is mirrored.</summary>
    public bool MirrorPhoto { get; set; }

    /// <summary>Whether the preview is mirrored.</summary>
    public bool MirrorPreview { get; set; } = true;
    public bool FocusLocked { get; set; }
    public IosExposure Preview { get; set; } = new();
    public IosExposure Capture { get; set; } = new();
    public bool PreviewUsesCapture { get; set; } = true;
    public bool CheckBeforeStart { get; set; } = true;
    public double Zoom { get; set; } = 1;
    public bool AutoWhiteBalance { get; set; } = true;

    /// <summary>White balance in kelvin.</summary>
    public int Kelvin { get; set; } = 5500;
    public int Tint { get; set; }

    /// <summary>
    /// With PreviewUsesCapture this is the Capture object itself, so changes made through it change
    /// the capture settings.
    /// </summary>
    public IosExposure ForPreview => PreviewUsesCapture ? Capture : Preview;

    /// <summary>
    /// Uses SameAs, so in auto only a change of bias counts.
    /// </summary>
    public bool CaptureDiffersFromPreview(IosExposure runningPreview) =>
        !Capture.SameAs(runningPreview);

    /// <summary>
    /// Settings of an older profile, which named at most one camera: "back" gives the
    /// back camera with an unmirrored preview, anything else the defaults.
    /// </summary>
    public static IosCameraSettings FromLegacy(string camera) => camera == "back"
        ? new() { Source = IosCameraSource.Back, MirrorPreview = false }
        : new();
}
