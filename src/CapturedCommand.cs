/*
 * Collects the output and exit status of a command running on a Libssh2Channel. The constructor
 * subscribes to the channel's data and close events and turns on asynchronous reading. Each data
 * chunk is appended to the stdout buffer when its stream number is 0, and to the stderr buffer
 * otherwise. On close the exit status is recorded, the wait handle is signalled and the channel is
 * released. Callers block on WaitForExit and then read ExitCode, Lines and ErrorOutput.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

public class CapturedCommand : IPipeSession, IDisposable
{
	private Libssh2Channel instance;

	private int exitCode;

	/// <summary>
	/// Manual reset, so once the channel closes every later WaitForExit returns true at once.
	/// </summary>
	private ManualResetEvent _exited = new ManualResetEvent(initialState: false);

	private byte[] stdOut = new byte[0];

	private byte[] stdErr = new byte[0];

	public CapturedCommand(Libssh2Channel instance)
	{
		this.instance = instance;
		instance.Closed += OnProcessFinished;
		instance.DataReceived += OnDataArrived;
		instance.ReadAsyncEnabled = true;
	}

	private void OnDataArrived(object sender, byte[] buff, int offset, int count, int streamNumber)
	{
		if (streamNumber == 0)
		{
			int oldLength = stdOut.Length;
			// Each chunk grows the buffer by exactly count bytes: 10 bytes held plus a 5-byte
			// chunk gives a 15-byte array, with the chunk copied starting at index 10.
			Array.Resize(ref stdOut, oldLength + count);
			Array.Copy(buff, offset, stdOut, oldLength, count);
		}
		else
		{
			int oldLength = stdErr.Length;
			Array.Resize(ref stdErr, oldLength + count);
			Array.Copy(buff, offset, stdErr, oldLength, count);
		}
	}

	private void OnProcessFinished(object o)
	{
		// The exit status is read before the channel is disposed and the reference cleared.
		exitCode = instance.ExitStatus;
		_exited.Set();
		instance.Dispose();
		instance = null;
	}

	public bool WaitForExit(int timeout)
	{
		return _exited.WaitOne(timeout, exitContext: false);
	}

	public int ExitCode => exitCode;

	private List<string> SplitLines(byte[] array)
	{
		// Returns null rather than an empty list when no stdout arrived, so callers must check for
		// null before reading Count.
		if (array.Length == 0)
		{
			return null;
		}
		List<string> list = new List<string>();
		using (StreamReader streamReader = new StreamReader(new MemoryStream(array)))
		{
			string text;
			while ((text = streamReader.ReadLine()) != null)
			{
				list.Add(text);
			}
		}
		return list;
	}

	public List<string> Lines
	{
		get
		{
			return SplitLines(stdOut);
		}
	}

	public string ErrorOutput
	{
		get
		{
			if (stdErr.Length == 0)
			{
				return null;
			}
			// The whole stderr buffer is decoded as UTF-8 in one piece, so no character is split
			// across chunk boundaries.
			return Encoding.UTF8.GetString(stdErr);
		}
	}

	public void Dispose()
	{
		Libssh2Channel channel = instance;
		if (channel != null)
		{
			channel.Dispose();
		}
	}

	public void Send(string s)
	{
		byte[] array = Encoding.UTF8.GetBytes(s);
		instance.ManagedStdIn.Write(array, 0, array.Length);
	}

	public void SendInterrupt()
	{
		instance.ManagedStdIn.Write(new byte[1] { 3 }, 0, 1);
	}
}
