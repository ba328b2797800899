using System.Drawing;
using GalnoRel.Camera;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using GalnoRel.Printing;
using GalnoRel.Printing.Audio;
using GalnoRel.Printing.Video;
using GalnoRel.Tests.Support;
using NAudio.Wave;

namespace GalnoRel.Tests.Printing;

/// <summary>
/// Video clips and sound. Windows' H.264/AAC encoder and the sound card can't be had here: the
/// recorder is handed <see cref="StandInWriter"/> for the encoder, which keeps what it is given, and
/// <see cref="StandInMicrophone"/> for waveIn, which sends a tone. Everything else is the program's own.
/// </summary>
public class ClipTests
{
    /// <summary>
    /// The right half starts at width / 2 and is width - width / 2 wide, so an odd width is still
    /// fully covered: 721 splits into 360 and 361.
    /// </summary>
    private static Bitmap Halves(Color left, Color right, int width = 720, int height = 480)
    {
        var bitmap = new Bitmap(width, height);
        using var g = Graphics.FromImage(bitmap);
        using (var brush = new SolidBrush(left)) g.FillRectangle(brush, 0, 0, width / 2, height);
        using (var brush = new SolidBrush(right)) g.FillRectangle(brush, width / 2, 0, width - width / 2, height);
        return bitmap;
    }

    [Fact]
    public void A_frame_is_cut_to_the_framing_and_shape_and_brought_down_to_the_clip_width()
    {
        using var picture = Halves(Color.Red, Color.Blue);
        var whole = CaptureFraming.WholeFrame();

        using (var wide = FrameTreatment.For(picture, 320, whole, new ImageAdjustments(), null, false, VideoShape.Landscape, null))
        {
            // 480 × 320 / 720 = 213.3, down to even for H.264.
            Assert.Equal((320, 212), (wide.Width, wide.Height));
            // Copying into a new Bitmap lets the test read pixels from the treated surface.
            using var frame = new Bitmap(wide.Treat(picture));
            Pictures.Near(Color.Red, Pictures.At(frame, 0.1, 0.5));
            Pictures.Near(Color.Blue, Pictures.At(frame, 0.9, 0.5));
        }

        // Vertical is the 9:16 middle of the picture, never wider than the camera gives.
        using (var tall = FrameTreatment.For(picture, 1920, whole, new ImageAdjustments(), null, false, VideoShape.Vertical, null))
            Assert.Equal((270, 480), (tall.Width, tall.Height));

        // This framing selects the right half of the picture in fractions of the frame: x from
        // 0.5, full height.
        var rightHalf = new CaptureFraming { X = 0.5, Y = 0, Width = 0.5, Height = 1 };
        using (var framed = FrameTreatment.For(picture, 1920, rightHalf, new ImageAdjustments(), null, false, VideoShape.Landscape, null))
        {
            // The crop is 360 × 480 and already narrower than the 1920 requested, so it is kept at
            // its own size.
            Assert.Equal((360, 480), (framed.Width, framed.Height));
            using var frame = new Bitmap(framed.Treat(picture));
            // Near the left edge of the cropped frame is the blue half, which shows the crop took
            // the right side.
            Pictures.Near(Color.Blue, Pictures.At(frame, 0.05, 0.5));
        }
    }

    [Fact]
    public void A_frame_takes_the_settings_the_look_in_force_and_the_trial_mark()
    {
        // A warm colour with clearly different channels makes both the grey filter and the warmth
        // visible.
        var sample = Color.FromArgb(180, 120, 60);
        using var picture = Halves(sample, sample, 400, 300);
        var warmer = new ImageAdjustments { Warmth = 100 };
        using var treatment = FrameTreatment.For(picture, 1920, CaptureFraming.WholeFrame(), warmer, "bw", false, VideoShape.Landscape, null);

        // The "bw" filter makes red and blue equal to within 4.
        var grey = Pictures.At(treatment.Treat(picture), 0.5, 0.5);
        Assert.True(Math.Abs(grey.R - grey.B) <= 4, $"not black and white: {grey}");

        // Switching to the original filter must still keep the warmth adjustment given at
        // creation.
        treatment.UseFilter(Profile.OriginalFilterId);
        var warm = Pictures.At(treatment.Treat(picture), 0.5, 0.5);
        // Warmth 100 must lower blue by more than 5 without lowering red.
        Assert.True(warm.B < sample.B - 5 && warm.R >= sample.R, $"the booth's warmth is not on: {warm}");

        // On a dark background any lighter mark stands out; a sample counts as marked when its red
        // is above 55.
        var dark = Color.FromArgb(40, 40, 40);
        using var plain = Halves(dark, dark, 400, 300);
        using var marked = FrameTreatment.For(plain, 1920, CaptureFraming.WholeFrame(), new ImageAdjustments(), null, true, VideoShape.Landscape, null);
        var surface = marked.Treat(plain);
        // Every fourth pixel on both axes gives 100 × 75 = 7500 samples, and more than 50 of them
        // must be marked.
        var lighter = 0;
        for (var y = 0; y < 300; y += 4)
            for (var x = 0; x < 400; x += 4)
                if (surface.GetPixel(x, y).R > dark.R + 15) lighter++;
        Assert.True(lighter > 50, $"only {lighter} samples were marked");
    }

