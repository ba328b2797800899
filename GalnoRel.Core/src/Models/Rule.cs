using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

// A control can carry a rule: the condition under which it appears, or under which it can be
// chosen. A subject or operator the booth does not recognise reads as Unsupported rather than
// failing the load.

public sealed class CheckSubjectConverter : TolerantEnumConverter<CheckSubject>
{
    /// <summary>
    /// An unrecognised subject loads as Unsupported instead of failing the whole profile.
    /// </summary>
    public CheckSubjectConverter() : base(CheckSubject.Unsupported) { }
}

public sealed class CheckOpConverter : TolerantEnumConverter<CheckOp>
{
    public CheckOpConverter() : base(CheckOp.Unsupported) { }
}

public sealed class RuleMatchConverter : TolerantEnumConverter<RuleMatch>
{
    /// <summary>
    /// Unlike subject and op, an unrecognised match mode falls back to All.
    /// </summary>
    public RuleMatchConverter() : base(RuleMatch.All) { }
}

public sealed class RuleCheck
{
    private string _value = "";

    [JsonConverter(typeof(CheckSubjectConverter))] public CheckSubject Subject { get; set; }
    [JsonConverter(typeof(CheckOpConverter))] public CheckOp Op { get; set; }
    /// <summary>
    /// A null from JSON becomes "", so Value is never null.
    /// </summary>
    public string Value { get => _value; set => _value = value ?? ""; }
    /// <summary>
    /// Left out of the written JSON when null, as is Name.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Value2 { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Name { get; set; }

    public RuleCheck Clone() => new() { Subject = Subject, Op = Op, Value = Value, Value2 = Value2, Name = Name };
}

public sealed class Rule
{
    private List<RuleCheck> _checks = [];

    [JsonConverter(typeof(RuleMatchConverter))] public RuleMatch Match { get; set; }
    /// <summary>
    /// A null list becomes empty, so Checks is never null and a rule loaded without checks has
    /// none.
    /// </summary>
    public List<RuleCheck> Checks { get => _checks; set => _checks = value ?? []; }

    /// <summary>
    /// The checks are cloned one by one, so editing the copy leaves the original's checks alone.
    /// </summary>
    public Rule Clone() => new()
    {
        Match = Match,
        Checks = Checks.Select(c => c.Clone()).ToList(),
    };

    public static Rule Of(CheckSubject subject, CheckOp op, string value, string? name = null)
        => new() { Checks = { new RuleCheck { Subject = subject, Op = op, Value = value, Name = name } } };
}

/// <summary>Everything a rule may check, gathered where the session is: a snapshot, so
/// what is shown is what the rule saw when it gave its answer.</summary>
public sealed record RuleFacts
{
    public int PhotoNumber { get; init; }
    public int PhotosTaken { get; init; }
    public SessionKind Kind { get; init; }
    /// <summary>"none" for a strip without a look of its own.</summary>
    public string? FilterId { get; init; }
    /// <summary>The AI look applied to the strip, if any.</summary>
    public string? AiLookId { get; init; }
    /// <summary>The strip design the session makes.</summary>
    public string? StripDesignId { get; init; }
    public int? PickedNumber { get; init; }
    /// <summary>The answer a guest has given to a question at this point, if they have.</summary>
    public Func<string, string?> ValueOf { get; init; } = _ => null;
    public bool Paid { get; init; }
    public decimal? AmountAsked { get; init; }
    /// <summary>
    /// The defaults for Mode, InternetUp and PrinterReady are what a rule sees when those facts are
    /// not filled in.
    /// </summary>
    public BoothMode Mode { get; set; } = BoothMode.PrintAndDigital;
    public DateTime Now { get; set; }
    public string? EventName { get; set; }
    public bool InternetUp { get; set; } = true;
    /// <summary>Where recording stands right now.</summary>
    public RecordingState Recording { get; set; } = RecordingState.None;
    /// <summary>How many times a slot has already been retaken.</summary>
    public int RetakesUsed { get; set; }
    /// <summary>How many prints a session has already gone through.</summary>
    public int PrintsThisSession { get; set; }
    /// <summary>The guest's number for the ticket; null when no number is in play.</summary>
    public int? GuestNumberToday { get; set; }
    /// <summary>Paper remaining on the printer the session goes through, when the printer can say;
    /// null when it is not measured.</summary>
    public Func<decimal?> PaperLeft { get; set; } = () => null;
    /// <summary>Whether the printer the session goes through can print right now.</summary>
    public bool PrinterReady { get; set; } = true;
}
