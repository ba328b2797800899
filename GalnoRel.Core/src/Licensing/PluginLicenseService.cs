using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoRel.Core.Licensing;

// One plugin, one license.
//
// A list rather than a replacement: activating one plugin never deactivates another.
// Changed is raised when the resolved standing of the stored licenses moved.
//
// Tokens are stored raw, in a second file the product store never reads, written
// with the same temp-and-move as that one.
public sealed class PluginLicenseService
{
    private readonly ILicenseServer _server;
    private readonly Func<string> _fingerprint;
    private readonly Func<DateTime> _clock;
    private readonly Func<RSA> _publicKey;
    private readonly string _storePath;

    // The refresh re-checks every plugin license regardless, which is what a returned
    // seat and a disabled plugin need: both are invisible until something asks.
    private DateTime _lastRefreshUtc;

    // Two racing refreshes would rewrite the same file between them. Compare-and-exchange
    // rather than a task property, because a reentrant timer tick cannot wait for the
    // check it was meant to skip.
    private int _refreshInFlight;

    private readonly object _gate = new();

    public PluginLicenseService(
        Func<string> fingerprint,
        ILicenseServer? server = null,
        Func<DateTime>? clock = null,
        Func<RSA>? publicKey = null,
        string? storePath = null)
    {
        _fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        _server = server ?? new LicenseClient();
        _clock = clock ?? (() => DateTime.UtcNow);
        _publicKey = publicKey ?? (() => LicenseStore.CreatePublicKey());
        _storePath = storePath ?? DefaultStorePath;

        Licenses = Resolve();
        // Seeded from the store file's time rather than MinValue, so a restart does not
        // count as "never checked".
        _lastRefreshUtc = File.Exists(_storePath) ? File.GetLastWriteTimeUtc(_storePath) : DateTime.MinValue;
    }

    public static string DefaultStorePath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GalnoRel", "plugins.json");

    public IReadOnlyList<PluginLicense> Licenses { get; private set; }

    public event EventHandler? Changed;

    public bool IsUnlocked(string pluginId) =>
        Licenses.Any(l => l.Unlocks && string.Equals(l.Plugin.Id, pluginId, StringComparison.OrdinalIgnoreCase));

    // Returns the outcome as text rather than throwing: the UI shows it and the
    // operator retypes without losing the page. Same convention as Deactivate.
    public async Task<(bool Success, string Message)> ActivateAsync(
        string typedKey, CancellationToken ct = default)
    {
        // A null key throws here; an empty or blank one still goes to the server and comes back as
        // a message.
        ArgumentNullException.ThrowIfNull(typedKey);

        // The seat is taken on the server before this machine ever sees a token;
        // Judge then decides whether that token unlocks anything here.
        var result = await _server.ActivatePluginAsync(typedKey.Trim(), _fingerprint(), AppVersion, ct)
            .ConfigureAwait(false);

        if (!result.Success || string.IsNullOrEmpty(result.Token))
            return (false, result.ErrorMessage ?? "That key was not accepted.");

        // Null when the signature fails, the plugin is not in PluginCatalog, or the token names
        // another machine.
        var judged = Judge(result.Token);
        if (judged is null)
            return (false, "The license server answered with a plugin this booth cannot use. Nothing was changed. Contact support.");

        var existing = Licenses.FirstOrDefault(
            l => string.Equals(l.Plugin.Id, judged.Plugin.Id, StringComparison.OrdinalIgnoreCase));

        // Storing a key that does not unlock anything over one that does would replace
        // a working license with a dead one: leave the stored license where it was.
        if (!judged.Unlocks && existing is not null && existing.Unlocks)
            return (false, $"That key was recognized, but its plugin license is not active: {judged.Reason} " +
                           $"{existing.Plugin.Name} stays unlocked on the key it already has.");

        // Any verified token for this plugin is dropped before the new one is appended, so
        // activation leaves at most one verified token per plugin. Tokens that no longer verify
        // never match SamePlugin and stay in the file.
        Store(raw => raw.Where(t => !SamePlugin(t, judged.Plugin.Id)).Append(result.Token));

        // Replacing one key with another for the same plugin frees the superseded
        // license's seat on the server. Only when the license changed: the same
        // license activated again here must not be deactivated.
        if (existing is not null && existing.Payload.LicenseId != judged.Payload.LicenseId)
            await _server.DeactivateAsync(existing.Payload.LicenseId, existing.Payload.InstanceId, ct)
                .ConfigureAwait(false);

        // A key that verifies but does not unlock is still stored when nothing unlocking was there
        // before; only the reply reports failure.
        return judged.Unlocks
            ? (true, $"{judged.Plugin.Name} is unlocked on this booth.")
            : (false, "That key was recognized, but the plugin license is not active: " + judged.Reason);
    }

