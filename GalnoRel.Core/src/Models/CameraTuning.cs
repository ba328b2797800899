namespace GalnoRel.Core.Models;

/// <summary>What one camera control is set to, so it can be applied again at the next
/// connect.
///
/// Kept as a value rather than a <see cref="Abstractions.CameraControlReading"/> because the
/// same shape is persisted, and writing DTO attributes onto a core abstraction just to carry
/// the profile round-trip would leak the storage format into the booth.</summary>
public sealed class CameraControlSetting
{
    /// <summary>
    /// Stored together and written back together as one CameraControlReading by
    /// CameraTuningApplier.
    /// </summary>
    public int Value { get; set; }
    public bool Auto { get; set; }
}

/// <summary>Colour grading applied to captures, so the file that goes out matches what the
/// guest saw on screen.</summary>
public sealed class ImageAdjustments
{
    /// <summary>-100 darkens, 100 lightens. A bounded range rather than a multiplier so a
    /// slider and a keyboard step both reach every useful setting in the same number of
    /// presses.</summary>
    public int Brightness { get; set; }

    /// <summary>-100 flattens towards grey, 100 pushes tones apart.</summary>
    public int Contrast { get; set; }

    /// <summary>-100 is greyscale rather than inverted, which is what somebody reaching for a
    /// slider expects.</summary>
    public int Saturation { get; set; }

    /// <summary>-100 is cool, 100 is warm. Kept apart from saturation because "too cold"
    /// and "washed out" are different complaints with different fixes.</summary>
    public int Warmth { get; set; }

    public int Sharpen { get; set; }

    /// <summary>
    /// This is true for a new instance, since every field defaults to zero.
    /// </summary>
    public bool IsNeutral
        => Brightness == 0 && Contrast == 0 && Saturation == 0 && Warmth == 0 && Sharpen == 0;

    /// <summary>
    /// Copies field by field, so a setting added to the class must be added here or clones drop it.
    /// </summary>
    public ImageAdjustments Clone() => new()
    {
        Brightness = Brightness,
        Contrast = Contrast,
        Saturation = Saturation,
        Warmth = Warmth,
        Sharpen = Sharpen,
    };
}

/// <summary>Everything about how the camera is set that the booth itself owns, kept apart
/// from <see cref="CaptureFraming"/> so the framing crop can keep meaning exactly
/// what it did.</summary>
public sealed class CameraTuning
{
    /// <summary>Control settings keyed by control id, as the provider reported them. A
    /// dictionary rather than a list because ids are stable where positions are not.</summary>
    public Dictionary<string, CameraControlSetting> Controls { get; set; } = new();

    /// <summary>
    /// Starts neutral, so IsNeutral is true until something is changed.
    /// </summary>
    public ImageAdjustments Adjustments { get; set; } = new();

    /// <summary>Whether to write the remembered settings back when the camera connects,
    /// which is what makes an option in settings actually mean something. On by default
    /// because a tuning option that silently does nothing is a support call.</summary>
    public bool ReapplyOnReconnect { get; set; } = true;
}
