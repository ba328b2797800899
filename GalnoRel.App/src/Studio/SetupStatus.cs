namespace GalnoRel.App.Studio;

/// <summary>Tone of a status indicator.</summary>
internal enum StatusKind
{
    /// <summary>
    /// Values run 0 to 5 in declaration order; reordering members renumbers them.
    /// </summary>
    Ok,
    Attention,  // needs a look
    Problem,    // something is wrong
    Test,
    Off,        // disabled / not applicable
    Pending
}

/// <summary>The mode a connection indicator is in.</summary>
public enum ConnectionState
{
    Connected,
    Disconnected,
    NotInUse,
    Simulated,
    Degraded
}
