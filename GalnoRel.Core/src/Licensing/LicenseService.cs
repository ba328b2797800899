using System.Security.Cryptography;
using System.Text.Json;

namespace GalnoRel.Core.Licensing;

/// <summary>
/// Owns the installed activation, decides what this booth may do, and keeps that
/// answer fresh. Present for the whole run.
/// </summary>
/// <remarks>
/// Kept UI-free on purpose. The desktop calls in, asks State, and redraws; nothing
/// here knows about the UI, which keeps it testable and keeps the timed
/// check-in from fighting the UI thread.
///
/// Network failures never touch the cached, signed license: a token is only
/// replaced by one that verifies and judges as a license for this machine.
/// </remarks>
public sealed class LicenseService
{
    private readonly IMachineIdentityReader _identityReader;
    private readonly ILicenseServer _server;
    private readonly Func<DateTime> _clock;
    private readonly string? _tokenPath;
    private readonly string? _refreshStatePath;
    private readonly ClockWitness _witness;
    private readonly Func<bool>? _integrityCheck;

    private string? _fingerprint;
    private DateTime _lastCheckedUtc;
    private bool _refreshInFlight;

    /// <param name="identityReader">The real one in the desktop, a fake in tests.</param>
    /// <param name="server">Defaults to the production Worker.</param>
    /// <param name="clock">UTC now. Injectable so grace periods are testable without sleeping.</param>
    /// <param name="tokenPath">The signed activation file.</param>
    /// <param name="refreshStatePath">Tiny state file recording the last successful server check.</param>
    public LicenseService(
        IMachineIdentityReader identityReader,
        ILicenseServer? server = null,
        Func<DateTime>? clock = null,
        string? tokenPath = null,
        string? refreshStatePath = null,
        ClockWitness? witness = null,
        Func<bool>? integrityCheck = null)
    {
        _identityReader = identityReader ?? throw new ArgumentNullException(nameof(identityReader));
        _server = server ?? new LicenseClient();
        _clock = clock ?? (() => DateTime.UtcNow);
        _tokenPath = tokenPath;
        _refreshStatePath = refreshStatePath;
        _witness = witness ?? new ClockWitness();
        _integrityCheck = integrityCheck;
        _lastCheckedUtc = ReadLastChecked();
        // State is assigned here, before any caller can read it, which is why it is never null.
        State = Resolve();
    }

    /// <summary>Current verdict. Never null once constructed.</summary>
    public LicenseState State { get; private set; }

    /// <summary>The fingerprint this installation is judged against. Computed once.</summary>
    public string Fingerprint => _fingerprint ??= MachineFingerprint.Compute(ReadIdentity());

    /// <summary>UTC now as observed through the clock witness.</summary>
    public DateTime NowUtc => _witness.Observe(_clock());

    /// <summary>Fires after State is republished, on the thread that caused it;
    /// UI callers must marshal to the Dispatcher themselves.</summary>
    public event EventHandler<LicenseState>? StateChanged;

    /// <summary>
    /// Re-read the signed activation and republish State. Called after a check-in
    /// resolves so the UI can switch from the trial chrome to the licensed chrome.
    /// </summary>
    public LicenseState Refresh()
    {
        State = Resolve();
        // Fires on every call, even when the status did not change.
        StateChanged?.Invoke(this, State);
        return State;
    }

