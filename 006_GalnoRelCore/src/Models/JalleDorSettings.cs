namespace GalnoRel.Core.Models;

/// <summary>What the booth keeps of the SmilePanels remote connection: what is published, and the
/// connection itself. The phones, the login and the stand session are not here - they are secrets and
/// run state, kept by the host.</summary>
public sealed class JalleDorSettings
{
    /// <summary>The record kept for export: the newest this many changes. Enough for any evening
    /// without letting the settings file grow without bound.</summary>
    public const int KeptChanges = 50;

    /// <summary>Syncing the slot prices, over the install that connects the booth: the managed copy
    /// fills in each slot left on its subsidy price and reverts the ones set here. Switched off, the
    /// slots and strips in the box are the ones used.</summary>
    public bool RemotePrices { get; set; }

    /// <summary>Syncing the strip presets, over the connected install: the managed copy rewrites the
    /// chosen preset (every size and overlay during an update) from the venue's pick and blocks the
    /// built-in edits. Switched off, the box keeps its own strips.</summary>
    public bool RemoteStrips { get; set; }

    /// <summary>The attendant's camera: a second provider for an always-on attendant mode, live while
    /// open. <see cref="BackupCameraEnabled"/> and <see cref="BackupCamera"/> are one unit
    /// (<see cref="HasBackupCamera"/> reads both).</summary>
    public bool BackupCameraEnabled { get; set; }

    /// <summary>
    /// May stay set while BackupCameraEnabled is off. Anything that uses the camera should read
    /// HasBackupCamera, which needs both.
    /// </summary>
    public ProviderConfig? BackupCamera { get; set; }

    /// <summary>Whether the attendant's camera is ready to use.</summary>
    public bool HasBackupCamera => BackupCameraEnabled && BackupCamera is not null;

    /// <summary>The most recent price changes, newest last, up to <see cref="KeptChanges"/>: what
    /// was in a slot before, so a change made at market can be traced or put back.</summary>
    public List<PriceChangeRecord> PriceChanges { get; set; } = [];

    /// <summary>Adds changes to the record, keeping only the newest <see cref="KeptChanges"/>.</summary>
    public void Record(IEnumerable<PriceChangeRecord> changes)
    {
        PriceChanges.AddRange(changes);
        // Trim from the front, since the list runs newest last: with 48 kept and 5 added, the
        // first 3 go and 50 remain. A batch longer than KeptChanges keeps only its own last 50.
        if (PriceChanges.Count > KeptChanges)
            PriceChanges.RemoveRange(0, PriceChanges.Count - KeptChanges);
    }
}

/// <summary>One price change that was made: what the slot was and where it is now.</summary>
public sealed class PriceChangeRecord
{
    /// <summary>
    /// When the change was made. Only the name marks it as UTC; the Kind is not checked.
    /// </summary>
    public DateTime Utc { get; set; }
    /// <summary>The slot changed.</summary>
    public string Slot { get; set; } = "";
    /// <summary>Where it happened.</summary>
    public string Where { get; set; } = "";
    /// <summary>What was changed.</summary>
    public string What { get; set; } = "";
    /// <summary>
    /// The slot's price before the change; To is the price after it.
    /// </summary>
    public decimal From { get; set; }
    public decimal To { get; set; }
}
