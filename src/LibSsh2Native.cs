using System;
using System.Runtime.InteropServices;

//P/Invoke declarations of libssh2 (libssh2.dll on Windows; mapped to libssh2.so.1 for Mono by SmarTTY's config file)
public static class LibSsh2Native {
	/// <summary>
	/// Named without an extension so that each platform can map it to its own library file.
	/// </summary>
	const string Lib = "libssh2";
	const CallingConvention Cdecl = CallingConvention.Cdecl;

	/// <summary>
	/// All callbacks use cdecl to match libssh2. A delegate handed to native code must stay
	/// referenced while libssh2 may still call it.
	/// </summary>
	[UnmanagedFunctionPointer(Cdecl)]
	public delegate void ChannelCallbacks(IntPtr session, IntPtr channel, [MarshalAs(UnmanagedType.LPStr)] string host, int port, IntPtr abstr);
	[UnmanagedFunctionPointer(Cdecl)]
	public delegate int SignCallback(IntPtr session, out IntPtr signature, out IntPtr signatureLength, IntPtr data, IntPtr dataLength, IntPtr abstr);
	[UnmanagedFunctionPointer(Cdecl)]
	delegate IntPtr AllocCallback(IntPtr count, IntPtr abstr);
	[UnmanagedFunctionPointer(Cdecl)]
	delegate void FreeCallback(IntPtr ptr, IntPtr abstr);
	[UnmanagedFunctionPointer(Cdecl)]
	delegate IntPtr ReallocCallback(IntPtr ptr, IntPtr count, IntPtr abstr);

	//libssh2 frees what the sign callback allocates with the session's allocator, so sessions allocate through these
	static readonly AllocCallback _Alloc = (count, a) => Marshal.AllocHGlobal(count);
	/// <summary>
	/// These are static fields so that the allocator thunks live for the whole process and are
	/// never collected while a session still uses them.
	/// </summary>
	static readonly FreeCallback _Free = (ptr, a) => Marshal.FreeHGlobal(ptr);
	/// <summary>
	/// A null pointer is treated as a fresh allocation, as C realloc does, instead of being passed
	/// to ReAllocHGlobal.
	/// </summary>
	static readonly ReallocCallback _Realloc = (ptr, count, a) => ptr == IntPtr.Zero ? Marshal.AllocHGlobal(count) : Marshal.ReAllocHGlobal(ptr, count);

