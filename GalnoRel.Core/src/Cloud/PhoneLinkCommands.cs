using System.Text.Json.Serialization;

namespace GalnoRel.Core.Cloud;

/// <summary>A request to grant a phone: its key and name, what it may do, the view key it is shown
/// under, and the free loads it is given.</summary>
public sealed record GrantRequest(
    string Key, string Name, List<string>? Perms, string? ViewKey,
    int? FreePerMonth = null, List<FreePromo>? Promos = null);

/// <summary>Free loads given for a fixed period: <paramref name="Count"/> loads between
/// <paramref name="FromUtc"/> and <paramref name="ToUtc"/>.</summary>
public sealed record FreePromo(string Id, string Name, DateTime FromUtc, DateTime ToUtc, int Count);

/// <summary>What one phone has left of its free loads.</summary>
/// <param name="Left">Loads that would go out for nothing, in total.</param>
/// <param name="PerMonth">The monthly allowance's size.</param>
/// <param name="MonthLeft">What is left of it this month.</param>
/// <param name="Promo">The running period offer, if any.</param>
/// <param name="PromoLeft">What is left of that offer.</param>
/// <param name="PromoEndsUtc">When that offer ends, if there is one.</param>
/// <param name="ResetsUtc">When the monthly allowance comes back.</param>
public sealed record FreeStatus(int Left, int PerMonth, int MonthLeft, string Promo, int PromoLeft, DateTime? PromoEndsUtc, DateTime ResetsUtc);

/// <summary>One install of the app to push to, with whether its token is a sandbox one.</summary>
public sealed record PushTarget(string Token, bool Sandbox);
