/*
 * Drives WebcamProvider against a single device that makes 640 x 480 frames at 30 fps. One test
 * connects and checks the device name, resolution, a live frame, a still and readiness. Another
 * sets a lower frame rate and counts live frames to show that the limit holds. The last remembers
 * a device that is not attached and expects connecting to fail.
 */
using System.Drawing;
using GalnoRel.Camera;

namespace GalnoRel.Tests.Camera;

/// <summary>The webcam path on the AForge stand-in, whose one device draws its own 640 x 480 frames at 30 fps.</summary>
public class WebcamProviderTests
{
    [Fact]
    public async Task Lists_the_device_starts_and_gives_frames_and_a_still()
    {
        // Assert.Single also proves exactly one device is listed.
        var device = Assert.Single(CameraDevices.All());
        using var camera = new WebcamProvider(new Dictionary<string, string>(), previewFps: 15);
        // Continuations run asynchronously, so the code after await never runs on the thread that
        // raises frames.
        var frame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The event fires for every frame; TrySetResult lets only the first one complete the task.
        camera.LiveFrameAvailable += (_, jpeg) => frame.TrySetResult(jpeg);

        await camera.ConnectAsync();

        Assert.Equal(device.Name, camera.DeviceName);
        Assert.Equal(new CameraResolution(640, 480, 30), camera.ActiveResolution);
        // The wait is capped at ten seconds so that a silent device fails the test instead of
        // hanging it.
        using (var live = Image.FromStream(new MemoryStream(await frame.Task.WaitAsync(TimeSpan.FromSeconds(10)))))
            Assert.Equal(640, live.Width);
        // A still is a separate capture, and it keeps the device's full 480-pixel height.
        using (var still = Image.FromStream(new MemoryStream(await camera.CaptureAsync())))
            Assert.Equal(480, still.Height);
        Assert.True((await camera.CheckReadinessAsync()).IsReady);
    }

    [Fact]
    public async Task A_chosen_rate_below_the_cameras_runs_through_the_limited_capture()
    {
        var settings = new Dictionary<string, string> { [CameraDevices.FrameRateKey] = "10" };
        using var camera = new WebcamProvider(settings, previewFps: 30);
        var frames = 0;
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        camera.LiveFrameAvailable += (_, _) =>
        {
            // Frames are counted on the capture thread while the test thread reads the total, so
            // the increment is interlocked.
            Interlocked.Increment(ref frames);
            first.TrySetResult();
        };

        await camera.ConnectAsync();
        await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Over a 1.5 second window, 10 fps gives about 15 frames, while an unlimited 30 fps would
        // give about 45; the range allows some slack.
        await Task.Delay(1500);

        // No problem text means the chosen rate was applied.
        Assert.Null(camera.FrameRateLimitProblem);
        Assert.Equal(10, camera.ActiveFrameRate);
        // At most 10 of the device's 30 frames a second pass the limit, though the preview asks for 30.
        Assert.InRange(frames, 1, 20);
    }

    [Fact]
    public async Task A_remembered_camera_that_is_not_attached_keeps_capture_closed()
    {
        // A remembered device name that no attached camera has.
        var settings = new Dictionary<string, string> { [CameraDevices.NameKey] = "Studio Cam 4K" };
        using var camera = new WebcamProvider(settings);

        // Connecting refuses rather than falling back to the one device that is attached.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => camera.ConnectAsync());
        Assert.Contains("Studio Cam 4K, which is not attached", error.Message);
    }
}
