using GalnoRel.Core.Abstractions;

namespace GalnoRel.Camera.Edsdk;

/// <summary>
/// The camera's own shooting settings - ISO, aperture, shutter speed, exposure compensation and
/// white balance. Exposed as <see cref="CameraControl"/>s with the camera's permitted values as
/// the option list, the same way a webcam's hardware controls are.
/// </summary>
internal static class EdsdkShootingControls
{
    /// <summary>
    /// The ids are matched against a caller's control id in Read and Write, so changing one orphans
    /// any id already stored elsewhere.
    /// </summary>
    public const string IsoId = "canon.iso";
    public const string ApertureId = "canon.av";
    public const string ShutterId = "canon.tv";

    public const string WhiteBalanceId = "canon.wb";

    public const string ExposureCompId = "canon.exposurecomp";

    public static IReadOnlyList<CameraControl> Discover(nint camera)
    {
        if (camera == nint.Zero)
        {
            return [];
        }

        var controls = new List<CameraControl>();
        foreach (var definition in Definitions)
        {
            var permitted = PermittedValues(camera, definition);
            // A property the camera reports with one value or none is skipped, so Discover can
            // return fewer controls than Definitions holds, or none.
            if (permitted.Count <= 1)
            {
                // One permitted value - or none - means the camera is not letting it be chosen
                // right now. A control the operator cannot change is not worth the row.
                continue;
            }

            // The three zeros fill the numeric range slots a webcam control would use; here the
            // permitted list alone bounds the value, and the first permitted value stands as the
            // default.
            controls.Add(new CameraControl(
                definition.Id, definition.Name, definition.Detail, definition.Group,
                0,
                0,
                0,
                permitted[0].Value,
                false,
                permitted));
        }

        return controls;
    }

    /// <summary>
    /// The camera's permitted list for one property. An empty list - the property cannot be read
    /// in the camera's current mode - simply hides the control.
    /// </summary>
    private static IReadOnlyList<CameraControlOption> PermittedValues(nint camera, Definition definition)
    {
        try
        {
            if (EdsdkNative.EdsGetPropertyDesc(camera, definition.PropertyId, out var desc) != 0u)
            {
                return [];
            }

            // The count comes from the camera and is clamped before indexing PropDesc, so a
            // negative count yields no options and anything above 128 is cut to 128.
            var count = Math.Clamp(desc.NumElements, 0, 128);
            var options = new List<CameraControlOption>(count);
            for (var i = 0; i < count; i++)
            {
                // The permitted value is read as signed and looked up as unsigned, so a negative
                // encoding such as a minus exposure compensation still finds its label.
                var encoded = (uint)desc.PropDesc[i];
                // An encoding with no table entry keeps a hex label, which Decorate leaves
                // unchanged rather than adding a unit to a number that is not one.
                var label = definition.Labels.TryGetValue(encoded, out var named) ? named : $"0x{encoded:X}";
                options.Add(new CameraControlOption(
                    desc.PropDesc[i], Decorate(definition.Id, label)));
            }

            return options;
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// Gives a label the unit the camera's own viewfinder prints - "ISO 1250", "f/2.8", "1/250" -
    /// since this is shown verbatim, and a bare "2.8" or "1250" reads like a value some other
    /// control left behind. "Auto" and "Bulb" are states rather than amounts, and are left alone.
    /// </summary>
    private static string Decorate(string id, string label)
    {
        // Checked before the switch so "Auto" never becomes "ISO Auto" or "1/Auto".
        if (label == "Auto" || label == "Bulb" || label.StartsWith("0x", StringComparison.Ordinal))
        {
            return label;
        }

        return id switch
        {
            IsoId => $"ISO {label}",
            ApertureId => $"f/{label}",
            ShutterId => Shutter(label),
            _ => label,
        };
    }

    /// <summary>
    /// A bare number is the denominator of a fraction of a second ("250" is 1/250). A label with
    /// the double quote mark is whole seconds, optionally followed by tenths: "30''" is 30s and
    /// "0''3" is 0.3s.
    /// </summary>
    private static string Shutter(string label)
    {
        // Only the seconds labels contain a quote mark, so "250" becomes "1/250" while "30''" goes
        // on to the split below.
        if (!label.Contains('\''))
        {
            return "1/" + label;
        }

        // Splitting on the doubled quote turns "1''6" into "1" and "6", giving "1.6s"; "2''"
        // splits into "2" and an empty tail, giving "2s".
        var parts = label.Split("''");
        var whole = parts[0];
        var tenths = parts.Length > 1 ? parts[1] : "";
        return string.IsNullOrEmpty(tenths) ? whole + "s" : whole + "." + tenths + "s";
    }

    public static CameraControlReading? Read(nint camera, string id)
    {
        var definition = Definitions.FirstOrDefault(d => d.Id == id);
        if (definition is null || camera == nint.Zero)
        {
            return null;
        }

        try
        {
            var encoded = 0u;
            if (EdsdkNative.EdsGetPropertyDataUInt32(
                    camera, definition.PropertyId, 0, sizeof(uint), ref encoded) != 0u)
            {
                return null;
            }

            // The unsigned value is reinterpreted as int without a range check so that it matches
            // the option values Discover built from the same encodings.
            return new CameraControlReading(unchecked((int)encoded), false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static bool Write(nint camera, string id, CameraControlReading reading)
    {
        var definition = Definitions.FirstOrDefault(d => d.Id == id);
        if (definition is null || camera == nint.Zero)
        {
            return false;
        }

        try
        {
            // This mirrors the cast in Read, so a value that was read and is then written back
            // reaches the camera with the same bits.
            var encoded = unchecked((uint)reading.Value);
            return EdsdkNative.EdsSetPropertyData(
                       camera, definition.PropertyId, 0, sizeof(uint), ref encoded) == 0u;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private sealed record Definition(
        string Id,
        uint PropertyId,
        string Name,
        string Detail,
        CameraControlGroup Group,
        IReadOnlyDictionary<uint, string> Labels);

    /// <summary>
    /// Discover lists controls in this order; each Labels table must be keyed by the same encoding
    /// the property with that id reports.
    /// </summary>
    private static readonly Definition[] Definitions =
    [
        new Definition(
            IsoId, 0x0402, "ISO",
            "The sensor's sensitivity. Raise it for a dim venue; every step up adds grain, which shows on skin in a print more than it does on screen.",
            CameraControlGroup.Exposure, EdsdkValues.Iso),
        new Definition(
            ApertureId, 0x0405, "Aperture",
            "How wide the lens opens. Wider (a smaller f-number) is brighter but throws more of the group out of focus - in a booth where people stand in rows, f/5.6 to f/8 keeps everyone sharp.",
            CameraControlGroup.Exposure, EdsdkValues.Aperture),
        new Definition(
            ShutterId, 0x0406, "Shutter speed",
            "How long the shutter stays open. Anything slower than about 1/125 will blur a guest who moves, and they always move.",
            CameraControlGroup.Exposure, EdsdkValues.Shutter),
        new Definition(
            ExposureCompId, 0x0407, "Exposure compensation",
            "Nudges the camera's own metering brighter or darker. The quickest fix when every photo comes out slightly too dark.",
            CameraControlGroup.Exposure, EdsdkValues.ExposureComp),
        new Definition(
            WhiteBalanceId, 0x0106, "White balance",
            "What the camera treats as white. Venue lighting is rarely neutral, and a fixed setting is steadier than auto, which can shift between shots in the same session.",
            CameraControlGroup.Image, EdsdkValues.WhiteBalance),
    ];
}
