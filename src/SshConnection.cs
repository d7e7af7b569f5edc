/*
 * Runs an SSH session with a background thread that pumps data from pending channels and forwards
 * X11 channels to a local TCP socket. The constructor registers a native channel callback and
 * starts Do, which calls DoIteration through InvokeNative until the session is disposed or a
 * socket error occurs. Each new channel becomes a SocketChannel that registers itself as pending.
 * The pump sends the channel's data to the socket, while the channel's own thread pushes socket
 * data back into the channel.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;

public class SshConnection : SshSession
{
	internal const int Success = 0;
	internal const int TryAgain = -37;
	internal const int SocketReceiveError = -43;

	Thread _Thread;
	bool _IsDisposed;
	public delegate TcpClient TcpClientFactory();
	LibSsh2Native.ChannelCallbacks _Callbacks;
	public readonly bool compressionEnabled;
	internal string RemoteExecutablePath;
	byte[] _ClientBuf;
	public TcpClientFactory ClientFactory;

	public SshConnection(Socket socket, string host, int port, bool compress, bool enableCompression)
		: base(socket, host, port, compress)
	{
		// The delegate is kept in a field so it stays reachable while native code can still call
		// it.
		_Callbacks = new LibSsh2Native.ChannelCallbacks(NewChannelHandler);
		LibSsh2Native.SetSessionCallback(SessionHandle, 4, _Callbacks);
		ForwardX11 = true;
		compressionEnabled = enableCompression;

		_Thread = new Thread(Do);
		_Thread.Start();
	}

	public bool X11ForwardingEnabled
	{
		get
		{
			return ForwardX11;
		}
		set
		{
			ForwardX11 = value;
		}
	}

	/// <summary>
	/// Under the PendingChannels lock, repeats full passes over all channels until a pass reads
	/// nothing, the receive counter is unchanged and the channel list is unchanged. It returns
	/// Success when there are no channels, SocketReceiveError on an error, and TryAgain otherwise.
	/// Cleanup actions run after the lock is released.
	/// </summary>
	int DoIteration()
	{
		if (_IsDisposed)
			throw new OperationCanceledException();
		List<ThreadStart> cleanup = new List<ThreadStart>();

		try
		{
			lock (PendingChannels)
			{
				if (PendingChannels.Count == 0)
					return Success;

				if (_ClientBuf == null)
					_ClientBuf = new byte[262144];
				long initialBytesRead;
				bool gotError;
				int bytesRead;
				do
				{
					initialBytesRead = TransferCounters.BytesReceived;
					gotError = false;
					bytesRead = 0;
					channelsChanged = false;

					foreach (IChunkReader reader in PendingChannels)
					{
						reader.ReadChunk(ref _ClientBuf, ref gotError, ref bytesRead, cleanup);

						// A changed channel list ends the foreach before it would enumerate a
						// modified collection; the outer loop then starts a fresh pass.
						if (channelsChanged)
							break;

						if (gotError)
							return SocketReceiveError;
					}
				}
				while (channelsChanged || bytesRead != 0 || initialBytesRead != TransferCounters.BytesReceived);
			}
		}
		finally
		{
			foreach(var c in cleanup)
				c();
		}
		return TryAgain;
	}

	/// <summary>
	/// After Success, waits up to 100 ms for a channel change; after TryAgain, loops again at once.
	/// OperationCanceledException ends the thread, and any other exception is ignored.
	/// </summary>
	void Do()
	{ 
		while(true)
		{
			try
			{
				int rc = InvokeNative(new LIBSSH2Action<int>(DoIteration));

				if (rc == Success)
					ChannelsChanged.WaitOne(100, false);

				if (rc == SocketReceiveError)
				{
					if (!_IsDisposed)
						RaiseDisconnected();
					break;
				}
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch
			{
			}
		}
	}

	public override void Dispose()
	{
		// Set first so the pump's next iteration throws and the thread exits; the Join then waits
		// for it, and no disconnect event is raised.
		_IsDisposed = true;
		
		base.Dispose();

		_Thread.Join();
	}

	/// <summary>
	/// Obtains a socket from ClientFactory, or from localhost port 6000 when no factory is set. If
	/// that fails, forwarding is turned off for later channels. The SocketChannel is still created
	/// with a null socket and disposes itself on its first ReadChunk.
	/// </summary>
	private void NewChannelHandler(IntPtr session, IntPtr hChannel, string host, int port, IntPtr lpData)
	{
		TcpClient socket = null;

		if (ForwardX11)
		{
			try
			{
				if (ClientFactory != null)
					socket = ClientFactory();
				else
					socket = new TcpClient("localhost", 6000);
			}
			catch
			{
			}
		}

		if (socket == null)
			ForwardX11 = false;

		new SocketChannel(this, hChannel, socket);
	}
}

internal class SocketChannel : ArchiveSession, IChunkReader
{
	TcpClient _Socket;
	Thread _Thread;
	long _BytesSent;
	long _BytesReceived;
	object gchdl;
	object pendingToken;

	internal SocketChannel(SshSession parent, IntPtr hChannel, TcpClient socket)
		: base(parent, hChannel)
	{
		try
		{
			gchdl = NativeHelper.Pin(this);

			_Socket = socket;
			if (_Socket != null)
				_Socket.NoDelay = true;

			_Thread = new Thread(ReceiveLoop);
			_Thread.Start();
			pendingToken = parent.AddPendingChannel(this);
		}
		catch
		{
		}
	}

	public bool IsConnected  { get
		{
			return _Socket != null;
		} }

	/// <summary>
	/// Reads whatever channel data is available without blocking and sends it to the socket. The
	/// channel disposes itself at EOF, or when it has no socket.
	/// </summary>
	public void ReadChunk(ref byte[] clientBuf, ref bool gotError, ref int bytesRead, List<ThreadStart> cleanup)
	{
		int ret = session.ReadChannelDataNonBlocking(handle, 0, clientBuf);

		if (SshConnection.SocketReceiveError == ret)
		{
			gotError = true;
		}

		if (ret > 0)
		{
			bytesRead += ret;
			try
			{
				if (_Socket != null)
				{
					_Socket.Client.Send(clientBuf, ret, SocketFlags.None);
					_BytesSent += ret;
				}
			}
			catch
			{
			}
		}

		if (IsEof || !IsConnected)
			Dispose();
	}

	/// <summary>
	/// Ends when a receive returns 0 or less or any exception occurs; with no socket, the loop
	/// exits at once through the caught exception.
	/// </summary>
	void ReceiveLoop()
	{
		byte[] clientBuf = new byte[262144];
		try
		{
			while(true)
			{
				int bytesReceived = _Socket.Client.Receive(clientBuf);
				if (bytesReceived <= 0)
					break;
				session.WriteChannelData(handle, 0, clientBuf, 0, bytesReceived);
				_BytesReceived += bytesReceived;
			}
		}
		catch
		{
		}
	}

	public override void Dispose()
	{
		// The socket is closed first so that a blocked Receive in ReceiveLoop returns before the
		// Join at the end.
		if (_Socket != null)
			_Socket.Close();
		if (pendingToken != null)
		{
			session.RemovePendingChannel(pendingToken);
			pendingToken = null;
		}
		if (gchdl != null)
		{
			NativeHelper.Unpin(gchdl);
			gchdl = null;
		}
		base.Dispose();
		if (_Thread != null)
			_Thread.Join();
	}

	public void CloseSocket()
	{
		try
		{
			_Socket.Close();
		}
		catch
		{
		}
	}
}
