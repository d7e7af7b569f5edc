/*
 * Repeats Stream and Socket reads and writes until the requested count is moved or a call returns
 * zero or less. The return value is the count actually moved. A result shorter than requested
 * means the stream ended or the socket stopped delivering.
 */
using System.IO;
using System.Net.Sockets;

public static class IoExtensions
{
	public static int ReadFully(this Stream s, byte[] buf, int length)
	{
		int read=0;
		while (read<length)
		{
			int read2=s.Read(buf, read, length-read);
			if (read2<=0) 
				break;
			read+=read2;
		}
		return read;
	}

	public static void WriteAll(this Stream s, byte[] buf)
	{
		s.Write(buf, 0, buf.Length);
	}

	public static int ReceiveFully(this Socket s, byte[] buf, int offset, int length)
	{
		int read=0;
		while (read<length)
		{
			int read2 = s.Receive(buf, offset+read, length-read, SocketFlags.None);
			if (read2<=0) 
				break;
			read+=read2;
		}
		return read;
	}

	public static int SendAll(this Socket s, byte[] buf, int offset, int length)
	{
		int sent=0;
		while (sent<length)
		{
			int sent2 = s.Send(buf, offset+sent, length-sent, SocketFlags.None);
			if (sent2<=0) 
				break;
			sent+=sent2;
		}
		return sent;
	}

	/// <summary>
	/// Fills the whole buffer from offset 0.
	/// </summary>
	public static int ReceiveFully(this Socket s, byte[] buf)
	{
		return ReceiveFully(s, buf, 0, buf.Length);
	}
}
