namespace GalnoRel.Core.Models;

/// <summary>The profile's media library: files copied into its "media" folder, each with an id and a name.</summary>
public static class MediaLibrary
{
    /// <summary>The folder, inside the profile folder, the library's files are copied to.</summary>
    public const string Folder = "media";

    /// <summary>Whether the item is a picture; anything else is played as a video.</summary>
    public static bool IsImage(MediaItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return ScreenMedia.KindOf(item.File) != ScreenMediaKind.Video;
    }

    /// <summary>
    /// Copies <paramref name="sourcePath"/> into the library and lists it under its file name. The
    /// same file added twice is copied once, and listed once.
    /// </summary>
    public static MediaItem Add(Profile profile, string profileDirectory, string sourcePath)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var file = ProfileAssets.CopyInto(profileDirectory, Folder, sourcePath);
        var listed = profile.Media.FirstOrDefault(m => string.Equals(m.File, file, StringComparison.OrdinalIgnoreCase));
        if (listed is not null) return listed;

        var name = Path.GetFileNameWithoutExtension(file);
        var item = new MediaItem { Name = name, File = file };
        item.Id = UniqueId(profile, name, item);
        profile.Media.Add(item);
        return item;
    }

    /// <summary>
    /// An id made from <paramref name="wanted"/> that no other item has: "intro", then "intro_2".
    /// <paramref name="self"/> keeps its own id.
    /// </summary>
    public static string UniqueId(Profile profile, string wanted, MediaItem? self)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var seed = FormField.IdFrom(wanted);
        var candidate = seed;
        for (var n = 2; profile.Media.Any(m => !ReferenceEquals(m, self) && string.Equals(m.Id, candidate, StringComparison.OrdinalIgnoreCase)); n++)
            candidate = $"{seed}_{n}";
        return candidate;
    }
}
