namespace GalnoRel.Camera;

using System;
using System.Collections.Generic;
using System.Linq;
using AForge.Video;
using AForge.Video.DirectShow;
using GalnoRel.Core;

/// <summary>
/// One DirectShow video input. The <see cref="Moniker"/> is the device path
/// and stays stable when the camera moves between USB ports, while its index
/// may change.
/// </summary>
public sealed record CameraDevice(int Index, string Name, string Moniker);

/// <summary>
/// A capture format a camera can deliver: a frame size and a frame rate.
/// </summary>
public sealed record CameraResolution(int Width, int Height, int FrameRate)
{
    /// <summary>Pixels per frame. Ranks two sizes.</summary>
    public long Pixels => (long)Width * Height;

    /// <summary>"1920 x 1080" when no rate is known (0 or less).</summary>
    public override string ToString() =>
        FrameRate > 0 ? $"{Width} x {Height} at {FrameRate}fps" : $"{Width} x {Height}";
}

/// <summary>
/// Which cameras are attached, which one to use, and the size and frame rate
/// to run it at, stored in a settings dictionary.
/// <para>
/// A driver that throws while being enumerated is reported as "no cameras"
/// rather than taking the host down.
/// </para>
/// </summary>
public static class CameraDevices
{
    /// <summary>Settings keys.</summary>
    public const string MonikerKey = "DeviceMoniker";
    /// <summary>The key a device is chosen by: its moniker.</summary>
    public const string DeviceKey = MonikerKey;
    public const string NameKey = "DeviceName";
    public const string IndexKey = "DeviceIndex";
    public const string WidthKey = "CaptureWidth";
    public const string HeightKey = "CaptureHeight";
    /// <summary>The rate a camera is asked for, in frames per second.</summary>
    public const string FrameRateKey = "CaptureFrameRate";

    /// <summary>
    /// The largest frame <see cref="PreferredResolution"/> picks when no size
    /// is remembered.
    /// </summary>
    public const int AutoMaximumWidth = 1920;
    public const int AutoMaximumHeight = 1080;

    /// <summary>Enumerates the capture devices the driver currently sees.</summary>
    public static IReadOnlyList<CameraDevice> All()
    {
        try
        {
            var collection = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            var devices = new List<CameraDevice>(collection.Count);
            for (var index = 0; index < collection.Count; index++)
            {
                devices.Add(new CameraDevice(index, collection[index].Name, collection[index].MonikerString));
            }
            return devices;
        }
        catch (Exception)
        {
            // A mis-behaving driver throwing at enumeration means "no cameras
            // right now", not that the studio cannot open.
            return Array.Empty<CameraDevice>();
        }
    }

    /// <summary>
    /// The device the settings describe, without writing anything: by moniker
    /// first (stable across a replug), then by name, then by index, and — when
    /// the settings carry no choice at all — the first camera enumeration
    /// reports.
    /// </summary>
    public static CameraDevice? Resolve(IReadOnlyDictionary<string, string> settings, IReadOnlyList<CameraDevice>? attached = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var cameras = attached ?? All();
        if (cameras.Count == 0)
        {
            return null;
        }

        // Moniker is tried first because it survives a replug; a moniker that no longer matches
        // falls through to name and index instead of failing.
        if (settings.TryGetValue(MonikerKey, out var moniker) && !string.IsNullOrWhiteSpace(moniker))
        {
            var byMoniker = cameras.FirstOrDefault(device => device.Moniker == moniker);
            if (byMoniker is not null)
            {
                return byMoniker;
            }
        }

        // Name matching ignores case; with two identical cameras attached, the first enumerated
        // wins.
        if (settings.TryGetValue(NameKey, out var name) && !string.IsNullOrWhiteSpace(name))
        {
            var byName = cameras.FirstOrDefault(device => string.Equals(device.Name, name, StringComparison.OrdinalIgnoreCase));
            if (byName is not null)
            {
                return byName;
            }
        }

        // An index that does not parse is treated as if it were absent, but HasChoice below still
        // counts it as a choice, so the result is null.
        if (settings.TryGetValue(IndexKey, out var indexText) && int.TryParse(indexText, out var index))
        {
            // A stored index that parses but is out of range yields null rather than the first
            // camera, so a remembered slot that is now empty keeps capture closed.
            return index >= 0 && index < cameras.Count ? cameras[index] : null;
        }

        if (HasChoice(settings))
        {
            // A remembered camera that is not plugged in right now. Taking the
            // first attached one would silently move the session onto the wrong
            // lens; capture stays closed until that lens is back.
            return null;
        }

        // Only reached when no key holds a usable choice, e.g. a fresh install.
        return cameras[0];
    }

    /// <summary>Whether the settings hold a camera choice at all.</summary>
    public static bool HasChoice(IReadOnlyDictionary<string, string> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Whitespace-only values count as no choice, matching how Resolve skips them.
        return (settings.TryGetValue(MonikerKey, out var moniker) && !string.IsNullOrWhiteSpace(moniker))
            || (settings.TryGetValue(NameKey, out var name) && !string.IsNullOrWhiteSpace(name))
            || (settings.TryGetValue(IndexKey, out var index) && !string.IsNullOrWhiteSpace(index));
    }

