using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// Turns the session's stills into an animated GIF that loops for ever. A boomerang plays the
/// stills forward and then back again.
/// </summary>
/// <remarks>
/// GDI+ writes each frame as a one-frame GIF with its own palette; the frames are then joined
/// into one file here, each keeping its palette as a local colour table, with the frame delay and
/// the loop block GIF89a defines.
/// </remarks>
public sealed class GdiSessionAnimator : ISessionAnimator
{
    public byte[] Compose(IReadOnlyList<byte[]> frames, SessionAnimation kind, int frameDelayMs, int maxWidth)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count == 0) throw new ArgumentException("There are no frames to animate.", nameof(frames));

        var order = Enumerable.Range(0, frames.Count).ToList();
        // Forward, then back without repeating either end, so the loop never stalls on one frame.
        if (kind == SessionAnimation.Boomerang && frames.Count > 2)
            order.AddRange(Enumerable.Range(1, frames.Count - 2).Reverse());

        var gifs = new List<byte[]>(frames.Count);
        int width = 0, height = 0;
        foreach (var bytes in frames)
        {
            using var photo = GdiImage.Decode(bytes);
            // Every frame takes the first frame's size, no wider than maxWidth.
            if (width == 0)
            {
                width = maxWidth > 0 ? Math.Min(maxWidth, photo.Width) : photo.Width;
                height = Math.Max(1, (int)Math.Round(photo.Height * (width / (double)photo.Width)));
            }
            using var frame = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(frame))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(photo, 0, 0, width, height);
            }
            using var stream = new MemoryStream();
            frame.Save(stream, ImageFormat.Gif);
            gifs.Add(stream.ToArray());
        }

        // GIF delays count hundredths of a second.
        var delay = (ushort)Math.Clamp((frameDelayMs + 5) / 10, 2, ushort.MaxValue);
        using var output = new MemoryStream();
        output.Write("GIF89a"u8);
        WriteShort(output, width);
        WriteShort(output, height);
        // No global colour table: each frame brings its own.
        output.Write([0x70, 0, 0]);
        // NETSCAPE2.0 application block: loop count 0, for ever.
        output.Write([0x21, 0xFF, 0x0B, .."NETSCAPE2.0"u8, 0x03, 0x01, 0x00, 0x00, 0x00]);
        foreach (var index in order)
            WriteFrame(output, gifs[index], delay);
        output.WriteByte(0x3B);
        return output.ToArray();
    }

    /// <summary>Copies one single-frame GIF's image into the animation.</summary>
    private static void WriteFrame(Stream output, byte[] gif, ushort delay)
    {
        // Logical screen descriptor flags: bit 7 marks a global colour table, bits 0-2 its size.
        var flags = gif[10];
        var tableLength = (flags & 0x80) != 0 ? 3 * (1 << ((flags & 0x07) + 1)) : 0;
        var globalTable = gif.AsSpan(13, tableLength);
        var at = 13 + tableLength;
        while (at < gif.Length && gif[at] != 0x3B)
        {
            if (gif[at] == 0x21)
            {
                // An extension the encoder wrote (its own control block, a comment): skipped.
                at = SkipSubBlocks(gif, at + 2);
                continue;
            }
            if (gif[at] != 0x2C) throw new InvalidDataException("The frame is not a GIF image.");

            // Graphic control extension: draw over the previous frame, then wait.
            output.Write([0x21, 0xF9, 0x04, 0x04, (byte)delay, (byte)(delay >> 8), 0x00, 0x00]);
            var descriptor = gif.AsSpan(at, 10).ToArray();
            at += 10;
            var imageFlags = descriptor[9];
            if ((imageFlags & 0x80) == 0 && tableLength > 0)
            {
                // The frame's global table becomes its local one.
                descriptor[9] = (byte)((imageFlags & 0x40) | 0x80 | (flags & 0x07));
                output.Write(descriptor);
                output.Write(globalTable);
            }
            else
            {
                output.Write(descriptor);
                if ((imageFlags & 0x80) != 0)
                {
                    var localLength = 3 * (1 << ((imageFlags & 0x07) + 1));
                    output.Write(gif, at, localLength);
                    at += localLength;
                }
            }
            // The LZW code size, then the data sub-blocks up to and including their terminator.
            var end = SkipSubBlocks(gif, at + 1);
            output.Write(gif, at, end - at);
            at = end;
        }
    }

    /// <summary>The index just past the sub-blocks starting at <paramref name="at"/>.</summary>
    private static int SkipSubBlocks(byte[] gif, int at)
    {
        while (gif[at] != 0) at += gif[at] + 1;
        return at + 1;
    }

    private static void WriteShort(Stream output, int value)
    {
        output.WriteByte((byte)value);
        output.WriteByte((byte)(value >> 8));
    }
}
