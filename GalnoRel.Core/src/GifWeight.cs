using System.IO;
using System.IO.Compression;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// Works out how heavy an animated GIF is to play, from its header and the size of each frame, so a screen can
/// warn about animations that keep the booth busy the whole time they are shown.
/// </summary>
public static class GifWeight
{
    /// <summary>
    /// The decoded size above which an animation counts as heavy.
    /// </summary>
    public const long KeptFramesBudgetBytes = 48 * 1024 * 1024;

    /// <summary>
    /// How much of the picture has to change from one frame to the next, on average, for a large animation to count as heavy.
    /// </summary>
    public const double HeavyCoverage = 0.2;

    /// <summary>
    /// Starts the key of a heavy-animation warning; the rest is the file's name and its stored size.
    /// </summary>
    public const string HeavyAnimationKeyPrefix = "heavy-gif:";

    /// <summary>
    /// The animations on a screen that are heavy to play, one warning each. A file that is not an animation is not
    /// asked about.
    /// </summary>
    public static IReadOnlyList<ScreenWarning> HeavyAnimations(Profile profile, Screen screen)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);

        var warnings = new List<ScreenWarning>();
        // Paths are relative to the profile's folder; without one there is nothing to open.
        if (profile.SourceDirectory is not { } directory) return warnings;

        // A file used for both the background and an overlay is asked about once.
        var files = new List<string>();
        if (!string.IsNullOrWhiteSpace(screen.BackgroundImage)) files.Add(screen.BackgroundImage);
        files.AddRange(screen.Overlays.Where(o => !o.Hidden && !string.IsNullOrWhiteSpace(o.Path)).Select(o => o.Path!));

        foreach (var path in files.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (ScreenMedia.KindOf(path) != ScreenMediaKind.AnimatedGif) continue;

            // Of returns null for a missing or unreadable file, so those files are skipped too.
            if (Of(Path.Combine(directory, path)) is not { IsHeavy: true } heavy) continue;

            long bytes;
            try { bytes = new FileInfo(Path.Combine(directory, path)).Length; }
            catch (Exception) { continue; }

            var name = Path.GetFileName(path);
            // The stored size is part of the key, so a re-exported file under the same name gets a
            // new key, for example "heavy-gif:intro.gif:1048576".
            var key = HeavyAnimationKeyPrefix + name + ":" + bytes;
            warnings.Add(new ScreenWarning(key,
                $"{name} is a heavy animation: {heavy.Frames} frames, with about {heavy.AverageCoverage:P0} of the " +
                "picture changing on each. The booth works hard the whole time this screen is up, which on a laptop means a hot, busy machine. Export it as an MP4 and the same animation plays on a fraction of the power."));
        }

        return warnings;
    }

    // Cached per file by length and write time, so a file that has not changed is not read again.
    static readonly Dictionary<string, (long Length, DateTime Written, Measure? Measure)> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The measure of an animation, or null for anything that is not one, including a file that can no longer be read.
    /// A null is cached too: deciding it is not an animation takes the same reads as deciding that it is.
    /// </summary>
    public static Measure? Of(string path)
    {
        FileInfo info;
        try { info = new FileInfo(path); }
        catch (Exception) { return null; }
        if (!info.Exists) return null;

        // The cache is static and shared. The file is read outside the lock, so one slow file does
        // not hold up the others.
        lock (Cache)
        {
            if (Cache.TryGetValue(info.FullName, out var cached) && cached.Length == info.Length && cached.Written == info.LastWriteTimeUtc)
                return cached.Measure;
        }

        Measure? measure;
        try
        {
            // FileShare.ReadWrite lets a file that another program still has open be measured.
            using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
            measure = Read(stream);
        }
        catch (Exception)
        {
            measure = null;
        }

        lock (Cache) Cache[info.FullName] = (info.Length, info.LastWriteTimeUtc, measure);
        return measure;
    }

    /// <summary>
    /// What a GIF's header and frames say about it: how many frames, its size, and how much it takes to decode.
    /// </summary>
    public sealed record Measure(int Frames, int Width, int Height, long DecodedBytes)
    {
        /// <summary>
        /// Whether it is animated, decodes to more than <see cref="KeptFramesBudgetBytes"/> and changes at least
        /// <see cref="HeavyCoverage"/> of the picture per frame.
        /// </summary>
        public bool IsHeavy => Frames > 1 && DecodedBytes > KeptFramesBudgetBytes && AverageCoverage >= HeavyCoverage;

        /// <summary>The share of the picture the animation changes from one frame to the next, averaged over them all.</summary>
        public double AverageCoverage => Frames == 0 || Width <= 0 || Height <= 0
            ? 0
            : Math.Min(1, (double)DecodedBytes / 4 / Frames / ((double)Width * Height));
    }

    /// <summary>
    /// Reads a GIF's header and counts its frames, adding four bytes a pixel for each frame's own size. Returns null
    /// for anything that is not a GIF or holds no frames.
    /// </summary>
    public static Measure? Read(Stream stream)
    {
        var reader = new BinaryReader(stream);
        var header = reader.ReadBytes(6);
        // Only the signature is checked, not the version after it.
        if (header.Length < 6 || header[0] != 'G' || header[1] != 'I' || header[2] != 'F') return null;

        // This is the logical screen size. BinaryReader reads little-endian, which is how GIF
        // stores it.
        int width = reader.ReadUInt16(), height = reader.ReadUInt16();
        byte packed = reader.ReadByte();
        reader.ReadByte(); // background colour index, unused for the decode size
        reader.ReadByte(); // pixel aspect ratio

        // The addition binds before the shift: a size field of 7 means 1 << 8 = 256 colours, which
        // is 768 bytes.
        if ((packed & 0x80) != 0) Skip(stream, 3 * (1 << (packed & 0x07) + 1));

        int frames = 0;
        long decodedBytes = 0;
        while (true)
        {
            switch (stream.ReadByte())
            {
                // An image descriptor is one frame. A stream cut short inside it throws from
                // BinaryReader, and Of turns that into null.
                case 0x2C:
                    reader.ReadUInt16(); reader.ReadUInt16(); // left, top
                    int frameWidth = reader.ReadUInt16(), frameHeight = reader.ReadUInt16();

                    byte frameFlags = reader.ReadByte();
                    if ((frameFlags & 0x80) != 0) Skip(stream, 3 * (1 << (frameFlags & 0x07) + 1));
                    reader.ReadByte(); // LZW minimum code size
                    SkipSubBlocks(stream);

                    frames++;
                    // Four bytes a pixel of the frame's own rectangle. Seven full 1920x1080 frames
                    // make 58,060,800 bytes, past the 50,331,648 budget; six do not. Ten 200x200
                    // frames on a 1000x1000 screen average 0.04 coverage.
                    decodedBytes += (long)frameWidth * frameHeight * 4;
                    continue;

                case 0x21:
                    reader.ReadByte(); // extension label
                    SkipSubBlocks(stream);
                    continue;

                case 0x3B or -1:
                    return frames == 0 ? null : new Measure(frames, width, height, decodedBytes);

                default:
                    // Any other byte ends the walk with what was counted so far.
                    return frames == 0 ? null : new Measure(frames, width, height, decodedBytes);
            }
        }
    }

    static void SkipSubBlocks(Stream stream)
    {
        while (stream.ReadByte() is var length and > 0) Skip(stream, length);
    }

    static void Skip(Stream stream, int count)
    {
        // Seeking past the end is allowed; the next ReadByte then returns -1 and ends the walk.
        if (stream.CanSeek) stream.Seek(count, SeekOrigin.Current);
        else
        {
            // A sub-block holds at most 255 bytes. Longer skips, such as a colour table, take
            // several reads.
            Span<byte> discard = stackalloc byte[256];
            while (count > 0)
            {
                var read = stream.Read(discard[..Math.Min(discard.Length, count)]);
                if (read <= 0) return;
                count -= read;
            }
        }
    }
}
