namespace GalnoRel.Core.Updates;

/// <summary>
/// The service's answer to a check: the offered build, or none when this one is current.
/// </summary>
public sealed class UpdateCheckResponse
{
    public AvailableUpdate? Update { get; set; }
}
