/*
 * Tests MockCameraProvider and FailoverCameraProvider without hardware. The live feed delivers
 * JPEG frames no faster than the preview rate, and a capture decodes to an 1800x1200 image. A
 * provider set to fail refuses connect and capture and reads not ready. Failover moves to the
 * backup camera and raises Switched once.
 */
using System.Drawing;
using GalnoRel.Camera;
using GalnoRel.Core;

namespace GalnoRel.Tests.Camera;

public class MockCameraProviderTests
{
    /// <summary>
    /// A JPEG starts with the bytes FF D8 FF, and the length check keeps the indexing in range.
    /// </summary>
    private static bool IsJpeg(byte[] bytes) => bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;

    [Fact]
    public async Task Connects_streams_frames_and_captures_a_jpeg()
    {
        using var camera = new MockCameraProvider(previewFps: 10, simulateFault: false);
        var frames = 0;
        // Continuations run asynchronously so that the thread raising the frame event is not held
        // by the test's await.
        var twoFrames = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        camera.LiveFrameAvailable += (_, jpeg) =>
        {
            // Frames arrive on another thread, so the count uses Interlocked, and only the second
            // valid frame completes the task.
            if (IsJpeg(jpeg) && Interlocked.Increment(ref frames) == 2) twoFrames.TrySetResult();
        };

        await camera.ConnectAsync();
        await twoFrames.Task.WaitAsync(TimeSpan.FromSeconds(10));
        int before = Volatile.Read(ref frames);
        await Task.Delay(1000);
        // Ten a second at most, whatever the machine can draw.
        Assert.InRange(Volatile.Read(ref frames) - before, 1, 12);
        Assert.True((await camera.CheckReadinessAsync()).IsReady);

        var photo = await camera.CaptureAsync();
        using var image = Image.FromStream(new MemoryStream(photo));
        Assert.Equal((1800, 1200), (image.Width, image.Height));
    }

    [Fact]
    public async Task A_simulated_fault_fails_connect_and_capture_and_reads_not_ready()
    {
        using var camera = new MockCameraProvider(15, simulateFault: true);

        await Assert.ThrowsAsync<InvalidOperationException>(() => camera.ConnectAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => camera.CaptureAsync());
        Assert.False((await camera.CheckReadinessAsync()).IsReady);
    }

    [Fact]
    public async Task Failover_takes_the_shot_on_the_backup_when_the_main_camera_fails()
    {
        var backup = new MockCameraProvider(15, simulateFault: false);
        using var camera = new FailoverCameraProvider(new MockCameraProvider(15, simulateFault: true), backup);
        var switched = new List<bool>();
        camera.Switched += (_, onBackup) => switched.Add(onBackup);

        // Capturing when the main camera fails makes the provider switch once and take the shot on
        // the backup.
        var photo = await camera.CaptureAsync();

        Assert.True(IsJpeg(photo));
        Assert.True(camera.OnBackup);
        Assert.Equal([true], switched);
        // Reason keeps the main camera's failure message.
        Assert.Contains("simulating a disconnect", camera.Reason);
    }
}
