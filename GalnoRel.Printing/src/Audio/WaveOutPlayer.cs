using GalnoRel.Core.Abstractions;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GalnoRel.Printing.Audio;

/// <summary>
/// Plays a sound file on the booth's chosen speaker, once or over and over; Windows' own decoders
/// read it, so any sound file Windows plays will do. One sound at a time: a
/// new one takes the place of the one playing. The speaker is asked for at every sound, so a
/// change in the settings is heard at the next one.
/// </summary>
public sealed class WaveOutPlayer : ISoundPlayer, IDisposable
{
    /// <summary>How far ahead the sound is handed to Windows, in milliseconds.</summary>
    const int Latency = 200;

    readonly Func<string?> _speaker;
    readonly object _gate = new();
    IWavePlayer? _output;
    MediaFoundationReader? _file;

    public WaveOutPlayer(Func<string?> speaker) => _speaker = speaker;

    public void Play(string path) => Play(path, loop: false);

    public void Play(string path, bool loop)
    {
        lock (_gate)
        {
            StopPlaying();
            var file = new MediaFoundationReader(path);
            try
            {
                var output = new WasapiOut(Speakers.Find(_speaker()), AudioClientShareMode.Shared, true, Latency);
                _output = output;
                output.Init(loop ? new Looping(file) : file);
                output.Play();
                _file = file;
            }
            catch
            {
                file.Dispose();
                StopPlaying();
                throw;
            }
        }
    }

    public void Stop()
    {
        lock (_gate) StopPlaying();
    }

    public void Dispose() => Stop();

    void StopPlaying()
    {
        _output?.Stop();
        _output?.Dispose();
        _output = null;
        _file?.Dispose();
        _file = null;
    }

    /// <summary>Starts the file again from the top each time it runs out.</summary>
    sealed class Looping(MediaFoundationReader file) : IWaveProvider
    {
        public WaveFormat WaveFormat => file.WaveFormat;

        public int Read(byte[] buffer, int offset, int count)
        {
            var read = file.Read(buffer, offset, count);
            if (read > 0) return read;
            file.Position = 0;
            return file.Read(buffer, offset, count);
        }
    }
}
