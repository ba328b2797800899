using GalnoRel.Core.Abstractions;

namespace GalnoRel.Core;

/// <summary>
/// Two cameras handed to the booth as one. The main one carries it; when that one is gone the backup opens in its place.
/// </summary>
public sealed class FailoverCameraProvider : ICameraProvider, ICameraControls, IDisposable
{
    readonly ICameraProvider _primary;
    readonly ICameraProvider _backup;
    readonly SemaphoreSlim _switchGate = new(1, 1);
    readonly Action<string>? _log;
    readonly TimeSpan _retryPrimaryEvery;

    /// <summary>
    /// This is volatile because it is read outside the switch gate, by the frame handlers and by
    /// every public member.
    /// </summary>
    volatile bool _onBackup;
    /// <summary>
    /// Decides whether the backup is connected for the first time or reconnected. It is set only
    /// after opening succeeds.
    /// </summary>
    bool _backupOpened;
    /// <summary>
    /// Kept here so that a camera taking over is given the same settings; see Switch.
    /// </summary>
    bool _liveViewWanted = true;
    int _recordingFps;
    DateTime _primaryTriedUtc = DateTime.MinValue;

    public FailoverCameraProvider(
        ICameraProvider primary, ICameraProvider backup, Action<string>? log = null, TimeSpan? retryPrimaryEvery = null)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _backup = backup ?? throw new ArgumentNullException(nameof(backup));
        _log = log;
        _retryPrimaryEvery = retryPrimaryEvery ?? TimeSpan.FromMinutes(2);

