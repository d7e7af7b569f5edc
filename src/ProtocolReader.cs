/*
 * Buffers a channel's standard output and decodes records from it. ReadExactly copies from a fixed
 * buffer and refills it from the stream as needed, and it throws if the stream ends early. The
 * typed readers build on ReadExactly. Integers go through BitConverter, so their byte order
 * follows the host.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;

internal class ProtocolReader {
	private readonly Libssh2Channel channel;
	private int position, count;
	private byte[] buffer;
	public ProtocolReader (Libssh2Channel channel, int bufferSize = 0x10000) { this.buffer = new byte[bufferSize]; this.channel = channel; }

	public void ReadExactly (byte[] data, int length) {
		int i = 0;
		for ( ; ; ) {
			while ( this.position < this.count && length > 0 ) { data[i++] = this.buffer[this.position++]; length--; }
			if ( length == 0 ) break;
			// Refilling restarts at position 0. A read result of zero or less means no more data
			// can ever arrive.
			this.position = 0; this.count = this.channel.StandardOutput.Read(this.buffer, 0, this.buffer.Length);
			if ( this.count <= 0 ) throw new RemoteFileSet.RemoteFileSetReader.RemoteFileSetException("DravidorSync stream ended unexpectedly");
		}
	}

	public StatusCode ReadRecordType () { byte[] data = new byte[1]; this.ReadExactly(data, 1); return (StatusCode)data[0]; }
	public int ReadInt32 () { byte[] data = new byte[4]; this.ReadExactly(data, 4); return BitConverter.ToInt32(data, 0); }
	public long ReadInt64 () { byte[] data = new byte[8]; this.ReadExactly(data, 8); return BitConverter.ToInt64(data, 0); }
	/// <summary>
	/// Strings come as a 32-bit byte count followed by that many bytes, decoded as UTF-8.
	/// </summary>
	public string ReadString () { byte[] data = new byte[this.ReadInt32()]; this.ReadExactly(data, data.Length); return Encoding.UTF8.GetString(data); }
}
