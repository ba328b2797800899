using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Cloud;

/// <summary>One phone paired with the booth.</summary>
public sealed class PairedPhone
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>The phone's public key.</summary>
    public string PublicKey { get; set; } = "";
    public DateTime PairedUtc { get; set; }

    /// <summary>Where booth status gets pushed to, one entry per install of the app on this phone.</summary>
    public List<PushTarget>? PushTargets { get; set; }

    /// <summary>The single target used when <see cref="PushTargets"/> is empty, kept for settings
    /// files written before the list.</summary>
    public string? PushToken { get; set; }

    /// <summary>Kept for the same reason.</summary>
    public bool PushSandbox { get; set; }

    /// <summary>What this phone is pushed. Null is the default groups.</summary>
    public List<string>? Alerts { get; set; }

    /// <summary>What this phone may do over the wire, from <see cref="PhonePerms.All"/>. Null is
    /// treated as all of them.</summary>
    public List<string>? Perms { get; set; }

    /// <summary>The view key this phone's page is shown under.</summary>
    public string? ViewKey { get; set; }

    /// <summary>Who granted this phone.</summary>
    public string? GrantedBy { get; set; }

    /// <summary>This phone's own secret, when it has one.</summary>
    public string? SealKey { get; set; }

    /// <summary>Whether this phone is pushed the given group: it has a target to push to, wants the
    /// group, may have alerts, and when the group moves money may also see the sales.</summary>
    public bool Hears(string group)
        => Targets.Count > 0 && Wants(group) && May(PhonePerms.Alerts)
           && (!PhoneLink.MoneyGroups.Contains(group) || May(PhonePerms.Sales));

    /// <summary>Whether this phone wants the given group pushed, falling back to the default groups.</summary>
    public bool Wants(string group)
    {
        // An empty list is not the same as null: it wants no groups at all, while null falls back
        // to the defaults.
        IEnumerable<string> wanted = Alerts is null ? PhoneLink.DefaultAlerts : Alerts;
        return wanted.Contains(group, StringComparer.Ordinal);
    }

    /// <summary>Whether this phone may perform the named permission.</summary>
    public bool May(string perm) => Perms is null || Perms.Contains(perm);

    /// <summary>How many loads this phone is given for free each month. Null is none.</summary>
    public int? FreePerMonth { get; set; }

    /// <summary>Extra free loads given for fixed periods, beside <see cref="FreePerMonth"/>.</summary>
    public List<FreePromo>? FreePromos { get; set; }

    /// <summary>Record of the free loads used so far. Null until one is saved.</summary>
    public List<string>? FreeUsed { get; set; }

    /// <summary>Where status gets pushed to: <see cref="PushTargets"/> when it holds any, else the
    /// single <see cref="PushToken"/> when there is one, else nothing.</summary>
    [JsonIgnore]
    public IReadOnlyList<PushTarget> Targets
        => PushTargets is { Count: > 0 } targets ? targets
           : PushToken is null ? [] : [new(PushToken, PushSandbox)];
}

/// <summary>What the phone link needs to know about this one booth.</summary>
public sealed class PhoneLinkSettings
{
    /// <summary>The key derived from the password typed on the phone's connect screen.</summary>
    public string PasswordKey { get; set; } = "";

    /// <summary>This booth's identity on the link. Empty on a booth that has none set.</summary>
    public string PairId { get; set; } = "";

    public string Topic { get; set; } = "";
    public string Server { get; set; } = "";

    /// <summary>Base64 key for commands from the phone. Empty when none is set.</summary>
    public string CommandKey { get; set; } = "";

    /// <summary>The monitor key this device serves; empty serves every one.</summary>
    public string MonitorKey { get; set; } = "";

    /// <summary>
    /// Save writes this list in full, so a phone removed from it in memory is gone from the file on
    /// the next save.
    /// </summary>
    public List<PairedPhone> Phones { get; set; } = new();

    /// <summary>View keys a phone's grant was taken away from.</summary>
    public List<string> DroppedViews { get; set; } = new();

