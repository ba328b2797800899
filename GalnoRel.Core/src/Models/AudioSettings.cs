namespace GalnoRel.Core.Models;

/// <summary>The sound devices the booth uses. Empty names the Windows default.</summary>
public sealed class AudioSettings
{
    /// <summary>The microphone sound steps record from.</summary>
    public string Microphone { get; set; } = "";

    /// <summary>The speaker sounds play through.</summary>
    public string Speaker { get; set; } = "";
}
