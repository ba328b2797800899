using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// Whether and how a photo's background is replaced, and the pictures that take its place. With
/// more than one picture, each visit gets the next one.
/// </summary>
public sealed class BackgroundReplacement
{
    public BackgroundReplacementMode Mode { get; set; }

    /// <summary>How soft the edge around the guest is, 0 (hard) to 100.</summary>
    public int Softness { get; set; } = 30;

    /// <summary>The background pictures, relative to the profile folder or absolute.</summary>
    public List<string> Images { get; set; } = [];

    [JsonIgnore]
    public bool IsOn => Mode != BackgroundReplacementMode.Off;

    /// <summary>
    /// The picture for the visit numbered <paramref name="visit"/>, taking the pictures in turn.
    /// Null when there is none to use.
    /// </summary>
    public string? ImageForVisit(int visit)
    {
        var usable = Images.Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
        if (usable.Count == 0) return null;
        // The remainder is kept positive, so a counter that ran past int.MaxValue still picks one.
        return usable[((visit % usable.Count) + usable.Count) % usable.Count];
    }

    public BackgroundReplacement Clone() => new() { Mode = Mode, Softness = Softness, Images = [.. Images] };
}