    /// <summary>
    /// Exchanges a license key for an installed activation.
    /// </summary>
    /// <remarks>
    /// The token is verified against the baked-in public key before it is written
    /// to disk. A token this build cannot read is not saved, so a botched paste
    /// or a key for a different product cannot replace a working license.
    /// </remarks>
    public async Task<(bool Ok, string Message)> ActivateAsync(string typedKey, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(typedKey);

        var result = await _server.ActivateAsync(typedKey.Trim(), Fingerprint, AppVersion, ct)
            .ConfigureAwait(false);
        // A success with no token counts as a refusal. If the server sent no message, the operator
        // sees the generic line.
        if (!result.Success || string.IsNullOrEmpty(result.Token))
            return (false, result.ErrorMessage ?? "That key was not accepted.");

        // The token is judged before anything is written. A token that does not verify, was issued
        // for another machine, or is a plugin license leaves the installed file untouched.
        var judged = JudgeForThisMachine(result.Token);
        if (judged is null)
            return (false,
                "The license server answered with a license this booth cannot use. Nothing was changed. Contact support.");

        // Save must come before Refresh, because Refresh re-reads the token from disk rather than
        // using the judged value.
        ActivationToken.Save(result.Token, _tokenPath);
        WriteLastChecked(NowUtc);
        Refresh();

        // A token that judges as Expired or Revoked was still saved above; only the message
        // differs.
        if (judged.Status is LicenseStatus.Licensed or LicenseStatus.Grace)
            return (true, "License activated. Watermarks are off from the next session.");

        return (false, "That key was recognized, but the license is not active: " + judged.Reason);
    }

    /// <summary>
    /// Frees this booth's seat and removes the local license file.
    /// </summary>
    public async Task<(bool Ok, string Message)> DeactivateAsync(CancellationToken ct = default)
    {
        var current = State.License;
        // The local file goes first, so the booth is back in trial even if the server call fails.
        ActivationToken.Delete(_tokenPath);

        if (current is null)
        {
            // Without a license there is no seat to free, so the server is not called.
            Refresh();
            return (true, "This booth is already in trial mode.");
        }

        // Free the seat server-side so the customer gets it back from another booth.
        var result = await _server.DeactivateAsync(current.LicenseId, current.InstanceId, ct)
            .ConfigureAwait(false);
        Refresh();

        // A failed server call still reports Ok, because the local removal already happened.
        return result.Success
            ? (true, "License removed and the seat freed. This booth is back in trial mode.")
            : (true, "License removed from this booth. The seat could not be freed on the "
                   + "server yet. Check the internet connection and try Deactivate again, or "
                   + "it frees itself the next time this key is activated elsewhere.");
    }

    /// <summary>
    /// Checks in with the server when a check-in is due for the installed license.
    /// Does nothing in trial mode or for a revoked license.
    /// </summary>
    public Task RefreshIfDueAsync(CancellationToken ct = default)
    {
        var current = State.License;
        // Expired and Grace licenses still check in, so a renewal on the server can bring the
        // booth back to Licensed.
        if (current is null || State.Status == LicenseStatus.Revoked) return Task.CompletedTask;

        if (!IsRefreshDue(current)) return Task.CompletedTask;
        return DoRefreshAsync(current, ct);
    }

    /// <summary>
    /// Checks in with the server now. Backs the "Check now" action.
    /// </summary>
    public async Task<string> RefreshNowAsync(CancellationToken ct = default)
    {
        var current = State.License;
        if (current is null) return "This booth is in trial mode, so there is nothing to check.";
        if (State.Status == LicenseStatus.Revoked) return "This license was revoked. Contact support if you believe that is wrong.";

        var before = State.Status;
        // False also covers a refresh that is already in flight, which is reported with the same
        // unreachable message.
        var ok = await DoRefreshAsync(current, ct).ConfigureAwait(false);
        if (!ok) return "Could not reach the license server. Check the internet connection and try again.";

        // DateTime.Now is local time, used only for the operator to read; it drives no decision.
        return State.Status == before
            ? $"Checked at {DateTime.Now:T}. No change."
            : $"Checked at {DateTime.Now:T}. {State.Headline}.";
    }

    private async Task<bool> DoRefreshAsync(ActivationPayload current, CancellationToken ct)
    {
        // Re-entrancy guard. Without it a slow network can stack three round trips.
        if (_refreshInFlight) return false;
        _refreshInFlight = true;
        try
        {
            var result = await _server.ValidateAsync(
                    current.LicenseId, current.InstanceId, Fingerprint, AppVersion, ct)
                .ConfigureAwait(false);

            // Every failure path returns before Save, so a server error or a bad token never
            // replaces the installed file.
            if (!result.Success || string.IsNullOrEmpty(result.Token))
                return false;

            var judged = JudgeForThisMachine(result.Token);
            if (judged is null)
                return false;

            // Keep the last good token untouched until there is a better one.
            ActivationToken.Save(result.Token, _tokenPath);
            // The check-in time advances only after a verified token. A failed check-in therefore
            // stays due, and the next call tries again.
            WriteLastChecked(NowUtc);
            Refresh();
            return true;
        }
        finally
        {
            _refreshInFlight = false;
        }
    }

