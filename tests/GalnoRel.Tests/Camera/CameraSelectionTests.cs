/*
 * Tests the webcam choices made by CameraDevices and LiveFrameGate from stored settings and frame
 * timestamps. These are which attached camera a settings dictionary resolves to, which resolution
 * runs, when a frame is worth encoding, and how a still is taken from the frame stream. Timestamps
 * are plain millisecond counts passed in by the test, so only the timeout case depends on real
 * time.
 */
using GalnoRel.Camera;

namespace GalnoRel.Tests.Camera;

/// <summary>Which webcam, which size, and which frames: the rules the webcam path rests on.</summary>
public class CameraSelectionTests
{
    private static readonly CameraDevice Front = new(0, "Front Cam", @"\\?\usb#front");
    private static readonly CameraDevice Side = new(1, "Side Cam", @"\\?\usb#side");
    private static readonly CameraDevice[] Attached = [Front, Side];

    [Fact]
    public void Resolve_prefers_the_moniker_then_the_name_and_never_swaps_in_another_camera()
    {
        // The device key wins over a name that points at another camera.
        Assert.Same(Side, CameraDevices.Resolve(new Dictionary<string, string>
        {
            [CameraDevices.DeviceKey] = Side.Moniker, [CameraDevices.NameKey] = "Front Cam",
        }, Attached));
        // A moniker that is no longer attached falls back to the name, which is matched regardless
        // of case.
        Assert.Same(Side, CameraDevices.Resolve(new Dictionary<string, string>
        {
            [CameraDevices.MonikerKey] = @"\\?\usb#gone", [CameraDevices.NameKey] = "side cam",
        }, Attached));
        // An index past the list, or a name that is not attached, gives null and not another
        // camera.
        Assert.Null(CameraDevices.Resolve(new Dictionary<string, string> { [CameraDevices.IndexKey] = "5" }, Attached));
        Assert.Null(CameraDevices.Resolve(new Dictionary<string, string> { [CameraDevices.NameKey] = "Gone Cam" }, Attached));
        // With no setting at all, the first attached camera is used.
        Assert.Same(Front, CameraDevices.Resolve(new Dictionary<string, string>(), Attached));
    }

    [Fact]
    public void The_size_picked_in_the_studio_is_pinned_and_run_while_the_camera_still_offers_it_and_Automatic_clears_it()
    {
        CameraResolution[] offered = [new(3840, 2160, 30), new(1920, 1080, 30), new(1280, 720, 60)];
        var pinned = new Dictionary<string, string>();

        // Pinning stores the chosen size in the dictionary, and PreferredResolution runs it while
        // the camera still offers it.
        CameraDevices.RememberResolution(pinned, offered[2]);
        Assert.True(CameraDevices.HasPinnedResolution(pinned));
        Assert.Equal(new CameraResolution(1280, 720, 60), CameraDevices.PreferredResolution(offered, pinned));
        // A size the camera no longer names falls back to the largest that fits 1080p.
        CameraDevices.RememberResolution(pinned, new CameraResolution(800, 600, 30));
        Assert.Equal(new CameraResolution(1920, 1080, 30), CameraDevices.PreferredResolution(offered, pinned));
        CameraDevices.RememberResolution(pinned, null);
        Assert.False(CameraDevices.HasPinnedResolution(pinned));
        // Nothing fits: the camera's own smallest.
        Assert.Equal(new CameraResolution(3840, 2160, 30), CameraDevices.PreferredResolution([new(3840, 2160, 30), new(4096, 2160, 30)]));
    }

    [Fact]
    public void The_gate_encodes_at_the_preview_rate_and_only_while_someone_looks()
    {
        // The first argument is the preview interval. Time 1 000 encodes, 1 050 is too soon, and 1
        // 100 is exactly 100 later, so it encodes.
        var gate = new LiveFrameGate(100, null);

        Assert.True(gate.ShouldEncode(1_000));
        Assert.False(gate.ShouldEncode(1_050));
        Assert.True(gate.ShouldEncode(1_100));
        // With nobody looking, frames are neither encoded nor published.
        gate.LiveViewWanted = false;
        Assert.False(gate.ShouldEncode(1_300));
        Assert.False(gate.Publish([1], 1_300));
        // A recording wants its own rate even with nobody looking.
        gate.RecordingFps = 20;
        // Twenty frames a second means 50 ms apart, so 1 400 encodes and 1 420 does not, yet
        // Publish still passes that frame on.
        Assert.True(gate.ShouldEncode(1_400));
        Assert.False(gate.ShouldEncode(1_420));
        Assert.True(gate.Publish([1], 1_420));
    }

    [Fact]
    public async Task A_still_is_the_first_frame_to_arrive_after_it_was_asked_for()
    {
        var gate = new LiveFrameGate(100, TimeSpan.FromSeconds(5));
        gate.LiveViewWanted = false;

        // The still is asked for at time 2 000, read from the supplied clock.
        var still = gate.NextStillAsync(() => 2_000, CancellationToken.None);
        Assert.True(gate.ShouldEncode(1_990));
        // A frame stamped 1 990 comes before the request, so it does not fill the still, even
        // though the gate let it be encoded.
        gate.Publish([1], 1_990);
        Assert.False(still.IsCompleted);
        gate.Publish([2], 2_010);

        Assert.Equal([2], await still);
        // Once the still is served, the gate stops encoding again while live view is off.
        Assert.False(gate.ShouldEncode(2_020));
    }

    [Fact]
    public async Task A_still_with_no_frame_coming_times_out()
    {
        var gate = new LiveFrameGate(100, TimeSpan.FromMilliseconds(50));

        // With a 50 ms timeout and no frames, waiting for the still throws TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => gate.NextStillAsync(() => 0, CancellationToken.None));
    }
}
