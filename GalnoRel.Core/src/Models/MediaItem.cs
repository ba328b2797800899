namespace GalnoRel.Core.Models;

/// <summary>One picture or video in the profile's media library.</summary>
public sealed class MediaItem
{
    /// <summary>What a Custom Code page names it by.</summary>
    public string Id { get; set; } = "";

    /// <summary>A name to show guests.</summary>
    public string Name { get; set; } = "";

    /// <summary>The file, relative to the profile folder, e.g. "media/intro.mp4".</summary>
    public string File { get; set; } = "";
}
