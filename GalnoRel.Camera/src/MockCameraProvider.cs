using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Camera;

/// <summary>
/// Test mode's camera, with no hardware behind it: it streams live frames it draws itself at the
/// preview rate and takes its photos the same way, so the whole flow can be walked with nothing
/// plugged in. Asked to simulate a fault, it behaves as a camera whose cable has been pulled.
/// </summary>
public sealed class MockCameraProvider : ICameraProvider, IDisposable
{
    private const string FaultMessage = "The stand-in camera is simulating a disconnect (Testing: Simulate a camera fault).";

    /// <summary>The 3:2 frame of a stills camera, smaller for the live view.</summary>
    private static readonly Size LiveSize = new(720, 480);
    private static readonly Size PhotoSize = new(1800, 1200);

    private readonly int _frameIntervalMs;
    private readonly bool _simulateFault;
    private Timer? _timer;
    private int _frameNumber;
    private int _photoNumber;

    /// <summary>1 while a frame is being drawn, so a slow draw drops the next tick rather than queueing it.</summary>
    private int _drawing;

    public MockCameraProvider(int previewFps = 15, bool simulateFault = false)
    {
        // 15 fps gives a frame every 66 ms; the clamp keeps a 0 from dividing by zero.
        _frameIntervalMs = 1000 / Math.Clamp(previewFps, 1, 60);
        _simulateFault = simulateFault;
    }

    public event EventHandler<byte[]>? LiveFrameAvailable;

    /// <summary>While nothing looks at the live view, no frames are drawn.</summary>
    public bool LiveViewWanted { get; set; } = true;

    public Task ConnectAsync(CancellationToken ct = default)
    {
        if (_simulateFault)
        {
            return Task.FromException(new InvalidOperationException(FaultMessage));
        }

        // Connecting again restarts the stream rather than adding a second one.
        _timer?.Dispose();
        _timer = new Timer(_ => DrawLiveFrame(), null, 0, _frameIntervalMs);
        return Task.CompletedTask;
    }

    public Task<byte[]> CaptureAsync(CancellationToken ct = default)
    {
        if (_simulateFault)
        {
            return Task.FromException<byte[]>(new InvalidOperationException(FaultMessage));
        }

        if (_timer is null)
        {
            return Task.FromException<byte[]>(new InvalidOperationException("The camera is not connected."));
        }

        var number = Interlocked.Increment(ref _photoNumber);
        return Task.FromResult(Draw(PhotoSize, number * 97, $"Test photo {number}"));
    }

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
    {
        return Task.FromResult(_simulateFault
            ? DeviceReadiness.NotReady(FaultMessage)
            : _timer is null ? DeviceReadiness.NotReady("Camera is not connected") : DeviceReadiness.Ready);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void DrawLiveFrame()
    {
        if (!LiveViewWanted || Interlocked.Exchange(ref _drawing, 1) == 1)
        {
            return;
        }

        try
        {
            var frame = Draw(LiveSize, Interlocked.Increment(ref _frameNumber), "Test mode - stand-in camera");
            LiveFrameAvailable?.Invoke(this, frame);
        }
        catch (Exception)
        {
            // A timer callback that throws would end the process; a lost frame is only a lost frame.
        }
        finally
        {
            Interlocked.Exchange(ref _drawing, 0);
        }
    }

    /// <summary>A JPEG of a gradient with a bar moving across it by <paramref name="step"/>, the caption and the time.</summary>
    private static byte[] Draw(Size size, int step, string caption)
    {
        using var bitmap = new Bitmap(size.Width, size.Height);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var background = new LinearGradientBrush(new Rectangle(Point.Empty, size),
            Color.FromArgb(30, 45, 80), Color.FromArgb(200, 110, 70), LinearGradientMode.ForwardDiagonal))
        using (var font = new Font(FontFamily.GenericSansSerif, size.Height / 16f, GraphicsUnit.Pixel))
        {
            graphics.FillRectangle(background, 0, 0, size.Width, size.Height);
            var barWidth = size.Width / 12;
            graphics.FillRectangle(Brushes.White, step * 6 % (size.Width + barWidth) - barWidth, 0, barWidth, size.Height);
            graphics.DrawString(caption, font, Brushes.White, size.Width / 20f, size.Height / 20f);
            graphics.DrawString(DateTime.Now.ToString("HH:mm:ss"), font, Brushes.White, size.Width / 20f, size.Height * 0.85f);
        }

        using var jpeg = new MemoryStream();
        bitmap.Save(jpeg, ImageFormat.Jpeg);
        return jpeg.ToArray();
    }
}
