/*
 * Copies one stream into another in chunks of at most the buffer size, reporting cumulative
 * progress and returning the number of bytes actually copied.
 */
using System;
using System.IO;

public static class StreamCopier
{
    public delegate void ProgressCallback(long done, long total);

    public static long Copy(Stream source, Stream destination, ProgressCallback progress = null, long length = -1L, long bufferSize = BufferSize)
    {
        return StreamCopier.CopyWithBuffer(source, destination, new byte[bufferSize], progress, length);
    }

    public static long CopyWithBuffer(Stream source, Stream destination, byte[] buffer, ProgressCallback progress = null, long length = -1L)
    {
        // A negative length means copying up to source.Length.
        if (length < 0L)
        {
            length = source.Length;
        }

        if (buffer == null)
        {
            buffer = new byte[StreamCopier.BufferSize];
        }

        long copied = 0L;
        while (copied < length)
        {
            // For example, a length of 300000 with the default buffer reads 262144 bytes, then
            // 37856.
            long chunk = Math.Min(buffer.Length, length - copied);
            int read = source.Read(buffer, 0, (int)chunk);
            // If the source ends early, the shorter count is returned.
            if (read <= 0)
            {
                return copied;
            }

            destination.Write(buffer, 0, read);
            copied += read;
            if (progress != null)
            {
                progress(copied, length);
            }
        }

        return copied;
    }

    /// <summary>
    /// 262144 bytes (256 KiB).
    /// </summary>
    public const int BufferSize = 0x40000;
}
