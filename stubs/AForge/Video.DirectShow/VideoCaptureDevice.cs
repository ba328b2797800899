// Stand-in for AForge.NET's VideoCaptureDevice (not served here): only what GalnoRel.Camera calls.
// It opens no DirectShow device. The one device FilterInfoCollection lists draws its own frames
// (a moving bar over a gradient) at the rate of the format it was set to; any other moniker names
// a device that is not there and delivers nothing. The stand-in device has no camera controls.
using System.Drawing;
using System.Drawing.Drawing2D;

namespace AForge.Video.DirectShow;

/// <summary>A video input device that raises <see cref="NewFrame"/> for every frame while running.</summary>
public class VideoCaptureDevice
{
    internal const string StandInName = "Stand-in camera";
    internal const string StandInMoniker = @"@device:stand-in:camera";

    private readonly string _moniker;
    private Thread? _thread;
    private volatile bool _stopping;

    public VideoCaptureDevice(string deviceMoniker)
    {
        _moniker = deviceMoniker;
        VideoCapabilities = deviceMoniker == StandInMoniker
            ? [new VideoCapabilities(new Size(640, 480), 30), new VideoCapabilities(new Size(320, 240), 30)]
            : [];
    }

    public event NewFrameEventHandler? NewFrame;

    public VideoCapabilities[] VideoCapabilities { get; }

    /// <summary>The format to run at; null runs the first one listed.</summary>
    public VideoCapabilities? VideoResolution { get; set; }

    public bool IsRunning => _thread is { IsAlive: true };

    public void Start()
    {
        if (IsRunning || _moniker != StandInMoniker)
        {
            return;
        }

        _stopping = false;
        var format = VideoResolution ?? VideoCapabilities[0];
        _thread = new Thread(() => Run(format)) { IsBackground = true, Name = StandInName };
        _thread.Start();
    }

    public void SignalToStop() => _stopping = true;

    public void WaitForStop()
    {
        SignalToStop();
        _thread?.Join();
    }

    public bool GetCameraPropertyRange(CameraControlProperty property, out int minValue, out int maxValue,
        out int stepSize, out int defaultValue, out CameraControlFlags controlFlags)
    {
        minValue = maxValue = stepSize = defaultValue = 0;
        controlFlags = CameraControlFlags.None;
        return false;
    }

    public bool GetCameraProperty(CameraControlProperty property, out int value, out CameraControlFlags controlFlags)
    {
        value = 0;
        controlFlags = CameraControlFlags.None;
        return false;
    }

    public bool SetCameraProperty(CameraControlProperty property, int value, CameraControlFlags controlFlags) => false;

    private void Run(VideoCapabilities format)
    {
        var interval = TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, format.AverageFrameRate));
        var size = format.FrameSize;
        for (var frame = 0; !_stopping; frame++)
        {
            using (var bitmap = new Bitmap(size.Width, size.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                using (var background = new LinearGradientBrush(new Rectangle(Point.Empty, size),
                    Color.FromArgb(40, 60, 90), Color.FromArgb(180, 120, 60), LinearGradientMode.ForwardDiagonal))
                {
                    graphics.FillRectangle(background, 0, 0, size.Width, size.Height);
                    var x = frame * 8 % size.Width;
                    graphics.FillRectangle(Brushes.White, x, 0, size.Width / 20, size.Height);
                }

                NewFrame?.Invoke(this, new NewFrameEventArgs(bitmap));
            }

            Thread.Sleep(interval);
        }
    }
}
