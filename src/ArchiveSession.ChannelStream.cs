/*
 * Exposes one channel of the owning ArchiveSession as a forward-only Stream whose direction is
 * fixed when it is created. Reads go to the owner's ReadData, writes to its session object with
 * the owner's handle, and Flush to the owner's FlushStream, each call tagged with channelId.
 * Seeking, length and position are not supported.
 */
using System;
using System.IO;





public partial class ArchiveSession : System.IDisposable
{
public class ChannelStream : System.IO.Stream
{
    /// <summary>
    /// The session that does the actual I/O; every member forwards to it together with channelId.
    /// </summary>
    private ArchiveSession owner;
    private int channelId;
    /// <summary>
    /// Fixes the direction for the stream's lifetime: CanRead returns it, and CanWrite returns its
    /// opposite.
    /// </summary>
    private bool isReadStream;
    private bool readFully;

    public ChannelStream(ArchiveSession owner, int channelId, bool isReadStream)
    {
        this.owner = owner;
        this.channelId = channelId;
        this.isReadStream = isReadStream;
    }
    public override bool CanWrite
    {
        get {return  ! this.isReadStream;}
    }
    public override bool CanSeek
    {
        get {return false;}
    }
    public override bool CanRead
    {
        get {return this.isReadStream;}
    }
    public override void Flush()
    {
        this.owner.FlushStream(this.channelId);
    }
    public override long Length
    {
        get {throw new System.NotSupportedException();}
    }
    public override long Position
    {
        get {throw new System.NotSupportedException();}
        set {throw new System.NotSupportedException();}
    }
    public override long Seek(long offset, System.IO.SeekOrigin origin)
    {
        throw new System.NotSupportedException();
    }
    public override void SetLength(long value)
    {
        throw new System.NotSupportedException();
    }
    public override int Read(System.Byte[] buffer, int offset, int count)
    {
        // With readFully set, ReadData is called until count bytes arrive or it returns 0 or less;
        // that result is returned as is if nothing was read yet, otherwise the partial total is.
        // Example: count 100, calls returning 60 then 0 give 60.
        if (this.readFully)
        {
            int total = 0;
            while (total < count)
            {
                int done = this.owner.ReadData(this.channelId, buffer, offset + total, count - total);
                if (done <= 0)
                {
                    if (total != 0)
                    {break;}
                    return done;
                }
                 {total += done;}
            }
            return total;
        }
        return this.owner.ReadData(this.channelId, buffer, offset, count);
    }
    public override void Write(System.Byte[] buffer, int offset, int count)
    {
        // Writes skip the owner's own methods and go straight to its session object, passing its
        // handle and this channel; the whole count is handed over in one call.
        this.owner.session.WriteChannelData(this.owner.handle, this.channelId, buffer, offset, count);
    }
}
} // ArchiveSession
