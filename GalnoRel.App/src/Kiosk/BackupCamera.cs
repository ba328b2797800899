using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// The webcam that takes over when the photo camera drops out (<see cref="JalleDorSettings.BackupCamera"/>):
/// opened at 1920x1080 and taking the whole frame, since it looks through its own hole.
/// </summary>
internal static class BackupCamera
{
    public static ICameraProvider? Create(Profile profile, TestingSettings testing)
    {
        if (!profile.JalleDor.HasBackupCamera) return null;
        // Under test mode's stand-in camera, a stand-in that works takes over, so a simulated
        // disconnect shows the switch without unplugging anything.
        if (testing.Enabled && testing.MockCamera) return new MockCameraProvider(profile.LiveView.PreviewFps);
        if (Collision(profile) is not null) return null;
        var settings = new Dictionary<string, string>(profile.JalleDor.BackupCamera!.Settings, StringComparer.OrdinalIgnoreCase)
        {
            ["CaptureWidth"] = "1920",
            ["CaptureHeight"] = "1080"
        };
        return new WebcamProvider(settings, profile.LiveView.PreviewFps, profile.LiveView.JpegQuality);
    }

    /// <summary>Why the chosen webcam can't stand in (it is already in use by the booth), or null.</summary>
    public static string? Collision(Profile profile)
    {
        if (profile.JalleDor.BackupCamera is not { } backup) return null;
        if (string.Equals(profile.Camera.Provider, "webcam", StringComparison.OrdinalIgnoreCase) &&
            CameraSelection.SameDevice(profile.Camera, backup))
            return "It is the photo camera itself. A backup has to be a second webcam.";
        if (RecordingCamera.IsOwnWebcam(profile) && profile.SessionRecording.Camera is { } recording &&
            CameraSelection.SameDevice(recording, backup))
            return "It is the camera that records the sessions, and that one is busy recording.";
        return null;
    }
}
