using System.Text.Json;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>A session already saved for a profile, as found in that profile's folder of the capture archive.
/// Immutable, cheap to enumerate, and keyed by its session code.</summary>
public sealed record ArchivedSession(
    string Code,
    DateTime WhenUtc,
    string Directory,
    string? StripPath,
    IReadOnlyList<string> PhotoPaths)
{
    /// <summary>The session's looping GIF (<see cref="SessionArchive.AnimationFileName"/>), or <see langword="null"/> when
    /// none was written.</summary>
    public string? AnimationPath { get; init; }

    /// <summary>The session's MP4 clip (<see cref="SessionArchive.VideoFileName"/>), or <see langword="null"/> when none
    /// was written.</summary>
    public string? VideoPath { get; init; }

    /// <summary>True when this archived session has an MP4 clip.</summary>
    public bool IsVideo => VideoPath is not null;

    /// <summary>
    /// Null when no transcript file exists or it couldn't be read as a string-to-string map.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Answers { get; init; }

    /// <summary>This session's AI-enhanced photos: each is a sibling <c>&lt;name&gt;.ai&lt;ext&gt;</c> of one of
    /// <see cref="PhotoPaths"/>, so a reprint can prefer them per slot. Empty otherwise.</summary>
    public IReadOnlyList<string> AiPhotoPaths { get; init; } = [];

    /// <summary>The session has at least one AI-enhanced photo.</summary>
    public bool HasAi => AiPhotoPaths.Count > 0;

    /// <summary>The booth's MP4 recording (<see cref="SessionArchive.RecordingFileName"/>), or <see langword="null"/> when
    /// none was written.</summary>
    public string? RecordingPath { get; init; }

    /// <summary>The booth's audio capture (<see cref="SessionArchive.AudioFileName"/>), or <see langword="null"/> when
    /// none was written.</summary>
    public string? AudioPath { get; init; }

    /// <summary><see langword="true"/> when the session has a recording and the recording-sent marker sits beside it.</summary>
    public bool RecordingSent { get; init; }
}

/// <summary>Reads the profile-scoped capture archive that reprints and customer history work from, and exports its answers.</summary>
/// <remarks>The directory listing of a profile root is cached briefly (see <see cref="ScanFreshness"/>) so back-to-back calls
/// don't rewalk the disk; <see cref="Invalidate"/> drops it. <see cref="Find"/> first probes the subdirectory named by the
/// code before falling back to a full scan.</remarks>
public static class SessionArchive
{
    /// <summary>The printed booth photo in a session's directory — excluded from the photo list.</summary>
    public const string StripFileName = "session.jpg";

    /// <summary>The looping animation of a session — not a JPEG, so it stays out of
    /// <see cref="ArchivedSession.PhotoPaths"/>; <see cref="ArchivedSession.AnimationPath"/> carries it.</summary>
    public const string AnimationFileName = "session.gif";

    /// <summary>The Q&amp;A transcript written beside the strip.</summary>
    public const string AnswersFileName = "answers.json";

    /// <summary>The session's MP4 clip. Stays out of the photo list.</summary>
    public const string VideoFileName = "session.mp4";

    /// <summary>The MP4 while it is still being encoded. Stays out of the photo list.</summary>
    public const string VideoInProgressFileName = "session.mp4.partial";

    /// <summary>The original printed strip, kept beside <see cref="StripFileName"/>. Excluded from the photo list.</summary>
    public const string OriginalStripFileName = "session-original.jpg";

    /// <summary>The booth's MP4 recording — never counted as a photo.</summary>
    public const string RecordingFileName = "recording.mp4";

    /// <summary>The booth's audio capture; <see cref="RecordingSentFileName"/> is the marker
    /// <see cref="ArchivedSession.RecordingSent"/> reads.</summary>
    public const string AudioFileName = "audio.wav";
    /// <summary>
    /// Only its presence is checked; Read never opens it.
    /// </summary>
    public const string RecordingSentFileName = "recording.sent.json";

    /// <summary>The archive name of a strip slot's AI-enhanced copy: the slot path with ".ai" appended to the base name
    /// (session.1.jpg -> session.1.ai.jpg).</summary>
    public const string AiSuffix = ".ai";

    /// <summary>The path of the recording-sent marker beside a recording.</summary>
    public static string RecordingSentMarkerFor(string recordingPath)
        => Path.Combine(Path.GetDirectoryName(recordingPath) ?? "", RecordingSentFileName);

