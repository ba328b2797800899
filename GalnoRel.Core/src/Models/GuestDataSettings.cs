namespace GalnoRel.Core.Models;

/// <summary>How long the booth keeps what guests typed.</summary>
public sealed class GuestDataSettings
{
    /// <summary>Guest details older than this many months are deleted. 0 keeps them.</summary>
    public int DeleteAfterMonths { get; set; }
}
