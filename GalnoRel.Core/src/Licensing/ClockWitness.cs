/*
 * Keeps the latest UTC time seen on this machine in a small JSON file. The file is read once at
 * construction and rewritten only when Observe sees a later reading. Observe returns the larger of
 * the given time and the stored one, so a clock set back still yields the furthest-forward time.
 * One lock guards both the field and the write. A missing or unreadable file starts from
 * default(DateTime).
 */
using System.IO;
using System.Text.Json;

namespace GalnoRel.Core.Licensing;

/// <summary>
/// Machine-level memory of the furthest-forward time this machine has seen, so setting
/// the clock back can't move it backwards.
/// </summary>
public sealed class ClockWitness
{
    private readonly string? _path;
    private readonly object _gate = new();
    private DateTime _latestUtc;

    public ClockWitness(string? path = null)
    {
        _path = path;
        _latestUtc = Read();
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GalnoRel", "clock.json");

    public DateTime LatestUtc { get { lock (_gate) return _latestUtc; } }

    public DateTime Observe(DateTime clockUtc)
    {
        lock (_gate)
        {
            // An equal or earlier reading returns the stored time without writing. For example,
            // with 10:00 stored, a clock reading of 09:00 returns 10:00.
            if (clockUtc <= _latestUtc) return _latestUtc;
            _latestUtc = clockUtc;
            Write(clockUtc);
            return clockUtc;
        }
    }

    private DateTime Read()
    {
        var path = _path ?? DefaultPath;
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Record>(File.ReadAllText(path))?.LatestUtc ?? default
                : default;
        }
        catch (Exception) { return default; }
    }

    private void Write(DateTime latestUtc)
    {
        var path = _path ?? DefaultPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A failed write is swallowed, so the in-memory time still advances for this instance.
            File.WriteAllText(path, JsonSerializer.Serialize(new Record { LatestUtc = latestUtc }));
        }
        catch (Exception) { }
    }

    private sealed class Record { public DateTime LatestUtc { get; set; } }
}
