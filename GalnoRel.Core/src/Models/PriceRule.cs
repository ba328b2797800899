using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>What one of a design's values costs, by which of its options is
/// picked.</summary>
public sealed class PriceRule
{
    /// <summary>The name of the value this rule prices.</summary>
    public string ValueName { get; set; } = "";
    /// <summary>How the rule works.</summary>
    [JsonConverter(typeof(PriceModeConverter))]
    public PriceMode Mode { get; set; }
    public decimal UnitPrice { get; set; }
    public List<PriceRow> Rows { get; set; } = [];

    /// <summary>
    /// Each row is cloned, so editing a copy's rows leaves this rule's rows untouched. PriceRow
    /// holds only a string and a decimal, so its Clone is a full copy.
    /// </summary>
    public PriceRule Clone() => new()
    {
        ValueName = ValueName,
        Mode = Mode,
        UnitPrice = UnitPrice,
        Rows = [.. Rows.Select(r => r.Clone())],
    };
}

/// <summary>One option of a value and what it costs.</summary>
public sealed class PriceRow
{
    public string Value { get; set; } = "";
    public decimal Price { get; set; }

    public PriceRow Clone() => new() { Value = Value, Price = Price };
}
