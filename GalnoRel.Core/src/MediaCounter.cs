using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core;

/// <summary>
/// How many prints are left on ONE printer's roll, judged from how many were made on it since
/// its roll was last changed.
/// </summary>
/// <remarks>
/// A roll isn't a printer: printers are loaded and roll-swapped independently, so one shared pool
/// can be reported empty while another printer runs on, which is worse than a vague warning – a
/// display nobody believes gets ignored once it's right, which is exactly when it matters.
/// </remarks>
public sealed class MediaRoll
{
    /// <summary>The Windows print queue this roll is in – the key <see cref="MediaCounter.For"/> matches on. Empty when it couldn't be resolved.</summary>
    public string PrinterName { get; set; } = "";
    /// <summary>
    /// Zero means no size is known. Reload stores negative sizes as zero.
    /// </summary>
    public int RollSize { get; set; }
    public int Used { get; set; }
    public DateTime LoadedUtc { get; set; }

    /// <summary>Whether a roll size is known: with no media size there is nothing to count against.</summary>
    [JsonIgnore]
    public bool IsConfigured => RollSize > 0;

    /// <summary>Prints left – the roll minus what has been printed.</summary>
    [JsonIgnore]
    public int Remaining => IsConfigured ? Math.Max(0, RollSize - Used) : 0;

    /// <summary>Fraction of the roll spent, 0–1. <c>0</c> when no roll size is set, rather than inventing one.</summary>
    [JsonIgnore]
    public double FractionUsed => IsConfigured ? Math.Clamp((double)Used / RollSize, 0, 1) : 0;

    /// <summary>Records <paramref name="sheets"/> prints from a decision that has been made.</summary>
    public void RecordPrinted(int sheets)
    {
        // Zero or negative counts are ignored, so Used never goes down here.
        if (sheets <= 0) return;
        // Used may pass RollSize. For a roll of 400 with 410 used, Remaining reads 0 and
        // FractionUsed reads 1.
        Used += sheets;
    }

    /// <summary>Starts the count again for a freshly loaded roll on this printer.</summary>
    public void Reload(int rollSize)
    {
        RollSize = Math.Max(0, rollSize);
        Used = 0;
        // Describe shows this as month and day only.
        LoadedUtc = DateTime.UtcNow;
    }

    /// <summary>Operator-facing account – always from this printer's own roll.</summary>
    public string Describe() =>
        IsConfigured
            ? $"about {Remaining} of {RollSize} prints left (estimated, {Used} used since {LoadedUtc:MMM d})"
            : "unknown. No media size has been set for this printer";
}

/// <summary>
/// Prints left on the rolls the booth is watching, one <see cref="MediaRoll"/> per printer, with
/// the default printer's roll mirrored onto the flat fields old settings files carried.
/// </summary>
/// <remarks>
/// <para>
/// A <b>count, not a measurement</b>: "prints left" is prints made since the roll was last
/// changed. The operator corrects it when they change the roll; losing it to a restart must not
/// silently restart the count at a full roll, hence the file.
/// </para>
/// <para>
/// One shared count cannot stand in for several rolls, so ask for the printer you are about to
/// answer to.
/// </para>
/// </remarks>
public sealed class MediaCounter
{
    /// <summary>The default printer's roll, mirrored onto the fields an older <c>media.json</c> expects – see <see cref="MirrorDefault"/>.</summary>
    public string PrinterName { get; set; } = "";
    public int RollSize { get; set; }
    public int Used { get; set; }
    public DateTime LoadedUtc { get; set; }

    /// <summary>Every roll the booth has loaded or counted against, one per printer. Empty on a booth that has never printed.</summary>
    public List<MediaRoll> Rolls { get; set; } = new();

    /// <summary>This printer's roll – the roll the booth tracks that copies will be printed on.</summary>
    public MediaRoll For(string printerName)
    {
        // A null name maps to "", the same key as a printer that couldn't be resolved.
        var wanted = printerName ?? "";
        // Names match case-insensitively, and the first match wins.
        var found = Rolls.FirstOrDefault(r => string.Equals(r.PrinterName, wanted, StringComparison.OrdinalIgnoreCase));
        if (found is not null) return found;

        // The new roll has RollSize 0 and reads as not configured. It sits in Rolls, so the next
        // Save writes it out.
        found = new MediaRoll { PrinterName = wanted };
        Rolls.Add(found);
        return found;
    }

    /// <summary>This printer's roll AS THE BOOTH HAS IT, or <c>null</c> if it has never loaded one – for reading without minting a roll the user never loaded.</summary>
    public MediaRoll? Peek(string printerName)
    {
        var wanted = printerName ?? "";
        return Rolls.FirstOrDefault(r => string.Equals(r.PrinterName, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Copies the default printer's roll onto the flat fields an older <c>media.json</c> expects, so a downgrade still reads something sensible.</summary>
    public void MirrorDefault(string? defaultPrinterName)
    {
        // Peek maps a null name to "", so passing null here is harmless.
        var roll = Peek(defaultPrinterName!);

        PrinterName = defaultPrinterName ?? "";
        // With no roll for the default printer, the flat fields are zeroed, so an older reader
        // sees an unconfigured roll.
        RollSize = roll?.RollSize ?? 0;
        Used = roll?.Used ?? 0;
        LoadedUtc = roll?.LoadedUtc ?? default;
    }

    private void MigrateLegacy()
    {
        // Migration runs only when there are no per-printer rolls and the flat fields hold a real
        // size. After the next save Rolls is non-empty, so it never runs twice.
        if (Rolls.Count > 0 || RollSize <= 0) return;

        // A settings file written by an older booth: one count in the flat fields with no
        // printer to attribute it to. Adopt it as that printer's roll rather than losing it –
        // for the DEFAULT printer, which is the roll the old booth printed on, and the only
        // one it ever printed on.
        Rolls.Add(new MediaRoll
        {
            PrinterName = PrinterName ?? "",
            RollSize = RollSize,
            Used = Used,
            LoadedUtc = LoadedUtc,
        });
    }

    private static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoRel", "media.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public static MediaCounter Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new MediaCounter();

            // A file holding the JSON literal null yields a fresh counter.
            var loaded = JsonSerializer.Deserialize<MediaCounter>(File.ReadAllText(SettingsPath), JsonOptions)
                         ?? new MediaCounter();
            // This must run before anything calls For, because a roll minted there would make
            // Rolls non-empty and skip the legacy count.
            loaded.MigrateLegacy();
            return loaded;
        }
        catch (Exception) { return new MediaCounter(); }
    }

    public void Save()
    {
        var path = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>
    /// Persists the count without letting a failure take down the run.
    /// </summary>
    /// <remarks>
    /// The count is an estimate kept for the <i>next</i> session: losing it to a full disk or a
    /// sick <c>%LOCALAPPDATA%</c> must not abort a session that is already printed and about to be
    /// handed back – better a number one session out of date than a customer left without print
    /// or video. <b>Only</b> a storage failure is caught, so a logic bug is still loud.
    /// </remarks>
    public void SaveQuietly()
    {
        try
        {
            Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
