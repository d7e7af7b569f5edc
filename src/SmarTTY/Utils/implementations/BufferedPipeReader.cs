/*
 * Reads a PipeHandle through a 1024-byte buffer. position marks the next unread byte and available
 * counts what is left, so bytes fetched beyond a request are kept for the next Read.
 */
using System;

public class BufferedPipeReader : IDisposable {
    private readonly PipeHandle pipe;
    private int position;
    private int available;
    private byte[] buffer = new byte[1024];

    public BufferedPipeReader(PipeHandle pipe) {
        this.pipe = pipe;
    }

    // Returns buffered data first; with readAll set, keeps reading until count bytes arrive
    public int Read(byte[] data, int offset, int count, bool readAll) {
        int remaining = count;
        bool readFromPipe = false;
        int done = 0;
        while (true) {
            int chunk = Math.Min(available, remaining);
            if (chunk != 0) {
                Array.Copy(buffer, position, data, offset, chunk);
                done += chunk;
                offset += chunk;
                remaining -= chunk;
                position += chunk;
                available -= chunk;
            }
            if (remaining == 0) {
                return done;
            }
            // Without readAll, only one pipe read is made per call. For example, asking for 1500
            // bytes with an empty buffer copies the 1024 just read and returns 1024. With readAll,
            // it loops and reads again for the remaining 476.
            if (readFromPipe && !readAll) {
                return done;
            }
            position = 0;
            int received = pipe.Read(buffer, buffer.Length);
            available = Math.Max(received, 0);
            // A zero or negative pipe result ends the call. Bytes already copied are returned;
            // otherwise the raw result is returned unchanged.
            if (received <= 0) {
                if (done != 0) {
                    return done;
                }
                return received;
            }
            readFromPipe = true;
        }
    }

    public void Dispose() {
        pipe?.Dispose();
    }
}
