using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// One step a button, key, form or screen runs. Which of the fields below count depends on
/// <see cref="Type"/>; the rest stay at their defaults and are ignored.
/// </summary>
public sealed class BoothAction
{
    public ActionType Type { get; set; }

    /// <summary>
    /// What the step acts on: a screen id, a filter, design or look id, a delivery channel, a
    /// sound file, the photos to retake, or the name a value is saved under.
    /// </summary>
    public string? Target { get; set; }

    /// <summary>The value the step sets, such as the number of prints or a saved value.</summary>
    public string? Value { get; set; }

    /// <summary>A rule that must pass for the step, or for an If or OtherwiseIf branch, to run.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Rule? When { get; set; }

    /// <summary>The number an AskForNumber step asks the guest for.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NumberPrompt? Number { get; set; }

    /// <summary>How a payment step works its price out from a saved value. Null for a fixed amount.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PriceRule? Price { get; set; }

    /// <summary>The custom price a payment step charges, by id.</summary>
    public string? PriceId { get; set; }

    /// <summary>The amount a payment step asks for. Null to take it from the price settings.</summary>
    public decimal? Amount { get; set; }

    /// <summary>Whether the print amount counts prints or sheets.</summary>
    public PrintCountUnit PrintUnit { get; set; }

    /// <summary>What a delivery step sends.</summary>
    [JsonConverter(typeof(DeliveryContentConverter))]
    public DeliveryContent Send { get; set; }

    /// <summary>The screen where a payment step lets the guest type a discount code.</summary>
    public string? DiscountScreen { get; set; }

    /// <summary>How long a RecordAudio step records. 0 records until a StopAudioRecording step.</summary>
    public int Seconds { get; set; }

    /// <summary>How long a Wait step waits.</summary>
    public int WaitMs { get; set; } = 1000;

    /// <summary>Whether a PlaySound step plays its sound over and over until stopped.</summary>
    public bool Loop { get; set; }

    /// <summary>Whether the step runs again for each photo of the session.</summary>
    public bool EachPhoto { get; set; }

    /// <summary>Whether a retake comes back to the screen it was started from.</summary>
    public bool ReturnHere { get; set; }

    /// <summary>How many times a session may run this step. Null or 0 for no limit.</summary>
    public int? MaxUsesPerSession { get; set; }

    /// <summary>
    /// A copy whose rule, number and price are copies too, so editing one step leaves the other
    /// alone.
    /// </summary>
    public BoothAction Clone() => new()
    {
        Type = Type,
        Target = Target,
        Value = Value,
        When = When?.Clone(),
        Number = Number?.Clone(),
        Price = Price?.Clone(),
        PriceId = PriceId,
        Amount = Amount,
        PrintUnit = PrintUnit,
        Send = Send,
        DiscountScreen = DiscountScreen,
        Seconds = Seconds,
        WaitMs = WaitMs,
        Loop = Loop,
        EachPhoto = EachPhoto,
        ReturnHere = ReturnHere,
        MaxUsesPerSession = MaxUsesPerSession,
    };
}
