namespace GalnoRel.Camera.Nikon;

/// <summary>
/// Pulls the JPEG out of a Nikon live-view buffer. The image follows a header whose length is not
/// fixed, so the JPEG is located by its SOI marker within the first few kilobytes of the buffer.
/// </summary>
internal static class NikonLiveViewFrame
{
    /// <summary>How far into the buffer the JPEG start marker is searched for.</summary>
    public const int SearchWindow = 4096;

    public static byte[] Extract(byte[] buffer, int length)
    {
        if (buffer == null || length < 4)
        {
            return Array.Empty<byte>();
        }

        // Needs three bytes from i, so the scan stops two short of the end and within the first
        // 4096 bytes, e.g. a 100-byte buffer scans offsets 0..97.
        var limit = Math.Min(length - 2, SearchWindow);
        for (var i = 0; i < limit; i++)
        {
            if (buffer[i] == 0xFF && buffer[i + 1] == 0xD8 && buffer[i + 2] == 0xFF)
            {
                // Everything from the marker to the end of the buffer is returned, trailing bytes
                // included.
                var frame = new byte[length - i];
                Buffer.BlockCopy(buffer, i, frame, 0, frame.Length);
                return frame;
            }
        }

        return Array.Empty<byte>();
    }

    public static bool IsJpeg(byte[] bytes)
    {
        // Checks only the three leading marker bytes, not that the rest is a complete JPEG.
        return bytes != null && bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
    }
}
