using System.Globalization;
using System.IO;

namespace GalnoRel.App;

/// <summary>
/// Keeps a booth that restarts itself (a profile switch, a restart from the monitor page) from
/// doing so in a loop: at most <see cref="MaxRestarts"/> in <see cref="Span"/>. The times are
/// kept in a file, because each restart is a new process.
/// </summary>
public sealed class RestartLimit(string path)
{
    public const int MaxRestarts = 3;
    public static readonly TimeSpan Span = TimeSpan.FromMinutes(10);

    /// <summary>True, and the restart is counted, when one more is allowed at <paramref name="nowUtc"/>.</summary>
    public bool TryTake(DateTime nowUtc)
    {
        var recent = Read().Where(t => nowUtc - t < Span && t <= nowUtc).ToList();
        if (recent.Count >= MaxRestarts) return false;
        recent.Add(nowUtc);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, recent.Select(t => t.ToString("O", CultureInfo.InvariantCulture)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that can't be written only loses the count; the restart itself still helps.
        }
        return true;
    }

    private IEnumerable<DateTime> Read()
    {
        string[] lines;
        try { lines = File.Exists(path) ? File.ReadAllLines(path) : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { lines = []; }
        foreach (var line in lines)
            if (DateTime.TryParse(line, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time))
                yield return time.ToUniversalTime();
    }
}
