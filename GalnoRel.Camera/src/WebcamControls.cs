using AForge.Video.DirectShow;
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Camera;

/// <summary>
/// The camera controls a webcam driver may offer, read and written through IAMVideoProcAmp
/// for the picture settings and through AForge's camera-control properties for the rest.
/// Each control is queried on its own, so one the camera lacks never hides the others.
/// </summary>
internal static class WebcamControls
{
    // IAMVideoProcAmp's flag values.
    private const int FlagAuto = 1;
    /// <summary>
    /// Manual is sent explicitly on write so turning auto off actually takes effect.
    /// </summary>
    private const int FlagManual = 2;

    /// <summary>
    /// The controls in the order they are shown: exposure, gain, aperture, then the picture,
    /// then the lens. A control sets either ProcAmpProperty, read through IAMVideoProcAmp,
    /// or CameraProperty, read through AForge's camera-control properties.
    /// </summary>
    private static readonly Definition[] Definitions =
    [
        // Ordered the way a photo gets made: a well-exposed picture arrives before it is coloured, and colour before the lens.
        new("exposure", "Exposure",
            "How long the sensor collects light. Longer is brighter, and blurs movement.",
            CameraControlGroup.Exposure, CameraProperty: AForge.Video.DirectShow.CameraControlProperty.Exposure),
        new("gain", "Gain (ISO)",
            "A webcam's equivalent of ISO. Brightens a dim room, and adds grain as it goes up.",
            CameraControlGroup.Exposure, ProcAmpProperty: (int)VideoProcAmpProperty.Gain),
        new("iris", "Aperture",
            "How wide the lens opens. Most webcams have a fixed aperture and will not offer this.",
            CameraControlGroup.Exposure, CameraProperty: AForge.Video.DirectShow.CameraControlProperty.Iris),
        new("backlight", "Backlight compensation",
            "Stops a bright window behind the guest turning them into a silhouette.",
            CameraControlGroup.Exposure,
            ProcAmpProperty: (int)VideoProcAmpProperty.BacklightCompensation),

        new("brightness", "Brightness",
            "Lifts or drops the whole picture.",
            CameraControlGroup.Image, ProcAmpProperty: (int)VideoProcAmpProperty.Brightness),
        new("contrast", "Contrast",
            "The difference between the light and dark parts.",
            CameraControlGroup.Image, ProcAmpProperty: (int)VideoProcAmpProperty.Contrast),
        new("saturation", "Saturation",
            "How strong the colors are.",
            CameraControlGroup.Image, ProcAmpProperty: (int)VideoProcAmpProperty.Saturation),
        new("sharpness", "Sharpness",
            "Edge definition. Too much on skin looks harsh in print.",
            CameraControlGroup.Image, ProcAmpProperty: (int)VideoProcAmpProperty.Sharpness),
        new("whitebalance", "White balance",
            "What the camera treats as white. Leave it on auto unless the venue's lighting fools it.",
            CameraControlGroup.Image, ProcAmpProperty: (int)VideoProcAmpProperty.WhiteBalance),
        new("gamma", "Gamma",
            "Where the midtones sit between black and white.",
            CameraControlGroup.Image, ProcAmpProperty: (int)VideoProcAmpProperty.Gamma),
        new("hue", "Hue",
            "Shifts every color around the wheel. Almost always best left alone.",
            CameraControlGroup.Image, ProcAmpProperty: (int)VideoProcAmpProperty.Hue),

        // A camera that reports no valid range for one of these simply does not show it.
        new("focus", "Focus",
            "Where the lens is focused. Fix it manually if autofocus hunts between guests.",
            CameraControlGroup.Lens, CameraProperty: AForge.Video.DirectShow.CameraControlProperty.Focus),
        new("zoom", "Zoom",
            "Optical or digital zoom, if the camera has any.",
            CameraControlGroup.Lens, CameraProperty: AForge.Video.DirectShow.CameraControlProperty.Zoom),
        new("pan", "Pan",
            "Turns the camera left and right, on cameras that can.",
            CameraControlGroup.Lens, CameraProperty: AForge.Video.DirectShow.CameraControlProperty.Pan),
        new("tilt", "Tilt",
            "Turns the camera up and down, on cameras that can.",
            CameraControlGroup.Lens, CameraProperty: AForge.Video.DirectShow.CameraControlProperty.Tilt),
    ];

    /// <summary>Every control this camera reports a usable range for, or an empty list rather than an error.</summary>
    public static IReadOnlyList<CameraControl> Discover(VideoCaptureDevice? device, IAMVideoProcAmp? procAmp)
    {
        // No device means no controls, returned as an empty list so callers never handle null.
        if (device is null)
        {
            return Array.Empty<CameraControl>();
        }

        List<CameraControl> discovered = [];
        // Definitions are walked in their declared order, so the returned list keeps the display
        // order with gaps where the camera lacks a control.
        foreach (Definition definition in Definitions)
        {
            CameraControl? control = Describe(device, procAmp, definition);
            if (control is not null)
            {
                discovered.Add(control);
            }
        }

        return discovered;
    }

