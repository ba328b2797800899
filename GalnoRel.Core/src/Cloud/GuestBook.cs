using System;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// A guest session's source data; StartedUtc is a DateTime here, unlike GuestRow's string WhenUtc,
/// and DeliveryRecipient and Answers may be null.
/// </summary>
public sealed record GuestSource(
    string Code,
    DateTime StartedUtc,
    string Profile,
    string? DeliveryRecipient,
    string? Answers);

/// <summary>One row of guests.csv as it sits on R2.</summary>
public sealed record GuestRow(
    string Code,
    string WhenUtc,
    string Profile,
    string? Name,
    string? Email,
    string? Phone,
    bool EmailOk,
    bool TextOk,
    string? EmailConsent,
    string? TextConsent);

/// <summary>One month of the archive: how many guests walked up then, how many printed, and what those prints were worth.</summary>
public sealed record MonthTotal(string Month, int Sessions, int Prints, decimal Revenue);

/// <summary>
/// The body of the guests-delete endpoint.
/// </summary>
public sealed record DeleteGuestsRequest(string Scope, string? Month, string? Code);
