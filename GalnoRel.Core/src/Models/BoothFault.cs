namespace GalnoRel.Core.Models;

/// <summary>
/// Something that went wrong in a part of the booth. <paramref name="GuestMessage"/> is shown to
/// the guest and may be empty, in which case the fault is only logged; <paramref name="Detail"/>
/// is for the operator.
/// </summary>
public sealed record BoothFault(BoothComponent Component, string GuestMessage, string Detail)
{
    /// <summary>The line the event log keeps: the part, then what happened.</summary>
    public override string ToString()
        => $"{Component}: {(string.IsNullOrWhiteSpace(Detail) ? GuestMessage : Detail)}";
}
