/*
 * Works out the booth's physical size, aspect ratio and pixel density from the stored diagonal,
 * resolution and surround, and grades a design file's pixel size against the screen. The derived
 * properties are marked JsonIgnore and recomputed on every read, so only the settable values are
 * saved, and changing one of them updates the rest. CheckFit turns these values into a fit level
 * and the words to show.
 */
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// The booth's screen: its size and resolution, and how well a design file fits it.
/// </summary>
public sealed class DisplaySettings
{
    public bool SecondScreenEnabled { get; set; }

    [JsonIgnore]
    public bool IsPortrait => ResolutionHeight > ResolutionWidth;

    [JsonIgnore]
    public int DesignWidth => ResolutionWidth;

    [JsonIgnore]
    public int DesignHeight => ResolutionHeight;

    /// <summary>
    /// Density is the diagonal in pixels divided by the diagonal in inches: 1920×1080 at 27 inches
    /// gives about 2203 / 27 ≈ 81.6. A diagonal of zero or less yields 0, and the panel sizes below
    /// read that as unknown.
    /// </summary>
    [JsonIgnore]
    public double PixelsPerInch => DiagonalInches <= 0
        ? 0
        : Math.Sqrt((double)ResolutionWidth * ResolutionWidth
            + (double)ResolutionHeight * ResolutionHeight) / DiagonalInches;

    [JsonIgnore]
    public double PanelWidthInches => PixelsPerInch <= 0 ? 0 : ResolutionWidth / PixelsPerInch;

    [JsonIgnore]
    public double PanelHeightInches => PixelsPerInch <= 0 ? 0 : ResolutionHeight / PixelsPerInch;

    /// <summary>
    /// The surround is added on both sides: a 27-inch 16:9 panel is about 23.5 inches wide, plus 3
    /// × 2, giving about 29.5.
    /// </summary>
    [JsonIgnore]
    public double BoothWidthInches => PanelWidthInches + SurroundInches * 2;

    [JsonIgnore]
    public double BoothHeightInches => PanelHeightInches + SurroundInches * 2;

    [JsonIgnore]
    public string AspectRatio
    {
        get
        {
            if (ResolutionWidth <= 0 || ResolutionHeight <= 0)
                return "-";
            // For example, 1920 and 1080 share a divisor of 120, giving 16:9.
            var divisor = GreatestCommonDivisor(ResolutionWidth, ResolutionHeight);
            return $"{ResolutionWidth / divisor}:{ResolutionHeight / divisor}";
        }
    }

    /// <summary>How a design of the given pixel size fits this screen, with the words to show.</summary>
    public DesignFit CheckFit(int width, int height)
    {
        if (width <= 0 || height <= 0)
            return new DesignFit(DesignFitLevel.Wrong, "That file has no usable dimensions.");
        if (width == DesignWidth && height == DesignHeight)
            return new DesignFit(DesignFitLevel.Exact,
                $"Exact match for this screen ({DesignWidth}×{DesignHeight}).");
        var fileAspect = (double)width / height;
        var screenAspect = (double)DesignWidth / DesignHeight;
        // The comparison is negated, so a zero design height, which makes the screen aspect
        // infinite or NaN, also lands in the wrong-shape case.
        if (!(Math.Abs(fileAspect - screenAspect) < 0.01))
            return new DesignFit(DesignFitLevel.Wrong,
                $"{width}×{height} is {Describe(fileAspect)}, but this screen is {AspectRatio}. "
                + $"It will be stretched - redraw it at {DesignWidth}×{DesignHeight}.");
        // The shapes already match here, so width alone decides between downscaling and upscaling.
        return width >= DesignWidth
            ? new DesignFit(DesignFitLevel.Acceptable,
                $"{width}×{height} is the right shape but larger than the screen - it will be downscaled. "
                + $"Ideal is {DesignWidth}×{DesignHeight}.")
            : new DesignFit(DesignFitLevel.Acceptable,
                $"{width}×{height} is the right shape but smaller than the screen - it will be upscaled and may look soft. "
                + $"Ideal is {DesignWidth}×{DesignHeight}.");
    }

    private static readonly (double Ratio, string Name)[] KnownAspects =
    [
        (16.0 / 9, "16:9"), (16.0 / 10, "16:10"), (4.0 / 3, "4:3"), (3.0 / 2, "3:2"),
        (21.0 / 9, "21:9"), (9.0 / 16, "9:16"), (10.0 / 16, "10:16"), (3.0 / 4, "3:4"),
        (2.0 / 3, "2:3"), (1.0, "1:1"),
    ];

    /// <summary>
    /// Returns the first listed ratio within 0.01, or else the ratio to 1 with up to two decimals,
    /// such as "1.85:1".
    /// </summary>
    private static string Describe(double aspect)
    {
        foreach (var (ratio, name) in KnownAspects)
            if (Math.Abs(aspect - ratio) < 0.01)
                return name;
        return $"{aspect:0.##}:1";
    }

    /// <summary>
    /// This is Euclid's algorithm, and it returns a positive divisor when both sides are positive.
    /// </summary>
    private static int GreatestCommonDivisor(int a, int b)
    {
        while (b != 0)
            (a, b) = (b, a % b);
        return a;
    }

    public double DiagonalInches { get; set; } = 27;

    public int ResolutionWidth { get; set; } = 1920;

    public int ResolutionHeight { get; set; } = 1080;

    public double SurroundInches { get; set; } = 3;

    public string Device { get; set; } = "";

    public DesignQuality Quality { get; set; } = DesignQuality.Sharp;
}

/// <summary>How a design file fits the screen, and the words that say so.</summary>
public readonly record struct DesignFit(DesignFitLevel Level, string Message);
