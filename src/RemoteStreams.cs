using System;
using System.IO;
using System.Text;

//The client side of the SCP protocol over a channel running "scp -t" or "scp -f" on the remote side
public abstract class ScpStream : Stream {
	protected readonly Libssh2Channel Channel;

	protected ScpStream(Libssh2Channel channel) {
		Channel = channel;
	}

	protected void SendAcknowledgement() {
		Channel.WriteStream.Write(new byte[1], 0, 1);
	}

	protected int ReadByte(bool throwAtEof) {
		byte[] b = new byte[1];
		if (Channel.StandardOutput.Read(b, 0, 1) == 1)
			return b[0];
		if (throwAtEof)
			throw new IOException("The SCP connection was closed unexpectedly");
		return -1;
	}

	protected string ReadLine() {
		var bytes = new MemoryStream();
		int b;
		while ((b = ReadByte(true)) != '\n')
			bytes.WriteByte((byte)b);
		return Encoding.UTF8.GetString(bytes.ToArray());
	}

	//Reads the status byte that answers each SCP message: 0 is OK, 1 and 2 are followed by an error message
	protected void CheckReply() {
		int status = ReadByte(true);
		if (status != 0)
			throw new IOException("SCP: " + ReadLine());
	}

	protected void Finish() {
		Channel.Close();
		Channel.WaitForClose();
		Channel.Dispose();
	}

	public override bool CanSeek => false;
	public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
	public override void Flush() { }
	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();
}

public class RemoteWriteStream : ScpStream {
	readonly long _Length;
	long _Written;
	bool _Finished;

	/// <summary>
	/// Sink side: read the remote's initial status, optionally send times, then announce the file;
	/// each message is answered with a status byte. On any failure the channel is disposed here.
	/// </summary>
	internal RemoteWriteStream(Libssh2Channel channel, string path, long length, DateTime mtime, int? mode) : base(channel) {
		_Length = length;
		try {
			CheckReply();
			if (mtime != default(DateTime)) {
				long seconds = (long)(mtime.ToUniversalTime() - SshSession.UnixEpoch).TotalSeconds;
				// Seconds, then zero microseconds, sent as both modification and access time.
				Send($"T{seconds} 0 {seconds} 0\n");
			}
			// The mode is written in octal with four digits: the default 420 becomes "0644". Only
			// the file name is sent.
			Send($"C{Convert.ToString(mode ?? 420, 8).PadLeft(4, '0')} {length} {SlashPath.GetFileName(path)}\n");
		} catch {
			channel.Dispose();
			throw;
		}
	}

	void Send(string message) {
		byte[] data = Encoding.UTF8.GetBytes(message);
		Channel.WriteStream.Write(data, 0, data.Length);
		CheckReply();
	}

	public override bool CanRead => false;
	public override bool CanWrite => true;
	public override long Length => _Length;
	public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

	public override void Write(byte[] buffer, int offset, int count) {
		// The byte count was fixed in the C header, so writing beyond it would break the framing.
		if (_Written + count > _Length)
			throw new IOException("Writing past the announced file size");
		Channel.WriteStream.Write(buffer, offset, count);
		_Written += count;
	}

	protected override void Dispose(bool disposing) {
		if (disposing && !_Finished) {
			_Finished = true;
			try {
				if (_Written != _Length)
					throw new IOException($"Only {_Written} of {_Length} bytes were sent");
				// A zero byte ends the data; the remote then replies with its status.
				SendAcknowledgement();
				CheckReply();
			} finally {
				Finish();
			}
		}
		base.Dispose(disposing);
	}
}

public class RemoteReadStream : ScpStream {
	readonly long _Length;
	long _Remaining;
	bool _Finished;

	public readonly int Mode;
	public readonly DateTime ModificationTime;

	/// <summary>
	/// Source side: a zero byte asks the remote to start, and each T and C header is acknowledged
	/// the same way.
	/// </summary>
	internal RemoteReadStream(Libssh2Channel channel) : base(channel) {
		try {
			SendAcknowledgement();
			string header = ReadHeader();
			if (header.StartsWith("T")) {
				ModificationTime = SshSession.UnixEpoch.AddSeconds(long.Parse(header.Substring(1).Split(' ')[0]));
				SendAcknowledgement();
				header = ReadHeader();
			}
			if (!header.StartsWith("C"))
				throw new IOException("Unexpected SCP reply: " + header);
			// A limit of three keeps spaces inside the file name: "C0644 12 my file" gives mode
			// "0644", length 12, name "my file".
			string[] parts = header.Substring(1).Split(new[] { ' ' }, 3);
			Mode = Convert.ToInt32(parts[0], 8);
			_Remaining = _Length = long.Parse(parts[1]);
			SendAcknowledgement();
		} catch {
			channel.Dispose();
			throw;
		}
	}

	string ReadHeader() {
		int first = ReadByte(true);
		string line = ReadLine();
		if (first == 1 || first == 2)
			throw new IOException("SCP: " + line);
		return (char)first + line;
	}

	public override bool CanRead => true;
	public override bool CanWrite => false;
	public override long Length => _Length;
	public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

	public override int Read(byte[] buffer, int offset, int count) {
		if (_Remaining == 0)
			return 0;
		// Reads are capped at the bytes left, so the status byte after the data isn't taken as
		// file content.
		int done = Channel.StandardOutput.Read(buffer, offset, (int)Math.Min(count, _Remaining));
		if (done <= 0)
			throw new IOException("The SCP connection was closed unexpectedly");
		_Remaining -= done;
		return done;
	}

	protected override void Dispose(bool disposing) {
		if (disposing && !_Finished) {
			_Finished = true;
			// With data left unread the exchange can't be completed, so the channel is dropped
			// without the closing replies.
			if (_Remaining != 0)
				Channel.Dispose();
			else
				try {
					CheckReply();
					SendAcknowledgement();
				} finally {
					Finish();
				}
		}
		base.Dispose(disposing);
	}
}
