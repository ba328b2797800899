using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>The printers this booth knows. A physical booth usually has
/// one, but an events setup keeps a quiet office printer for docket reprints alongside
/// the one printing photographs, and a big booth can run a second roll printer.</summary>
public sealed class PrinterSet
{
    /// <summary>The id the <see cref="PrinterConfig"/> flattening writes for its single
    /// printer. It is also the fallback identity, so a capture recorded on an install from
    /// the one-printer booth still resolves after the profile gains a roster.</summary>
    public const string DefaultId = "default";

    /// <summary>
    /// Order matters: Default and Active take the first matching printer, and Repair keeps the
    /// first of two duplicate ids and renames the later ones.
    /// </summary>
    public List<BoothPrinter> Printers { get; set; } = [];

    /// <summary>Which printer prints when nothing decided otherwise. Repaired in
    /// <see cref="Repair"/> if it names a printer that is gone.</summary>
    public string DefaultPrinterId { get; set; } = "";

    /// <summary>When the booth swaps printers, which and when.</summary>
    public PrinterSwap Swap { get; set; } = new();

    /// <summary>
    /// The named default wins even when it is switched off. Only when it names nothing is the first
    /// enabled printer taken, then the first of any. With an empty roster this yields null, and the
    /// ! only silences the nullable warning, so callers below test with ?.
    /// </summary>
    [JsonIgnore]
    public BoothPrinter Default
        => Find(DefaultPrinterId) ?? Printers.FirstOrDefault(p => p.Enabled) ?? Printers.FirstOrDefault()!;

    /// <summary>Switched-on printers, for the capture screen to offer.</summary>
    [JsonIgnore]
    public IReadOnlyList<BoothPrinter> Active => Printers.Where(p => p.Enabled).ToList();

    /// <summary>Whether there is a choice to show at all.</summary>
    [JsonIgnore]
    public bool HasChoice => Printers.Count(p => p.Enabled) > 1;

    /// <summary>Exact id match, enabled or not. Null for an unknown id.</summary>
    public BoothPrinter? Find(string? id)
        => string.IsNullOrWhiteSpace(id)
            ? null
            : Printers.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The printer that should actually print for <paramref name="id"/>. A dangling
    /// id, or one switched off since the guest chose it, falls back to the booth default,
    /// which is the decision every caller used to make separately.</summary>
    public BoothPrinter Resolve(string? id)
        => Find(id) is { Enabled: true } p ? p : Default;

    /// <summary>The friendly name recorded against a capture, so the docket panel can show
    /// which printer produced it. Empty when nothing resolves at all.</summary>
    public string NameFor(string? id) => Resolve(id)?.PrinterName ?? "";

    /// <summary>The printer Windows names for <paramref name="id"/>, or null when that
    /// printer is unconfigured and the system default should be used. Null is a valid
    /// answer, not a miss, which is why this is not just <c>NameFor</c>.</summary>
    public string? WindowsNameFor(string? id)
    {
        // Resolve yields null only when there are no printers at all, and that case lands on null
        // here too, meaning the system default.
        var p = Resolve(id);
        return string.IsNullOrWhiteSpace(p?.PrinterName) ? null : p.PrinterName;
    }

    /// <summary>Whether <paramref name="id"/> names a printer that is no longer in the
    /// roster, which lets the panel say so rather than showing a guest a name that
    /// failed them once already.</summary>
    public bool IsDangling(string? id)
        => !string.IsNullOrWhiteSpace(id) && Find(id) is null;

    /// <summary>An id derived from <paramref name="wanted"/> that no printer already has.
    /// Stable once chosen, since changing it would break every photo already recorded
    /// against it, so the label is only used when it is free.</summary>
    public string NextId(string? wanted)
    {
        // The label goes through ProfileLimits.SlugId. A label that slugs to nothing falls back to
        // "printer" on the next line.
        var seed = ProfileLimits.SlugId(string.IsNullOrWhiteSpace(wanted) ? "printer" : wanted!);
        if (seed.Length == 0) seed = "printer";
        if (Find(seed) is null) return seed;

        // This always ends because the roster is finite, so at most Printers.Count + 1 numbered
        // candidates are tried. With seed and seed-2 taken, the answer is seed-3.
        for (int n = 2; ; n++)
        {
            var candidate = $"{seed}-{n}";
            if (Find(candidate) is null) return candidate;
        }
    }

