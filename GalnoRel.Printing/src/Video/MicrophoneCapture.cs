using NAudio.Wave;

namespace GalnoRel.Printing.Video;

/// <summary>
/// Takes sound from one of the PC's microphones through waveIn, as 48 kHz mono 16-bit PCM: 96,000
/// bytes a second, the rate a clip's sound is timed by. The pieces arrive on waveIn's own thread.
/// </summary>
public sealed class MicrophoneCapture : IDisposable
{
    /// <summary>The one format sound is taken in.</summary>
    public static readonly WaveFormat Format = new(48000, 16, 1);

    /// <summary>How a microphone is started: <see cref="TryStart(string?, Action{byte[]}, out string?)"/>, or a test's stand-in.</summary>
    internal delegate MicrophoneCapture? Opener(string? name, Action<byte[]> pcm, out string? error);

    /// <summary>waveIn's own number for the PC's default microphone.</summary>
    const int DefaultDevice = -1;

    readonly IWaveIn _device;
    readonly ManualResetEventSlim _stopped = new(false);

    MicrophoneCapture(IWaveIn device, Action<byte[]> pcm)
    {
        _device = device;
        _device.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded > 0) pcm(e.Buffer.AsSpan(0, e.BytesRecorded).ToArray());
        };
        _device.RecordingStopped += (_, _) => _stopped.Set();
    }

    /// <summary>The names of the PC's sound-recording devices, as waveIn knows them.</summary>
    public static IReadOnlyList<string> DeviceNames()
        => Enumerable.Range(0, WaveInEvent.DeviceCount).Select(i => WaveInEvent.GetCapabilities(i).ProductName).ToList();

    /// <summary>
    /// Starts the microphone called <paramref name="name"/>; a blank name, or one no longer plugged
    /// in, takes the default microphone. Null, with the reason in <paramref name="error"/>, when no
    /// microphone could be opened.
    /// </summary>
    public static MicrophoneCapture? TryStart(string? name, Action<byte[]> pcm, out string? error)
    {
        try
        {
            var names = DeviceNames();
            var number = Enumerable.Range(0, names.Count).FirstOrDefault(i => names[i] == name, DefaultDevice);
            var device = new WaveInEvent { DeviceNumber = number, WaveFormat = Format, BufferMilliseconds = 100 };
            return TryStart(device, pcm, out error);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>Starts the given device; the tests hand in a stand-in for the sound card.</summary>
    internal static MicrophoneCapture? TryStart(IWaveIn device, Action<byte[]> pcm, out string? error)
    {
        var capture = new MicrophoneCapture(device, pcm);
        try
        {
            device.StartRecording();
            error = null;
            return capture;
        }
        catch (Exception ex)
        {
            capture.Dispose();
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Stops taking sound, and waits a moment for waveIn to hand over what it still holds.
    /// </summary>
    public void Stop()
    {
        _device.StopRecording();
        _stopped.Wait(TimeSpan.FromSeconds(2));
    }

    public void Dispose()
    {
        _device.Dispose();
        _stopped.Dispose();
    }
}
