namespace GalnoRel.Core.Models;

/// <summary>
/// One custom page: a file used in place of a template's own page.
/// </summary>
public sealed class CustomCodePage
{
    /// <summary>
    /// Fingerprint of the page the file was copied from, or empty when there
    /// is none.
    /// </summary>
    public string? CopiedFingerprint { get; set; }

    /// <summary>
    /// Copies every property. A property added to this class must be added here too, or clones lose
    /// it.
    /// </summary>
    public CustomCodePage Clone() => new()
    {
        File = File,
        NextScreenId = NextScreenId,
        CopiedFingerprint = CopiedFingerprint,
    };

    /// <summary>Base name of the page's file.</summary>
    public string File { get; set; } = "";

    /// <summary>The screen shown after this page.</summary>
    public string NextScreenId { get; set; } = "";
}
