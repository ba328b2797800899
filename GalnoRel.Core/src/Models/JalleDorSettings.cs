namespace GalnoRel.Core.Models;

/// <summary>What the booth keeps for the JalleDor features besides session recording: whether the
/// monitor page may change prices and swap the strip, the backup camera, and the record of price
/// changes. Session recording has its own settings, and the control PIN is kept under Monitor.</summary>
public sealed class JalleDorSettings
{
    /// <summary>The record of price changes keeps the newest this many. Enough for any evening
    /// without letting the settings file grow without bound.</summary>
    public const int KeptChanges = 50;

    /// <summary>Whether the monitor page's Change price may set new prices: the booth applies a
    /// change between guests and saves it to the profile. Switched off, the booth refuses one sent
    /// from the page anyway.</summary>
    public bool RemotePrices { get; set; }

    /// <summary>Whether the monitor page's Swap strip may put a new overlay over a strip design,
    /// between guests; the design's own overlay is kept and can be put back. Switched off, the booth
    /// refuses one sent from the page anyway.</summary>
    public bool RemoteStrips { get; set; }

    /// <summary>The backup camera: a webcam that takes over when the photo camera stops answering
    /// and its reconnect fails, until the photo camera answers again. <see cref="BackupCameraEnabled"/>
    /// and <see cref="BackupCamera"/> are one unit (<see cref="HasBackupCamera"/> reads both).</summary>
    public bool BackupCameraEnabled { get; set; }

    /// <summary>
    /// May stay set while BackupCameraEnabled is off. Anything that uses the camera should read
    /// HasBackupCamera, which needs both.
    /// </summary>
    public ProviderConfig? BackupCamera { get; set; }

    /// <summary>Whether the backup camera is switched on and chosen.</summary>
    public bool HasBackupCamera => BackupCameraEnabled && BackupCamera is not null;

    /// <summary>The most recent price changes, newest last, up to <see cref="KeptChanges"/>: what
    /// was in a slot before, so a change sent from the monitor page or a paired phone can be traced or put back.</summary>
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

/// <summary>One price change sent from the monitor page or a paired phone: the slot, what it prices
/// and where, and its price before and after.</summary>
public sealed class PriceChangeRecord
{
    /// <summary>
    /// When the change was made. Only the name marks it as UTC; the Kind is not checked.
    /// </summary>
    public DateTime Utc { get; set; }
    /// <summary>The slot changed.</summary>
    public string Slot { get; set; } = "";
    /// <summary>Where the slot's price is set: its page or screen.</summary>
    public string Where { get; set; } = "";
    /// <summary>What the slot's price is for.</summary>
    public string What { get; set; } = "";
    /// <summary>
    /// The slot's price before the change; To is the price after it.
    /// </summary>
    public decimal From { get; set; }
    public decimal To { get; set; }
}
