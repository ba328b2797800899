using System.Text;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Camera.Nikon;

/// <summary>
/// The body's own exposure dials, offered to the booth's controls panel so an
/// operator can correct the conditions at the camera rather than only in the processor.
/// </summary>
/// <remarks>
/// Which aperture and shutter values exist depends on the mode dial, so they are read live from
/// <see cref="NikonMaidNative.kNkMAIDCapability_Aperture"/> and
/// <see cref="NikonMaidNative.kNkMAIDCapability_ShutterSpeed"/> each time the panel opens rather
/// than from a fixed table - the same body reports a different list in A mode than in M.
/// </remarks>
internal static class NikonShootingControls
{
    public const string IsoId = "nikon.iso";
    public const string ApertureId = "nikon.av";
    public const string ShutterId = "nikon.tv";
    public const string WhiteBalanceId = "nikon.wb";
    public const string ExposureCompId = "nikon.exposurecomp";

    private sealed record Definition(string Id, uint Capability, string Name, string Detail, CameraControlGroup Group);

    private static readonly Definition[] Definitions =
    [
        new(IsoId, NikonMaidNative.kNkMAIDCapability_Sensitivity,
            "ISO", "The sensor's sensitivity. Higher is brighter and grainier.", CameraControlGroup.Exposure),
        new(ApertureId, NikonMaidNative.kNkMAIDCapability_Aperture,
            "Aperture", "How wide the lens opens. f/5.6 to f/8 keeps a group sharp. Only settable in A and M modes.",
            CameraControlGroup.Exposure),
        new(ShutterId, NikonMaidNative.kNkMAIDCapability_ShutterSpeed,
            "Shutter speed", "How long the sensor is exposed. 1/125 or faster stops people moving. Only settable in S and M modes.",
            CameraControlGroup.Exposure),
        new(WhiteBalanceId, NikonMaidNative.kNkMAIDCapability_WBMode,
            "White balance", "What the camera treats as white. Auto suits most rooms; Flash when a strobe lights the guests.",
            CameraControlGroup.Image),
        new(ExposureCompId, NikonMaidNative.kNkMAIDCapability_ExposureComp,
            "Exposure compensation", "Nudges the camera's own exposure brighter or darker, in stops.", CameraControlGroup.Exposure),
    ];

    /// <summary>
    /// The capabilities this body actually reports, with every value it advertises.
    /// </summary>
    /// <remarks>
    /// A control the body does not offer at all - or offers with only one value - is left out:
    /// a single-option panel reads as a broken control rather than a fixed camera setting.
    /// </remarks>
    public static IReadOnlyList<CameraControl> Discover(NikonMaidObject camera)
    {
        var result = new List<CameraControl>();
        foreach (var definition in Definitions)
        {
            // Only controls with operation bit 4 set are offered, since a control that cannot be
            // changed is of no use on the panel.
            if (!camera.Supports(definition.Capability, 4u))
            {
                continue;
            }

            var info = camera.TryGetEnum(definition.Capability);
            if (info is null)
            {
                continue;
            }

            var (descriptor, data) = info.Value;
            var labels = Labels(definition, descriptor, data);
            if (labels.Count <= 1)
            {
                continue;
            }

            var options = labels
                .Select((label, index) => new CameraControlOption(index, label))
                .ToList();
            // Range fields are zero because these controls are picked from Options, not from a
            // numeric range.
            result.Add(new CameraControl(
                definition.Id, definition.Name, definition.Detail, definition.Group,
                Minimum: 0, Maximum: 0, Step: 0,
                Default: (int)Math.Min(descriptor.ulValue, (uint)(labels.Count - 1)),
                SupportsAuto: false,
                Options: options));
        }

        return result;
    }

    public static CameraControlReading? Read(NikonMaidObject camera, string id)
    {
        var definition = Definitions.FirstOrDefault(d => d.Id == id);
        if (definition is null)
        {
            return null;
        }

        var info = camera.TryGetEnum(definition.Capability);
        return info is null
            ? null
            : new CameraControlReading((int)info.Value.info.ulValue, Auto: false);
    }

    /// <summary>Sets the body's value by index into its own enumeration.</summary>
    public static bool Write(NikonMaidObject camera, string id, CameraControlReading reading)
    {
        var definition = Definitions.FirstOrDefault(d => d.Id == id);
        // A negative index would wrap to a huge value when cast to uint, so it is rejected here.
        if (definition is null || reading.Value < 0)
        {
            return false;
        }

        // Non-negative status counts as success, matching the Try methods on the camera object.
        return camera.TrySetEnumIndex(definition.Capability, (uint)reading.Value) >= 0;
    }

    private static List<string> Labels(Definition definition, NikonMaidNative.NkMAIDEnum info, byte[] data)
    {
        var result = new List<string>();
        if (info.ulElements == 0)
        {
            return result;
        }

        // Type 7 packs strings back to back, each ending in a zero byte. Text after the last zero
        // is dropped, and the count never exceeds ulElements.
        if (info.ulType == 7u)
        {
            var start = 0;
            for (var index = 0; index < data.Length && result.Count < info.ulElements; index++)
            {
                if (data[index] != 0)
                {
                    continue;
                }

                result.Add(Encoding.ASCII.GetString(data, start, index - start));
                start = index + 1;
            }

            return result;
        }

        // Type 8 uses fixed 256-byte slots. A slot with no zero byte is read in full, and a
        // partial final slot is skipped.
        if (info.ulType == 8u)
        {
            for (var offset = 0; offset + 256 <= data.Length && result.Count < info.ulElements; offset += 256)
            {
                var end = Array.IndexOf(data, (byte)0, offset, 256);
                result.Add(Encoding.ASCII.GetString(data, offset, (end < 0 ? offset + 256 : end) - offset));
            }

            return result;
        }

        var stride = Math.Max(1, (int)info.wPhysicalBytes);
        for (var offset = 0; offset + stride <= data.Length && result.Count < info.ulElements; offset += stride)
        {
            var value = stride switch
            {
                1 => data[offset],
                2 => BitConverter.ToUInt16(data, offset),
                _ => BitConverter.ToUInt32(data, offset)
            };
            // Only white balance values are given names; unknown codes and every other control
            // show the plain number.
            result.Add(definition.Id == WhiteBalanceId && WhiteBalanceNames.TryGetValue(value, out var name) ? name : value.ToString());
        }

        return result;
    }

    private static readonly IReadOnlyDictionary<uint, string> WhiteBalanceNames = new Dictionary<uint, string>
    {
        [0] = "Auto", [1] = "Incandescent", [2] = "Fluorescent", [3] = "Daylight", [4] = "Flash",
        [5] = "Cloudy", [6] = "Shade", [7] = "Preset", [8] = "Color temperature", [9] = "Natural light auto",
    };
}
