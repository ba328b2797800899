/*
 * Checks CaptureLibrary's purge and summary on folders laid out under a temporary root, one folder
 * per session inside a profile folder. Purge deletes files older than a retention in days,
 * measured from a given time, and removes folders it leaves empty; Summarize counts photos and
 * animations and adds up the bytes of shown files.
 */
using GalnoRel.Core;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Core;

public class CaptureLibraryTests
{
    [Fact]
    public void Captures_older_than_the_retention_are_purged_and_their_empty_folders_go()
    {
        using var temp = new TempFolder();
        // A fixed UTC time, so the file ages set below are exact.
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        string old = temp.Combine("party", "OLDSESS1");
        string fresh = temp.Combine("party", "NEWSESS1");
        Directory.CreateDirectory(old);
        Directory.CreateDirectory(fresh);
        File.WriteAllBytes(Path.Combine(old, "photo-1.jpg"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(fresh, "photo-1.jpg"), new byte[10]);
        // The old file is 31 days old and the fresh one 1 day, on either side of a 30-day
        // retention.
        File.SetLastWriteTimeUtc(Path.Combine(old, "photo-1.jpg"), now.AddDays(-31));
        File.SetLastWriteTimeUtc(Path.Combine(fresh, "photo-1.jpg"), now.AddDays(-1));

        PurgeResult result = CaptureLibrary.Purge(30, now, temp.Path);

        Assert.Equal(1, result.FilesDeleted);
        Assert.Equal(1000, result.BytesFreed);
        Assert.False(Directory.Exists(old));
        Assert.True(File.Exists(Path.Combine(fresh, "photo-1.jpg")));
        // With retention 0 even the 1-day-old file is kept and the default result comes back, so
        // zero turns purging off.
        Assert.Equal(default, CaptureLibrary.Purge(0, now, temp.Path));
    }

    [Fact]
    public void The_summary_counts_photos_and_animations_and_weighs_every_shown_file()
    {
        using var temp = new TempFolder();
        string session = temp.Combine("party", "ABCD1234");
        Directory.CreateDirectory(session);
        // Two stills count as photos, the gif as an animation, and the mp4 is weighed but not
        // counted: 100 + 20 + 300 + 4000 = 4420 bytes; answers.json is neither.
        File.WriteAllBytes(Path.Combine(session, "session.jpg"), new byte[100]);
        File.WriteAllBytes(Path.Combine(session, "session.1.png"), new byte[20]);
        File.WriteAllBytes(Path.Combine(session, "session.gif"), new byte[300]);
        File.WriteAllBytes(Path.Combine(session, "session.mp4"), new byte[4000]);
        File.WriteAllText(Path.Combine(session, "answers.json"), "{}");

        Assert.Equal((2, 1, 4420L), CaptureLibrary.Summarize(temp.Path));
        // 4420 / 1024 is about 4.32, shown to one decimal as 4.3 KB.
        Assert.Equal("4.3 KB", CaptureLibrary.FormatBytes(4420));
        // A folder that does not exist summarizes to zeros rather than throwing.
        Assert.Equal((0, 0, 0L), CaptureLibrary.Summarize(temp.Combine("nothing here")));
    }
}
