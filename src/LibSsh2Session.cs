/*
 * Wraps a libssh2 known-hosts collection bound to one session. The constructor creates the
 * collection and loads an existing file into it. AddKnownHost and CheckKnownHost work on it in
 * memory, and only Flush writes it back to the same file. Native failures surface as
 * Libssh2Exception, which turns negative libssh2 codes into names. Dispose must come last, since
 * every other member passes the native handle on.
 */
using System;
using System.IO;

internal class LibSsh2Session : IDisposable {
	private IntPtr knownHosts;
	private string fileName;

	public const int TypePlain = 1;
	public const int TypeSha1 = 2;
	public const int KeyEncodingRaw = 65536;
	public const int HostKeyTypeRsa = 1;
	public const int HostKeyTypeDss = 2;
	public const int RsaKeyFlag = 524288;
	public const int DssKeyFlag = 786432;

	/// <summary>
	/// If the file is absent and mustExist is false, the collection starts empty and a later Flush
	/// writes the file.
	/// </summary>
	internal LibSsh2Session(IntPtr session, string fileName, bool mustExist) {
		knownHosts = LibSsh2Native.KnownHostInit(session);
		if (knownHosts == IntPtr.Zero)
			throw new Libssh2Exception(LibSsh2Native.SessionLastError(session));

		this.fileName = fileName;
		if (File.Exists(fileName)) {
			int result = LibSsh2Native.KnownHostReadFile(knownHosts, fileName, 1);
			if (result < 0)
				throw new Libssh2Exception(result);
		} else if (mustExist)
			throw new IOException(fileName + " does not exist");
	}

	public void Flush() {
		int result = LibSsh2Native.KnownHostWriteFile(knownHosts, fileName, 1);
		if (result < 0)
			throw new Libssh2Exception(result);
	}

	public void AddKnownHost(string host, int port, IntPtr key, int keyLength, int keyType, string comment = null) {
		int keyFlag;
		// Key types map to libssh2 key flags by a shift of 18: RSA 1 gives 2<<18 = 524288, DSS 2
		// gives 3<<18 = 786432, and type 3 gives 4<<18 = 1048576. Hosts are stored as plain names
		// with raw key bytes.
		switch (keyType) {
			case HostKeyTypeRsa:
				keyFlag = RsaKeyFlag;
				break;
			case HostKeyTypeDss:
				keyFlag = DssKeyFlag;
				break;
			case 3: case 4: case 5: case 6: //ECDSA 256/384/521, Ed25519
				keyFlag = (keyType + 1) << 18;
				break;
			default:
				throw new Exception("Unknown host key type");
		}

		int result = LibSsh2Native.KnownHostAdd(knownHosts, host, null, key, keyLength, comment, comment == null ? 0 : comment.Length, TypePlain | KeyEncodingRaw | keyFlag, IntPtr.Zero);
		if (result < 0)
			throw new Libssh2Exception(result);
	}

	public KnownHostCheckResult CheckKnownHost(string host, int port, IntPtr key, int keyLength) {
		// Results from Match through NotFound are passed on unchanged; any other value is reported
		// as Mismatch.
		KnownHostCheckResult result = LibSsh2Native.KnownHostCheck(knownHosts, host, port, key, keyLength, TypePlain | KeyEncodingRaw, IntPtr.Zero);
		if (result >= KnownHostCheckResult.Match && result <= KnownHostCheckResult.NotFound)
			return result;
		return KnownHostCheckResult.Mismatch;
	}

	public void Dispose() {
		// Zeroing the handle after freeing it makes a second Dispose do nothing.
		if (knownHosts != IntPtr.Zero) {
			LibSsh2Native.KnownHostFree(knownHosts);
			knownHosts = IntPtr.Zero;
		}
	}
}

internal class Libssh2Exception : Exception {
	private int errorCode;