    public async Task<(bool Success, string Message)> DeactivateAsync(
        string pluginId, CancellationToken ct = default)
    {
        // A null or unknown id matches nothing and reports success.
        var license = Licenses.FirstOrDefault(
            l => string.Equals(l.Plugin.Id, pluginId, StringComparison.OrdinalIgnoreCase));

        if (license is null)
            return (true, "That plugin is not on this booth.");

        // The license id and instance id come from the stored payload, so freeing the
        // seat does not need the typed key.
        Store(raw => raw.Where(t => !SamePlugin(t, pluginId)));

        // Called after the local removal, so a failure or cancellation here never puts the license
        // back.
        var result = await _server.DeactivateAsync(
                license.Payload.LicenseId, license.Payload.InstanceId, ct)
            .ConfigureAwait(false);

        // The local removal has already happened, so both outcomes report success;
        // only the wording says whether the server freed the seat.
        return result.Success
            ? (true, $"{license.Plugin.Name} was removed and its seat freed. " +
                     "Its key can be activated on another booth.")
            : (true, $"{license.Plugin.Name} was removed from this booth. Its seat could " +
                     "not be freed on the server yet. Check the internet connection, or it " +
                     "frees itself the next time the key is activated elsewhere.");
    }

    public async Task RefreshIfDueAsync(CancellationToken ct = default)
    {
        // A refresh already running is left to finish: this one is skipped, not queued.
        if (Interlocked.CompareExchange(ref _refreshInFlight, 1, 0) != 0)
            return;

        try
        {

        var now = _clock();
        // Due one full day after the last check: checked 08:00, a call at 07:59 next day is
        // skipped, one at 08:00 runs. With no licenses the time is not advanced.
        if (now - _lastRefreshUtc < TimeSpan.FromDays(1) || Licenses.Count == 0)
            return;

        // Set before the loop, so a refresh that throws partway is not retried until the next day.
        _lastRefreshUtc = now;

        // Store replaces Licenses during the loop; iterating a copy keeps this pass on the
        // licenses it started with.
        foreach (var license in Licenses.ToList())
        {
            var result = await _server.ValidateAsync(
                    license.Payload.LicenseId, license.Payload.InstanceId, _fingerprint(), AppVersion, ct)
                .ConfigureAwait(false);

            // The server says this seat is gone, so the local license goes too.
            if (result.SeatFreed)
            {
                // Removed by instance id, not plugin id, so another token for the same plugin is
                // left alone.
                Store(raw => raw.Where(t => !SameInstance(t, license.Payload.InstanceId)));
                continue;
            }

            // A failed or empty answer changes nothing: the stored token stands until
            // the next refresh.
            if (!result.Success || string.IsNullOrEmpty(result.Token))
                continue;

            // Only a token that verifies against this machine and names the same
            // shipped plugin replaces the stored one; anything else resolves to null
            // and is not written.
            if (Judge(result.Token) is { } extended
                && string.Equals(extended.Plugin.Id, license.Plugin.Id, StringComparison.OrdinalIgnoreCase))
            {
                Store(raw => raw.Where(t => !SameInstance(t, license.Payload.InstanceId)).Append(result.Token));
            }
        }

        }
        // This task is fire-and-forget: an exception with nothing awaiting it must not
        // surface. The stored tokens stand until the next refresh.
        catch (Exception)
        {
        }
        finally
        {
            // In finally, so a thrown or cancelled refresh still releases the flag for the next
            // one.
            Interlocked.Exchange(ref _refreshInFlight, 0);
        }
    }

