namespace GalnoRel.Core;

/// <summary>
/// Whether the camera is <i>holding</i> its live view open, kept apart from whether any particular
/// screen <i>wants</i> it open.
/// </summary>
/// <remarks>
/// <para>
/// "Is the camera holding a view" cannot answer "does the booth still want one", so a release is
/// not immediate: once nothing wants the camera it stays lit for <see cref="KeepFor"/> and is only
/// then turned off.
/// </para>
/// <para>
/// This class owns the two lifetimes and their reconciling rule in one place, where they can be
/// tested – <see cref="Wanted"/> (on/off) and <see cref="IsOn"/> (what the camera is holding).
/// </para>
/// </remarks>
public sealed class LiveViewSwitch : IDisposable
{
    private readonly Action<bool> _apply;
    private readonly ITimer _timer;
    private readonly object _lock = new();
    // The camera is lit while the booth is running, so that's what the class starts from:
    // nobody has asked for it off yet, and `Wanted = true` from here is usually an edge
    // that never fires — which would leave the camera dark under a booth that expects it
    // lit (its window would read ON while the hardware is off), until something else
    // happened to make a transition.
    private bool _wanted = true;
    private bool _on = true; // …and it has been lit.

    public LiveViewSwitch(Action<bool> apply, TimeSpan? keepFor = null, TimeProvider? time = null)
    {
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        KeepFor = keepFor ?? DefaultKeepFor;
        // The timer starts disarmed, and with an infinite period it fires at most once per arming.
        // Only releasing the camera or WarmUp arms it.
        _timer = (time ?? TimeProvider.System).CreateTimer(_ => Expire(), null,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// How long an off-the-dial camera is held ready before it's released. A minute is long
    /// enough to cover changing clothes, choosing a filter and resetting a prop between one
    /// session and the next standing directly in front, and short enough not to leave a lens
    /// spinning for the rest of the night.
    /// </summary>
    public static readonly TimeSpan DefaultKeepFor = TimeSpan.FromSeconds(60);

    /// <summary>How long an off-the-dial camera is kept ready before it's released.</summary>
    public TimeSpan KeepFor { get; }

    /// <summary>Whether the camera is currently held – the fact the screen's button reports. Reading this does not touch the timer.</summary>
    public bool IsOn { get { lock (_lock) return _on; } }

    /// <summary>Whether anything wants the camera right now; while it does, nothing will turn it off.</summary>
    /// <remarks>
    /// Setting it to the same value changes nothing — including restarting the cool-down — so a
    /// caller can re-state it on every event it handles and never pay for a transition it didn't
    /// ask for. In particular, re-protecting an <i>off-the-dial</i> camera must not renew the
    /// minute it was given to breathe in.
    /// </remarks>
    public bool Wanted
    {
        get { lock (_lock) return _wanted; }
        set
        {
            lock (_lock)
            {
                // Re-stating the current value returns here, so a cool-down already running keeps
                // its original deadline.
                if (_wanted == value) return;
                _wanted = value;
                if (value)
                {
                    // Something came back to the camera: undo any pending release and light it.
                    _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    TurnOn();
                }
                else if (_on)
                {
                    // Let go, but give the camera the cool-down rather than ending now.
                    _timer.Change(KeepFor, Timeout.InfiniteTimeSpan);
                }
            }
        }
    }

    /// <summary>
    /// Light the camera now and keep it ready for <see cref="KeepFor"/> – opening an editing
    /// session that will very probably start shooting.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Without this the operator waits out the camera's own first frame as well. A warm-up for a
    /// session that never shoots is no different from any other off-the-dial cool-down – which is
    /// why it always <i>arms</i> the timer.
    /// </para>
    /// <para>A no-op while something already wants the camera.</para>
    /// </remarks>
    public void WarmUp()
    {
        lock (_lock)
        {
            // When nothing wants the camera, WarmUp re-arms the full KeepFor even if a cool-down
            // is already running. With 60 s, a warm-up 40 s into a release moves the release to
            // 100 s.
            if (_wanted) return;
            TurnOn();
            _timer.Change(KeepFor, Timeout.InfiniteTimeSpan);
        }
    }

    private void TurnOn()
    {
        // Callers hold _lock. _apply runs only on a real off-to-on transition, never twice for the
        // same state.
        if (_on) return;
        _on = true;
        _apply(true);
    }

    private void Expire()
    {
        lock (_lock)
        {
            // Somebody may have come back between the timer being due and the callback running.
            if (_wanted || !_on) return;

            // _apply runs while _lock is held, so switching the camera off is serialised with
            // Wanted and WarmUp.
            _on = false;
            _apply(false);
        }
    }

    /// <summary>Stop the timer so no pending release fires after the owner is done with it.</summary>
    public void Dispose() => _timer.Dispose();
}
