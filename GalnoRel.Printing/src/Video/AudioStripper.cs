using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.MediaFoundation;

namespace GalnoRel.Printing.Video;

/// <summary>Makes a silent copy of a clip through Media Foundation: the pictures as they are, without re-encoding, and no sound.</summary>
[SupportedOSPlatform("windows")]
public static class AudioStripper
{
    const int FirstVideo = MediaFoundationInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM;

    /// <summary>
    /// Writes <paramref name="source"/>'s pictures alone to <paramref name="destination"/> as MP4.
    /// False, with no file left behind, when Windows cannot read or write the clip.
    /// </summary>
    public static bool TryStripAudio(string source, string destination)
    {
        IMFSourceReader? reader = null;
        IMFSinkWriter? writer = null;
        var done = false;
        try
        {
            MediaFoundationApi.Startup();
            MediaFoundationInterop.MFCreateSourceReaderFromURL(source, null, out reader);
            reader.SetStreamSelection(MediaFoundationInterop.MF_SOURCE_READER_ALL_STREAMS, false);
            reader.SetStreamSelection(FirstVideo, true);

            var attributes = MediaFoundationApi.CreateAttributes(1);
            attributes.SetGUID(MediaFoundationAttributes.MF_TRANSCODE_CONTAINERTYPE, TranscodeContainerTypes.MFTranscodeContainerType_MPEG4);
            try { MediaFoundationInterop.MFCreateSinkWriterFromURL(destination, null, attributes, out writer); }
            finally { Mp4Writer.Release(attributes); }

            // The reader hands on the pictures as the file holds them, and a stream given no input
            // type takes them as they come: nothing is decoded or encoded again.
            reader.GetCurrentMediaType(FirstVideo, out var pictures);
            int stream;
            try { writer.AddStream(pictures, out stream); }
            finally { Mp4Writer.Release(pictures); }
            writer.BeginWriting();

            while (true)
            {
                reader.ReadSample(FirstVideo, 0, out _, out var flags, out _, out var sample);
                if (sample is not null)
                {
                    try { writer.WriteSample(stream, sample); }
                    finally { Mp4Writer.Release(sample); }
                }
                if ((flags & MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR) != 0) return false;
                if ((flags & MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) != 0) break;
            }
            writer.DoFinalize();
            done = true;
            return true;
        }
        catch (COMException)
        {
            return false;
        }
        finally
        {
            if (writer is not null) Mp4Writer.Release(writer);
            if (reader is not null) Mp4Writer.Release(reader);
            if (!done) File.Delete(destination);
        }
    }
}