    [Fact]
    public async Task The_recorder_writes_the_camera_frames_and_the_microphone_sound_in_time_order()
    {
        using var folder = new TempFolder();
        using var camera = new MockCameraProvider(previewFps: 30);
        // The live view is off, so the last assertion can check that recording turns it back off
        // afterwards.
        camera.LiveViewWanted = false;
        await camera.ConnectAsync();
        StandInWriter? writer = null;
        var recorder = new MediaFoundationVideoRecorder(camera, null,
            (string? name, Action<byte[]> pcm, out string? error) => MicrophoneCapture.TryStart(new StandInMicrophone(), pcm, out error),
            (path, width, height, fps, bitRate, audio) => writer = new StandInWriter(width, height, audio is not null));
        // This asks for a 2-second clip, 320 wide at 15 fps, with sound and the "bw" filter.
        var request = new VideoRecordingRequest(folder.Combine("clip.mp4.partial"), 2, 320, 15, true,
            CaptureFraming.WholeFrame(), new ImageAdjustments(), "bw", false);

        var clip = await recorder.RecordAsync(request);

        Assert.NotNull(writer);
        Assert.True(writer.Finished && writer.Disposed);
        // The stand-in camera's 720 × 480 brought down to 320 wide.
        Assert.Equal((320, 212), (clip.Width, clip.Height));
        // Two seconds at 15 fps would be 30 frames; requiring only 10 leaves room for a slow
        // machine.
        Assert.True(clip.FrameCount >= 10, $"only {clip.FrameCount} frames");
        Assert.Equal(clip.FrameCount, writer.Frames.Count);
        // Frame times start at zero and must strictly increase; equal stamps would fail.
        Assert.Equal(0, writer.Frames[0].At);
        Assert.All(writer.Frames.Zip(writer.Frames.Skip(1)), pair => Assert.True(pair.Second.At > pair.First.At));
        Assert.All(writer.Frames, frame => Assert.True(Math.Abs(frame.Middle.R - frame.Middle.B) <= 4, $"not black and white: {frame.Middle}"));

        // The sound runs with the pictures and stops at the clip's end.
        Assert.True(clip.HasSound);
        Assert.NotEmpty(writer.Sound);
        // Times are TimeSpan ticks, so no sound may be stamped at or past the 2-second end.
        Assert.All(writer.Sound, piece => Assert.True(piece.At < TimeSpan.FromSeconds(2).Ticks));
        // Sound pieces must be written in time order: sorting the times must change nothing.
        Assert.Equal(writer.Sound.Select(p => p.At).Order(), writer.Sound.Select(p => p.At));

        using var poster = Pictures.Open(clip.PosterJpeg);
        Assert.Equal((320, 212), (poster.Width, poster.Height));
        // The camera is put back as it was.
        Assert.False(camera.LiveViewWanted);
    }

    [Fact]
    public async Task Without_a_microphone_the_clip_is_recorded_silent_and_finishing_early_cuts_it_short()
    {
        using var folder = new TempFolder();
        using var camera = new MockCameraProvider(previewFps: 30);
        await camera.ConnectAsync();
        var log = new List<string>();
        StandInWriter? writer = null;
        // log.Add collects the recorder's messages, so the test can find the line about recording
        // without sound.
        var recorder = new MediaFoundationVideoRecorder(camera, log.Add,
            (string? name, Action<byte[]> pcm, out string? error) => MicrophoneCapture.TryStart(new StandInMicrophone { Unplugged = true }, pcm, out error),
            (path, width, height, fps, bitRate, audio) => writer = new StandInWriter(width, height, audio is not null));
        // The token fires after one second, which ends a request meant for 30 seconds.
        using var finish = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        var request = new VideoRecordingRequest(folder.Combine("clip.mp4.partial"), 30, 320, 15, true,
            CaptureFraming.WholeFrame(), new ImageAdjustments(), Profile.OriginalFilterId, false, finish.Token);

        // WaitAsync bounds the wait, so a recorder that ignores the token fails the test instead
        // of hanging.
        var clip = await recorder.RecordAsync(request).WaitAsync(TimeSpan.FromSeconds(15));

        Assert.False(clip.HasSound);
        Assert.Empty(writer!.Sound);
        Assert.Contains(log, line => line.StartsWith("Recording without sound: ") && line.Contains("no microphone"));
        // Five seconds is far below the 30 requested, which shows the token stopped recording
        // early.
        Assert.True(clip.Duration < TimeSpan.FromSeconds(5), $"ran {clip.Duration}");
    }

