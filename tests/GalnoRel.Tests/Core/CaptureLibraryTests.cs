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
}
