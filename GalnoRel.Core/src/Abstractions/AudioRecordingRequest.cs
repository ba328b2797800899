using System.Threading;

namespace GalnoRel.Core.Abstractions;

/// <summary>
/// What a recording needs: where to write the audio, which microphone to read, the longest it is
/// allowed to run, and the token that ends it early.
/// </summary>
public sealed record AudioRecordingRequest(string OutputPath, string? Microphone, int MaxSeconds,
    CancellationToken Finish = default);