    private static CameraControl? Describe(VideoCaptureDevice device, IAMVideoProcAmp? procAmp, Definition definition)
    {
        try
        {
            // A definition carries one property kind; the proc-amp one is checked first and wins
            // if both were ever set.
            if (definition.ProcAmpProperty is { } procAmpProperty)
            {
                // IAMVideoProcAmp returns an HRESULT, so only 0 counts as success; any other code,
                // or a missing interface, leaves the control out. The auto flag comes from the
                // capability flags, meaning the camera can do auto, not that it is on.
                return procAmp is not null
                    && procAmp.GetRange(procAmpProperty, out int min, out int max, out int step,
                        out int initial, out int flags) == 0
                    ? Build(definition, min, max, step, initial, (flags & FlagAuto) != 0)
                    : null;
            }

            if (definition.CameraProperty is { } cameraProperty)
            {
                // AForge reports failure as false rather than an exception, so both paths end in
                // null for an unusable control.
                return device.GetCameraPropertyRange(cameraProperty, out int min, out int max, out int step,
                    out int initial, out CameraControlFlags flags)
                    ? Build(definition, min, max, step, initial,
                        flags.HasFlag(CameraControlFlags.Auto))
                    : null;
            }
        }
        catch (Exception)
        {
            // One control failing to respond must not take the rest of the list down, and
            // an empty list is what the caller already copes with for a camera that has none.
        }

        // Reached when the query threw or a definition names neither property.
        return null;
    }

    private static CameraControl? Build(
        Definition definition, int min, int max, int step, int initial, bool supportsAuto)
    {
        // A range with max not above min cannot drive a slider, so the control is dropped; a
        // driver reporting min 0, max 0 shows nothing. A step of 0 is raised to 1 so stepping
        // never stalls, and the default is clamped into range, so initial 300 with range 0..255
        // becomes 255.
        return max <= min
            ? null
            : new CameraControl(
                definition.Id,
                definition.Name,
                definition.Detail,
                definition.Group,
                min,
                max,
                Math.Max(1, step),
                Math.Clamp(initial, min, max),
                supportsAuto);
    }

    /// <summary>The control's current state, or null if this camera stopped reporting it since Discover ran.</summary>
    public static CameraControlReading? Read(VideoCaptureDevice? device, IAMVideoProcAmp? procAmp, string id)
    {
        // An unknown id and a missing device are treated alike, so callers need only one null
        // check.
        if (device is null || Find(id) is not { } definition)
        {
            return null;
        }

        try
        {
            if (definition.ProcAmpProperty is { } procAmpProperty)
            {
                // The flags here are the current mode, so the reading tells whether auto is on
                // right now.
                return procAmp is not null
                    && procAmp.Get(procAmpProperty, out int value, out int flags) == 0
                        ? new CameraControlReading(value, (flags & FlagAuto) != 0)
                        : null;
            }

            if (definition.CameraProperty is { } cameraProperty)
            {
                // A false return means the camera no longer answers for this property, reported as
                // null like a missing id.
                return device.GetCameraProperty(cameraProperty, out int value, out CameraControlFlags flags)
                    ? new CameraControlReading(value, flags.HasFlag(CameraControlFlags.Auto))
                    : null;
            }
        }
        catch (Exception)
        {
            // A driver exception reads as null, the same as a control that went away.
            return null;
        }

        return null;
    }

    /// <summary>
    /// Applies a value, and auto if the reading says the person turned it on, which is what that
    /// flag exists for.
    /// </summary>
    public static bool Write(VideoCaptureDevice? device, IAMVideoProcAmp? procAmp, string id,
        CameraControlReading reading)
    {
        // An unknown id or missing device returns false without touching the camera.
        if (device is null || Find(id) is not { } definition)
        {
            return false;
        }

        try
        {
            if (definition.ProcAmpProperty is { } procAmpProperty)
            {
                // Exactly one of auto or manual is sent; sending neither leaves the driver's mode
                // undefined.
                int flags = reading.Auto ? FlagAuto : FlagManual;
                // A null procAmp means the picture settings cannot be written at all, which the
                // caller sees as false, not as an error.
                return procAmp is not null && procAmp.Set(procAmpProperty, reading.Value, flags) == 0;
            }

            if (definition.CameraProperty is { } cameraProperty)
            {
                // For camera-control properties the value is still passed when auto is chosen; the
                // driver decides whether it keeps it.
                return device.SetCameraProperty(
                    cameraProperty,
                    reading.Value,
                    reading.Auto ? CameraControlFlags.Auto : CameraControlFlags.Manual);
            }
        }
        catch (Exception)
        {
            // A driver exception reports as a failed write, so one bad control never throws to the
            // caller.
            return false;
        }

        return false;
    }

    /// <summary>
    /// Ids match without regard to case, so "Exposure" and "exposure" find the same control; the
    /// first match wins if ids repeat.
    /// </summary>
    private static Definition? Find(string id) =>
        Definitions.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <param name="ProcAmpProperty">
    /// The IAMVideoProcAmp property number, for controls read through that interface.
    /// </param>
    /// <param name="CameraProperty">
    /// The AForge camera-control property, for controls read through the capture device.
    /// </param>
    private sealed record Definition(
        string Id,
        string Name,
        string Detail,
        CameraControlGroup Group,
        int? ProcAmpProperty = null,
        AForge.Video.DirectShow.CameraControlProperty? CameraProperty = null);
}