	static readonly string[] ErrorNames = {
		"LIBSSH2_ERROR_SOCKET_NONE",
		"LIBSSH2_ERROR_BANNER_RECV",
		"LIBSSH2_ERROR_BANNER_SEND",
		"LIBSSH2_ERROR_INVALID_MAC",
		"LIBSSH2_ERROR_KEX_FAILURE",
		"LIBSSH2_ERROR_ALLOC",
		"LIBSSH2_ERROR_SOCKET_SEND",
		"LIBSSH2_ERROR_KEY_EXCHANGE_FAILURE",
		"LIBSSH2_ERROR_TIMEOUT",
		"LIBSSH2_ERROR_HOSTKEY_INIT",
		"LIBSSH2_ERROR_HOSTKEY_SIGN",
		"LIBSSH2_ERROR_DECRYPT",
		"LIBSSH2_ERROR_SOCKET_DISCONNECT",
		"LIBSSH2_ERROR_PROTO",
		"LIBSSH2_ERROR_PASSWORD_EXPIRED",
		"LIBSSH2_ERROR_FILE",
		"LIBSSH2_ERROR_METHOD_NONE",
		"LIBSSH2_ERROR_AUTHENTICATION_FAILED",
		"LIBSSH2_ERROR_PUBLICKEY_UNVERIFIED",
		"LIBSSH2_ERROR_CHANNEL_OUTOFORDER",
		"LIBSSH2_ERROR_CHANNEL_FAILURE",
		"LIBSSH2_ERROR_CHANNEL_REQUEST_DENIED",
		"LIBSSH2_ERROR_CHANNEL_UNKNOWN",
		"LIBSSH2_ERROR_CHANNEL_WINDOW_EXCEEDED",
		"LIBSSH2_ERROR_CHANNEL_PACKET_EXCEEDED",
		"LIBSSH2_ERROR_CHANNEL_CLOSED",
		"LIBSSH2_ERROR_CHANNEL_EOF_SENT",
		"LIBSSH2_ERROR_SCP_PROTOCOL",
		"LIBSSH2_ERROR_ZLIB",
		"LIBSSH2_ERROR_SOCKET_TIMEOUT",
		"LIBSSH2_ERROR_SFTP_PROTOCOL",
		"LIBSSH2_ERROR_REQUEST_DENIED",
		"LIBSSH2_ERROR_METHOD_NOT_SUPPORTED",
		"LIBSSH2_ERROR_INVAL",
		"LIBSSH2_ERROR_INVALID_POLL_TYPE",
		"LIBSSH2_ERROR_PUBLICKEY_PROTOCOL",
		"LIBSSH2_ERROR_EAGAIN",
		"LIBSSH2_ERROR_BUFFER_TOO_SMALL",
		"LIBSSH2_ERROR_BAD_USE",
		"LIBSSH2_ERROR_COMPRESS",
		"LIBSSH2_ERROR_OUT_OF_BOUNDARY",
		"LIBSSH2_ERROR_AGENT_PROTOCOL",
		"LIBSSH2_ERROR_SOCKET_RECV",
		"LIBSSH2_ERROR_ENCRYPT",
		"LIBSSH2_ERROR_BAD_SOCKET",
	};

	public Libssh2Exception(int errorCode) : base("LIBSSH2 returned " + GetErrorName(errorCode)) {
		this.errorCode = errorCode;
	}

	/// <summary>
	/// The message text is appended directly after the error name.
	/// </summary>
	public Libssh2Exception(int errorCode, string message) : base(GetErrorName(errorCode) + message) {
		this.errorCode = errorCode;
	}

	public static string GetErrorName(int errorCode) {
		// Negative codes index the table starting from -1: -1 gives entry 0, and -9 gives entry 8,
		// LIBSSH2_ERROR_TIMEOUT. Zero, positive codes and codes past the table's end get a generic
		// "LIBSSH2 Error N" text.
		if (errorCode <= -1 && errorCode >= -ErrorNames.Length)
			return ErrorNames[-errorCode - 1];
		return string.Format("LIBSSH2 Error {0}", errorCode);
	}
}

public class PtyRequestException : Exception {
	/// <summary>
	/// Keeps the libssh2 failure as the inner exception and puts its message inside a settings
	/// hint.
	/// </summary>
	internal PtyRequestException(Libssh2Exception inner)
		: base("SSH PTY request failed (" + inner.Message + "). Try increasing minimal delay between PTY requests and the extra PTY request delay under Tools->Options->VisualGDB->General->SSH.", inner) {
	}
}
