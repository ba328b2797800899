namespace GalnoRel.Core.Models;

/// <summary>One camera provider the booth can be told to use, and whether this build offers it.</summary>
public sealed record CameraVendor(string Id, string Name, string Detail, CameraConnection Connection, bool Offered = true);

/// <summary>The camera providers, in the order the capture panel lists them.
///
/// This is the single place a vendor is named, so adding a vendor is one entry here plus
/// its provider, and a GUI reads this list to offer a choice.</summary>
public static class CameraVendors
{
    public const string Webcam = "Webcam";
    /// <summary>
    /// Must stay equal to CameraSelection.CanonProvider, which detects Canon entries by this same
    /// string.
    /// </summary>
    public const string CanonEdsdk = "CanonEdsdk";
    public const string SonyCrsdk = "SonyCrsdk";
    public const string NikonSdk = "NikonSdk";
    /// <summary>
    /// Not listed in All, so Resolve finds nothing for it, NameOf shows the raw id and IsUsable is
    /// false.
    /// </summary>
    public const string Mock = "Mock";

    /// <summary>
    /// Keep Webcam first: Default is All[0], so reordering changes what a fresh install selects.
    /// </summary>
    public static readonly IReadOnlyList<CameraVendor> All =
    [
        // Order is the order the booth's first-run list will show, so a venue can
        // find the camera they own at the top rather than reading all of them.
        new(Webcam, "Webcam or capture card",
            "Anything Windows sees as a camera: a USB webcam, an HDMI capture stick, or a virtual camera such as OBS. A Nikon, Sony, Fujifilm or Panasonic body reaches the booth this way through its HDMI output into a capture stick, and a GoPro through GoPro's webcam utility.",
            CameraConnection.VideoDevice),

        new(CanonEdsdk, "Canon camera over USB",
            "A Canon EOS body tethered by USB through Canon's SDK. Full resolution stills, with ISO, aperture and shutter speed set from Studio. Needs Canon's SDK files beside GalnoRel.exe.",
            CameraConnection.Tethered),

        // Beta: not yet run against a physical body, so a paid booth should still keep a
        // capture card as its fallback.
        new(SonyCrsdk, "Sony camera over USB (Beta)",
            "A Sony Alpha body tethered by USB through Sony's Camera Remote SDK: full resolution stills, live view, and ISO, aperture, shutter and white balance set from Studio. Needs Sony's SDK files beside GalnoRel.exe, the camera in PC Remote USB mode, and Sony's camera driver installed once on this PC. Supported: a7 IV and newer, a7C family, a6700, ZV-E1, ZV-E10 II. Not the a7 III or a6400/a6600. Beta: not yet run against a Sony body, so keep a capture card as a fallback for a paid event.",
            CameraConnection.Tethered),

        // Beta for the same reason.
        new(NikonSdk, "Nikon camera over USB (Beta)",
            "A Nikon body tethered by USB through Nikon's camera modules: full resolution stills, live view, and ISO, aperture, shutter and white balance set from Studio. Set the camera's USB mode to PTP/PC and close Nikon's own software first. Supported: the Z series (Z9, Z8, Z6III, Z7II, Z6II, Z7, Z6, Z5II, Z5, Zf, Z50II, Z50, Z30, Zfc, ZR) and the D750, D850, D780 and D7500. The Z series needs Windows 11. The DSLRs run on Windows 10 as well. Beta: not yet run against a Nikon body, so keep a capture card as a fallback for a paid event.",
            CameraConnection.Tethered),
    ];

    /// <summary>The providers this build will actually start from the booth screen.</summary>
    public static IReadOnlyList<CameraVendor> Offered => [.. All.Where(v => v.Offered)];

    /// <summary>
    /// Case-insensitive, and null for a blank or unknown id.
    /// </summary>
    public static CameraVendor? Resolve(string? providerId)
        => string.IsNullOrWhiteSpace(providerId)
            ? null
            : All.FirstOrDefault(v => string.Equals(v.Id, providerId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The words a booth should show for a provider id, including for an id this
    /// build does not know — which is exactly what somebody on an older build, or one with
    /// the SDK gone, will be looking at.
    ///
    /// Unknown ids come back as the id itself rather than as a friendlier guess, because a
    /// guess would name the wrong camera.</summary>
    public static string NameOf(string? providerId)
        => Resolve(providerId)?.Name is string name
            ? name
            : string.IsNullOrWhiteSpace(providerId) ? "none chosen" : providerId!;

    /// <summary>Whether a configured camera is one this build will accept. Checking
    /// against <see cref="Offered"/> lets the screen say so before the camera is
    /// connected.</summary>
    public static bool IsUsable(string? providerId)
        => Resolve(providerId) is { Offered: true };

    /// <summary>The provider a fresh install selects: the one with no hardware requirement,
    /// so a new booth can reach the capture screen before anything is plugged in.</summary>
    public static CameraVendor Default => All[0];
}
