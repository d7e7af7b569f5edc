/*
 * Opens an SSH session on a background thread. BeginConnect starts Connect, which reaches the host
 * directly or through an HTTP CONNECT proxy, checks the host key against a known_hosts file,
 * authenticates, and hands the finished SshConnection to ConnectionCompleted. Every event goes
 * through Raise. When Form is set, Raise runs the handler on Form's UI thread with a blocking
 * Invoke, so values a handler writes back through ref parameters are ready when Raise returns.
 * Cancel, called from another thread, sets a flag and closes the shared socket; the worker's
 * blocking call then fails, and the error is reported as OperationCanceledException.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ManagedLibSSH2;
using VisualTTY;

//Connects and authenticates an SSH session on a worker thread. When Form is set, the events are raised through it.
public class BackgroundSessionInitiator : Component
{
	public delegate void ConnectionErrorHandler(BackgroundSessionInitiator sender, string status, Exception error);
	public delegate void ConnectionCompletedHandler(BackgroundSessionInitiator sender, SshConnection session, SSHConnectionSettings settings);
	public delegate void CredentialsRequestHandler(BackgroundSessionInitiator sender, SSHConnectionSettings settings, ref string password, ref bool accepted, bool isRetry);
	public delegate void PromptHandler(BackgroundSessionInitiator sender, string prompt, ref string response, ref bool accepted);

	const string PasswordEntropy = "com.dravidor.smartty.passwords";
	const int AuthenticationFailed = -18;

	/// <summary>
	/// Raised both for progress, with status text and a null error, and for failure, with a null
	/// status and the exception, so handlers must check which one is set.
	/// </summary>
	public event ConnectionErrorHandler ConnectionError;
	public event ConnectionCompletedHandler ConnectionCompleted;
	public event CredentialsRequestHandler CredentialsRequested;
	public event PromptHandler PromptRequested;

	/// <summary>
	/// These three events are aliases: adding a handler here adds it to the event named in the
	/// accessor, so ConnectionProgress handlers also receive failures.
	/// </summary>
	public event ConnectionErrorHandler ConnectionProgress { add { ConnectionError += value; } remove { ConnectionError -= value; } }
	public event ConnectionCompletedHandler SessionCreated { add { ConnectionCompleted += value; } remove { ConnectionCompleted -= value; } }
	public event PromptHandler ProxyAuthRequest { add { PromptRequested += value; } remove { PromptRequested -= value; } }

	public Form Form { get; set; }
	public Form OwnerForm { get { return Form; } set { Form = value; } }

	/// <summary>
	/// Set by Cancel on the calling thread and read in the worker's catch block; volatile so the
	/// worker sees the write.
	/// </summary>
	volatile bool _Cancelled;
	/// <summary>
	/// The socket being connected or used, shared with Cancel so that closing it can interrupt a
	/// blocking connect or receive on the worker.
	/// </summary>
	Socket _Socket;

	public BackgroundSessionInitiator()
	{
	}

	public BackgroundSessionInitiator(IContainer container)
	{
		container.Add(this);
	}

	public void BeginConnect(SSHConnectionSettings settings, string passwordOrPassphrase, bool setupPublicKey)
	{
		// Cleared for each attempt so that a Cancel from an earlier attempt does not mark this one
		// as cancelled.
		_Cancelled = false;
		new Thread(() => Connect(settings, passwordOrPassphrase, setupPublicKey)) { IsBackground = true, Name = "SSH connection" }.Start();
	}

	public void BeginConnection(SSHConnectionSettings settings, string passwordOrPassphrase, bool setupPublicKey)
	{
		BeginConnect(settings, passwordOrPassphrase, setupPublicKey);
	}

	public void Cancel()
	{
		_Cancelled = true;
		try
		{
			// Closing the socket is what stops the worker; exceptions from closing are swallowed.
			_Socket?.Close();
		}
		catch
		{
		}
	}

	public void CancelConnection()
	{
		Cancel();
	}

	/// <summary>
	/// Form.Invoke blocks until the handler has run on the UI thread; without a Form the handler
	/// runs on the worker thread.
	/// </summary>
	void Raise(Action action)
	{
		if (Form != null)
			Form.Invoke(action);
		else
			action();
	}

	void Connect(SSHConnectionSettings settings, string secret, bool setupPublicKey)
	{
		SshConnection connection = null;
		try
		{
			Raise(() => ConnectionError?.Invoke(this, "Connecting to " + settings.HostName + "...", null));
			string host = SSHConnectionSettings.StripPortNumber(settings.HostName);
			int colon = settings.HostName.IndexOf(':');
			// For "example:2222" the colon is at index 7 and the port is 2222; without a colon the
			// port is 22. Text after the colon that is not a number makes int.Parse throw, and the
			// catch reports that as a connection error.
			int port = colon == -1 ? 22 : int.Parse(settings.HostName.Substring(colon + 1));

			_Socket = string.IsNullOrEmpty(settings.ProxyServer) ? ConnectDirectly(host, port) : ConnectThroughProxy(settings, host, port);
			// The single EnableCompression flag is passed for both compression arguments.
			connection = new SshConnection(_Socket, host, port, settings.EnableCompression, settings.EnableCompression);
			CheckHostKey(connection, settings, host, port);
			Authenticate(connection, settings, secret, setupPublicKey);
			connection.Username = settings.UserName;
			// Keepalives are configured only for a positive interval; zero or less leaves the
			// session's default.
			if (settings.KeepaliveInterval > 0)
				LibSsh2Native.KeepaliveConfig(connection.SessionHandle, 1, (uint)settings.KeepaliveInterval);
			settings.UpdateLastConnectionTime();
			// The local is cleared before raising so that, if anything after this point throws,
			// the catch block does not dispose the session just handed to the handler.
			var completed = connection;
			connection = null;
			Raise(() => ConnectionCompleted?.Invoke(this, completed, settings));
		}
		catch (Exception ex)
		{
			connection?.Dispose();
			_Socket?.Close();
			// After Cancel, whatever failure the closed socket caused is reported as
			// OperationCanceledException, so the handler can tell a user cancel from a real error.
			Exception error = _Cancelled && !(ex is OperationCanceledException) ? new OperationCanceledException() : ex;
			Raise(() => ConnectionError?.Invoke(this, null, error));
		}
	}

	Socket ConnectDirectly(string host, int port)
	{
		var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
		// Published before Connect so that a Cancel during the blocking connect can close it.
		_Socket = socket;
		socket.Connect(host, port);
		return socket;
	}

	//Opens a tunnel with HTTP CONNECT; ProxyAuth holds "user:password" for Basic authentication
	Socket ConnectThroughProxy(SSHConnectionSettings settings, string host, int port)
	{
		// Each pass opens a fresh proxy connection because a rejected socket is closed; the loop
		// ends only by returning a tunnelled socket or by throwing.
		while (true)
		{
			var socket = ConnectDirectly(settings.ProxyServer, settings.ProxyPort);
			string request = $"CONNECT {host}:{port} HTTP/1.1\r\nHost: {host}:{port}\r\n";
			if (!string.IsNullOrEmpty(settings.ProxyAuth))
				request += "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.ProxyAuth)) + "\r\n";
			socket.Send(Encoding.ASCII.GetBytes(request + "\r\n"));

			var reply = new StringBuilder();
			var b = new byte[1];
			// Reads one byte at a time up to the blank line ending the headers, so no byte after
			// the reply, which belongs to the SSH stream, is consumed.
			while (!reply.ToString().EndsWith("\r\n\r\n"))
			{
				if (socket.Receive(b) != 1)
					throw new IOException("The proxy server closed the connection");
				reply.Append((char)b[0]);
			}
			string[] lines = reply.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
			// For "HTTP/1.1 200 Connection established", status[1] is "200" and the socket is
			// returned as the tunnel.
			string[] status = lines[0].Split(' ');
			if (status.Length > 1 && status[1] == "200")
				return socket;
			socket.Close();
			// Any status but 407 is fatal; a 407 leads to a credentials prompt and another pass.
			if (status.Length < 2 || status[1] != "407")
				throw new IOException("The proxy server refused the connection: " + lines[0]);

			string realm = settings.ProxyServer;
			foreach (var line in lines)
			{
				// For the line Proxy-Authenticate: Basic realm="proxy", idx points at realm=",
				// Substring(idx + 7) gives proxy" and TrimEnd drops the quote. Without a realm,
				// the proxy server name is shown instead.
				int idx = line.IndexOf("realm=\"", StringComparison.OrdinalIgnoreCase);
				if (line.StartsWith("Proxy-Authenticate:", StringComparison.OrdinalIgnoreCase) && idx != -1)
					realm = line.Substring(idx + 7).TrimEnd('"');
			}
			string auth = settings.ProxyAuth;
			bool accepted = false;
			// The handler gets the current "user:password" and may replace it; declining cancels
			// the connection, and accepting stores the value for the next pass.
			Raise(() => PromptRequested?.Invoke(this, realm, ref auth, ref accepted));
			if (!accepted)
				throw new OperationCanceledException();
			settings.ProxyAuth = auth;
		}
	}

	//The first connection stores the host key in known_hosts; a changed key is refused unless the settings say otherwise
	void CheckHostKey(SshConnection connection, SSHConnectionSettings settings, string host, int port)
	{
		int type = 0;
		IntPtr length = IntPtr.Zero;
		// Returns a pointer to the key with its length and type; a zero pointer fails the
		// connection with the session's last error.
		IntPtr key = connection.InvokeNativeLocked(() => LibSsh2Native.SessionHostKey(connection.SessionHandle, out length, out type));
		if (key == IntPtr.Zero)
			throw new Libssh2Exception(LibSsh2Native.SessionLastError(connection.SessionHandle), ": no host key");

		using (var knownHosts = new LibSsh2Session(connection.SessionHandle, Path.Combine(GlobalSettings.DataDirectory, "known_hosts"), false))
		{
			// Only NotFound and Mismatch are acted on; any other result lets the connection go
			// ahead.
			switch (knownHosts.CheckKnownHost(host, port, key, (int)length))
			{
				case KnownHostCheckResult.NotFound:
					// An unknown host is trusted on first use: its key is added and written to
					// disk at once.
					knownHosts.AddKnownHost(host, port, key, (int)length, type);
					knownHosts.Flush();
					break;
				case KnownHostCheckResult.Mismatch:
					// Either setting accepts a changed key without asking.
					if (settings.BypassHostKeyCheck || settings.SuppressKeyMismatchWarning)
						break;
					string message = $"The host key of {host} has changed since the last connection. Someone could be intercepting the connection.";
					bool accepted = false;
					// Without a Form nobody is asked, so accepted stays false and the mismatch
					// fails the connection.
					if (Form != null)
						Raise(() => accepted = MessageBox.Show(Form, message + "\nConnect anyway?", "SmarTTY", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes);
					if (!accepted)
						throw new Exception(message);
					break;
			}
		}
	}

	/// <summary>
	/// Tries public-key authentication first when configured, then falls back to a password loop;
	/// after a password login it can install this program's public key on the server.
	/// </summary>
	void Authenticate(SshConnection connection, SSHConnectionSettings settings, string secret, bool setupPublicKey)
	{
		string user = settings.UserName;
		if (settings.AuthenticationType == AuthType.PublicKey)
		{
			if (!string.IsNullOrEmpty(settings.ExplicitKeyFile))
			{
				// With an explicit key file, secret is the key's passphrase and any failure is
				// final; no password fallback is tried.
				int result = connection.InvokeNative(() => LibSsh2Native.UserAuthPublicKeyFromFile(connection.SessionHandle, user, (uint)Encoding.UTF8.GetByteCount(user), null, settings.ExplicitKeyFile, secret));
				if (result != 0)
					throw new Libssh2Exception(result, ": " + LibSsh2Native.SessionLastErrorText(connection.SessionHandle));
				return;
			}

			ISshKey key = null;
			// A key that cannot be created is treated like no key, which leads to the password
			// fallback.
			try
			{
				key = DirectoryResolver.KeyPairProvider.CreateKey(settings.KeyType.OrDefault(PublicKeyType.RSA), false);
			}
			catch
			{
			}
			if (key != null)
				foreach (var signer in key.Signers)
					if (AuthenticateWithKey(connection, user, signer))
						return;
			// All signers failed, so the passed secret is dropped. Because the type is PublicKey,
			// the saved password is not decrypted, and the loop below asks CredentialsRequested.
			secret = null;
		}

		if (secret == null && settings.AuthenticationType == AuthType.Password)
		{
			try
			{
				// A saved password that cannot be decrypted stays null, which leads to a prompt.
				secret = PasswordProtector.DecryptPassword(settings.EncryptedSavedPassword, PasswordEntropy);
			}
			catch
			{
			}
		}

		// retry is false on the first pass and true afterwards, so the prompt can say that the
		// last password was wrong.
		for (bool retry = false; ; retry = true)
		{
			if (secret == null)
			{
				if (CredentialsRequested == null)
					throw new Exception("No password given for " + settings);
				bool accepted = false;
				string password = null;
				Raise(() => CredentialsRequested(this, settings, ref password, ref accepted, retry));
				if (!accepted)
					throw new OperationCanceledException();
				secret = password;
			}
			string pw = secret;
			int result = connection.InvokeNative(() => LibSsh2Native.UserAuthPassword(connection.SessionHandle, user, (uint)Encoding.UTF8.GetByteCount(user), pw, (uint)Encoding.UTF8.GetByteCount(pw), IntPtr.Zero));
			if (result == 0)
				break;
			// Only an authentication failure with a handler present loops back for another
			// password; other errors, or no handler, fail with the library's error text.
			if (result != AuthenticationFailed || CredentialsRequested == null)
				throw new Libssh2Exception(result, ": " + LibSsh2Native.SessionLastErrorText(connection.SessionHandle));
			secret = null;
		}

		// The key is added only if missing, then checked again. The settings switch to public-key
		// authentication and drop the saved password only after the server lists the key as
		// authorized.
		if (setupPublicKey)
		{
			ISshKey key = DirectoryResolver.KeyPairProvider.CreateKey(settings.KeyType.OrDefault(PublicKeyType.RSA), true);
			if (!PublicKeyAuthenticator.IsAuthorized(connection, key.PublicKeyBlob()))
				PublicKeyAuthenticator.Add(connection, key.ToAuthorizedKeyLine(Environment.UserName + "@" + Environment.MachineName));
			if (!PublicKeyAuthenticator.IsAuthorized(connection, key.PublicKeyBlob()))
				throw new Exception("Cannot add the public key to ~/.ssh/authorized_keys on " + settings.HostName);
			settings.AuthenticationType = AuthType.PublicKey;
			settings.EncryptedSavedPassword = null;
		}
	}

	static bool AuthenticateWithKey(SshConnection connection, string user, AuthenticationKey signer)
	{
		byte[] blob = signer.PublicKeyBlob();
		// Called from native code during authentication to sign its data; the native buffer is
		// copied into a managed array before the key signs it.
		LibSsh2Native.SignCallback sign = (IntPtr session, out IntPtr signature, out IntPtr signatureLength, IntPtr data, IntPtr dataLength, IntPtr abstr) =>
		{
			byte[] bytes = new byte[(int)dataLength];
			Marshal.Copy(data, bytes, 0, bytes.Length);
			return signer.SignData(session, out signature, out signatureLength, bytes, bytes.Length, abstr);
		};
		int result = connection.InvokeNative(() => LibSsh2Native.UserAuthPublicKey(connection.SessionHandle, user, blob, sign));
		// The delegate reaches native code only as a function pointer; KeepAlive stops the garbage
		// collector from collecting it before UserAuthPublicKey returns.
		GC.KeepAlive(sign);
		return result == 0;
	}
}
