using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>Tolerant reader for what gets delivered.</summary>
public sealed class DeliveryContentConverter() : TolerantEnumConverter<DeliveryContent>(DeliveryContent.Photos)
{
}

/// <summary>Tolerant reader for a recording's shape.</summary>
public sealed class VideoShapeConverter() : TolerantEnumConverter<VideoShape>(VideoShape.Landscape)
{
}

/// <summary>
/// What gets recorded whenever a session is running, independent of which capture mode the booth is in.
/// </summary>
public sealed class SessionRecordingSettings
{
    /// <summary>Whether a session records one MP4 of the camera for its gallery.</summary>
    public bool Enabled { get; set; }

    /// <summary>The longest a recording may run, in minutes.</summary>
    public int MaxMinutes { get; set; } = 3;

    /// <summary>The shape the file is recorded in.</summary>
    [JsonConverter(typeof(VideoShapeConverter))]
    public VideoShape Shape { get; set; } = VideoShape.Vertical;

    /// <summary>
    /// How many pixels along the recording's shorter edge; the longer edge follows from the 16:9 shape.
    /// </summary>
    public int Size { get; set; } = 720;

    /// <summary>The frame rate the recording asks for.</summary>
    public int FramesPerSecond { get; set; } = 24;

    /// <summary>Whether to record the microphone with the session.</summary>
    public bool RecordSound { get; set; } = true;

    /// <summary>The microphone to record with, or the empty text for the default microphone.</summary>
    public string Microphone { get; set; } = "";

    /// <summary>Whether the guests' copy of the recording keeps its sound.</summary>
    public bool IncludeAudioForGuests { get; set; } = true;

    /// <summary>Whether the camera preview carries a "REC" indicator for the guest to see while recording.</summary>
    public bool ShowRecDot { get; set; } = true;

    /// <summary>Whether the recording follows the screen's filter.</summary>
    public bool FollowFilter { get; set; } = true;

    /// <summary>Whether a session's recording is deleted when it was never sent.</summary>
    public bool DeleteIfNeverSent { get; set; }

    /// <summary>
    /// The camera to record the session with, the same provider-setting pair `Profile.Camera` is, or none
    /// to record with the booth's own camera.
    /// </summary>
    public ProviderConfig? Camera { get; set; }

    /// <summary>
    /// The width, in pixels, asked of the recording camera: `Size` in a vertical recording, the 16:9
    /// long edge otherwise.
    /// </summary>
    [JsonIgnore]
    public int MaxWidth => Shape == VideoShape.Vertical ? Size : (int)Math.Round(Size * 16d / 9d);

    /// <summary>
    /// Whether the session records on its own camera rather than the booth's: a camera with an empty
    /// provider id is no camera at all.
    /// </summary>
    [JsonIgnore]
    public bool HasOwnCamera => !string.IsNullOrEmpty(Camera?.Provider);

    /// <summary>Copies the settings without sharing the camera's mutable settings map.</summary>
    public SessionRecordingSettings Clone() => new()
    {
        Enabled = Enabled,
        MaxMinutes = MaxMinutes,
        Shape = Shape,
        Size = Size,
        FramesPerSecond = FramesPerSecond,
        RecordSound = RecordSound,
        Microphone = Microphone,
        IncludeAudioForGuests = IncludeAudioForGuests,
        ShowRecDot = ShowRecDot,
        FollowFilter = FollowFilter,
        DeleteIfNeverSent = DeleteIfNeverSent,
        Camera = Camera is null ? null : new ProviderConfig { Provider = Camera.Provider, Settings = new Dictionary<string, string>(Camera.Settings) },
    };
}
