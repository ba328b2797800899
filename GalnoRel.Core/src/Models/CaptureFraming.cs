using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>Where in the sensor the booth looks, as fractions of the whole frame rather than
/// pixels, so one config is correct at 640x480 and at 6000x4000 and after a renegotiation.</summary>
public sealed class CaptureFraming
{
    /// <summary>Below this a crop is a strip rather than a photograph and the person behind
    /// the camera will not know why.</summary>
    public const double MinimumSide = 0.05;

    /// <summary>
    /// Width and Height start at 1, so a new instance is the whole frame.
    /// </summary>
    private double _x;
    private double _y;
    private double _width = 1.0;
    private double _height = 1.0;

    /// <summary>Clamped to [0,1] as it is set, because this feeds pixel arithmetic and a
    /// value outside the frame means cropping outside the buffer.</summary>
    public double X
    {
        get => _x;
        // Each setter clamps on its own, so X + Width can still pass 1, as with X 0.9 and Width
        // 0.5. Contain pulls the frame back inside.
        set => _x = Clamp01(value);
    }

    public double Y
    {
        get => _y;
        set => _y = Clamp01(value);
    }

    public double Width
    {
        get => _width;
        // A NaN or infinite size becomes the full side, while a non-finite position becomes 0.
        set => _width = Math.Clamp(double.IsFinite(value) ? value : 1.0, MinimumSide, 1.0);
    }

    public double Height
    {
        get => _height;
        set => _height = Math.Clamp(double.IsFinite(value) ? value : 1.0, MinimumSide, 1.0);
    }

    /// <summary>The width:height ratio to hold while a corner handle is dragged, or null to
    /// drag freely.</summary>
    public double? LockRatio { get; set; }

    /// <summary>The whole sensor, which is what every profile that predates this produces.</summary>
    [JsonIgnore]
    public bool IsWholeFrame
        => _x <= 0.0005 && _y <= 0.0005 && _width >= 0.9995 && _height >= 0.9995;

    /// <summary>Whether this crops the capture the guest picks up, which is the only question
    /// that matters once the editors can look at the same settings.</summary>
    public bool AppliesToCapture { get; set; } = true;

    /// <summary>Whether capture will crop at all. A whole frame is not cropped whatever the
    /// toggle says, so nothing downstream has to special-case it.</summary>
    [JsonIgnore]
    public bool CropsTheCapture => AppliesToCapture && !IsWholeFrame;

    /// <summary>The fraction of the sensor that survives, for describing a framing in words
    /// ("keeps 64% of the frame") rather than as two coordinates nobody reads.</summary>
    [JsonIgnore]
    public double AreaKept => _width * _height;

    /// <summary>Forces the frame back inside the sensor, for a ratio or a saved position
    /// that has drifted past the edge.</summary>
    public void Contain()
    {
        // Sizes are settled before positions because the largest allowed X is 1 - Width.
        _width = Math.Clamp(_width, MinimumSide, 1.0);
        _height = Math.Clamp(_height, MinimumSide, 1.0);
        _x = Math.Clamp(_x, 0.0, 1.0 - _width);
        _y = Math.Clamp(_y, 0.0, 1.0 - _height);
    }

    /// <summary>Pixel bounds on a specific frame. Rounded rather than truncated, so a
    /// framing produced at one resolution lands within a pixel at any other.</summary>
    public (int X, int Y, int Width, int Height) PixelsIn(int frameWidth, int frameHeight)
    {
        // An empty or negative frame yields a zero-sized rectangle at the origin rather than
        // failing.
        if (frameWidth <= 0 || frameHeight <= 0)
        {
            return (0, 0, Math.Max(0, frameWidth), Math.Max(0, frameHeight));
        }

        // Example on 1920x1080 with X 0.25 and Width 0.5: x is 480, right is 1440, and width is
        // 960.
        int x = (int)Math.Round(_x * frameWidth);
        int y = (int)Math.Round(_y * frameHeight);
        int right = (int)Math.Round((_x + _width) * frameWidth);
        int bottom = (int)Math.Round((_y + _height) * frameHeight);

        x = Math.Clamp(x, 0, frameWidth - 1);
        y = Math.Clamp(y, 0, frameHeight - 1);
        // Right and bottom stay at least one past the origin, so the result is never under one
        // pixel on either side.
        right = Math.Clamp(right, x + 1, frameWidth);
        bottom = Math.Clamp(bottom, y + 1, frameHeight);

        return (x, y, right - x, bottom - y);
    }

