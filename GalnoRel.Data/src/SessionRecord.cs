using GalnoRel.Core;

namespace GalnoRel.Data;

/// <summary>One customer session as persisted, including the short display code.</summary>
public sealed class SessionRecord
{
    public required Guid Id { get; set; }

    public required string Code { get; set; }

    public required string ProfileId { get; set; }

    public required DateTime StartedUtc { get; set; }

    public DateTime? EndedUtc { get; set; }

    public int PhotoCount { get; set; }

    public int PrintCount { get; set; }

    public string? Mode { get; set; }

    public decimal? AmountPaid { get; set; }

    public string? DeliveryRecipient { get; set; }

    /// <summary>The session's answers, stored as text.</summary>
    public string? Answers { get; set; }

    /// <summary>The session kind's raw value.</summary>
    public string? Kind { get; set; }

    /// <summary>
    /// Only the identity fields are copied. Counts start at zero and all other fields stay null
    /// until they are set before UpsertSession writes the end of the session.
    /// </summary>
    public static SessionRecord From(BoothSession session) => new SessionRecord
    {
        Id = session.Id,
        Code = session.Code,
        ProfileId = session.ProfileId,
        StartedUtc = session.StartedUtc,
    };
}