    [Fact]
    public async Task A_voice_note_is_a_wav_in_the_microphones_format_no_longer_than_allowed()
    {
        using var folder = new TempFolder();
        // The stand-in sends sound five times faster than it is spoken, so the limit is what stops it.
        var recorder = new WavRecorder((string? name, Action<byte[]> pcm, out string? error)
            => MicrophoneCapture.TryStart(new StandInMicrophone { Speed = 5 }, pcm, out error));
        var path = folder.Combine("note.wav");

        // RecordAsync returns the path it wrote to.
        Assert.Equal(path, await recorder.RecordAsync(new AudioRecordingRequest(path, null, 1)));

        using (var wav = new WaveFileReader(path))
        {
            Assert.Equal((48000, 16, 1), (wav.WaveFormat.SampleRate, wav.WaveFormat.BitsPerSample, wav.WaveFormat.Channels));
            Assert.Equal(WaveFormatEncoding.Pcm, wav.WaveFormat.Encoding);
            // 48 kHz, 16-bit mono is 96000 bytes a second, so a 1-second limit allows exactly
            // 96000 bytes.
            Assert.Equal(96000, wav.Length);
        }

        var silent = new WavRecorder((string? name, Action<byte[]> pcm, out string? error)
            => MicrophoneCapture.TryStart(new StandInMicrophone { Unplugged = true }, pcm, out error));
        var none = folder.Combine("none.wav");
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => silent.RecordAsync(new AudioRecordingRequest(none, null, 1)));
        Assert.Contains("no microphone", failure.Message);
        // A failed start must leave no WAV file behind.
        Assert.False(File.Exists(none));
    }

    /// <summary>Stands in for Windows' encoder: keeps each frame's time and middle pixel, and each piece of sound's time.</summary>
    private sealed class StandInWriter(int width, int height, bool withSound) : Mp4Writer
    {
        public List<(long At, Color Middle)> Frames { get; } = [];

        public List<(long At, int Bytes)> Sound { get; } = [];

        public bool Finished { get; private set; }

        public bool Disposed { get; private set; }

        public override bool HasAudio => withSound;

        public override void WriteVideo(Bitmap surface, long at, long duration)
        {
            // Every frame must match the size the writer was opened with.
            Assert.Equal((width, height), (surface.Width, surface.Height));
            Frames.Add((at, surface.GetPixel(width / 2, height / 2)));
        }

        public override void WriteAudio(byte[] pcm, long at, long duration) => Sound.Add((at, pcm.Length));

        public override void Finish() => Finished = true;

        public override void Dispose() => Disposed = true;
    }

    /// <summary>Stands in for waveIn: a 440 Hz tone in 100 ms pieces, or a microphone that isn't there.</summary>
    private sealed class StandInMicrophone : IWaveIn
    {
        /// <summary>
        /// The timer sends one piece of tone each period until StopRecording or Dispose.
        /// </summary>
        private Timer? _timer;
        /// <summary>
        /// The sample counter carries across pieces, so the tone's phase continues with no jump
        /// between them.
        /// </summary>
        private int _phase;

        public bool Unplugged { get; init; }

        public int Speed { get; init; } = 1;

        public WaveFormat WaveFormat { get; set; } = MicrophoneCapture.Format;

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            if (Unplugged) throw new InvalidOperationException("no microphone is plugged in");
            // The period is 100 / Speed ms in integer division: Speed 5 gives 20 ms for 100 ms of
            // sound.
            _timer = new Timer(_ => Send(), null, 0, 100 / Speed);
        }

        public void StopRecording()
        {
            _timer?.Dispose();
            // Raising RecordingStopped reports the stop to whoever listens.
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose() => _timer?.Dispose();

        private void Send()
        {
            // 9600 bytes are 4800 16-bit samples, which is 100 ms at 48 kHz mono.
            var pcm = new byte[9600];
            // An amplitude of 8000 stays well inside the 16-bit range, and each sample is written
            // as two bytes at offset i.
            for (var i = 0; i < pcm.Length; i += 2, _phase++)
                BitConverter.TryWriteBytes(pcm.AsSpan(i), (short)(8000 * Math.Sin(2 * Math.PI * 440 * _phase / 48000)));
            DataAvailable?.Invoke(this, new WaveInEventArgs(pcm, pcm.Length));
        }
    }
}
