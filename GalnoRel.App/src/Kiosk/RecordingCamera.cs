using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// The camera a session records, when it is a different one from the framing <i>Use camera</i> offers — and
/// <b>never</b> otherwise (<see cref="SessionRecordingSettings.Camera"/>, <see cref="CameraSelection.SameDevice"/>).
/// </summary>
internal static class RecordingCamera
{
    public static ICameraProvider? Create(Profile profile, TestingSettings testing)
    {
        // A null result means no separate recording camera: recording is off, or its camera is the
        // framing one.
        if (!profile.SessionRecording.Enabled || !IsOwnWebcam(profile))
        {
            return null;
        }
        // Under a mock camera no real recording device is opened.
        if (testing.Enabled && testing.MockCamera)
        {
            return null;
        }
        return new WebcamProvider(
            PinnedSettings(profile.SessionRecording),
            15,
            profile.LiveView.JpegQuality);
    }

    /// <summary>
    /// <para>The one case that gives a second <i>device</i>: any other recording camera
    /// is already framing the booth, and a provider of those kinds holds its camera exclusively, so a second would
    /// not open at all.</para>
    /// </summary>
    public static bool IsOwnWebcam(Profile profile)
    {
        SessionRecordingSettings rec = profile.SessionRecording;
        if (!rec.HasOwnCamera || rec.Camera is not { } camera)
        {
            return false;
        }
        if (!string.Equals(camera.Provider, "webcam", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // A non-webcam framing camera cannot be this webcam. When both are webcams, only a
        // different device counts.
        return !string.Equals(profile.Camera.Provider, "webcam", StringComparison.OrdinalIgnoreCase)
            || !CameraSelection.SameDevice(profile.Camera, camera);
    }

    /// <summary>
    /// <para>The pinned camera's own settings, with the capture geometry supplied here rather than by the camera —
    /// on whichever axis <i>the same recording</i> uses, so the shape is whichever the recording is.</para>
    /// </summary>
    public static Dictionary<string, string> PinnedSettings(SessionRecordingSettings rec)
    {
        // This copies into a case-insensitive dictionary, so the keys pinned below replace any
        // casing of the same key. The profile's own settings are left untouched.
        var settings = new Dictionary<string, string>(rec.Camera?.Settings ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase);
        // For example, a vertical recording at 720 captures 1280x720, while a vertical recording
        // at 1080 captures 1920x1080.
        bool wide = rec.Shape == VideoShape.Landscape || rec.Size > 720;
        settings["CaptureWidth"] = wide ? "1920" : "1280";
        settings["CaptureHeight"] = wide ? "1080" : "720";
        return settings;
    }
}
