using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>A new block of each kind, filled in enough to show on the page before it is edited.</summary>
internal static class MicrositeBlockDefaults
{
    public static MicrositeBlock For(string kind) => kind switch
    {
        "heading" => new() { Kind = kind, Text = "Your photos are ready" },
        "text" => new() { Kind = kind, Text = "Thanks for stopping by." },
        "button" => new() { Kind = kind, Text = "Visit our site", Url = "https://", Primary = true },
        _ => new() { Kind = kind },
    };
}