    // For changes made elsewhere to the store: re-reads it and always raises Changed.
    public void Reload()
    {
        Licenses = Resolve();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // A token that verifies is accepted, and the license's own answer is kept rather
    // than discarded, so a genuine key that is not active is still stored with its
    // reason.
    //
    // Two checks refuse: the plugin must be one this build ships, and the machine
    // fingerprint must match, because a token moved to another PC must not carry the
    // unlock.
    private PluginLicense? Judge(string raw)
    {
        // A fresh key per call, disposed here; the factory must hand out a new instance every
        // time.
        using var key = _publicKey();
        var token = ActivationToken.VerifyPlugin(raw, key);
        if (token is null) return null;

        var plugin = PluginCatalog.Find(token.Payload.Plugin);
        if (plugin is null) return null;

        var payload = token.Payload;

        // A token transferred to another machine does not unlock here.
        if (!MachineFingerprint.Matches(payload.MachineFingerprint, _fingerprint()))
            return null;

        // The payload decision is LicenseGate.Evaluate, the same one the product store
        // uses, fed with the fields it reads from a product payload.
        var state = LicenseGate.Evaluate(
            new ActivationPayload
            {
                LicenseId = payload.LicenseId,
                ExpiresUtc = payload.ExpiresUtc,
                GraceDays = payload.GraceDays,
                Status = payload.Status,
                RevokedReason = payload.RevokedReason,
                MachineFingerprint = payload.MachineFingerprint,
            },
            _fingerprint(), _clock());

        // Status and reason are kept even when the license does not unlock, so the reason can be
        // shown.
        return new PluginLicense(plugin, payload, state.Status, state.Reason);
    }

    /// <summary>
    /// A token that does not verify never counts as the same plugin, so filters built on this keep
    /// it.
    /// </summary>
    private bool SamePlugin(string raw, string pluginId)
    {
        using var key = _publicKey();
        var token = ActivationToken.VerifyPlugin(raw, key);
        return token is not null && string.Equals(token.Payload.Plugin, pluginId, StringComparison.OrdinalIgnoreCase);
    }

    private bool SameInstance(string raw, string instanceId)
    {
        using var key = _publicKey();
        var token = ActivationToken.VerifyPlugin(raw, key);
        // Instance ids compare ordinally and case-sensitively, unlike plugin ids.
        return token is not null && token.Payload.InstanceId == instanceId;
    }

    // What is compared to decide whether Changed is raised after a store: plugin,
    // status, license, instance and expiry of every resolved license.
    private static string Standing(IEnumerable<PluginLicense> licenses) =>
        string.Join(";", licenses.Select(
            l => $"{l.Plugin.Id}|{l.Status}|{l.Payload.LicenseId}|{l.Payload.InstanceId}|{l.Payload.ExpiresUtc:O}"));

    // One license per plugin, the stronger one standing: a license that unlocks wins,
    // then the most recently issued one.
    private IReadOnlyList<PluginLicense> Resolve() =>
        ReadRaw()
            .Select(Judge)
            .OfType<PluginLicense>()
            .GroupBy(l => l.Plugin.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g
                .OrderByDescending(l => l.Unlocks)
                .ThenByDescending(l => l.Payload.IssuedUtc)
                .First())
            .OrderBy(l => l.Plugin.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    // Temp-and-move, so a crash never leaves a half-written store. Changed is raised
    // outside the lock, and only when the standing moved.
    private void Store(Func<IEnumerable<string>, IEnumerable<string>> change)
    {
        bool changed;
        lock (_gate)
        {
            // Distinct drops exact duplicates, such as the same token returned by a second
            // activation.
            var tokens = change(ReadRaw()).Distinct().ToList();

            Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
            // The temp file sits next to the store, so the move stays on one volume.
            var temp = _storePath + ".new";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(JsonSerializer.Serialize(tokens));
                writer.Flush();
                // Flushed to disk before the move, so the renamed file never points at unwritten
                // data.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, _storePath, overwrite: true);

            // Compared inside the lock, so a concurrent store cannot slip between the before and
            // after snapshots.
            var before = Standing(Licenses);
            Licenses = Resolve();
            changed = before != Standing(Licenses);
        }

        // Handlers run without holding _gate, so a slow handler does not hold up stores on other
        // threads.
        if (changed)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private List<string> ReadRaw()
    {
        try
        {
            if (!File.Exists(_storePath)) return [];
            var tokens = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_storePath));
            // A file holding JSON null, or blank entries, reads as fewer tokens rather than
            // failing.
            return tokens?.Where(t => !string.IsNullOrWhiteSpace(t)).ToList() ?? [];
        }
        catch (Exception)
        {
            // An unreadable store is treated as no plugins: nothing in it could have
            // been verified, so nothing is withheld that was ever granted.
            return [];
        }
    }

    /// <summary>
    /// Empty when the assembly has no version; the server receives it as is.
    /// </summary>
    private static string AppVersion =>
        typeof(PluginLicenseService).Assembly.GetName().Version?.ToString() ?? "";
}
