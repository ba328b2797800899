using GalnoRel.Core.Abstractions;

namespace GalnoRel.Camera.Sony;

/// <summary>Sony's shooting-settings table. Every value is
/// the SDK's OWN list for the connected body: the raw words stay in the choice
/// array the shim handed over, and only <see cref="SonyValues"/> looks at their
/// bits. Nothing here assumes a camera model or a value range.</summary>
internal static class SonyShootingControls
{
    // Vertex's control IDs are built "<backend-id>.<control>" (hue.brightness,
    // spca2528.dynamicColour). Sony has no vendor backend wire name, so its IDs
    // stay honest about it instead of borrowing another backend's.
    public const string IsoId = "sony.iso";
    public const string ApertureId = "sony.av";
    public const string ShutterId = "sony.tv";
    public const string WhiteBalanceId = "sony.wb";
    public const string ExposureCompId = "sony.exposurecomp";

    /// <summary>
    /// Which is a Prop* selector; Label turns one raw SDK word into the text shown for it.
    /// </summary>
    private sealed record Definition(
        string Id, int Which, string Name, string Detail,
        CameraControlGroup Group, Func<ulong, string> Label);

    /// <summary>One control's SDK code and its choices in the SDK's own order.</summary>
    private sealed class Table
    {
        public uint Code;
        public readonly List<ulong> Raw = new();
    }

    private static readonly Definition[] Definitions =
    {
        new(IsoId, SonyShimNative.PropIso,  "ISO",
            "The sensor's sensitivity. Higher is brighter and grainier. Auto lets the "
            + "camera decide per shot.",
            CameraControlGroup.Exposure, SonyValues.Iso),
        new(ApertureId, SonyShimNative.PropFNumber, "Aperture",
            "How wide the lens opens. A lower f-number is brighter with a softer "
            + "background; f/5.6 to f/8 keeps a group sharp.",
            CameraControlGroup.Exposure, SonyValues.FNumber),
        new(ShutterId, SonyShimNative.PropShutterSpeed, "Shutter speed",
            "How long the sensor is exposed. 1/125 or faster stops people moving; "
            + "slower needs a flash to freeze them.",
            CameraControlGroup.Exposure, SonyValues.ShutterSpeed),
        new(WhiteBalanceId, SonyShimNative.PropWhiteBalance, "White balance",
            "What the camera treats as white. Auto suits most rooms; Flash when a "
            + "strobe lights the guests.",
            CameraControlGroup.Image, SonyValues.WhiteBalance),
        new(ExposureCompId, SonyShimNative.PropExposureComp, "Exposure compensation",
            "Nudges the camera's own exposure brighter or darker, in stops.",
            CameraControlGroup.Exposure, SonyValues.ExposureComp),
    };

    /// <summary>
    /// Filled by Discover and read by Read and Write, possibly from different threads, so every
    /// access takes the lock. One table per control ID; a later Discover replaces it.
    /// </summary>
    private static readonly Dictionary<string, Table> Tables =
        new(StringComparer.Ordinal);

    /// <summary>Enumerates this body's five shooting settings. A control left out
    /// of the result (unknown, read-only or without choices) leaves Vertex's own
    /// default showing, exactly like a Gphoto2 property that exposes no choices.</summary>
    public static IReadOnlyList<CameraControl> Discover(long handle)
    {
        var found = new List<CameraControl>();
        if (handle == 0)
            return found;

        foreach (var d in Definitions)
        {
            uint code = SonyShimNative.vbsony_prop_code(d.Which);
            if (code == 0)
                continue;
            // count==0 sizes the choice array; a settled camera always has at
            // least the value in hand, so one above that is worth a table.
            if (SonyShimNative.vbsony_prop_read(handle, code,
                    out _, out _, out int writable, null, 0, out uint available) != 0
                || writable == 0
                || available <= 1)
                continue;
            // Sized by the first read; the camera may change its list between the two reads, hence
            // the count check below.
            var raw = new ulong[available];
            if (SonyShimNative.vbsony_prop_read(handle, code,
                    out ulong current, out _, out writable, raw, available, out uint count) != 0
                || writable == 0
                || count == 0)
                continue;

            var table = new Table { Code = code };
            var options = new List<CameraControlOption>();
            // Clamps to the array in case the second read reports more choices than the first
            // sized for.
            int n = (int)Math.Min(count, (uint)raw.Length);
            for (int i = 0; i < n; i++)
            {
                table.Raw.Add(raw[i]);
                // An option's value is its index in Raw, not the SDK word, so Read and Write
                // translate through the same table.
                options.Add(new CameraControlOption(i, d.Label(raw[i])));
            }
            lock (Tables) Tables[d.Id] = table;

            // A current value missing from the list shows as the first option instead of -1.
            int reading = Math.Max(0, table.Raw.IndexOf(current));
            found.Add(new CameraControl(d.Id, d.Name, d.Detail, d.Group,
                Minimum: 0, Maximum: 0, Step: 0, Default: reading,
                SupportsAuto: false, Options: options));
        }

        return found;
    }

    public static CameraControlReading? Read(long handle, string id)
    {
        Table table;
        lock (Tables)
            if (!Tables.TryGetValue(id, out table!))
                return null;
        if (table is null || handle == 0)
            return null;

        if (SonyShimNative.vbsony_prop_read(handle, table.Code,
                out ulong raw, out _, out _, null, 0, out _) != 0)
            return null;

        // A value the camera now lists is where the reading stops; one it does
        // not is left alone rather than answered with a list it no longer has.
        int at = table.Raw.IndexOf(raw);
        // Example: with Raw [100, 200, 400] and the camera at 200, the reading is index 1.
        return at < 0 ? null : new CameraControlReading(at, false);
    }

    public static bool Write(long handle, string id, CameraControlReading reading)
    {
        Table table;
        lock (Tables)
            if (!Tables.TryGetValue(id, out table!))
                return false;
        if (table is null || handle == 0)
            return false;
        // No fuzzy step: the value written is an SDK word copied from the
        // camera's own list, so the write names exactly what was chosen.
        if (reading.Value < 0 || reading.Value >= table.Raw.Count)
            return false;

        return SonyShimNative.vbsony_prop_write(handle, table.Code, table.Raw[reading.Value]) == 0;
    }
}
