using System.IO.Compression;

namespace GalnoRel.Core;

/// <summary>
/// Collects a device's archived sessions into one zip folder a photo organiser can
/// tidy. Choosing what goes in is kept apart from writing it, so each can be tested
/// without the screen.
/// </summary>
public static class SessionExport
{
    /// <summary>
    /// The guest's answers, one CSV for the whole export, written at the zip root.
    /// </summary>
    public const string AnswersFileName = "Guest answers.csv";

    /// <summary>
    /// The folder a kind of file lands in when the export is sorted by type.
    /// </summary>
    public static string FolderFor(ExportKind kind) => kind switch
    {
        ExportKind.Strip => "Strips",
        ExportKind.Photo => "Photos",
        ExportKind.AiPhoto => "AI photos",
        ExportKind.StripBeforeAi => "Strips before AI",
        ExportKind.Animation => "GIFs and boomerangs",
        ExportKind.Video => "Videos",
        ExportKind.VideoCover => "Video covers",
        ExportKind.SessionVideo => "Session videos",
        ExportKind.Audio => "Audio recordings",
        _ => "Other",
    };

    /// <param name="sessions">Every session the device holds, in the order shown.</param>
    /// <param name="choices">What to collect and how to lay it out.</param>
    public static ExportPlan Plan(IEnumerable<ArchivedSession> sessions, ExportChoices choices)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(choices);

        // Oldest first, ties by code, so names and disambiguation are deterministic —
        // the same export zips the same files in the same order every time.
        var ordered = sessions
            .OrderBy(s => s.WhenUtc).ThenBy(s => s.Code, StringComparer.Ordinal)
            .ToList();

        var items = new List<ExportItem>();
        // Case-insensitive, so entry names that differ only in letter case count as taken and get
        // a numbered copy rather than colliding when unpacked on a case-insensitive drive.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var session in ordered)
        {
            var name = SessionName(session);
            // The session's own layout extension, so the photo files sit beside whatever
            // was already on disk rather than introducing a second one.
            var extension = session.StripPath is null ? ".jpg" : Path.GetExtension(session.StripPath);

            // The recording reel first, so its name is claimed before the session's own
            // video — a take and the video shot with it would otherwise both answer to
            // `name.mp4` and the later one would be written out as a copy.
            if (choices.SessionVideos && session.RecordingPath is { } reel)
                Add(reel, ExportKind.SessionVideo, name + ".mp4", "session video.mp4");

            // The interview recording, on the same logic — an audio question takes its
            // turn before the session's own video claims the shorter name.
            if (choices.Audio && session.AudioPath is { } audio)
                Add(audio, ExportKind.Audio, name + ".wav", "audio.wav");

            if (session.IsVideo)
            {
                if (choices.Videos)
                    Add(session.VideoPath, ExportKind.Video, name + ".mp4", "video.mp4");

                // A video session's still picture comes from its strip path and is exported as the
                // cover, not as a strip.
                if (choices.VideoCovers)
                    Add(session.StripPath, ExportKind.VideoCover, name + extension, "video cover" + extension);
            }
            else
            {
                if (choices.Strips)
                    Add(session.StripPath, ExportKind.Strip, name + extension, "strip" + extension);

                // The picture as it stood before the guest generated with AI — only when
                // there is one.
                if (choices.StripsBeforeAi
                    && Path.Combine(session.Directory, "session-original.jpg") is { } before
                    && File.Exists(before))
                {
                    Add(before, ExportKind.StripBeforeAi, name + ".jpg", "strip before AI.jpg");
                }

                for (var i = 0; i < session.PhotoPaths.Count; i++)
                {
                    var photo = session.PhotoPaths[i];
                    // Numbered from 1, so the first photo is "photo 1" in both layouts.
                    var number = i + 1;
                    var photoExtension = Path.GetExtension(photo);

                    if (choices.Originals)
                        Add(photo, ExportKind.Photo, $"{name} - {number}{photoExtension}", $"photo {number}{photoExtension}");

                    if (choices.AiPhotos)
                    {
                        var ai = SessionArchive.AiPathFor(photo);
                        // An AI version goes in only when the session lists it, compared without
                        // regard to case. By type it shares the original's file name but sits in a
                        // different folder.
                        if (session.AiPhotoPaths.Contains(ai, StringComparer.OrdinalIgnoreCase))
                            Add(ai, ExportKind.AiPhoto, $"{name} - {number}{photoExtension}", $"photo {number} (AI){photoExtension}");
                    }
                }

                if (choices.Animations && session.AnimationPath is { } animation)
                    Add(animation, ExportKind.Animation, name + ".gif", "animation.gif");
            }

            // Adding by name, not by path: the file and folder name it takes ARE its entry
            // name, inside that chosen layout.
            void Add(string? path, ExportKind kind, string byTypeName, string bySessionName)
            {
                // Missing or unreadable sources drop out here at plan time, so they never count
                // toward the file total. The size is the one seen now, not at write time.
                if (path is null || !TryLength(path, out var bytes)) return;
                var entry = (choices.Layout == ExportLayout.ByType
                    ? FolderFor(kind) + "/" + byTypeName
                    : name + "/" + bySessionName);
                items.Add(new(path, Unique(entry, used), kind, bytes));
            }
        }

