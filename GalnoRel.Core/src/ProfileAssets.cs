namespace GalnoRel.Core;

/// <summary>Copies an asset next to the settings file that identifies it.</summary>
public static class ProfileAssets
{
    /// <summary>Copy a profile asset into its folder and return its settings value.</summary>
    public static string CopyInto(string profileDirectory, string folderName, string sourcePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profileDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(folderName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        var destination = CopyIntoFolder(Path.Combine(profileDirectory, folderName), sourcePath);
        // Forward slashes keep the stored value the same whatever separator the path used. For
        // example, folder "Frames" and a copy saved as logo-2.png give "Frames/logo-2.png".
        return Path.Combine(folderName, Path.GetFileName(destination)).Replace('\\', '/');
    }

    /// <summary>Copy an asset into any folder, coping with a file of the same name.</summary>
    public static string CopyIntoFolder(string folder, string sourcePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        Directory.CreateDirectory(folder);
        var destination = ChooseName(folder, sourcePath);
        if (!File.Exists(destination))
        {
            // An existing file at the chosen name already holds the same bytes, so the
            // file is only written when there is nothing there to use.
            File.Copy(sourcePath, destination);
        }

        return destination;
    }

    /// <summary>The chosen name, or a later one the picture is already saved under.</summary>
    private static string ChooseName(string folder, string sourcePath)
    {
        var stem = Path.GetFileNameWithoutExtension(sourcePath);
        var extension = Path.GetExtension(sourcePath);
        var chosen = Path.Combine(folder, stem + extension);
        if (!File.Exists(chosen) || SameContents(chosen, sourcePath))
        {
            return chosen;
        }

        // Names run from stem-2 to stem-999. The first free one, or the first already holding
        // these bytes, wins, so copying the same picture again reuses the earlier file. For
        // example, if logo.png differs and logo-2.png matches, logo-2.png is returned and nothing
        // is written.
        for (var version = 2; version < 1000; version++)
        {
            var candidate = Path.Combine(folder, $"{stem}-{version}{extension}");
            if (!File.Exists(candidate) || SameContents(candidate, sourcePath))
            {
                return candidate;
            }
        }

        // Reached only when the plain name and all 998 numbered names hold other pictures.
        throw new IOException($"There are already too many files called '{stem}{extension}' in {folder}.");
    }

    /// <summary>Whether two files hold the same bytes; a file that cannot be read counts as different.</summary>
    private static bool SameContents(string path, string other)
    {
        try
        {
            var pathInfo = new FileInfo(path);
            var otherInfo = new FileInfo(other);
            // Lengths are compared first, so files of different size are never read.
            if (!pathInfo.Exists || !otherInfo.Exists || pathInfo.Length != otherInfo.Length)
            {
                return false;
            }

            using var first = File.OpenRead(path);
            using var second = File.OpenRead(other);
            var firstBuffer = new byte[1 << 16];
            var secondBuffer = new byte[1 << 16];
            int firstRead, secondRead;
            do
            {
                // ReadAtLeast fills the whole buffer unless the stream ends, so both files are
                // compared in the same 64 KiB chunks. A short read happens only at a file's end.
                firstRead = first.ReadAtLeast(firstBuffer, firstBuffer.Length, throwOnEndOfStream: false);
                secondRead = second.ReadAtLeast(secondBuffer, secondBuffer.Length, throwOnEndOfStream: false);
                if (firstRead != secondRead)
                {
                    // Different lengths read: not the same file.
                    return false;
                }

                if (firstRead == 0)
                {
                    return true;
                }
            }
            while (firstBuffer.AsSpan(0, firstRead).SequenceEqual(secondBuffer.AsSpan(0, secondRead)));

            return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // An unreadable file counts as different, so ChooseName moves on to the next name
            // instead of reusing that file.
            return false;
        }
    }
}
