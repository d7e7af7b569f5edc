/*
 * Gives blocking channel I/O, command execution and SCP streams on top of one non-blocking libssh2
 * session that several threads can share. Each libssh2 call runs inside InvokeNative under _Lock.
 * When a call would block, the lock is released, the socket is polled in the direction libssh2
 * waits for, and the call is retried. Channels are set up one at a time under _OpenLock, and their
 * handles are freed through ReleaseHandle. Dispose zeroes the session handle under the same lock,
 * after which InvokeNative throws OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

//A libssh2 session over a connected socket. The session is non-blocking: every call goes through InvokeNative(),
//which holds the session lock and waits on the socket while libssh2 says EAGAIN.
public class SshSession : IDisposable {
	public delegate T LIBSSH2Action<T>();

	/// <summary>
	/// Byte totals added to by the read and write helpers below; BytesReceived is the same value as
	/// Read.
	/// </summary>
	public class TransferStatistics {
		public long Read, Written;
		public long BytesReceived => Read;
	}

	/// <summary>
	/// libssh2's would-block return code; WouldBlock compares int and long results against it.
	/// </summary>
	const int EAGAIN = -37;
	public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	readonly object _Lock = new object();
	readonly Socket _Socket;
	IntPtr _Session;
	string _HomeDirectory;
	/// <summary>
	/// Time of the last RecordSendTime call; ThrottleIfNeeded keeps at least
	/// MinimumPtyRequestInterval milliseconds after it.
	/// </summary>
	DateTime _LastPtyRequest;
	const int MinimumPtyRequestInterval = 50;

	public IntPtr SessionHandle => _Session;
	public readonly string HostName;
	public readonly int Port;
	public string Username { get; internal set; }
	protected bool ForwardX11 { get; set; }
	public readonly TransferStatistics TransferCounters = new TransferStatistics();

	/// <summary>
	/// Readers registered through AddPendingChannel. The flag and the event below are both set on
	/// every add or remove.
	/// </summary>
	protected readonly List<IChunkReader> PendingChannels = new List<IChunkReader>();
	protected bool channelsChanged;
	protected readonly AutoResetEvent ChannelsChanged = new AutoResetEvent(false);

	public event EventHandler Disconnected;

	protected SshSession(Socket socket, string host, int port, bool compress) {
		_Socket = socket;
		HostName = host;
		Port = port;
		_Session = LibSsh2Native.SessionInit();
		if (_Session == IntPtr.Zero)
			throw new Exception("Cannot create a libssh2 session");
		try {
			if (compress)
				LibSsh2Native.SessionFlag(_Session, 2, 1); //LIBSSH2_FLAG_COMPRESS
			// Blocking is switched off before the handshake, so the handshake itself goes through
			// InvokeNative's poll-and-retry loop.
			LibSsh2Native.SessionSetBlocking(_Session, 0);
			int result = InvokeNative(() => LibSsh2Native.SessionHandshake(_Session, socket.Handle));
			if (result != 0)
				throw new Libssh2Exception(result, ": " + LibSsh2Native.SessionLastErrorText(_Session));
		} catch {
			// On any failure the session is freed and the handle zeroed before rethrowing, so the
			// object never keeps a half-built session.
			LibSsh2Native.SessionFree(_Session);
			_Session = IntPtr.Zero;
			throw;
		}
	}

	/// <summary>
	/// An int or long result equal to EAGAIN means try again, and so does a null pointer while the
	/// session's last error is EAGAIN. No other result type counts as would-block.
	/// </summary>
	static bool WouldBlock(object result, IntPtr session) {
		if (result is int i)
			return i == EAGAIN;
		if (result is long l)
			return l == EAGAIN;
		if (result is IntPtr p)
			return p == IntPtr.Zero && LibSsh2Native.SessionLastError(session) == EAGAIN;
		return false;
	}

	/// <summary>
	/// Repeats action under the session lock until it stops reporting would-block. The lock is
	/// released before polling so other threads can run their calls in the meantime.
	/// </summary>
	public T InvokeNative<T>(LIBSSH2Action<T> action) {
		while (true) {
			int directions;
			lock (_Lock) {
				if (_Session == IntPtr.Zero)
					throw new OperationCanceledException("The SSH session to " + HostName + " is closed");
				T result = action();
				if (!WouldBlock(result, _Session))
					return result;
				// The block directions are read while the lock is still held, so they belong to
				// this call and not to another thread's.
				directions = LibSsh2Native.SessionBlockDirections(_Session);
			}
			// The poll waits at most 100 ms (100000 microseconds). Only an outbound-only wait
			// checks writability; every other case checks readability. If Dispose closes the
			// socket, the poll ends, and the next pass sees the zeroed session and throws.
			try {
				//LIBSSH2_SESSION_BLOCK_INBOUND = 1, LIBSSH2_SESSION_BLOCK_OUTBOUND = 2
				_Socket.Poll(100000, directions == 2 ? SelectMode.SelectWrite : SelectMode.SelectRead);
			} catch (ObjectDisposedException) {
			}
		}
	}

	/// <summary>
	/// Runs action once under the lock with no retry, for callers that handle a would-block result
	/// themselves.
	/// </summary>
	public T InvokeNativeLocked<T>(LIBSSH2Action<T> action) {
		lock (_Lock)
			return action();
	}

	/// <summary>
	/// The reader itself is the token RemovePendingChannel expects back; the event is set outside
	/// the list lock.
	/// </summary>
	public object AddPendingChannel(IChunkReader reader) {
		lock (PendingChannels) {
			PendingChannels.Add(reader);
			channelsChanged = true;
		}
		ChannelsChanged.Set();
		return reader;
	}

	public void RemovePendingChannel(object token) {
		lock (PendingChannels) {
			PendingChannels.Remove((IChunkReader)token);
			channelsChanged = true;
		}
		ChannelsChanged.Set();
	}

	protected void RaiseDisconnected() {
		Disconnected?.Invoke(this, EventArgs.Empty);
	}

	//Two threads may dispose one channel (CapturedCommand's Closed handler and its owner): the handle is freed once
	public void ReleaseHandle(ref IntPtr channel) {
		// The exchange swaps in zero atomically, so when two callers race only one gets the
		// non-zero handle and frees it.
		IntPtr h = Interlocked.Exchange(ref channel, IntPtr.Zero);
		if (h != IntPtr.Zero)
			InvokeNative(() => LibSsh2Native.ChannelFree(h));
	}

	//Blocking read; returns 0 at EOF
	public int ReadChannelData(IntPtr channel, int stream, byte[] buffer, int offset, int count) {
		// Would-block results are retried inside InvokeNative, so any negative value reaching here
		// is a real error.
		int read = InvokeNative(() => LibSsh2Native.ChannelRead(channel, stream, buffer, offset, count));
		if (read < 0)
			throw new Libssh2Exception(read);
		TransferCounters.Read += read;
		return read;
	}

	//Blocking read of whichever of the two streams has data first
	public int ReadEitherStream(IntPtr channel, int first, int last, byte[] buffer, int offset, int count, out int stream) {
		int from = first;
		int read = InvokeNative(() => {
			// from is reset on each pass because InvokeNative may run this lambda many times.
			from = first;
			int r = LibSsh2Native.ChannelRead(channel, first, buffer, offset, count);
			// The first stream wins whenever it has data or a real error.
			if (r > 0 || (r < 0 && r != EAGAIN))
				return r;
			int r2 = LibSsh2Native.ChannelRead(channel, last, buffer, offset, count);
			from = last;
			// If the first stream would block and the second is at EOF, EAGAIN is returned so the
			// loop waits instead of reporting the end. For example, stdout EAGAIN with stderr 0
			// waits, while stdout 0 with stderr 0 returns 0.
			return (r2 == 0 && r == EAGAIN) ? EAGAIN : r2;
		});
		stream = from;
		if (read < 0)
			throw new Libssh2Exception(read);
		TransferCounters.Read += read;
		return read;
	}

	//One non-blocking read; the caller holds the session lock
	public int ReadChannelDataNonBlocking(IntPtr channel, int stream, byte[] buffer) {
		// The result comes back raw, including EAGAIN and errors; only positive counts are added
		// to the statistics.
		int read = LibSsh2Native.ChannelRead(channel, stream, buffer, 0, buffer.Length);
		if (read > 0)
			TransferCounters.Read += read;
		return read;
	}

	//Writes all bytes
	public void WriteChannelData(IntPtr channel, int stream, byte[] buffer, int offset, int count) {
		// Partial writes are continued by moving offset and count by what each call accepted, and
		// the lambda reads the updated values on every call. A count of 0 sends nothing.
		while (count > 0) {
			int done = InvokeNative(() => LibSsh2Native.ChannelWrite(channel, stream, buffer, offset, count));
			if (done < 0)
				throw new Libssh2Exception(done);
			TransferCounters.Written += done;
			offset += done;
			count -= done;
		}
	}

	public void ThrottleIfNeeded() {
		// For example, a send recorded 20 ms ago gives a 30 ms sleep. With no send recorded yet
		// the wait is negative and nothing sleeps.
		TimeSpan wait = _LastPtyRequest.AddMilliseconds(MinimumPtyRequestInterval) - DateTime.Now;
		if (wait > TimeSpan.Zero)
			Thread.Sleep(wait);
	}

	public void RecordSendTime() {
		_LastPtyRequest = DateTime.Now;
	}

	public void StartChannelProcess(IntPtr channel, string command) {
		// A null command asks for a shell with no payload; otherwise an exec request carries the
		// command as UTF-8 bytes.
		byte[] message = command == null ? null : Encoding.UTF8.GetBytes(command);
		string request = command == null ? "shell" : "exec";
		int result = InvokeNative(() => LibSsh2Native.ChannelProcessStartup(channel, request, (uint)request.Length, message, message == null ? 0 : (uint)message.Length));
		if (result != 0)
			throw new Libssh2Exception(result, ": cannot start " + (command ?? "the shell"));
	}

	IntPtr OpenChannelHandle() {
		IntPtr h = InvokeNative(() => LibSsh2Native.ChannelOpenSession(_Session));
		// A null handle means failure and is reported with the session's last error code.
		if (h == IntPtr.Zero)
			throw new Libssh2Exception(LibSsh2Native.SessionLastError(_Session), ": cannot open a channel");
		return h;
	}

	//libssh2 keeps part of a channel's setup state in the session: channels are set up one at a time
	readonly object _OpenLock = new object();

	public Libssh2Channel OpenChannel(string command, string terminalType, ChannelMode mode) {
		return OpenChannel(command, terminalType, ForwardX11, mode);
	}

	Libssh2Channel OpenChannel(string command, string terminalType, bool forwardX11, ChannelMode mode) {
		lock (_OpenLock) {
			IntPtr h = OpenChannelHandle();
			// If the channel constructor throws, the handle is released, so a failed setup leaves
			// no open channel.
			try {
				return new Libssh2Channel(this, h, command, terminalType, forwardX11, mode);
			} catch {
				ReleaseHandle(ref h);
				throw;
			}
		}
	}

	public Libssh2Channel ExecCommand(string command, string terminalType, ChannelMode mode) {
		return OpenChannel(command, terminalType, mode);
	}

	//Runs a command and returns its output lines (stderr merged when the mode says so) and its exit code
	List<string> RunCommand(string command, string terminalType, ChannelMode mode, out int exitCode) {
		// stdout is read to its end before waiting for the close; the exit status is read only
		// after WaitForClose.
		using (var channel = OpenChannel(command, terminalType, mode)) {
			var lines = new List<string>();
			using (var reader = new StreamReader(channel.StandardOutput, Encoding.UTF8)) {
				string line;
				while ((line = reader.ReadLine()) != null)
					lines.Add(line);
			}
			channel.WaitForClose();
			exitCode = channel.ExitStatus;
			return lines;
		}
	}

	//Returns the stdout lines of a command, or null if checkExitCode is set and the command failed
	public List<string> RunCommandLines(string command, bool checkExitCode = true, string terminalType = null) {
		var lines = RunCommand(command, terminalType, ChannelMode.Ignore, out int exitCode);
		// With checkExitCode false, the lines are returned whatever the exit code.
		if (checkExitCode && exitCode != 0)
			return null;
		return lines;
	}

	public List<string> ExecCommand(string command, bool checkExitCode, string terminalType) {
		return RunCommandLines(command, checkExitCode, terminalType);
	}

	//Returns the stdout and stderr lines of a command
	public List<string> RunCommand(string command, out int? exitCode, string terminalType = null) {
		// Merge mode here, where RunCommandLines uses Ignore; exitCode is assigned on every
		// successful return.
		var lines = RunCommand(command, terminalType, ChannelMode.Merge, out int code);
		exitCode = code;
		return lines;
	}

	public string ResolveHomePath(string relativePath) {
		if (_HomeDirectory == null)
			_HomeDirectory = RunCommandLines("pwd")?[0] ?? throw new Exception("Cannot find the home directory on " + HostName);
		return SlashPath.CombinePaths(_HomeDirectory, relativePath);
	}

	internal static string QuoteShellArgument(string arg) {
		// Each embedded quote becomes '\'' inside single quotes, so it's turns into 'it'\''s'.
		return "'" + arg.Replace("'", "'\\''") + "'";
	}

	Libssh2Channel OpenScpChannel(string command) {
		// SCP channels get no terminal and no X11 forwarding, whatever the session's ForwardX11
		// setting.
		return OpenChannel(command, null, false, ChannelMode.Ignore);
	}

	//Sends a file over SCP; disposing the stream completes the transfer
	public RemoteWriteStream OpenUploadStream(string path, long length, DateTime mtime, int? mode) {
		// scp -t makes the remote side receive into path; -p carries the modification time and
		// mode.
		return new RemoteWriteStream(OpenScpChannel("scp -p -t " + QuoteShellArgument(path)), path, length, mtime, mode);
	}

	public RemoteWriteStream OpenWrite(string path, long length, DateTime mtime, int? mode) {
		return OpenUploadStream(path, length, mtime, mode);
	}

	//Receives a file over SCP
	public RemoteReadStream OpenReadStream(string path) {
		// scp -f makes the remote side send path.
		return new RemoteReadStream(OpenScpChannel("scp -p -f " + QuoteShellArgument(path)));
	}

	public RemoteReadStream OpenFile(string path) {
		return OpenReadStream(path);
	}

	//Sends a keepalive when one is due; throws when the connection is gone
	public int SendKeepalive() {
		int seconds = 0;
		// libssh2 writes the number of seconds until the next keepalive is due into seconds.
		int result = InvokeNative(() => LibSsh2Native.KeepaliveSend(_Session, out seconds));
		if (result < 0)
			throw new Libssh2Exception(result);
		return seconds;
	}

	public virtual void Dispose() {
		// While this lock is held, no libssh2 call can run. Blocking mode lets the disconnect
		// message go out before the session is freed. The socket is closed even if the session was
		// already gone.
		lock (_Lock) {
			if (_Session != IntPtr.Zero) {
				LibSsh2Native.SessionSetBlocking(_Session, 1);
				LibSsh2Native.SessionDisconnect(_Session, 11, "Normal shutdown", "");
				LibSsh2Native.SessionFree(_Session);
				_Session = IntPtr.Zero;
			}
			_Socket.Close();
		}
	}
}