    /// <summary>Remembers the device <paramref name="device"/> for the next start.</summary>
    public static void Remember(IDictionary<string, string> settings, CameraDevice device)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(device);
        settings[MonikerKey] = device.Moniker;
        settings[NameKey] = device.Name;
        // The index is stored as text in the current culture's integer format and read back with
        // int.TryParse.
        settings[IndexKey] = device.Index.ToString();
    }

    /// <summary>
    /// Human-readable name for log lines: the remembered device name, else the
    /// remembered index, else "the first camera". Never returns an empty
    /// string.
    /// </summary>
    public static string Describe(IReadOnlyDictionary<string, string> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.TryGetValue(NameKey, out var name) && !string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        if (settings.TryGetValue(IndexKey, out var index) && !string.IsNullOrWhiteSpace(index))
        {
            return "camera " + index;
        }

        return "the first camera";
    }

    /// <summary>
    /// The capture formats the camera at <paramref name="moniker"/> names,
    /// one row per frame size at the fastest rate the driver declares for it,
    /// ordered largest frame first with the fastest rate breaking a tie.
    /// A driver that throws while being asked names nothing.
    /// </summary>
    public static IReadOnlyList<CameraResolution> ResolutionsOf(string moniker)
    {
        if (string.IsNullOrWhiteSpace(moniker))
        {
            return Array.Empty<CameraResolution>();
        }

        try
        {
            // Each capability becomes one row; sizes with a zero or negative side are dropped
            // before grouping.
            return new VideoCaptureDevice(moniker).VideoCapabilities
                .Select(capability => new CameraResolution(
                    capability.FrameSize.Width,
                    capability.FrameSize.Height,
                    capability.AverageFrameRate))
                .Where(resolution => resolution.Width > 0 && resolution.Height > 0)
                .GroupBy(resolution => (resolution.Width, resolution.Height))
                .Select(group => group.OrderByDescending(resolution => resolution.FrameRate).First())
                .OrderByDescending(resolution => resolution.Pixels)
                .ThenByDescending(resolution => resolution.FrameRate)
                .ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<CameraResolution>();
        }
    }

    /// <summary>
    /// The frame a device should be asked for: the size remembered in
    /// <paramref name="settings"/> when the camera still names it, otherwise
    /// the largest of <paramref name="available"/> that fits 1920 x 1080, at
    /// its fastest rate — and when nothing fits, the smallest it names.
    /// </summary>
    public static CameraResolution? PreferredResolution(IReadOnlyList<CameraResolution> available, IReadOnlyDictionary<string, string>? settings = null)
    {
        ArgumentNullException.ThrowIfNull(available);
        if (available.Count == 0)
        {
            return null;
        }

        // Both width and height must parse; a stored size the camera no longer names is ignored
        // and the automatic pick applies.
        if (settings is not null
            && settings.TryGetValue(WidthKey, out var widthText) && int.TryParse(widthText, out var width)
            && settings.TryGetValue(HeightKey, out var heightText) && int.TryParse(heightText, out var height))
        {
            var remembered = available.FirstOrDefault(resolution => resolution.Width == width && resolution.Height == height);
            if (remembered is not null)
            {
                return remembered;
            }
        }

        var screenFit = available
            .Where(resolution => resolution.Width <= AutoMaximumWidth && resolution.Height <= AutoMaximumHeight)
            .ToList();
        if (screenFit.Count > 0)
        {
            return screenFit.OrderByDescending(resolution => resolution.Pixels).ThenByDescending(resolution => resolution.FrameRate).First();
        }

        // Nothing fits: ask for the camera's own smallest frame.
        return available.OrderBy(resolution => resolution.Pixels).First();
    }

    /// <summary>
    /// Remembers the size a camera was run at for the next start
    /// (<paramref name="resolution"/> null forgets it).
    /// </summary>
    public static void RememberResolution(IDictionary<string, string> settings, CameraResolution? resolution)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (resolution is null)
        {
            // Both keys are removed together so HasPinnedResolution never sees half a size.
            settings.Remove(WidthKey);
            settings.Remove(HeightKey);
            return;
        }
        settings[WidthKey] = resolution.Width.ToString();
        settings[HeightKey] = resolution.Height.ToString();
    }

    /// <summary>
    /// The candidate frame rates (index 0 is the default) offered for the rate
    /// to ask of a camera.
    /// </summary>
    public static IReadOnlyList<int> FrameRateChoices { get; } = new[] { 30, 24, 15, 10 };

    /// <summary>
    /// The frame rate remembered for the next start, clamped to 1–120, or null
    /// for "let the camera decide".
    /// </summary>
    public static int? ChosenFrameRate(IReadOnlyDictionary<string, string> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!settings.TryGetValue(FrameRateKey, out var text)
            || !int.TryParse(text, out var rate)
            || rate <= 0)
        {
            return null;
        }

        return Math.Clamp(rate, 1, 120);
    }

    /// <summary>
    /// Remembers the frame rate to ask of a camera for the next start; null or
    /// a rate below 1 forgets it.
    /// </summary>
    public static void RememberFrameRate(IDictionary<string, string> settings, int? frameRate)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The pattern is false for null as well as for values of 0 or less, so both remove the
        // key.
        if (frameRate is > 0)
        {
            settings[FrameRateKey] = frameRate.Value.ToString();
            return;
        }

        settings.Remove(FrameRateKey);
    }

    /// <summary>Whether the settings pin an explicit capture size.</summary>
    public static bool HasPinnedResolution(IReadOnlyDictionary<string, string> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Presence only: the values are not parsed here, so a pinned size may still be unusable.
        return settings.ContainsKey(WidthKey) && settings.ContainsKey(HeightKey);
    }

    /// <summary>Whether two monikers name the same device; device paths ignore case.</summary>
    public static bool SameIdentity(string first, string second) =>
        string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether two formats have the same frame size, whatever their rates.</summary>
    public static bool SameSize(CameraResolution? first, CameraResolution? second) =>
        first is not null && second is not null && first.Width == second.Width && first.Height == second.Height;
}