        // Answers go in only when some session holds any — judged from the sessions
        // already in hand, without asking the disk.
        var answers = choices.Answers
            && ordered.Any(s => s.Answers is { Count: > 0 });

        return new ExportPlan(items, ordered, answers);
    }

    /// <summary>
    /// A session's name inside the export: its date and booth code. Dates are local,
    /// so a weekend of sessions sorts the way it happened.
    /// </summary>
    public static string SessionName(ArchivedSession session) =>
        session.WhenUtc.ToLocalTime().ToString("yyyy-MM-dd HHmm")
        + " " + SafeFileName(session.Code);

    /// <summary>
    /// A sensible name for the zip the dialog starts with — the name only, no folder,
    /// so the last folder the organiser used stays theirs.
    /// </summary>
    public static string SuggestedZipName(string? eventName, DateTime date) =>
        SafeFileName(string.IsNullOrWhiteSpace(eventName) ? $"Booth photos {date:yyyy-MM-dd}" : eventName.Trim() + " " + date.ToString("yyyy-MM-dd")) + ".zip";

    /// <summary>Text safe to use as part of a file name, on any platform.</summary>
    public static string SafeFileName(string text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((text ?? "")
            .Select(ch => invalid.Contains(ch) || ch is '/' or '\\' ? '_' : ch)
            .ToArray()).Trim().TrimEnd('.');
        // Returns "photos" when nothing is left after cleaning, for example for "..." or an
        // all-blank code, so a name part is never empty.
        return safe.Length == 0 ? "photos" : safe;
    }

    // ---------------------------------------------------------------- write it

    /// <summary>
    /// Write the plan as a zip at <paramref name="zipPath"/>. The media is stored
    /// uncompressed: photos and strips are already JPEG, and re-deflating them burns
    /// minutes for single-digit percent. Writes to a `.partial` beside it first, so a
    /// cancelled or failed export never leaves a truncated zip wearing the right name.
    /// </summary>
    public static async Task<ExportResult> WriteZipAsync(
        ExportPlan plan, string zipPath,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);

        var partial = zipPath + ".partial";
        var written = 0;
        var skipped = 0;
        long bytes = 0;
        var total = plan.FileCount;

        try
        {
            // FileMode.Create truncates a ".partial" left behind by an earlier run.
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize: 64 * 1024, FileOptions.Asynchronous))
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            {
                foreach (var item in plan.Items)
                {
                    // Cancellation is checked between files and again inside each copy. Either way
                    // the partial zip is deleted below.
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // Wide sharing lets the booth keep writing, renaming or deleting the
                        // source while it is copied. This open is also where a vanished file
                        // throws and is counted as skipped.
                        await using var source = new FileStream(item.SourcePath, FileMode.Open, FileAccess.Read,
                            FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 64 * 1024, FileOptions.Asynchronous);
                        // Media is stored as is. Only the answers CSV below is deflated, since
                        // text compresses well.
                        var entry = zip.CreateEntry(item.EntryName, CompressionLevel.NoCompression);
                        entry.LastWriteTime = File.GetLastWriteTime(item.SourcePath);
                        await using var target = entry.Open();
                        await source.CopyToAsync(target, ct);
                        written++;
                        bytes += item.Bytes;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // A file the device lost between the plan and the write — a drive
                        // going read-only, say. The rest of the export still goes ahead.
                        skipped++;
                    }
                    // Reported after skips too, so Done still advances when a file fails.
                    progress?.Report((written + skipped, total));
                }

                // The answers file, last, so the guests' answers stand with their
                // media — one CSV for the whole export, whatever the layout.
                if (plan.IncludesAnswers)
                {
                    ct.ThrowIfCancellationRequested();
                    var entry = zip.CreateEntry(AnswersFileName, CompressionLevel.Optimal);
                    await using var target = entry.Open();
                    // The byte-order mark tells spreadsheet programs that the CSV is UTF-8.
                    await using var writer = new StreamWriter(target, new System.Text.UTF8Encoding(true));
                    SessionArchive.ExportAnswersCsv(plan.Sessions, writer);
                    written++;
                    progress?.Report((written + skipped, total));
                }
            }

            // Runs only after the archive is disposed, so the zip is complete before it takes the
            // real name. Any existing file of that name is replaced.
            File.Move(partial, zipPath, overwrite: true);
            return new(written, skipped, bytes);
        }
        catch
        {
            // Cancelled, or the zip itself could not be written — leave no debris.
            TryDelete(partial);
            // Rethrows the original exception once the partial file is gone.
            throw;
        }
    }

    /// <summary>
    /// The entry name itself when it is still free, otherwise the first
    /// "name (n).ext" with n from 2 upward that is.
    /// </summary>
    private static string Unique(string entry, HashSet<string> used)
    {
        if (used.Add(entry)) return entry;
        var extension = Path.GetExtension(entry);
        // Path.GetExtension keeps the dot, so "Photos/a.jpg" already taken becomes "Photos/a
        // (2).jpg". With no extension, the slice keeps the whole name and the number goes on the
        // end.
        var stem = entry[..^extension.Length];
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem} ({n}){extension}";
            if (used.Add(candidate)) return candidate;
        }
    }

    private static bool TryLength(string path, out long bytes)
    {
        try
        {
            var info = new FileInfo(path);
            bytes = info.Exists ? info.Length : 0;
            return info.Exists;
        }
        catch (Exception) { bytes = 0; return false; }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
    }
}
