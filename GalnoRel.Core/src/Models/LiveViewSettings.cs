namespace GalnoRel.Core.Models;

/// <summary>The camera's live preview: whether screens may show it, and how it is sent.</summary>
public sealed class LiveViewSettings
{
    /// <summary>Whether a screen set to show the live view shows it.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Whether the preview is flipped like a mirror, as guests expect to see themselves.</summary>
    public bool Mirror { get; set; } = true;

    /// <summary>Whether the camera runs its live view only while a screen shows it, to spare the sensor.</summary>
    public bool OnlyWhenNeeded { get; set; }

    /// <summary>Preview frames a second.</summary>
    public int PreviewFps { get; set; } = 24;

    /// <summary>The JPEG quality of each preview frame, 10-100.</summary>
    public int JpegQuality { get; set; } = 75;
}