        // Both cameras stay subscribed. Each handler passes frames on only while its camera is the
        // active one, so a camera still streaming after a switch is never shown.
        _primary.LiveFrameAvailable += (_, jpeg) => { if (!_onBackup) LiveFrameAvailable?.Invoke(this, jpeg); };
        _backup.LiveFrameAvailable += (_, jpeg) => { if (_onBackup) LiveFrameAvailable?.Invoke(this, jpeg); };
    }

    public event EventHandler<byte[]>? LiveFrameAvailable;

    /// <summary>The main camera's controls; while the backup is carrying the booth there are none.</summary>
    public IReadOnlyList<CameraControl> AvailableControls()
    {
        return !_onBackup && _primary is ICameraControls controls ? controls.AvailableControls() : [];
    }

    public CameraControlReading? Read(string id)
    {
        return !_onBackup && _primary is ICameraControls controls ? controls.Read(id) : null;
    }

    public bool Write(string id, CameraControlReading reading)
    {
        // False while on the backup, or when the main camera has no controls.
        return (!_onBackup && _primary is ICameraControls controls) && controls.Write(id, reading);
    }

    /// <summary>Raised when taking pictures moves to, or comes back from, the backup. The argument says whether it is now on the backup.</summary>
    public event EventHandler<bool>? Switched;

    /// <summary>True while the backup camera is the one handling taking pictures.</summary>
    public bool OnBackup => _onBackup;

    /// <summary>Why the main camera was given up: what stopped it from opening, or left it unable to take a picture.</summary>
    public string? Reason { get; private set; }

    ICameraProvider Active => _onBackup ? _backup : _primary;

    public bool FramesAreMirrorable => Active.FramesAreMirrorable;

    /// <summary>See <see cref="ICameraProvider.LiveViewWanted"/>. Applies to the camera that is open now, and every one opened later.</summary>
    public bool LiveViewWanted
    {
        get => _liveViewWanted;
        set
        {
            _liveViewWanted = value;
            Active.LiveViewWanted = value;
        }
    }

    /// <summary>See <see cref="ICameraProvider.RecordingFps"/>. Applies to the camera that is open now, and every one opened later.</summary>
    public int RecordingFps
    {
        get => _recordingFps;
        set
        {
            _recordingFps = value;
            Active.RecordingFps = value;
        }
    }

    public void WarmUpLiveView() => Active.WarmUpLiveView();

    /// <remarks>
    /// Only the main camera is opened up front. The backup is opened when it is switched to and not before.
    /// </remarks>
    public Task ConnectAsync(CancellationToken ct = default) => _primary.ConnectAsync(ct);

    public async Task<byte[]> CaptureAsync(CancellationToken ct = default)
    {
        if (_onBackup) return await _backup.CaptureAsync(ct).ConfigureAwait(false);

        try
        {
            return await _primary.CaptureAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelling a shot never counts as the camera failing.
            throw;
        }
        catch (Exception)
        {
            // A shot that failed for a reason that has nothing to do with the camera must not switch it.
            var readiness = await SafeReadinessAsync(_primary, ct).ConfigureAwait(false);
            if (readiness.IsReady) throw;

            // Reconnects the main camera or opens the backup. If neither opens, this throws with
            // both reasons.
            await ReconnectAsync(ct).ConfigureAwait(false);
            // The main camera reconnected, so the shot's own failure is reported instead of a
            // second shot being taken.
            if (!_onBackup) throw;

            return await _backup.CaptureAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asking is also what brings the main camera back: while the backup is carrying the booth, the main camera is tried
    /// again at most once every <c>retryPrimaryEvery</c>.
    /// </summary>
    public async Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
    {
        if (!_onBackup)
        {
            return await _primary.CheckReadinessAsync(ct).ConfigureAwait(false);
        }

        // Switch also resets this time, so the first retry comes a full interval after going to
        // the backup.
        if (DateTime.UtcNow - _primaryTriedUtc >= _retryPrimaryEvery) await TryPrimaryAgainAsync(ct).ConfigureAwait(false);
        // If the retry brought the main camera back, it has already passed a readiness check
        // inside the retry.
        return _onBackup ? await _backup.CheckReadinessAsync(ct).ConfigureAwait(false) : DeviceReadiness.Ready;
    }

    /// <summary>Reconnects whichever camera is carrying the booth, falling back to the backup when the main one will not open.</summary>
    public async Task ReconnectAsync(CancellationToken ct = default)
    {
        // Serialises switches with TryPrimaryAgainAsync, which skips instead of waiting while this
        // gate is held.
        await _switchGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_onBackup)
            {
                // A backup that still works is left alone; only when it has gone too is the main camera tried before
                // the backup is reconnected.
                if ((await SafeReadinessAsync(_backup, ct).ConfigureAwait(false)).IsReady) return;

                try
                {
                    await _primary.ReconnectAsync(ct).ConfigureAwait(false);
                    if ((await _primary.CheckReadinessAsync(ct).ConfigureAwait(false)).IsReady)
                    {
                        Switch(toBackup: false, reason: null);
                        return;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { }

                // Nothing that failed may leave the booth with nothing to take pictures with.
                await _backup.ReconnectAsync(ct).ConfigureAwait(false);
                return;
            }

            try
            {
                // Success here keeps the main camera without a readiness check, unlike the path
                // that returns from the backup.
                await _primary.ReconnectAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception primaryFailed)
            {
                try
                {
                    await OpenBackupAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception backupFailed)
                {
                    // Both reasons are said.
                    throw new InvalidOperationException(primaryFailed.Message + "; the backup camera did not open either: " + backupFailed.Message, primaryFailed);
                }

                // The switch happens only once the backup has opened, so OnBackup is never true
                // with an unopened backup.
                Switch(toBackup: true, reason: primaryFailed.Message);
            }
        }
        finally
        {
            _switchGate.Release();
        }
    }

    async Task OpenBackupAsync(CancellationToken ct)
    {
        if (_backupOpened) await _backup.ReconnectAsync(ct).ConfigureAwait(false);
        else await _backup.ConnectAsync(ct).ConfigureAwait(false);
        // Set only after success, so a first connect that failed is tried as a connect again next
        // time.
        _backupOpened = true;
    }

    /// <summary>
    /// Tries the main camera again without waiting: when a switch or another attempt is already under way, this one is skipped.
    /// </summary>
    async Task TryPrimaryAgainAsync(CancellationToken ct)
    {
        if (!await _switchGate.WaitAsync(0, ct).ConfigureAwait(false)) return;

        try
        {
            // Stamped before trying, so a failed or slow attempt still waits out the interval
            // before the next one.
            _primaryTriedUtc = DateTime.UtcNow;
            try
            {
                await _primary.ReconnectAsync(ct).ConfigureAwait(false);
                if ((await _primary.CheckReadinessAsync(ct).ConfigureAwait(false)).IsReady) Switch(toBackup: false, reason: null);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log?.Invoke("The main camera is still away: " + ex.Message);
            }
        }
        finally
        {
            _switchGate.Release();
        }
    }

    void Switch(bool toBackup, string? reason)
    {
        // Set first, so Active, the frame handlers and the controls all point at the new camera
        // before its settings are applied.
        _onBackup = toBackup;
        Reason = reason;
        _primaryTriedUtc = DateTime.UtcNow;

        if (toBackup)
        {
            // The camera being given up is told to stop too, otherwise two cameras are keeping up a stream between them and only one is being looked at.
            _primary.LiveViewWanted = false;
            _primary.RecordingFps = 0;
        }
        else
        {
            _backup.LiveViewWanted = false;
            _backup.RecordingFps = 0;
        }

        Active.LiveViewWanted = _liveViewWanted;
        Active.RecordingFps = _recordingFps;
        _log?.Invoke(toBackup ? "Switched to the backup camera: " + reason : "The main camera is back");
        Switched?.Invoke(this, toBackup);
    }

    static async Task<DeviceReadiness> SafeReadinessAsync(ICameraProvider camera, CancellationToken ct)
    {
        try
        {
            return await camera.CheckReadinessAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A camera that cannot be asked is one the booth will find out about the usual way.
            return DeviceReadiness.NotReady(ex.Message);
        }
    }

    /// <summary>
    /// This class owns both cameras: disposing it disposes them.
    /// </summary>
    public void Dispose()
    {
        (_primary as IDisposable)?.Dispose();
        (_backup as IDisposable)?.Dispose();
        _switchGate.Dispose();
    }
}
