using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// The box on the phone keyboard asking whether the guest's photos may be reposted: its words or
/// picture and its look. The guest's answer is kept with the form answers under
/// <see cref="AnswerKey"/>.
/// </summary>
public sealed class RepostCheckbox
{
    /// <summary>The form answer the guest's choice is kept under.</summary>
    public const string AnswerKey = "OK to repost";

    public bool Enabled { get; set; }

    /// <summary>The words beside the box, styled text.</summary>
    public string Label { get; set; } = "";

    /// <summary>A picture beside the box, relative to the profile folder. Empty for none.</summary>
    public string Image { get; set; } = "";

    public RepostPlacement Placement { get; set; }
    public int TextSize { get; set; } = 22;
    public int ImageSize { get; set; } = 40;

    /// <summary>Empty for the keyboard's own text colour.</summary>
    public string TextColor { get; set; } = "";

    /// <summary>The fill of a ticked box. Empty for green.</summary>
    public string CheckColor { get; set; } = "";

    /// <summary>Switched on, and with words or a picture to show.</summary>
    [JsonIgnore]
    public bool Shows => Enabled && (!string.IsNullOrWhiteSpace(Label) || !string.IsNullOrWhiteSpace(Image));

    /// <summary>How an answer is written among the form answers.</summary>
    public static string Answer(bool agreed) => agreed ? "Yes" : "No";

    /// <summary>Whether the answers say yes to reposting; no answer is a no.</summary>
    public static bool SaidYes(IReadOnlyDictionary<string, string>? answers)
        => answers is not null
           && answers.Any(a => string.Equals(a.Key, AnswerKey, StringComparison.OrdinalIgnoreCase)
                               && string.Equals(a.Value?.Trim(), Answer(true), StringComparison.OrdinalIgnoreCase));

    /// <summary>The line the monitor page shows when a guest agrees.</summary>
    public static string MonitorNote(string? sessionCode)
        => string.IsNullOrWhiteSpace(sessionCode)
            ? "A guest said yes to reposting"
            : $"A guest said yes to reposting (session {sessionCode})";
}
