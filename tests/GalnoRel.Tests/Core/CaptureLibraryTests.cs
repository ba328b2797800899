using GalnoRel.Core;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Core;

public class CaptureLibraryTests
{
    [Fact]
    public void Captures_older_than_the_retention_are_purged_and_their_empty_folders_go()
    {
        using var temp = new TempFolder();
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        string old = temp.Combine("party", "OLDSESS1");
        string fresh = temp.Combine("party", "NEWSESS1");
        Directory.CreateDirectory(old);
        Directory.CreateDirectory(fresh);
        File.WriteAllBytes(Path.Combine(old, "photo-1.jpg"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(fresh, "photo-1.jpg"), new byte[10]);
        File.SetLastWriteTimeUtc(Path.Combine(old, "photo-1.jpg"), now.AddDays(-31));
        File.SetLastWriteTimeUtc(Path.Combine(fresh, "photo-1.jpg"), now.AddDays(-1));

        PurgeResult result = CaptureLibrary.Purge(30, now, temp.Path);

        Assert.Equal(1, result.FilesDeleted);
        Assert.Equal(1000, result.BytesFreed);
        Assert.False(Directory.Exists(old));
        Assert.True(File.Exists(Path.Combine(fresh, "photo-1.jpg")));
        Assert.Equal(default, CaptureLibrary.Purge(0, now, temp.Path));
    }

    [Fact]
    public void The_library_lists_media_newest_first_and_sizes_it()
    {
        using var temp = new TempFolder();
        Directory.CreateDirectory(temp.Combine("party", "S1"));
        File.WriteAllBytes(temp.Combine("party", "S1", "photo-1.jpg"), new byte[2048]);
        File.WriteAllBytes(temp.Combine("party", "S1", "animation.gif"), new byte[1024]);
        File.WriteAllText(temp.Combine("party", "S1", "answers.json"), "{}");
        File.SetLastWriteTimeUtc(temp.Combine("party", "S1", "photo-1.jpg"), DateTime.UtcNow.AddHours(-1));

        var items = CaptureLibrary.Enumerate(10, temp.Path);
        var summary = CaptureLibrary.Summarize(temp.Path);

        Assert.Equal(["animation.gif", "photo-1.jpg"], items.Select(i => Path.GetFileName(i.Path)));
        Assert.Equal((1, 1, 3072L), summary);
        Assert.Equal("1.5 KB", CaptureLibrary.FormatBytes(1536));
    }
}