	/// <summary>
	/// Allocates from the same heap as the session allocator, so a buffer returned from a sign
	/// callback can be freed by libssh2.
	/// </summary>
	public static IntPtr Malloc(IntPtr session, IntPtr size) {
		return Marshal.AllocHGlobal(size);
	}

	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_session_init_ex")]
	static extern IntPtr SessionInitEx(AllocCallback alloc, FreeCallback free, ReallocCallback realloc, IntPtr abstr);
	/// <summary>
	/// Returns IntPtr.Zero if libssh2 cannot create the session.
	/// </summary>
	public static IntPtr SessionInit() {
		return SessionInitEx(_Alloc, _Free, _Realloc, IntPtr.Zero);
	}
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_session_set_blocking")]
	public static extern void SessionSetBlocking(IntPtr session, int blocking);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_session_flag")]
	public static extern int SessionFlag(IntPtr session, int flag, int value);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_session_handshake")]
	public static extern int SessionHandshake(IntPtr session, IntPtr socket);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_session_hostkey")]
	public static extern IntPtr SessionHostKey(IntPtr session, out IntPtr length, out int type);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_session_block_directions")]
	public static extern int SessionBlockDirections(IntPtr session);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_session_last_errno")]
	public static extern int SessionLastError(IntPtr session);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_session_last_error")]
	static extern int SessionLastErrorMessage(IntPtr session, out IntPtr message, out int length, int wantBuffer);
	public static string SessionLastErrorText(IntPtr session) {
		// With wantBuffer 0 the message stays owned by the session. It is copied into a managed
		// string using the explicit length and is not freed here.
		SessionLastErrorMessage(session, out IntPtr message, out int length, 0);
		return Marshal.PtrToStringAnsi(message, length);
	}
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_session_callback_set")]
	public static extern IntPtr SetSessionCallback(IntPtr session, int type, ChannelCallbacks callback);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_session_disconnect_ex")]
	public static extern int SessionDisconnect(IntPtr session, int reason, string description, string language);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_session_free")]
	public static extern int SessionFree(IntPtr session);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_keepalive_config")]
	public static extern void KeepaliveConfig(IntPtr session, int wantReply, uint interval);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_keepalive_send")]
	public static extern int KeepaliveSend(IntPtr session, out int secondsToNext);

	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_userauth_list")]
	public static extern IntPtr UserAuthList(IntPtr session, string user, uint userLength);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_userauth_password_ex")]
	public static extern int UserAuthPassword(IntPtr session, string user, uint userLength, string password, uint passwordLength, IntPtr changeCallback);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_userauth_publickey")]
	static extern int UserAuthPublicKey(IntPtr session, string user, byte[] publicKey, UIntPtr publicKeyLength, SignCallback sign, IntPtr abstr);
	public static int UserAuthPublicKey(IntPtr session, string user, byte[] publicKey, SignCallback sign) {
		// The key length is always taken from the array.
		return UserAuthPublicKey(session, user, publicKey, (UIntPtr)publicKey.Length, sign, IntPtr.Zero);
	}
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_userauth_publickey_fromfile_ex")]
	public static extern int UserAuthPublicKeyFromFile(IntPtr session, string user, uint userLength, string publicKeyFile, string privateKeyFile, string passphrase);

	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_open_ex")]
	static extern IntPtr ChannelOpenEx(IntPtr session, string type, uint typeLength, uint windowSize, uint packetSize, string message, uint messageLength);
	public static IntPtr ChannelOpenSession(IntPtr session) {
		// Opens a "session" channel (type length 7) with a 2 MiB window, 32768-byte packets and no
		// extra message.
		return ChannelOpenEx(session, "session", 7, 2 * 1024 * 1024, 32768, null, 0);
	}
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_process_startup")]
	public static extern int ChannelProcessStartup(IntPtr channel, string request, uint requestLength, byte[] message, uint messageLength);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_read_ex")]
	static extern IntPtr ChannelReadEx(IntPtr channel, int streamId, IntPtr buffer, UIntPtr length);
	/// <summary>
	/// The buffer is pinned only for the call. The caller must keep offset + count inside the
	/// buffer, since nothing is checked here. The result is a byte count or a negative libssh2
	/// error code.
	/// </summary>
	public static unsafe int ChannelRead(IntPtr channel, int streamId, byte[] buffer, int offset, int count) {
		fixed (byte* p = buffer)
			return (int)ChannelReadEx(channel, streamId, (IntPtr)(p + offset), (UIntPtr)count);
	}
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_write_ex")]
	static extern IntPtr ChannelWriteEx(IntPtr channel, int streamId, IntPtr buffer, UIntPtr length);
	/// <summary>
	/// Same pinning and bounds rule as ChannelRead. The result is the number of bytes written or a
	/// negative error code.
	/// </summary>
	public static unsafe int ChannelWrite(IntPtr channel, int streamId, byte[] buffer, int offset, int count) {
		fixed (byte* p = buffer)
			return (int)ChannelWriteEx(channel, streamId, (IntPtr)(p + offset), (UIntPtr)count);
	}
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_flush_ex")]
	public static extern int ChannelFlush(IntPtr channel, int streamId);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_eof")]
	public static extern int ChannelEof(IntPtr channel);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_send_eof")]
	public static extern int ChannelSendEof(IntPtr channel);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_poll_channel_read")]
	public static extern int PollChannelRead(IntPtr channel, int extended = 0);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_wait_eof")]
	static extern int ChannelWaitEof(IntPtr channel);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_wait_closed")]
	public static extern int ChannelWaitClosed(IntPtr channel);
	//Waits for the remote EOF, then for the close; wait_closed fails with LIBSSH2_ERROR_INVAL (-34) before the EOF, reported here as EAGAIN
	public static int ChannelWaitEofAndClosed(IntPtr channel) {
		int result = ChannelWaitEof(channel);
		if (result == 0)
			result = ChannelWaitClosed(channel);
		return result == -34 ? -37 : result;
	}
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_close")]
	public static extern int ChannelClose(IntPtr channel);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_free")]
	public static extern int ChannelFree(IntPtr channel);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_x11_req_ex")]
	public static extern int ChannelRequestX11(IntPtr channel, int singleConnection, string authProto, string authCookie, int screenNumber);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_request_pty_ex")]
	public static extern int ChannelRequestPty(IntPtr channel, string term, int termLength, string modes, int modesLength, int width, int height, int widthPx, int heightPx);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_request_pty_size_ex")]
	public static extern int ChannelRequestPtySize(IntPtr channel, int width, int height, int widthPx, int heightPx);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_handle_extended_data2")]
	public static extern int ChannelSetExtendedDataMode(IntPtr channel, int mode);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_channel_get_exit_status")]
	public static extern int ChannelGetExitStatus(IntPtr channel);

	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_knownhost_init")]
	public static extern IntPtr KnownHostInit(IntPtr session);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_knownhost_free")]
	public static extern void KnownHostFree(IntPtr hosts);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_knownhost_readfile")]
	public static extern int KnownHostReadFile(IntPtr hosts, string fileName, int type);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_knownhost_writefile")]
	public static extern int KnownHostWriteFile(IntPtr hosts, string fileName, int type);
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_knownhost_addc")]
	static extern int KnownHostAddC(IntPtr hosts, string host, string salt, IntPtr key, UIntPtr keyLength, string comment, UIntPtr commentLength, int typeMask, IntPtr store);
	/// <summary>
	/// The int lengths are widened to size_t for the native call.
	/// </summary>
	public static int KnownHostAdd(IntPtr hosts, string host, string salt, IntPtr key, int keyLength, string comment, int commentLength, int typeMask, IntPtr store) {
		return KnownHostAddC(hosts, host, salt, key, (UIntPtr)keyLength, comment, (UIntPtr)commentLength, typeMask, store);
	}
	[DllImport(Lib, CallingConvention = Cdecl, EntryPoint = "libssh2_knownhost_checkp")]
	static extern int KnownHostCheckP(IntPtr hosts, string host, int port, IntPtr key, UIntPtr keyLength, int typeMask, IntPtr knownHost);
	/// <summary>
	/// The native result is cast as is, so values outside the enum can come back. CheckKnownHost
	/// narrows them.
	/// </summary>
	public static KnownHostCheckResult KnownHostCheck(IntPtr hosts, string host, int port, IntPtr key, int keyLength, int typeMask, IntPtr knownHost) {
		return (KnownHostCheckResult)KnownHostCheckP(hosts, host, port, key, (UIntPtr)keyLength, typeMask, knownHost);
	}
}