    /// <summary>Whether this device serves the given monitor key — an empty key serves every one of them.</summary>
    public bool Serves(string monitorKey) => MonitorKey.Length == 0 || MonitorKey == monitorKey;

    /// <summary>
    /// This decodes again on every read, and throws FormatException when CommandKey is set but is
    /// not valid Base64.
    /// </summary>
    [JsonIgnore] public byte[]? CommandKeyBytes => CommandKey.Length > 0 ? Convert.FromBase64String(CommandKey) : null;

    /// <summary>The id that names the booth: <see cref="PairId"/>, or the given booth id when none
    /// is set, in lower case.</summary>
    public string PairIdOr(string boothId) => (PairId.Length > 0 ? PairId : boothId).ToLowerInvariant();

    /// <summary>Whether a password has been set.</summary>
    [JsonIgnore] public bool HasPassword => PasswordKey.Length > 0;

    /// <summary>
    /// The link only runs when there is at least one phone and both Topic and Server are set.
    /// </summary>
    [JsonIgnore] public bool On => Phones.Count > 0 && Topic.Length > 0 && Server.Length > 0;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "phone-app.json");

    /// <summary>
    /// Unlike TryLoad, this gives empty settings when the file cannot be read. It suits reading
    /// only; writes go through Update.
    /// </summary>
    public static PhoneLinkSettings Load(string? path = null) => TryLoad(path) ?? new();

    /// <summary>Null if the settings file exists but cannot be read yet, rather than an empty set of settings.</summary>
    public static PhoneLinkSettings? TryLoad(string? path = null)
    {
        path ??= DefaultPath;
        // A missing file and a file holding a JSON null both give defaults. Only IO and access
        // errors give null.
        try { return !File.Exists(path) ? new() : JsonSerializer.Deserialize<PhoneLinkSettings>(File.ReadAllText(path)) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        catch (JsonException) { return new(); }
    }

    /// <summary>Applies a change to the settings that are on disk now, under one lock, so writers
    /// do not lose each other's changes.</summary>
    /// <exception cref="IOException">the file was not readable first: writing over it would have
    /// saved defaults in its place.</exception>
    public static PhoneLinkSettings Update(Action<PhoneLinkSettings> change, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(change);
        // The Local\ prefix makes this one lock shared by every process in the current session.
        using var guard = new Mutex(false, @"Local\GalnoRel-phone-app");
        // This starts as true because an AbandonedMutexException still hands the mutex to this
        // thread, and it must then be released.
        var held = true;
        // After five seconds the change goes ahead without the lock. held is then false, so the
        // mutex, which this thread does not own, is not released.
        try { held = guard.WaitOne(TimeSpan.FromSeconds(5)); }
        catch (AbandonedMutexException) { /* the last holder died without releasing it: the lock is ours now */ }
        try
        {
            // Throwing here keeps an unreadable file from being overwritten with defaults.
            var current = TryLoad(path) ?? throw new IOException("The phone app settings could not be read.");
            change(current);
            current.Save(path);
            return current;
        }
        finally { if (held) guard.ReleaseMutex(); }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is written to a side file first, then moved over the real one in one step. A
        // write that fails partway leaves the old settings whole, and readers never see half a
        // file.
        var tmp = path + ".new";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>What a phone may be allowed to do over the wire.</summary>
public static class PhonePerms
{
    public const string Sales = "sales";
    public const string Photos = "photos";
    public const string Money = "money";
    public const string Paper = "paper";
    public const string Run = "run";
    public const string Strips = "strips";
    public const string Alerts = "alerts";
    public const string Free = "free";
    public const string Guests = "guests";
    public const string Export = "export";
    public const string Statement = "statement";
    public const string Breakdown = "breakdown";

    /// <summary>
    /// A phone with null Perms may do everything in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Sales, Photos, Money, Paper, Run, Strips, Alerts, Free, Guests, Export, Statement, Breakdown };
}
