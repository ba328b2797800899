using GalnoRel.Core.Cloud;

namespace GalnoRel.Core.Models;

/// <summary>One kind of staff alert the booth can raise.</summary>
/// <param name="Id">What the booth raises it by, and the key of its <see cref="AlertRule"/>.</param>
/// <param name="Title">The alert's heading, after the booth's name.</param>
/// <param name="Message">The wording used until the owner writes their own: {booth} is the booth's
/// name, {detail} what went wrong.</param>
/// <param name="NoteKind">The kind of event it is noted as for the monitor.</param>
/// <param name="Group">The phone link's push group, from <see cref="PhoneLink.DefaultAlerts"/>.</param>
/// <param name="Urgent">Sent at high priority, so most phones sound it even on silent.</param>
/// <param name="DefaultOn">Whether the ntfy note goes out before the owner chose.</param>
/// <param name="Sample">A detail to preview the wording with, or null for a kind that has none.</param>
public sealed record AlertKind(
    string Id, string Title, string Message, string NoteKind, string Group,
    bool Urgent, bool DefaultOn, string? Sample);
