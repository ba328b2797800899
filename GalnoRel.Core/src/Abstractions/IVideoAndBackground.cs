using GalnoRel.Core.Models;

namespace GalnoRel.Core.Abstractions;

/// <summary>Records a voice note through whatever microphone the machine has.</summary>
public interface IAudioRecorder
{
    /// <summary>
    /// The path is nullable, so callers must handle getting none back.
    /// </summary>
    Task<string?> RecordAsync(AudioRecordingRequest request, CancellationToken ct = default);
}

/// <summary>A still frame's background replacement, after the subject is lifted out.</summary>
public interface IBackgroundReplacer
{
    /// <summary>
    /// backgroundPath is nullable; the settings are passed alongside.
    /// </summary>
    byte[] Apply(byte[] jpeg, BackgroundReplacement settings, string? backgroundPath);
}