    /// <summary>The AI-enhanced copy's path for an archived media file — a sibling named
    /// "session.N.ai.jpg", so the two can never collide with the raw file.</summary>
    public static string AiPathFor(string originalPath)
        => Path.Combine(Path.GetDirectoryName(originalPath) ?? "",
            Path.GetFileNameWithoutExtension(originalPath) + AiSuffix + Path.GetExtension(originalPath));

    /// <summary><see langword="true"/> for an AI-enhanced photo path (<c>*.ai.jpg</c>).</summary>
    public static bool IsAiPhoto(string path)
        => Path.GetFileNameWithoutExtension(path).EndsWith(AiSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The profile's folder under the given archive root. Omitting the root uses <see cref="CaptureLibrary.Root"/>;
    /// an explicit root is for tests and for anything temporarily redirected.</summary>
    private static string RootFor(string profileId, string? root) => Path.Combine(root ?? CaptureLibrary.Root, profileId);

    /// <summary>Drops the directory-listing cache so the next <see cref="Enumerate"/> re-walks the root.</summary>
    public static void Invalidate()
    {
        lock (ScanGate)
        {
            // Clearing the list is enough to force a rescan, since a cache hit requires it to be
            // non-null.
            _scanned = null;
            _scannedRoot = null;
        }
    }

    /// <summary>Every archived session for a profile, newest first, capped at <paramref name="limit"/>.
    /// <see cref="ArchivedSession.Answers"/> is filled in where a transcript file exists and is left <c>null</c> where it
    /// doesn't, so callers must treat a missing transcript as "none recorded", not an error state.</summary>
    public static IReadOnlyList<ArchivedSession> Enumerate(string profileId, int limit = 200, string? root = null)
    {
        var profileRoot = RootFor(profileId, root);
        // A missing profile folder returns early without touching the cached listing.
        if (!Directory.Exists(profileRoot)) return [];

        // Ordering and the limit use each folder's write time from the scan, while WhenUtc comes
        // from the strip's write time. Take runs before Read, so folders without a strip still use
        // up the limit, and fewer than limit sessions can come back.
        return ScanFolders(profileRoot)
            .OrderByDescending(entry => entry.LastWriteUtc)
            .Take(Math.Max(0, limit))
            .Select(entry => Read(entry.Directory))
            .Where(session => session is not null)
            .Select(session => session!)
            .ToList();
    }

    /// <summary>Guards the cached directory listing of the last scanned root; a listing younger than
    /// <see cref="ScanFreshness"/> for the same root is reused instead of walking the disk again.</summary>
    private static readonly object ScanGate = new();
    private static string? _scannedRoot;
    private static DateTime _scannedAtUtc;
    private static List<(string Directory, DateTime LastWriteUtc)>? _scanned;
    private static readonly TimeSpan ScanFreshness = TimeSpan.FromSeconds(10);

    /// <summary>Lists a profile root's session directories with their write time, cached for
    /// <see cref="ScanFreshness"/> against the same root.</summary>
    private static List<(string Directory, DateTime LastWriteUtc)> ScanFolders(string profileRoot)
    {
        lock (ScanGate)
        {
            // A hit returns the cached list itself, so callers must only read it. Enumerate only
            // reads it through LINQ.
            if (_scanned is not null && _scannedRoot == profileRoot
                                     && DateTime.UtcNow - _scannedAtUtc < ScanFreshness)
                return _scanned;

            var sessions = new List<(string Directory, DateTime LastWriteUtc)>();
            foreach (var folder in Directory.EnumerateDirectories(profileRoot))
            {
                // A folder that vanishes or can't be read between listing and stat is skipped
                // rather than failing the whole scan. With "a folder per date" a yyyy-MM-dd folder
                // holds that day's session folders.
                try
                {
                    var dated = DateTime.TryParseExact(Path.GetFileName(folder), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _);
                    foreach (var session in dated ? Directory.GetDirectories(folder) : [folder])
                        sessions.Add((session, Directory.GetLastWriteTimeUtc(session)));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            // All three fields are set together under the lock, so a listing is never paired with
            // another root's name or time.
            _scanned = sessions;
            _scannedRoot = profileRoot;
            _scannedAtUtc = DateTime.UtcNow;
            return sessions;
        }
    }

    /// <summary>The newest archived session whose code matches <paramref name="code"/>, or <see langword="null"/>.</summary>
    public static ArchivedSession? Find(string profileId, string code, string? root = null)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var wanted = SessionCode.Normalize(code, 8);
        // A code that doesn't normalize can't match any folder, so it counts as not found.
        if (wanted is null) return null;

        // Try the folder named by the normalized code first.
        var probe = Path.Combine(RootFor(profileId, root), wanted);
        if (Directory.Exists(probe))
        {
            var direct = Read(probe);
            // A probe folder without a strip is not a session, so the search falls through to the
            // full scan.
            if (direct is not null) return direct;
        }

        // Otherwise scan every session and compare normalized codes.
        return Enumerate(profileId, int.MaxValue, root)
            .FirstOrDefault(session => string.Equals(
                SessionCode.Normalize(session.Code, 8), wanted, StringComparison.Ordinal));
    }

    /// <summary>The sessions whose capture time falls inside the <paramref name="hours"/> just before
    /// <paramref name="nowUtc"/>. <paramref name="hours"/> of <c>0</c> or less leaves every session in.</summary>
    public static IReadOnlyList<ArchivedSession> WithinWindow(IEnumerable<ArchivedSession> sessions, int hours, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        // Copies into a new list even when nothing is filtered, so the result doesn't depend on
        // the source later.
        if (hours <= 0) return [.. sessions];

        // With hours 24 and now at 12:00, the cutoff is 12:00 the day before, and a session at
        // exactly that time is kept.
        var cutoff = nowUtc.AddHours(-hours);
        return [.. sessions.Where(session => session.WhenUtc >= cutoff)];
    }

    /// <summary>The sessions whose capture time falls while the activity window ran (start inclusive, end exclusive);
    /// an invalid window gives none. Keyed on <see cref="ArchivedSession.WhenUtc"/>, so it needs no extra archive
    /// metadata.</summary>
    public static IReadOnlyList<ArchivedSession> WithinEvent(IEnumerable<ArchivedSession> sessions, ActivityWindow theEvent)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(theEvent);
        if (!theEvent.IsValid) return [];

        var from = theEvent.Start.ToUniversalTime();
        var until = theEvent.End.ToUniversalTime();
        return [.. sessions.Where(s => s.WhenUtc >= from && s.WhenUtc < until)];
    }

    /// <summary>The sessions captured between the start of <paramref name="firstDay"/> and the start of the day after
    /// <paramref name="lastDay"/> (so the whole of <paramref name="lastDay"/> counts), with the days taken in local time and
    /// compared against <see cref="ArchivedSession.WhenUtc"/>. Both ends are required: a missing end, or
    /// <paramref name="firstDay"/> after <paramref name="lastDay"/>, gives an empty range.</summary>
    public static IReadOnlyList<ArchivedSession> WithinDates(IEnumerable<ArchivedSession> sessions, DateTime? firstDay, DateTime? lastDay)
    {
        ArgumentNullException.ThrowIfNull(sessions);

        // Only the dates are compared, so time of day in either argument is ignored.
        if (firstDay is not { } first || lastDay is not { } last || first.Date > last.Date)
            return [];

        // SpecifyKind makes the conversion treat the day as local whatever its Kind was. A one-day
        // range runs from that local midnight to the next.
        var from = DateTime.SpecifyKind(first.Date, DateTimeKind.Local).ToUniversalTime();
        var until = DateTime.SpecifyKind(last.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime();

        return [.. sessions.Where(session => session.WhenUtc >= from && session.WhenUtc < until)];
    }

    /// <summary>Reads one session directory, or returns <see langword="null"/> if it isn't one — no printed strip in it
    /// means the folder isn't a session at all.</summary>
    public static ArchivedSession? Read(string directory)
    {
        // An IO or access failure partway through, such as the folder being deleted, gives null,
        // the same as a folder that isn't a session.
        try
        {
            var stripPath = Path.Combine(directory, StripFileName);
            if (!File.Exists(stripPath)) return null;

            // Only top-level JPEGs can match, so the GIF, MP4s, WAV and JSON never reach the photo
            // list. Names sort as strings, so session.10.jpg comes before session.2.jpg.
            var photos = Directory
                .EnumerateFiles(directory, "*.jpg", SearchOption.TopDirectoryOnly)
                .Where(path => !string.Equals(Path.GetFileName(path), StripFileName, StringComparison.OrdinalIgnoreCase))
                .Where(path => !string.Equals(Path.GetFileName(path), OriginalStripFileName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var anim = Path.Combine(directory, AnimationFileName);
            var video = Path.Combine(directory, VideoFileName);
            var recording = Path.Combine(directory, RecordingFileName);
            var audio = Path.Combine(directory, AudioFileName);
            // Code is the folder name exactly as it is on disk, not normalized. Find normalizes it
            // again before comparing.
            return new ArchivedSession(
                Path.GetFileName(directory),
                File.GetLastWriteTimeUtc(stripPath),
                directory,
                stripPath,
                photos.Where(p => !IsAiPhoto(p)).ToList())   // .ai copies aren't slots — AiPhotoPaths is where they go
            {
                AnimationPath = File.Exists(anim) ? anim : null,
                VideoPath = File.Exists(video) ? video : null,
                Answers = ReadAnswers(Path.Combine(directory, AnswersFileName)),
                AiPhotoPaths = photos.Where(IsAiPhoto).ToList(),
                RecordingPath = File.Exists(recording) ? recording : null,
                AudioPath = File.Exists(audio) ? audio : null,
                RecordingSent = File.Exists(recording) && File.Exists(Path.Combine(directory, RecordingSentFileName)),
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static IReadOnlyDictionary<string, string>? ReadAnswers(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Malformed JSON or non-string values throw and are caught below, and a JSON literal
            // null deserializes to null, so Answers is simply null in each case.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
        }
        catch (Exception) { return null; }
    }

    /// <summary>Writes the answers of the sessions that have any as CSV: oldest first, one row per session with its code and
    /// local capture time, and one column per question (matched case-insensitively, in order of first appearance).</summary>
    public static void ExportAnswersCsv(IEnumerable<ArchivedSession> sessions, TextWriter writer)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(writer);

        // Sessions with null or empty answers get no row. With none left, only the header
        // "session,when" is written.
        var rows = sessions
            .Where(s => s.Answers is { Count: > 0 })
            .OrderBy(s => s.WhenUtc)
            .ToList();

        var columns = new List<string>();
        foreach (var key in rows.SelectMany(r => r.Answers!.Keys))
        {
            // The first spelling met becomes the header. A later key differing only in case shares
            // that column.
            if (!columns.Contains(key, StringComparer.OrdinalIgnoreCase))
                columns.Add(key);
        }

        writer.WriteLine(string.Join(",", new[] { "session", "when" }.Concat(columns).Select(TextTokens.CsvEscape)));
        foreach (var row in rows)
        {
            var cells = new List<string> { row.Code, row.WhenUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") };
            foreach (var column in columns)
            {
                // A missing key yields the default pair, whose null Value becomes an empty cell.
                // If one session has two keys differing only in case, the first one enumerated
                // wins.
                var answer = row.Answers!.FirstOrDefault(kv => string.Equals(kv.Key, column, StringComparison.OrdinalIgnoreCase));
                cells.Add(answer.Value ?? "");
            }
            writer.WriteLine(string.Join(",", cells.Select(TextTokens.CsvEscape)));
        }
    }

    /// <summary>The bytes to print for a past session's reprint: each photo slot, preferring its AI-enhanced copy when one
    /// was archived, skipping any that can't be read. When no photo could be read, the printed strip is used instead.</summary>
    public static IReadOnlyList<byte[]> ReadForReprint(ArchivedSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var bytes = new List<byte[]>();
        foreach (var path in session.PhotoPaths)
        {
            var aiPath = AiPathFor(path);
            // The AI copy is used only if it was listed when the session was read. The ignore-case
            // match follows IsAiPhoto, which also ignores case.
            var primary = session.AiPhotoPaths.Contains(aiPath, StringComparer.OrdinalIgnoreCase) ? aiPath : path;
            try { bytes.Add(File.ReadAllBytes(primary)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        // The strip is a fallback only when no slot could be read at all. A partial read doesn't
        // pull it in.
        if (bytes.Count == 0 && session.StripPath is { } stripPath)
        {
            try { bytes.Add(File.ReadAllBytes(stripPath)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        // Can be empty when neither the slots nor the strip could be read.
        return bytes;
    }
}