    /// <summary>Gives anything without an id one, and makes the default point at a printer
    /// that exists.</summary>
    public void Repair()
    {
        // Ids are filled before duplicates are checked, and both happen before the default is
        // checked, since each step reads the ids the previous one settled.
        foreach (var p in Printers)
        {
            // No Enabled switch applies here: a disabled printer is still one the guest
            // can name, so it keeps its slot and its id.
            if (string.IsNullOrWhiteSpace(p.Id))
                p.Id = NextId(p.Label.Length > 0 ? p.Label : p.PrinterName);
        }

        // Two printers answering to one id is a mistake a hand-edited file can make, and
        // left alone it means one of them can never be chosen.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Printers)
        {
            // The first holder of an id keeps it. A later one gets a fresh NextId, which is
            // checked against the whole roster, so it cannot collide with a printer further down.
            if (!taken.Add(p.Id)) p.Id = NextId(p.Id);
            taken.Add(p.Id);
        }

        // Default falls to the first enabled printer, or to the first at all, and ?? "" covers an
        // empty roster.
        if (Find(DefaultPrinterId) is null)
            DefaultPrinterId = Default?.Id ?? "";
    }

    /// <summary>The printer the swap sends capture to, or <paramref name="printerId"/> when
    /// the swap is off, already there, or pointed at a printer that is gone.
    ///
    /// <paramref name="paperIn"/> reports the roll loaded in a printer of a given name.
    /// It is a delegate rather than <c>BoothState</c> because this model sits in Core,
    /// below the service that knows what the rolls hold.</summary>
    public string? SwapFor(string? printerId, Func<string, MediaRoll?> paperIn)
    {
        var sw = Swap;
        if (sw is null || !sw.Enabled) return printerId;

        // Which is resolved rather than read: a stale id falls back to the default, and the
        // swap is keyed on specific printers rather than on "the default".
        var from = Resolve(printerId);
        // Find, not Resolve, for the target, so a stale ToPrinterId stops the swap rather than
        // redirecting to the default. The PrinterName test below catches two roster entries for
        // one Windows printer, which share a roll.
        var to = Find(sw.ToPrinterId);

        // Pointed at something that does not count. Every case here falls back to the
        // printer the guest chose, so a half-finished swap degrades to what used to
        // happen before swapping existed rather than to no printing at all.
        if (from is null || to is null || !to.Enabled
            || !string.Equals(from.Id, sw.FromPrinterId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(to.Id, from.Id, StringComparison.OrdinalIgnoreCase)
            || string.Equals(to.PrinterName, from.PrinterName, StringComparison.OrdinalIgnoreCase))
        {
            return printerId;
        }

        // A roll that is not configured answers null and the swap stays out of the way,
        // leaving the guest's printer in charge exactly as before the swap existed.
        var fromPaper = paperIn(from.PrinterName);
        // Past this, the test below swaps at or under the percentage. Remaining 70 of RollSize 700
        // at AtPercent 10 gives 7000 > 7000, which is false, so the swap goes ahead. Remaining 71
        // stays put.
        if (fromPaper is null || !fromPaper.IsConfigured) return printerId;

        // Only once the watched roll is at or below the threshold percentage. Remaining is
        // widened before multiplying so a large count cannot overflow.
        if (fromPaper.Remaining * 100L > (long)sw.AtPercent * fromPaper.RollSize) return printerId;

        // Nor to a printer whose own roll is already empty, since that only moves the problem.
        var toPaper = paperIn(to.PrinterName);
        // A missing or unconfigured roll on the target does not block the swap. Only a configured
        // roll known to hold zero does.
        if (toPaper is not null && toPaper.IsConfigured && toPaper.Remaining == 0) return printerId;

        // This returns the target's id, while every refusal above returns printerId exactly as
        // passed, stale or not.
        return to.Id;
    }

    /// <summary>
    /// Deep copy: printers and the swap are cloned, so editing the copy leaves this set untouched.
    /// A null Swap becomes a fresh, disabled one.
    /// </summary>
    public PrinterSet Clone() => new()
    {
        Printers = Printers.Select(p => p.Clone()).ToList(),
        DefaultPrinterId = DefaultPrinterId,
        Swap = Swap?.Clone() ?? new PrinterSwap(),
    };
}

/// <summary>Changing over to a second printer once paper runs low, so the booth keeps
/// printing rather than stopping and starting again over the paper change.</summary>
public sealed class PrinterSwap
{
    /// <summary>Off by default. Most booths have one printer, and even an events setup
    /// only swaps when somebody decides it should.</summary>
    public bool Enabled { get; set; }

    /// <summary>The printer whose paper is watched.</summary>
    public string FromPrinterId { get; set; } = "";

    /// <summary>Switch once this percentage of that roll's paper or less is left.</summary>
    public int AtPercent { get; set; } = 10;

    /// <summary>The printer that takes over.</summary>
    public string ToPrinterId { get; set; } = "";

    public PrinterSwap Clone() => new()
    {
        Enabled = Enabled,
        FromPrinterId = FromPrinterId,
        AtPercent = AtPercent,
        ToPrinterId = ToPrinterId,
    };
}
