/*
 * Wraps a native libssh2 channel handle and sends each native call through the owning SshSession,
 * mostly via InvokeNative, turning failing return codes into Libssh2Exception. The base class
 * covers EOF, flush, close and disposal. The derived channel adds pty and X11 requests, stdout and
 * stderr streams, and an event-driven read path. Turning ReadAsyncEnabled on registers the channel
 * with the session and runs one ReadChunk pass. That pass drains stream 0, drains stream 1 when
 * the mode is the default, then reports EOF and closure once each. Dispose turns async reading off
 * before closing the native channel and releasing the handle.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public partial class ArchiveSession : IDisposable {
	/// <summary>
	/// Native channel pointer passed to every libssh2 call; Dispose hands it to the session by
	/// reference for release.
	/// </summary>
	protected IntPtr handle;
	/// <summary>
	/// Guards ChannelClose so it is sent at most once; the handle release below is checked
	/// separately.
	/// </summary>
	protected bool disposed;
	protected readonly SshSession session;

	public SshSession Session {
		get { return session; }
	}

	protected ArchiveSession(SshSession session, IntPtr handle) {
		this.session = session;
		this.handle = handle;
	}

	public bool IsEof {
		get {
			int result = session.InvokeNative(new SshSession.LIBSSH2Action<int>(GetEofValue));
			// ChannelEof is negative on error, zero while more data may come and positive once the
			// peer has sent EOF.
			if (result < 0) throw new Libssh2Exception(result);
			return result != 0;
		}
	}

	public void FlushStream(int streamId) {
		int result = session.InvokeNative(new SshSession.LIBSSH2Action<int>(() => LibSsh2Native.ChannelFlush(handle, streamId)));
		if (result < 0) throw new Libssh2Exception(result);
	}

	public void Close() {
		int result = session.InvokeNative(new SshSession.LIBSSH2Action<int>(SendEofOnClose));
		// Close only sends EOF; the native ChannelClose is issued from Dispose.
		if (result != 0) throw new Libssh2Exception(result);
	}

	public void SendEof() {
		int result = session.InvokeNative(new SshSession.LIBSSH2Action<int>(SendChannelEof));
		if (result != 0) throw new Libssh2Exception(result);
	}

	public bool IsDataAvailable() {
		// Poll errors come back as non-positive values, so they read as false instead of throwing.
		return session.InvokeNativeLocked(new SshSession.LIBSSH2Action<int>(PollChannelRead)) > 0;
	}

	public void WaitForClose() {
		int result = session.InvokeNative(new SshSession.LIBSSH2Action<int>(WaitEofAndClosed));
		if (result != 0) throw new Libssh2Exception(result);
	}

	public virtual void Dispose() {
		if (!disposed) {
			disposed = true;
			// The ChannelClose result is ignored so disposal carries on to the handle release.
			session.InvokeNative(new SshSession.LIBSSH2Action<int>(CloseChannel));
		}
		if (handle != IntPtr.Zero)
			session.ReleaseHandle(ref handle);
	}

	protected virtual int ReadData(int streamId, byte[] buffer, int offset, int count) {
		return session.ReadChannelData(handle, streamId, buffer, offset, count);
	}

	private int GetEofValue() {
		return LibSsh2Native.ChannelEof(handle);
	}

	private int SendEofOnClose() {
		return LibSsh2Native.ChannelSendEof(handle);
	}

	private int SendChannelEof() {
		return LibSsh2Native.ChannelSendEof(handle);
	}

	private int PollChannelRead() {
		return LibSsh2Native.PollChannelRead(handle);
	}

	private int WaitEofAndClosed() {
		return LibSsh2Native.ChannelWaitEofAndClosed(handle);
	}

	private int CloseChannel() {
		return LibSsh2Native.ChannelClose(handle);
	}
}

public class Libssh2Channel : ArchiveSession, IChunkReader, IChannelHandle {
	public readonly string terminalType;

	/// <summary>
	/// Non-null while the channel is registered with the session for async reads; ReadAsyncEnabled
	/// is derived from it.
	/// </summary>
	private object pendingToken;
	private readonly object syncObject = new object();
	private bool eofSignaled;
	/// <summary>
	/// An int so Interlocked.Exchange can let only one of ReadChunk or Dispose raise Closed.
	/// </summary>
	private int closedFlag;
	private ChannelMode mode;

	public event ChannelDataHandler DataReceived;
	public event ObjectHandler EofReceived;
	public event ObjectHandler Closed;

	public ChannelStream StdErr {
		get {
			// In DirectRead mode stderr is delivered through ReadData and DataReceived, so no
			// separate stream is offered.
			if (DirectRead)
				return null;
			return errorStream;
		}
	}

	public int ReadStderr(byte[] buffer, int offset, int count, out bool isStderr) {
		int stream;
		// Reads whichever of streams 1 and 0 yields data; the out value tells which one it was.
		int read = session.ReadEitherStream(handle, 1, 0, buffer, offset, count, out stream);
		isStderr = stream == 1;
		return read;
	}

	internal Libssh2Channel(SshSession session, IntPtr handle, string command, string terminalType, bool forwardX11, ChannelMode mode) : base(session, handle) {
		// SSH pty and X11 requests must precede the command start below, hence this order.
		if (terminalType != null)
			RequestPty(80, 25, terminalType, null, 0, 0);

		this.terminalType = terminalType;
		if (forwardX11)
			RequestX11(0);

		// The native mode call is made only when the value differs from the field's default.
		ExtendedDataMode = mode;
		session.StartChannelProcess(this.handle, command);
		// Both of these use stream id 0; errorStream uses id 1.
		inputStream = new ChannelStream(this, 0, true);
		outputStream = new ChannelStream(this, 0, false);
		errorStream = new ChannelStream(this, 1, true);
	}

	private int RequestX11(int screenNumber) {
		return session.InvokeNative(new SshSession.LIBSSH2Action<int>(() => LibSsh2Native.ChannelRequestX11(handle, 0, null, null, screenNumber)));
	}

	private void RequestPty(int columns, int rows, string term = "ansi", string modes = null, int pixelWidth = 0, int pixelHeight = 0) {
		// Request traffic is throttled before the call and its send time is recorded only on
		// success.
		session.ThrottleIfNeeded();
		int result = session.InvokeNative(new SshSession.LIBSSH2Action<int>(() =>
			LibSsh2Native.ChannelRequestPty(handle, term, term.Length, modes, modes == null ? 0 : modes.Length, columns, rows, pixelWidth, pixelHeight)));
		if (result != 0) throw new PtyRequestException(new Libssh2Exception(result));
		session.RecordSendTime();
	}

	/// <summary>
	/// Changes the terminal size to the specified size in characters and pixels
	/// </summary>
	/// <param name="cols">Columns</param>
	/// <param name="rows">Rows</param>
	/// <param name="width">Width of the view in pixels</param>
	/// <param name="height">Height of the view in pixels</param>
	public void ResizePty(int cols, int rows, int width = 0, int height = 0) {
		int result = session.InvokeNative(new SshSession.LIBSSH2Action<int>(() =>
			LibSsh2Native.ChannelRequestPtySize(handle, cols, rows, width, height)));
		if (result != 0) throw new Libssh2Exception(result);
	}

	public bool ReadAsyncEnabled {
		get {
			return pendingToken != null;
		}
		set {
			bool start = false;
			// The lock makes the state check and the register or unregister one step; the initial
			// read runs outside it.
			lock (syncObject) {
				if (ReadAsyncEnabled == value)
					return;
				if (value) {
					pendingToken = session.AddPendingChannel(this);
					start = true;
				} else {
					session.RemovePendingChannel(pendingToken);
					pendingToken = null;
				}
			}

			if (start) {
				// 262144 bytes is 256 KiB for the first pass.
				byte[] buffer = new byte[262144];
				bool gotError = false;
				int bytesRead = 0;
				// Passing a null deferred list means Closed, if due, is raised inline here.
				session.InvokeNativeLocked(new SshSession.LIBSSH2Action<int>(() => {
					((IChunkReader)this).ReadChunk(ref buffer, ref gotError, ref bytesRead, null);
					return 0;
				}));
			}
		}
	}

	void IChunkReader.ReadChunk(ref byte[] buffer, ref bool gotError, ref int bytesRead, List<ThreadStart> deferred) {
		int read;
		do {
			// Loops until a read returns zero or a negative value; each non-negative result, zero
			// included, reaches DataReceived, and handler exceptions are swallowed so draining
			// goes on.
			read = session.ReadChannelDataNonBlocking(handle, 0, buffer);
			if (read == SshConnection.SocketReceiveError)
				gotError = true;
			if (read > 0)
				bytesRead += read;
			if (read >= 0 && DataReceived != null) {
				try {
					DataReceived(this, buffer, 0, read, 0);
				} catch {
				}
			}
		} while (read > 0);

		// Stream 1 is drained here only in the default mode, as set through
		// ChannelSetExtendedDataMode.
		if (mode == default(ChannelMode)) {
			do {
				read = session.ReadChannelDataNonBlocking(handle, 1, buffer);
				if (read > 0)
					bytesRead += read;
				if (read >= 0 && DataReceived != null) {
					try {
						DataReceived(this, buffer, 0, read, 1);
					} catch {
					}
				}
			} while (read > 0);
		}

		if (!eofSignaled && LibSsh2Native.ChannelEof(handle) > 0) {
			if (EofReceived != null)
				EofReceived(this);
			eofSignaled = true;
			// Counting EOF as one byte lets the caller see progress even when no data arrived.
			bytesRead++;
		}

		if (closedFlag == 0 && LibSsh2Native.ChannelWaitClosed(handle) >= 0) {
			// With a deferred list the Closed call is queued for the caller to run later instead
			// of being raised during the read pass.
			if (Interlocked.Exchange(ref closedFlag, 1) == 0 && Closed != null) {
				if (deferred != null)
					deferred.Add(RaiseClosed);
				else
					Closed(this);
			}
			bytesRead++;
		}
	}

	public override void Dispose() {
		// Unregistering first keeps further read passes off a channel that is being closed.
		ReadAsyncEnabled = false;
		base.Dispose();
		// Raises Closed only if ReadChunk has not already claimed the flag.
		if (Interlocked.Exchange(ref closedFlag, 1) == 0 && Closed != null)
			Closed(this);
	}

	public ChannelMode ExtendedDataMode {
		get {
			return mode;
		}
		set {
			lock (syncObject) {
				if (value == mode)
					return;
				mode = value;
				int result = session.InvokeNative(new SshSession.LIBSSH2Action<int>(() => LibSsh2Native.ChannelSetExtendedDataMode(handle, (int)value)));
				if (result != 0)
					throw new Libssh2Exception(result);
			}
		}
	}

	public int ExitStatus {
		// Read directly, without going through InvokeNative.
		get { return LibSsh2Native.ChannelGetExitStatus(handle); }
	}

	public bool DirectRead { get; set; }

	protected override int ReadData(int streamId, byte[] buffer, int offset, int count) {
		if (streamId == 0 && DirectRead) {
			int stream, read;
			// Stderr chunks go to DataReceived and the loop continues; for example, 10 stderr
			// bytes then 5 stdout bytes raise one event of 10 and return 5.
			while (true) {
				read = session.ReadEitherStream(handle, 1, 0, buffer, offset, count, out stream);
				if (read <= 0 || stream != 1)
					break;
				if (DataReceived != null)
					DataReceived(this, buffer, offset, read, stream);
			}
			return read;
		}
		return base.ReadData(streamId, buffer, offset, count);
	}

	private void RaiseClosed() {
		Closed(this);
	}

	private ChannelStream inputStream, outputStream, errorStream;

	//stdout (also written to by the sync helper's protocol, which shares one stream for both directions)
	public ChannelStream Stream => inputStream;
	public ChannelStream StandardOutput => inputStream;

	//stdin
	public ChannelStream WriteStream => outputStream;
	public ChannelStream OutputStream => outputStream;
	public ChannelStream ManagedStdIn => outputStream;
	public ChannelStream Input => outputStream;

	/// <summary>
	/// Writes to the stdin stream, the same one WriteStream returns.
	/// </summary>
	public void WriteControlStream(byte[] data, int offset, int count) {
		outputStream.Write(data, offset, count);
	}

	public void Wait() {
		WaitForClose();
	}
}
