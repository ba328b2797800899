using GalnoRel.Core.Abstractions;
using GalnoRel.Printing.Video;
using NAudio.Wave;

namespace GalnoRel.Printing.Audio;

/// <summary>
/// Records the chosen microphone into a WAV file, in the microphone's own 48 kHz mono 16-bit
/// format, until the request's time is up or it is finished early.
/// </summary>
public sealed class WavRecorder : IAudioRecorder
{
    readonly MicrophoneCapture.Opener _open;

    public WavRecorder() : this(MicrophoneCapture.TryStart)
    {
    }

    /// <summary>The tests hand in a stand-in for the sound card.</summary>
    internal WavRecorder(MicrophoneCapture.Opener open) => _open = open;

    public async Task<string?> RecordAsync(AudioRecordingRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var seconds = Math.Max(1, request.MaxSeconds);
        // Sound past the time allowed is not written, however late the microphone is stopped.
        var limit = (long)seconds * MicrophoneCapture.Format.AverageBytesPerSecond;
        WaveFileWriter? writer = new(request.OutputPath, MicrophoneCapture.Format);
        var gate = new object();
        var microphone = _open(request.Microphone, pcm =>
        {
            lock (gate)
            {
                if (writer is null) return;
                var count = (int)Math.Min(pcm.Length, limit - writer.Length);
                if (count > 0) writer.Write(pcm, 0, count);
            }
        }, out var error);
        if (microphone is null)
        {
            writer.Dispose();
            File.Delete(request.OutputPath);
            throw new InvalidOperationException("No microphone could be opened: " + error);
        }

        try
        {
            using var end = CancellationTokenSource.CreateLinkedTokenSource(ct, request.Finish);
            try { await Task.Delay(TimeSpan.FromSeconds(seconds), end.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { /* finished early */ }
            microphone.Stop();
        }
        finally
        {
            microphone.Dispose();
            lock (gate)
            {
                writer.Dispose();
                writer = null;
            }
        }
        ct.ThrowIfCancellationRequested();
        return request.OutputPath;
    }
}