    /// <summary>
    /// Perpetual keys and keys with a 30-day grace check in at most once a day.
    /// Any other key checks in only when no successful check-in has been recorded.
    /// </summary>
    private bool IsRefreshDue(ActivationPayload current)
    {
        // Example: a last check at 10:00 one day is due again at 10:00 the next. A key that was
        // never checked (MinValue) is always due.
        if (current.IsPerpetual || (current.GraceDays ?? 0) == 30)
            return NowUtc - _lastCheckedUtc >= TimeSpan.FromDays(1);

        // Activation records a check-in time. After that, such a key checks in again only if the
        // state file is lost or unreadable.
        return _lastCheckedUtc == DateTime.MinValue;
    }

    /// <summary>
    /// Verifies a token against the public key and judges it for this machine.
    /// Returns null when the token is unreadable, signed by the wrong key, or
    /// does not judge as a license for this machine.
    /// </summary>
    private LicenseState? JudgeForThisMachine(string raw)
    {
        using var publicKey = LicenseStore.CreatePublicKey();
        var verified = ActivationToken.Verify(raw, publicKey);
        if (verified?.Payload is null) return null;

        // The token is judged at the witnessed time, so an expired or revoked token still carries
        // a License and is accepted here.
        var state = LicenseGate.Evaluate(verified.Payload, Fingerprint, NowUtc);
        return state.License is null ? null : state; // a refusal that fell back to trial is no usable license
    }

    private LicenseState Resolve()
    {
        // Altered application files put the booth into trial regardless of the token.
        if (_integrityCheck?.Invoke() == true)
            return LicenseState.AsTrial("Application integrity check failed.");

        using var publicKey = LicenseStore.CreatePublicKey();
        return LicenseGate.Evaluate(
            ActivationToken.Verify(ActivationToken.ReadRaw(_tokenPath), publicKey)?.Payload,
            Fingerprint, NowUtc);
    }

    private MachineIdentity ReadIdentity()
    {
        // Any failure reading the identity yields the default identity. Fingerprint caches the
        // result, so a failed read is not retried during this run.
        try { return _identityReader.Read(); }
        catch (Exception) { return default; }
    }

    /// <summary>
    /// An assembly without a version sends an empty string.
    /// </summary>
    private static string AppVersion =>
        typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "";

    /// <summary>
    /// CommonApplicationData is machine-wide, so every user account on the booth shares one record.
    /// </summary>
    private static string DefaultRefreshStatePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "GalnoRel", "license-refresh.json");

    private DateTime ReadLastChecked()
    {
        var path = _refreshStatePath ?? DefaultRefreshStatePath;
        try
        {
            // A missing, unreadable or malformed file reads as never checked. For perpetual and
            // 30-day-grace keys that makes a check-in due at once.
            if (!File.Exists(path)) return DateTime.MinValue;
            var record = JsonSerializer.Deserialize<RefreshRecord>(File.ReadAllText(path));
            return record?.LastCheckedUtc ?? DateTime.MinValue;
        }
        catch (Exception) { return DateTime.MinValue; }
    }

    private void WriteLastChecked(DateTime nowUtc)
    {
        // The time is set in memory before the write, so a failed write still spaces check-ins for
        // this run. The next start reads the older value from disk.
        _lastCheckedUtc = nowUtc;
        var path = _refreshStatePath ?? DefaultRefreshStatePath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path,
                JsonSerializer.Serialize(new RefreshRecord { LastCheckedUtc = nowUtc }));
        }
        catch (Exception) { /* best effort; the signed license itself is unaffected */ }
    }

    private sealed class RefreshRecord
    {
        public DateTime LastCheckedUtc { get; set; }
    }
}
