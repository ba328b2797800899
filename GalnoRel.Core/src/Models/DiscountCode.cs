using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// A code a buyer types for a percentage or a fixed amount off a price.
/// </summary>
public sealed class DiscountCode
{
    /// <summary>The code a buyer types.</summary>
    public string Code { get; set; } = "";

    /// <summary>Take this percentage off the price.</summary>
    public int Percent { get; set; }

    /// <summary>Or take this many dollars off the price. Only one of the two is used.</summary>
    public decimal Amount { get; set; }

    /// <summary>Whether the code can be used - kept, not deleted, while switched off.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The last day the code works, if it is dated.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateOnly? EndsOn { get; set; }

    /// <summary>The code works for this many days after the first time it is used, if it lasts a while.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LastsDays { get; set; }

    /// <summary>How many times the code may be redeemed altogether, if it is limited.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxUses { get; set; }

    /// <summary>The price a buyer pays - never below nothing.</summary>
    public decimal Apply(decimal price)
    {
        // Percent wins whenever it is positive, and Amount is then ignored. Percent is capped at
        // 100. The result is rounded to cents, halves away from zero: 15% off 19.99 is 16.9915,
        // which gives 16.99.
        if (Percent > 0)
        {
            return Math.Max(0m, Math.Round(price * (100 - Math.Min(Percent, 100)) / 100m, 2, MidpointRounding.AwayFromZero));
        }
        // Amount is not rounded, and the floor is zero: $25 off $20 gives 0.
        return Math.Max(0m, price - Amount);
    }

    /// <summary>
    /// The same rule as Apply: a positive Percent hides Amount.
    /// </summary>
    public string Describe() => Percent > 0 ? $"{Percent}% off" : $"${SessionValueNumbers.Money(Amount)} off";

    /// <summary>How long the code lasts - the sentence a buyer sees next to it.</summary>
    public string DescribeLimits()
    {
        // Each limit is left out when unset. The date uses the invariant culture, so it reads the
        // same on any PC. LastsDays 1 and MaxUses 3 give "for 1 day from its first use, 3 uses",
        // and no limits give "".
        var parts = new[]
        {
            EndsOn is { } ends ? "until " + ends.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null,
            LastsDays is { } days ? $"for {days} day{(days == 1 ? "" : "s")} from its first use" : null,
            MaxUses is { } uses ? $"{uses} use{(uses == 1 ? "" : "s")}" : null,
        };
        return string.Join(", ", parts.Where(s => s is not null));
    }

    /// <summary>
    /// Every property is a string or a value type, so the copy can be edited without touching this
    /// code.
    /// </summary>
    public DiscountCode Clone() => new()
    {
        Code = Code, Percent = Percent, Amount = Amount, Enabled = Enabled,
        EndsOn = EndsOn, LastsDays = LastsDays, MaxUses = MaxUses,
    };
}

/// <summary>
/// How much of a discount code a booking has used.
///
/// Only for the terms that can be checked here - how many times the code has been
/// used, and how long after its first use.
/// </summary>
public sealed record DiscountUse(int Used, DateTime? FirstUsedUtc)
{
    /// <summary>An outcome used before anything has been tracked - nothing yet used, nothing timed.</summary>
    public static readonly DiscountUse None = new(0, null);
}
