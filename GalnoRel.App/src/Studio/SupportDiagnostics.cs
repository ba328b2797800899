using System.Runtime.InteropServices;
using GalnoRel.Camera;
using GalnoRel.Core.Models;
using GalnoRel.Core.Support;
using GalnoRel.Printing;

namespace GalnoRel.App.Studio;

/// <summary>
/// Gathers the technical facts a support request needs, out of the same sources the rest
/// of the app already reads, so that the support line never sends a blank "what is it
/// using" section or has to be typed in by hand.
/// </summary>
/// <remarks>
/// Every read is guarded. A camera that cannot be enumerated, or a spooler that refuses to
/// answer, must not stop somebody sending their problem: in that case the line says what
/// happened, which is itself useful to whoever reads the request.
/// </remarks>
public static class SupportDiagnostics
{
    /// <summary>
    /// Always five facts in this order. Each one is read in its own guarded call, so a failure
    /// changes only its own line and never empties the list.
    /// </summary>
    public static IReadOnlyList<SupportFact> Gather(Profile? profile)
    {
        return
        [
            new SupportFact("GalnoRel version", AppVersion()),
            new SupportFact("Windows", OperatingSystem()),
            new SupportFact("Profile", profile is null ? "(none open)" : Describe(profile.Name)),
            new SupportFact("Camera", CameraModel(profile)),
            new SupportFact("Printer", PrinterModel(profile))
        ];
    }

    private static string AppVersion()
    {
        try { return typeof(SupportDiagnostics).Assembly.GetName().Version?.ToString(3) ?? "unknown"; }
        catch (Exception) { return "could not be read"; }
    }

    private static string OperatingSystem()
    {
        try { return $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})"; }
        catch (Exception) { return "could not be read"; }
    }

    private static string CameraModel(Profile? profile)
    {
        if (profile is null) return "(no profile open)";
        try
        {
            var provider = profile.Camera.Provider;
            if (string.IsNullOrWhiteSpace(provider)) return "none chosen";
            // Providers other than a webcam are reported by name only, because no model is read
            // for them.
            if (!provider.Equals("webcam", StringComparison.OrdinalIgnoreCase))
                return $"{provider} (tethered, model not read)";

            // For a webcam, the name is what decides everything: a stale name from one
            // machine does nothing on another, and this is the fact that reveals it.
            var devices = CameraDevices.All();
            // This is checked before Resolve so the line can tell "nothing plugged in" apart from
            // "a different camera plugged in".
            if (devices.Count == 0) return "Webcam, but no camera is plugged into this PC";
            var resolved = CameraDevices.Resolve(profile.Camera.Settings, devices);
            if (resolved is null)
                return $"Webcam, set to '{CameraDevices.Describe(profile.Camera.Settings)}', which is not plugged in";

            // The width and height keys are indexed only when HasPinnedResolution says the size is
            // pinned. Otherwise the line says the size is automatic.
            var resolution = CameraDevices.HasPinnedResolution(profile.Camera.Settings)
                ? $", pinned to {profile.Camera.Settings["CaptureWidth"]}x{profile.Camera.Settings["CaptureHeight"]}"
                : ", automatic capture size";
            return $"{resolved.Name}{resolution}";
        }
        catch (Exception e) { return $"could not be read: {e.Message}"; }
    }

    private static string PrinterModel(Profile? profile)
    {
        if (profile is null) return "(no profile open)";
        try
        {
            if (!profile.PrintOptions.Enabled) return "printing is off for this profile";

            var roster = profile.Printers;
            var configured = roster.Default?.PrinterName ?? "";
            // Listed only when more than one printer is active, and the default one is left out. A
            // printer with a blank name prints to the Windows default, so it is shown that way.
            var extra = roster.Active.Count > 1
                ? $" · also in use: {string.Join(", ", roster.Active.Where(p => p.Id != roster.Default?.Id).Select(p => $"{p.DisplayName} ({(string.IsNullOrWhiteSpace(p.PrinterName) ? "Windows default" : p.PrinterName)})"))}"
                : "";
            // With no printer chosen, the booth prints to the Windows default, so name that one.
            var target = string.IsNullOrWhiteSpace(configured)
                ? PrinterCatalog.DefaultPrinterName()
                : configured;
            // Reached only when the profile names no printer and Windows has no default either.
            if (string.IsNullOrWhiteSpace(target)) return "none chosen, and Windows has no default printer";

            // This marks a target that came from Windows rather than from the profile.
            var source = string.IsNullOrWhiteSpace(configured) ? " (Windows default)" : "";
            if (!PrinterCatalog.Exists(target))
                return $"{target}{source}, which is not installed on this PC";

            var media = PrinterCatalog.MediaFor(target);
            // At most four paper sizes are listed.
            var size = media.Count == 0
                ? "reports no paper sizes"
                : $"holds {string.Join(", ", media.Take(4).Select(m => m.Describe()))}";
            return $"{target}{source}, {size}{extra}";
        }
        catch (Exception e) { return $"could not be read: {e.Message}"; }
    }

    private static string Describe(string? value) => string.IsNullOrWhiteSpace(value) ? "(unnamed)" : value;
}
