using GalnoRel.Core.Abstractions;

namespace GalnoRel.Core.Models;

/// <summary>Which real camera a provider entry remembers, and at what resolution, by the
/// settings keys it stores.</summary>
public static class CameraSelection
{
    /// <summary>The webcams' persistent device path. This is what tells two same-model webcams
    /// apart, so "the camera the capture PC last used" means the same one every time.</summary>
    public const string MonikerKey = "DeviceMoniker";

    /// <summary>The same device written the other way round: FriendlyName is what Windows lets
    /// the user edit, so it is only an identity while the moniker is not there. Old installs
    /// have it and are written to be used, so losing it would silently revert them to
    /// "first in enumeration order" the first time someone overwrote the profile.</summary>
    public const string NameKey = "DeviceName";

    /// <summary>The grabber's ordinal in the enumeration we fell back to, for the same reason.</summary>
    public const string IndexKey = "DeviceIndex";

    /// <summary>The resolution capturing ran at. Remembered because the GUI already knows
    /// which webcam is on the screen, so spending a second COM enumeration to look it up at
    /// capture time would be wasted work on the booth capture PC's slowest path.</summary>
    public const string WidthKey = "CaptureWidth";
    public const string HeightKey = "CaptureHeight";
    public const string FrameRateKey = "CaptureFrameRate";

    /// <summary>The provider id of the Canon SDK connection.</summary>
    public const string CanonProvider = "CanonEdsdk";

    /// <summary>Whether two entries describe the same real camera.
    ///
    /// Compared by moniker first. A bare case-insensitive name match would be wrong outright,
    /// because the booth capture PC regularly has two of the same webcam model plugged in at
    /// once and they share a FriendlyName. A moniker that differs is a different webcam, so an
    /// exact name with two different monikers must not count as a match. Two rows that both
    /// lack a moniker fall back to the name, which is the identity that existed before.</summary>
    public static bool SameDevice(ProviderConfig a, ProviderConfig b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        // Values are trimmed and a missing key reads as empty, so a whitespace-only moniker counts
        // as absent.
        static string Get(ProviderConfig p, string key)
            => p.Settings.TryGetValue(key, out var v) ? v.Trim() : "";

        var am = Get(a, MonikerKey);
        var bm = Get(b, MonikerKey);
        // A moniker on only one side is not compared, and that pair falls through to the name.
        if (am.Length > 0 && bm.Length > 0)
            return string.Equals(am, bm, StringComparison.OrdinalIgnoreCase);

        var an = Get(a, NameKey);
        var bn = Get(b, NameKey);
        // Two entries with no name never match, even each other, so two bare rows are not taken
        // for the same camera.
        return an.Length > 0 && string.Equals(an, bn, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The resolution capturing on this camera ran at, with whether it was actually
    /// recorded. An install that was set up before the GUI learned to remember the resolution
    /// has none, and the fallback is reported as unknown rather than passed off as real.</summary>
    public static (int Width, int Height, bool Known) FrameSize(ProviderConfig camera)
    {
        ArgumentNullException.ThrowIfNull(camera);

        // Both keys must be present, parse as integers and be positive. Anything less is treated
        // as never recorded.
        if (camera.Settings.TryGetValue(WidthKey, out var ws)
            && camera.Settings.TryGetValue(HeightKey, out var hs)
            && int.TryParse(ws, out var w) && int.TryParse(hs, out var h)
            && w > 0 && h > 0)
        {
            return (w, h, true);
        }

        // Known is false here, so callers can tell this 1920x1080 default apart from a recorded
        // size.
        return (1920, 1080, false);
    }

    /// <summary>The keys a capture device is remembered by, which all have to go together.
    /// Kept in one place so nothing later remembers half the camera it was told to forget.</summary>
    private static readonly string[] IdentityKeys =
    [
        MonikerKey, NameKey, IndexKey, WidthKey, HeightKey, FrameRateKey,
    ];

    /// <summary>Drops every key that identifies a particular webcam and its resolution.
    ///
    /// Used when the camera being redirected to is not a webcam: a leftover moniker or name is
    /// then false information, and it must not sit waiting to be picked up by a webcam grabber
    /// added later, which would then open a device this install never meaningfully chose.</summary>
    public static void Forget(ProviderConfig camera)
    {
        ArgumentNullException.ThrowIfNull(camera);
        // Resolution keys go with the identity keys, since a width recorded for one webcam says
        // nothing about another.
        foreach (var key in IdentityKeys) camera.Settings.Remove(key);
    }

    /// <summary>Whether a remembered "camera" is something no webcam could have been.
    ///
    /// A webcam's DeviceMoniker is a device path, and Canon's SDK never writes it, so a
    /// webcam moniker on a Canon SDK entry has been carried over from when the entry was
    /// something else and means nothing to the Canon connection.</summary>
    public static bool RemembersTheWrongKindOfCamera(ProviderConfig camera)
    {
        ArgumentNullException.ThrowIfNull(camera);

        // Only Canon SDK entries are judged, and every other provider answers false.
        if (!string.Equals(camera.Provider, CanonProvider, StringComparison.OrdinalIgnoreCase))
            return false;

        // Only a moniker in the webcam device-path form counts. Any other value under MonikerKey
        // on a Canon entry is left alone.
        return camera.Settings.TryGetValue(MonikerKey, out var v)
            && v.StartsWith(MonikerPrefix, StringComparison.OrdinalIgnoreCase);
    }

    private const string MonikerPrefix = "@device:pnp:";

    /// <summary>Repairs a remembered camera that does not belong to its own connection,
    /// and reports whether it did, so the profile can be saved instead of repairing
    /// silently on every launch forever.</summary>
    public static bool Repair(ProviderConfig camera)
    {
        // The null check happens inside RemembersTheWrongKindOfCamera. This returns true only when
        // keys were removed, so a second call on the same entry returns false.
        if (!RemembersTheWrongKindOfCamera(camera)) return false;
        Forget(camera);
        return true;
    }
}

/// <summary>Writing a camera's remembered tuning back to it at connect time.
///
/// This is a helper rather than something <c>BoothService</c> does
/// inline, because the reconnect path already has to read-then-write around the same two
/// fields and keeping one copy of it is the point of doing it here.</summary>
public static class CameraTuningApplier
{
    /// <summary>Reapplies every control this camera was calibrated with.
    ///
    /// Controls are matched by id rather than index, since renegotiation can reorder the list
    /// and an index can only ever name the row it names. An id the camera no longer offers is
    /// skipped rather than failed, since it is ordinary on a different camera. Returns how
    /// many controls were written.</summary>
    public static int Apply(ICameraControls camera, CameraTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(camera);
        ArgumentNullException.ThrowIfNull(tuning);

        // The offered ids are read once up front and compared case-insensitively.
        var offered = camera.AvailableControls()
            .Select(c => c.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        int applied = 0;
        foreach (var (id, setting) in tuning.Controls)
        {
            if (!offered.Contains(id)) continue;
            // Value and Auto go out together in one reading. Only writes the camera reports as
            // accepted are counted, so the result can be lower than the number of stored controls.
            if (camera.Write(id, new CameraControlReading(setting.Value, setting.Auto))) applied++;
        }

        return applied;
    }
}
