using GalnoRel.Core.Models;

namespace GalnoRel.Core.Abstractions;

/// <summary>Records a short video through the booth's camera, with its sound.</summary>
/// <param name="Seconds">how long the video is</param>
/// <param name="MaxWidth">the longest edge, in pixels</param>
/// <param name="FramesPerSecond">how smooth it is</param>
/// <param name="RecordSound">whether to capture sound along with the image</param>
/// <param name="Framing">how the camera crops what it sees</param>
/// <param name="Adjustments">colour, light and sharpness</param>
/// <param name="FilterId">the colour look applied to every frame</param>
/// <param name="Watermark">whether to stamp the booth's watermark on every frame</param>
/// <param name="Finish">ends the video as soon as it's cancelled, before Seconds is up</param>
/// <param name="CurrentFilter">the look to apply to each frame as it's kept. Null keeps FilterId for the whole video.</param>
/// <param name="Shape">the frame's shape</param>
/// <param name="Microphone">the input to record sound from</param>
/// <param name="CustomFilters">the booth's own looks</param>
public sealed record VideoRecordingRequest(
    string OutputPath,
    int Seconds,
    int MaxWidth,
    int FramesPerSecond,
    bool RecordSound,
    CaptureFraming Framing,
    ImageAdjustments Adjustments,
    string FilterId,
    bool Watermark,
    CancellationToken Finish = default,
    Func<string>? CurrentFilter = null,
    VideoShape Shape = VideoShape.Landscape,
    string? Microphone = null,
    IReadOnlyList<CustomFilter>? CustomFilters = null);

/// <summary>What it produced.</summary>
/// <param name="FrameCount">how many frames it kept</param>
public sealed record RecordedVideo(
    string Path,
    byte[] PosterJpeg,
    TimeSpan Duration,
    int Width,
    int Height,
    int FrameCount,
    bool HasSound);

/// <summary>One print order — how many copies, the tokens to fill in, and the printer to use.</summary>
public sealed record PrintJob(
    int Copies,
    IReadOnlyDictionary<string, string>? Tokens,
    string? PrinterId = null)
{
    /// <summary>At least one copy.</summary>
    public int SafeCopies => Math.Max(1, Copies);

    /// <summary>
    /// One copy, no tokens and no printer named. Positional record properties are init-only, so
    /// this one shared instance can't be changed in place; use a with expression for a changed
    /// copy.
    /// </summary>
    public static PrintJob Single { get; } = new(1, null, null);
}

/// <summary>Makes a moving take of the session.</summary>
public interface IVideoRecorder
{
    /// <param name="progress">called as footage accumulates</param>
    Task<RecordedVideo> RecordAsync(VideoRecordingRequest request,
        Action<TimeSpan>? progress = null, CancellationToken ct = default);
}