    /// <summary>Keeps the current width and sets the height to meet a ratio, shrinking
    /// whichever side would leave the frame, and keeps the centre still.
    ///
    /// The ratio is relative to the frame's own shape (width:height in pixels) rather than
    /// a bare width/height, because a 2:3 still frame and a 16:9 sensor are different
    /// shapes and "2:3" should produce a 2:3 capture, not a 2:3 region of a 16:9 sensor.</summary>
    public void ApplyRatio(double ratio, double frameRatio)
    {
        // Any non-finite or non-positive ratio leaves the framing untouched.
        if (!double.IsFinite(ratio) || ratio <= 0 || !double.IsFinite(frameRatio) || frameRatio <= 0)
        {
            return;
        }

        double centreX = _x + (_width / 2.0);
        double centreY = _y + (_height / 2.0);

        // Ratio of the crop in frame-normalized units.
        double wanted = ratio / frameRatio;

        // Never past the frame: if the sensor cannot satisfy the ratio on one side, go as far
        // as it will rather than leaving a ratio the capture quietly ignores.
        double width = _width;
        // Example: ratio 2/3 on a 16:9 frame gives wanted 0.375. At full width the height would be
        // 2.67, so height becomes 1 and width 0.375, which is 720x1080 on a 1920x1080 sensor.
        double height = width / wanted;
        if (height > 1.0)
        {
            height = 1.0;
            width = height * wanted;
        }

        if (width > 1.0)
        {
            width = 1.0;
            height = width / wanted;
        }

        // The centre is kept unless that would push the frame past an edge, in which case it
        // slides inward instead.
        _width = Math.Clamp(width, MinimumSide, 1.0);
        _height = Math.Clamp(height, MinimumSide, 1.0);
        _x = Math.Clamp(centreX - (_width / 2.0), 0.0, 1.0 - _width);
        _y = Math.Clamp(centreY - (_height / 2.0), 0.0, 1.0 - _height);
    }

    /// <summary>The whole sensor, which is what an unconfigured booth has always captured.</summary>
    public static CaptureFraming WholeFrame() => new();

    /// <summary>Carries an install's pre-framing crop percent across, so upgrading does not
    /// change what anybody's booth photographs until somebody chooses to redraw it.</summary>
    public static CaptureFraming FromLegacy(int cropPercent, int zoomPercent)
    {
        int crop = Math.Clamp(cropPercent, 0, 45);
        // A zoom of zero or less means no zoom. Crop is capped at 45, so at least 10% of each side
        // remains.
        int zoom = Math.Clamp(zoomPercent <= 0 ? 100 : zoomPercent, 100, 400);

        // Crop is taken from each edge, so it reduces both dimensions; zoom then narrows
        // what is left around the centre.
        double size = (1.0 - ((2 * crop) / 100.0)) * (100.0 / zoom);
        // Example: crop 10 and zoom 200 give (1 - 0.2) x 0.5 = 0.4, centred at origin 0.3.
        size = Math.Clamp(size, MinimumSide, 1.0);
        double origin = (1.0 - size) / 2.0;
        return new CaptureFraming { X = origin, Y = origin, Width = size, Height = size };
    }

    public CaptureFraming Clone() => new()
    {
        X = _x,
        Y = _y,
        Width = _width,
        Height = _height,
        LockRatio = LockRatio,
        AppliesToCapture = AppliesToCapture,
    };

    /// <summary>What this framing crops, for words rather than numbers.</summary>
    public string Describe()
    {
        if (IsWholeFrame) return "the whole frame";

        // Invariant formatting, so the percentage reads the same under any culture. For example,
        // 0.8 by 0.8 reads "64% of the frame".
        var keep = FormattableString.Invariant($"{Math.Round(AreaKept * 100.0):0}% of the frame");

        double left = _x;
        double top = _y;
        double offX = left + (_width / 2.0) - 0.5;
        double offY = top + (_height / 2.0) - 0.5;

        // A centre within 0.03 of the middle counts as centred, so a crop nudged a few percent
        // still says "centered".
        string? horizontal = Math.Abs(offX) < 0.03 ? null : (offX < 0 ? "left" : "right");
        string? vertical = Math.Abs(offY) < 0.03 ? null : (offY < 0 ? "up" : "down");

        string where = string.Join(" and ", new[] { horizontal, vertical }.Where(v => v is not null))!;
        string position = string.IsNullOrEmpty(where) ? "centered" : where;

        return $"{keep}, {position}";
    }

    private static double Clamp01(double value)
        => double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
}
