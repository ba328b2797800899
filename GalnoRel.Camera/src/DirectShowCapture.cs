using System.Runtime.InteropServices;
using AForge.Video;
using AForge.Video.DirectShow;

namespace GalnoRel.Camera;

/// <summary>
/// A capture held to a frame rate below the one the camera runs a size at: the device streams its
/// own format, and only every frame that keeps to the chosen rate is passed on, so the frames
/// beyond the rate are never encoded.
/// </summary>
internal sealed class DirectShowCapture
{
    // The HRESULTs a capture device answers with while another program, or a capture still being
    // let go, holds it.
    private const int ErrorNoSystemResources = unchecked((int)0x800705AA);
    private const int ErrorSharingViolation = unchecked((int)0x80070020);
    private const int ErrorBusy = unchecked((int)0x800700AA);

    private readonly VideoCaptureDevice _device;
    private readonly int _width;
    private readonly int _height;
    private readonly double _share;
    private readonly ManualResetEventSlim _firstFrame = new(false);
    private double _credit;

    public DirectShowCapture(string moniker, int width, int height, int frameRate)
    {
        _device = new VideoCaptureDevice(moniker);
        _width = width;
        _height = height;
        var capability = _device.VideoCapabilities
            .Where(c => c.FrameSize.Width == width && c.FrameSize.Height == height)
            .OrderByDescending(c => c.AverageFrameRate)
            .FirstOrDefault();
        if (capability is not null)
        {
            _device.VideoResolution = capability;
        }

        // The share of the device's frames passed on: 15 of a native 30 passes every second one.
        var native = capability?.AverageFrameRate ?? 0;
        _share = native > frameRate && frameRate > 0 ? (double)frameRate / native : 1;
        ActualFrameRate = native > 0 ? Math.Min(native, frameRate) : frameRate;
        _device.NewFrame += OnDeviceFrame;
    }

    public event NewFrameEventHandler? NewFrame;

    /// <summary>The rate frames are passed on at; 0 or less when it is not known.</summary>
    public int ActualFrameRate { get; }

    public bool IsRunning => _device.IsRunning;

    /// <summary>Starts the device and waits for its first frame; throws when none comes within <paramref name="timeout"/>.</summary>
    public void Start(TimeSpan timeout)
    {
        _device.Start();
        if (!_firstFrame.Wait(timeout))
        {
            _device.SignalToStop();
            throw new TimeoutException(
                $"The camera gave no {_width} x {_height} frame within {timeout.TotalSeconds:0}s.");
        }
    }

    public void SignalToStop() => _device.SignalToStop();

    public void WaitForStop() => _device.WaitForStop();

    /// <summary>Whether <paramref name="ex"/> says the device is still held, so trying again shortly may succeed.</summary>
    public static bool IsDeviceBusy(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is COMException { HResult: ErrorNoSystemResources or ErrorSharingViolation or ErrorBusy })
            {
                return true;
            }
        }

        return false;
    }

    private void OnDeviceFrame(object sender, NewFrameEventArgs e)
    {
        _firstFrame.Set();
        _credit += _share;
        if (_credit < 1)
        {
            return;
        }

        _credit -= 1;
        NewFrame?.Invoke(this, e);
    }
}
