using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.MediaFoundation;

namespace GalnoRel.Printing.Video;

/// <summary>Reads the first picture of a video file through Media Foundation, for a thumbnail.</summary>
[SupportedOSPlatform("windows")]
public static class VideoFrameReader
{
    /// <summary>MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING: lets the reader turn what the file holds into plain pixels.</summary>
    static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");

    const int FirstVideo = MediaFoundationInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM;

    /// <summary>A picture as 32-bit BGR rows, top to bottom, <paramref name="Stride"/> bytes apart.</summary>
    public sealed record Frame(int Width, int Height, byte[] Pixels, int Stride);

    /// <summary>The first picture of the video at <paramref name="path"/>; null when Windows cannot read one.</summary>
    public static Frame? TryReadFirstFrame(string path)
    {
        IMFSourceReader? reader = null;
        try
        {
            MediaFoundationApi.Startup();
            var attributes = MediaFoundationApi.CreateAttributes(1);
            attributes.SetUINT32(EnableVideoProcessing, 1);
            try { MediaFoundationInterop.MFCreateSourceReaderFromURL(path, attributes, out reader); }
            finally { Mp4Writer.Release(attributes); }
            reader.SetStreamSelection(MediaFoundationInterop.MF_SOURCE_READER_ALL_STREAMS, false);
            reader.SetStreamSelection(FirstVideo, true);

            var wanted = MediaFoundationApi.CreateMediaType();
            try
            {
                wanted.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
                wanted.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, Mp4Writer.Rgb32);
                reader.SetCurrentMediaType(FirstVideo, IntPtr.Zero, wanted);
            }
            finally { Mp4Writer.Release(wanted); }

            reader.GetCurrentMediaType(FirstVideo, out var current);
            int width, height, stride;
            try
            {
                current.GetUINT64(Mp4Writer.FrameSize, out var size);
                width = (int)(size >> 32);
                height = (int)(size & uint.MaxValue);
                // Without a stride said, the rows run top to bottom with no gap.
                try { current.GetUINT32(Mp4Writer.DefaultStride, out stride); }
                catch (COMException) { stride = width * 4; }
            }
            finally { Mp4Writer.Release(current); }

            while (true)
            {
                reader.ReadSample(FirstVideo, 0, out _, out var flags, out _, out var sample);
                if (sample is null)
                {
                    if ((flags & (MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM | MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR)) != 0)
                        return null;
                    continue;
                }
                try { return Copy(sample, width, height, stride); }
                finally { Mp4Writer.Release(sample); }
            }
        }
        catch (COMException)
        {
            return null;
        }
        finally
        {
            if (reader is not null) Mp4Writer.Release(reader);
        }
    }

    /// <summary>The sample's pixels, turned top to bottom when Windows holds them bottom up (a negative stride).</summary>
    static Frame Copy(IMFSample sample, int width, int height, int stride)
    {
        sample.ConvertToContiguousBuffer(out var buffer);
        try
        {
            buffer.Lock(out var data, out _, out _);
            try
            {
                var rowLength = width * 4;
                var pixels = new byte[rowLength * height];
                for (var y = 0; y < height; y++)
                {
                    var from = stride < 0 ? height - 1 - y : y;
                    Marshal.Copy(data + from * Math.Abs(stride), pixels, y * rowLength, rowLength);
                }
                return new Frame(width, height, pixels, rowLength);
            }
            finally { buffer.Unlock(); }
        }
        finally { Mp4Writer.Release(buffer); }
    }
}
