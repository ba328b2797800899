namespace GalnoRel.Core.Cloud;

/// <summary>
/// The booth's recent business log as the monitor shows it: alerts and notes, kept in memory,
/// the newest <see cref="Kept"/> of them. Safe to add to from any thread.
/// </summary>
public sealed class MonitorEvents
{
    /// <summary>How many notes are kept.</summary>
    public const int Kept = 20;

    private readonly List<BoothEventNote> _notes = new();

    /// <summary>Notes something that happened just now.</summary>
    public void Add(string kind, string text) => Add(kind, text, DateTime.UtcNow);

    /// <summary>Notes something that happened at the given time, in its place among the others; the
    /// oldest goes once there are more than <see cref="Kept"/>.</summary>
    public void Add(string kind, string text, DateTime utc)
    {
        lock (_notes)
        {
            int at = _notes.FindLastIndex(n => n.Utc <= utc) + 1;
            _notes.Insert(at, new BoothEventNote(utc, kind, text));
            if (_notes.Count > Kept) _notes.RemoveAt(0);
        }
    }

    /// <summary>A copy of the notes, newest first, for the booth's status.</summary>
    public IReadOnlyList<BoothEventNote> Recent
    {
        get { lock (_notes) return Enumerable.Reverse(_notes).ToList(); }
    }
}
