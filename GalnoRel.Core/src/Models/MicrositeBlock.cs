namespace GalnoRel.Core.Models;

/// <summary>One block of the guest microsite, top to bottom: a heading, text, a button, a link, or
/// where the photos sit.</summary>
public sealed class MicrositeBlock
{
    /// <summary>What the block is: "heading", "text", "button", "link", "photos".</summary>
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
    public string Url { get; set; } = "";

    /// <summary>Whether a button is drawn in the accent colour.</summary>
    public bool Primary { get; set; }

    public MicrositeBlock Clone() => new() { Kind = Kind, Text = Text, Url = Url, Primary = Primary };
}
