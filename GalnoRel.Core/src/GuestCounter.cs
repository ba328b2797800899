using System.Globalization;
using System.IO;
using System.Text.Json;

namespace GalnoRel.Core;

/// <summary>
/// Guests are numbered per day on the booth's own clock. The day starts at 04:00 rather than at midnight, because a
/// party does not end when the date changes, and a guest number that reset while guests were still in the booth would
/// hand two of them the same one.
/// </summary>
public sealed class GuestCounter
{
    /// <summary>When a day's count begins again. See the class note for why it is not midnight.</summary>
    public static readonly TimeSpan DayStartsAt = TimeSpan.FromHours(4);

    readonly string? _path;
    readonly Func<DateTime, DateTime> _dayOf;
    readonly object _lock = new();
    DateTime _day;
    int _count;
    const string DayFormat = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>Counts from where an earlier run of the booth left off today.</summary>
    public GuestCounter(string? path, Func<DateTime, DateTime>? dayOf = null)
    {
        _path = path;
        _dayOf = dayOf ?? DayOf;

        if (path == null || !File.Exists(path)) return;
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(path));
            // An unreadable day leaves _day at its default, so the first Next starts again at 1.
            if (saved != null && DateTime.TryParseExact(saved.Day, DayFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            {
                _day = day;
                // A negative saved count starts from zero.
                _count = Math.Max(0, saved.Count);
            }
        }
        catch (Exception)
        {
            // A damaged counter costs one guest their number, not the booth its start.
        }
    }

    /// <summary>The calendar day a moment falls on, once the day has started over.</summary>
    public static DateTime DayOf(DateTime local) => (local - DayStartsAt).Date;

    /// <summary>How many numbers have been used on the day <paramref name="now"/> falls on. Asking does not use one up.</summary>
    public int Peek(DateTime now)
    {
        // A different day reads as 0 without resetting anything; only Next moves the day on.
        lock (_lock) return _dayOf(now) == _day ? _count : 0;
    }

    /// <summary>Uses up the next number and remembers that it has been.</summary>
    public int Next(DateTime now)
    {
        lock (_lock)
        {
            // With the day starting at 04:00, 02:30 still counts toward the previous day, and
            // 04:00 begins the new one.
            var day = _dayOf(now);
            if (day != _day)
            {
                _day = day;
                _count = 0;
            }

            _count++;
            // Saved inside the lock, so the file is written in the order numbers are handed out
            // and never holds a lower count than one already given.
            Save();
            return _count;
        }
    }

    void Save()
    {
        if (_path == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Writing to the side and moving it over the old file, so a guest's number survives losing power while
            // it is being saved.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new Saved(_day.ToString(DayFormat, CultureInfo.InvariantCulture), _count)));
            // overwrite: true replaces the previous count in a single move.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception)
        {
            // The picture has been taken and taking pictures is what the booth is for.
        }
    }

    sealed record Saved(string Day, int Count);
}
