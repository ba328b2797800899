/*
 * Builds fake session folders under library/party/<code>, lists them with SessionArchive, and
 * exports them with SessionExport in two steps: Plan, then WriteZipAsync. The first test keeps one
 * of two sessions inside an event window and checks the zip's entry names and order, the answers
 * file and the result counts. The second deletes a planned file before the write and checks that
 * it is skipped. It also checks that a cancelled write leaves no file behind, not even a
 * ".partial" one.
 */
using System.IO.Compression;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Core;

public class SessionExportTests
{
    /// <summary>A session folder as the booth archives it: the strip, its photo slots and what else is given.</summary>
    private static string Session(TempFolder temp, string code, DateTime whenUtc, params (string Name, string Text)[] files)
    {
        // The strip is written last, and its write time is set to whenUtc. The event filter in the
        // first test then keeps the session at start + 1 h and drops the one a day later.
        string dir = temp.Combine("library", "party", code);
        Directory.CreateDirectory(dir);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(dir, name), text);
        File.WriteAllText(Path.Combine(dir, SessionArchive.StripFileName), "strip " + code);
        File.SetLastWriteTimeUtc(Path.Combine(dir, SessionArchive.StripFileName), whenUtc);
        return dir;
    }

    /// <summary>
    /// The event runs four hours from the local start time.
    /// </summary>
    private static ActivityWindow Party(DateTime startUtc) => new()
    {
        Name = "Lena's party",
        Start = startUtc.ToLocalTime(),
        End = startUtc.ToLocalTime().AddHours(4),
    };

    [Fact]
    public async Task An_events_sessions_go_into_one_zip_sorted_by_type_with_the_guests_answers()
    {
        using var temp = new TempFolder();
        var start = new DateTime(2026, 6, 6, 18, 0, 0, DateTimeKind.Utc);
        Session(temp, "ABCD1234", start.AddHours(1),
            ("session.1.jpg", "one"), ("session.2.jpg", "two"), ("session.1.ai.jpg", "one, AI"),
            ("answers.json", "{\"Your name\":\"Lena\"}"));
        Session(temp, "LATE0001", start.AddDays(1), ("session.1.jpg", "next day"));

        var all = SessionArchive.Enumerate("party", 100, temp.Combine("library"));
        var sessions = SessionArchive.WithinEvent(all, Party(start));
        ExportPlan plan = SessionExport.Plan(sessions, new ExportChoices());
        string zipPath = temp.Combine("out", "party.zip");
        Directory.CreateDirectory(temp.Combine("out"));
        ExportResult result = await SessionExport.WriteZipAsync(plan, zipPath);

        string name = SessionExport.SessionName(Assert.Single(sessions));
        using var zip = ZipFile.OpenRead(zipPath);
        // In the default layout, entries go into type folders named after the session. The order
        // is strip, photo 1, AI photo 1, photo 2, with the answers file last.
        Assert.Equal(
            new[] { "Strips/" + name + ".jpg", "Photos/" + name + " - 1.jpg", "AI photos/" + name + " - 1.jpg", "Photos/" + name + " - 2.jpg", SessionExport.AnswersFileName },
            zip.Entries.Select(e => e.FullName));
        using (var reader = new StreamReader(zip.GetEntry("AI photos/" + name + " - 1.jpg")!.Open()))
            Assert.Equal("one, AI", reader.ReadToEnd());
        using (var reader = new StreamReader(zip.GetEntry(SessionExport.AnswersFileName)!.Open()))
            Assert.Contains("ABCD1234", reader.ReadToEnd().Split('\n')[1]);
        // Five files are written (strip, two photos, AI photo, answers), none are skipped, and the
        // byte total matches the plan.
        Assert.Equal(new ExportResult(5, 0, plan.TotalBytes), result);
        Assert.False(File.Exists(zipPath + ".partial"));
    }

    [Fact]
    public async Task A_file_gone_before_the_write_is_left_out_and_a_stopped_download_leaves_no_file()
    {
        using var temp = new TempFolder();
        string dir = Session(temp, "ABCD1234", new DateTime(2026, 6, 6, 19, 0, 0, DateTimeKind.Utc), ("session.1.jpg", "one"));
        var sessions = SessionArchive.Enumerate("party", 100, temp.Combine("library"));
        // The BySession layout puts every entry under a folder named after the session.
        ExportPlan plan = SessionExport.Plan(sessions, new ExportChoices { Layout = ExportLayout.BySession });
        // The photo is deleted after planning, so the write finds it gone.
        File.Delete(Path.Combine(dir, "session.1.jpg"));

        ExportResult result = await SessionExport.WriteZipAsync(plan, temp.Combine("left.zip"));
        // The strip is written and the missing photo is counted as skipped.
        Assert.Equal((1, 1), (result.FilesWritten, result.FilesSkipped));
        using (var zip = ZipFile.OpenRead(temp.Combine("left.zip")))
            Assert.Equal(SessionExport.SessionName(sessions[0]) + "/strip.jpg", Assert.Single(zip.Entries).FullName);

        using var stop = new CancellationTokenSource();
        // The token is cancelled before the call. The write must throw, and nothing matching
        // stopped.zip* may remain.
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SessionExport.WriteZipAsync(plan, temp.Combine("stopped.zip"), ct: stop.Token));
        Assert.Empty(Directory.GetFiles(temp.Path, "stopped.zip*"));
    }
}
