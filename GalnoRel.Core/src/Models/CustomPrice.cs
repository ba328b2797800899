using System.Collections;

namespace GalnoRel.Core.Models;

/// <summary>A named price in the profile's catalog. <c>Name</c> is booth-facing; <c>Id</c> is what payment actions
/// refer to.</summary>
public sealed class CustomPrice
{
    public CustomPrice() { }

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Amount { get; set; }

    public CustomPrice Clone() => new() { Id = Id, Name = Name, Amount = Amount };

    /// <summary>Next unused <c>customN</c>, skipping any of <c>existing</c>'s IDs and any in <c>stillReferenced</c>, so
    /// a fresh ID doesn't collide with one an action still names.</summary>
    public static string NextId(IEnumerable<CustomPrice> existing, IEnumerable<string>? stillReferenced = null)
    {
        // OfType<string> drops null PriceIds, and ordinal matching means "Custom1" does not block
        // "custom1".
        var taken = existing.Select(p => p.Id).Concat((stillReferenced ?? []).OfType<string>())
            .ToHashSet(StringComparer.Ordinal);
        // Returns the lowest free number, not max+1: with custom1 and custom3 taken, the result is
        // custom2.
        var n = 1;
        while (taken.Contains($"custom{n}"))
            n++;
        return $"custom{n}";
    }

    /// <summary>Every <see cref="ActionType.BeginPaymentSession"/>'s <see cref="BoothAction.PriceId"/> across
    /// <c>profile</c>'s action sites (screen on-enter, hotspots, screen keybinds, form submit, profile keybinds).</summary>
    public static IEnumerable<string> ReferencedBy(Profile profile) =>
        from a in profile.Screens
            .SelectMany(s => s.OnEnterActions.Concat(s.Hotspots.SelectMany(h => h.Actions))
                .Concat(s.Keybinds.SelectMany(k => k.Actions))
                .Concat(s.Form?.OnSubmitActions ?? []))
            .Concat(profile.Keybinds.SelectMany(k => k.Actions))
        where a.Type == ActionType.BeginPaymentSession
        select a.PriceId;

    /// <summary>
    /// A blank or whitespace-only name shows a placeholder; stored Name is left untrimmed.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Unnamed price" : Name.Trim();
}
