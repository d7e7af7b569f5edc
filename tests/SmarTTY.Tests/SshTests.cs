/*
 * Integration tests that connect to the test server the same way the application does and check
 * authentication, host-key storage, command execution, the interactive shell, SCP, X11 forwarding
 * and HTTP proxy tunnelling. Connect turns the event-driven BackgroundSessionInitiator into a
 * blocking call that returns the connection or rethrows the failure. Settings and
 * ConnectWithPassword build the default connection and are reused by the other test classes. Every
 * test connects through Connect and disposes each connection it opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ManagedLibSSH2;
using VisualTTY;
using Xunit;

public class SshTests
{
	//Connects the way the program does: through BackgroundSessionInitiator
	internal static SshConnection Connect(SSHConnectionSettings settings, string secret, bool setupPublicKey = false, BackgroundSessionInitiator.PromptHandler proxyPrompt = null)
	{
		// The initiator reports only through events, so a ManualResetEvent turns it into a wait
		// with a 30-second limit.
		var initiator = new BackgroundSessionInitiator();
		var done = new ManualResetEvent(false);
		SshConnection connection = null;
		Exception error = null;
		// Only a ConnectionError that carries an exception ends the wait. One with a null
		// exception is ignored, which leaves the wait to completion or the timeout.
		initiator.ConnectionError += (s, status, ex) => { if (ex != null) { error = ex; done.Set(); } };
		initiator.ConnectionCompleted += (s, c, st) => { connection = c; done.Set(); };
		if (proxyPrompt != null)
			initiator.PromptRequested += proxyPrompt;
		initiator.BeginConnect(settings, secret, setupPublicKey);
		// If neither event fires, this assertion fails instead of hanging the test run.
		Assert.True(done.WaitOne(30000), "The connection neither completed nor failed");
		// The exception is rethrown on the test thread so that tests can assert on its message, as
		// the wrong-password and host-key cases do.
		if (error != null)
			throw error;
		return connection;
	}

	/// <summary>
	/// The port travels inside HostName as "host:port". A new object is returned on each call, so
	/// tests can change it freely.
	/// </summary>
	internal static SSHConnectionSettings Settings(AuthType type = AuthType.Password) => new SSHConnectionSettings
	{
		HostName = TestServer.Host + ":" + TestServer.Port,
		UserName = TestServer.User,
		AuthenticationType = type,
	};

	internal static SshConnection ConnectWithPassword() => Connect(Settings(), TestServer.Password);

	[Fact]
	public void Authentication_PasswordKeyFileOwnKeyPairAndWrongPassword()
	{
		using (var c = ConnectWithPassword())
			Assert.Equal(new[] { TestServer.User }, c.RunCommandLines("whoami"));

		var keyFile = Settings(AuthType.PublicKey);
		// The key file is encrypted, and the secret passed to Connect is its passphrase rather
		// than a password.
		keyFile.ExplicitKeyFile = TestServer.EncryptedKeyFile;
		using (var c = Connect(keyFile, TestServer.KeyPassphrase))
			Assert.Equal(TestServer.User, c.Username);

		var own = Settings();
		// With setupPublicKey the initiator logs in by password and then switches these same
		// settings to public-key authentication, as the next line checks. The later connect
		// therefore passes a null secret.
		using (Connect(own, TestServer.Password, setupPublicKey: true)) { }
		Assert.Equal(AuthType.PublicKey, own.AuthenticationType);
		using (var c = Connect(own, null))
			Assert.Equal(new[] { TestServer.User }, c.RunCommandLines("whoami"));

		// A rejected password comes back as an exception whose message contains
		// AUTHENTICATION_FAILED.
		var ex = Assert.ThrowsAny<Exception>(() => Connect(Settings(), "wrong password"));
		Assert.Contains("AUTHENTICATION_FAILED", ex.Message);
	}

	[Fact]
	public void HostKey_StoredOnFirstConnectAndRefusedWhenChanged()
	{
		string knownHosts = Path.Combine(GlobalSettings.DataDirectory, "known_hosts");
		// The file is deleted first so that the first connect has to store a fresh entry. The
		// finally block deletes it again.
		File.Delete(knownHosts);
		try
		{
			using (ConnectWithPassword()) { }
			string[] entries = File.ReadAllLines(knownHosts);
			Assert.Single(entries);
			//Replace the stored key with another key of the same type
			string[] fields = entries[0].Split(' ');
			// The entry's third field is the base64 key blob. Inverting every byte after index 40
			// leaves the first 41 bytes, which hold the blob's type header, unchanged, so the
			// entry still parses but no longer matches the server.
			string otherKey = Convert.ToBase64String(Convert.FromBase64String(fields[2]).Select((b, i) => i > 40 ? (byte)~b : b).ToArray());
			File.WriteAllText(knownHosts, fields[0] + " " + fields[1] + " " + otherKey + "\n");
			var ex = Assert.ThrowsAny<Exception>(() => ConnectWithPassword());
			Assert.Contains("host key", ex.Message);
			// BypassHostKeyCheck lets this connect go through despite the mismatched stored key.
			var bypass = Settings();
			bypass.BypassHostKeyCheck = true;
			using (Connect(bypass, TestServer.Password)) { }
		}
		finally
		{
			File.Delete(knownHosts);
		}
	}

	[Fact]
	public void Commands_ReturnOutputStderrAndExitStatus()
	{
		using (var c = ConnectWithPassword())
		{
			// The stderr line "e" does not show up among the returned lines.
			Assert.Equal(new[] { "a", "b" }, c.RunCommandLines("echo a; echo b; echo e >&2"));
			// When the command exits non-zero, RunCommandLines returns null by default. Passing
			// false returns the lines anyway.
			Assert.Null(c.RunCommandLines("echo a; false"));
			Assert.Equal(new[] { "a" }, c.RunCommandLines("echo a; false", false));

			// RunCommand merges stderr into the lines and reports the exit status. The sleep keeps
			// "out" ahead of "err", and lines mentioning xauth are dropped because they can appear
			// in the merged output.
			var lines = c.RunCommand("echo out; sleep 0.2; echo err >&2; exit 3", out int? exitCode);
			Assert.Equal(3, exitCode);
			Assert.Equal(new[] { "out", "err" }, lines.Where(l => !l.Contains("xauth")));

			// CapturedCommand wraps a raw channel and keeps stdout in Lines and stderr in
			// ErrorOutput, separately.
			using (var command = new CapturedCommand(c.OpenChannel("echo out; echo err >&2; exit 5", null, ChannelMode.Default)))
			{
				Assert.True(command.WaitForExit(10000));
				Assert.Equal(5, command.ExitCode);
				Assert.Equal(new[] { "out" }, command.Lines);
				Assert.Contains("err", command.ErrorOutput);
			}
		}
	}

	[Fact]
	public void Commands_FromSeveralThreadsAtOnce()
	{
		//A completion listing runs on a background thread while the Smart Terminal starts the typed command
		using (var c = ConnectWithPassword())
		{
			// All eight threads share one connection. Each thread writes only its own slot, and
			// each slot must hold its own number, which shows that the outputs did not get
			// crossed.
			var results = new List<string>[8];
			var threads = Enumerable.Range(0, results.Length).Select(i => new Thread(() => results[i] = c.RunCommandLines("echo " + i))).ToList();
			threads.ForEach(t => t.Start());
			threads.ForEach(t => t.Join());
			for (int i = 0; i < results.Length; i++)
				Assert.Equal(new[] { i.ToString() }, results[i]);
		}
	}

	[Fact]
	public void Shell_RunsTypedCommandAndFollowsPtyResize()
	{
		using (var c = ConnectWithPassword())
		using (var channel = c.OpenChannel(null, "xterm", ChannelMode.Default))
		{
			var output = new StringBuilder();
			var closed = new ManualResetEvent(false);
			// DataReceived fires on a reader thread, so the builder is locked both here and when
			// the test reads it.
			channel.DataReceived += (s, data, offset, count, stream) => { lock (output) output.Append(Encoding.UTF8.GetString(data, offset, count)); };
			channel.Closed += s => closed.Set();
			channel.ReadAsyncEnabled = true;
			// The PTY is resized to 123 columns by 45 rows. stty size prints rows before columns,
			// hence "45 123".
			channel.ResizePty(123, 45);
			byte[] command = Encoding.UTF8.GetBytes("echo $((6*7)); stty size; exit\n");
			channel.WriteStream.Write(command, 0, command.Length);
			Assert.True(closed.WaitOne(10000));
			lock (output)
			{
				// The echoed input shows "$((6*7))" rather than 42, so a 42 between a CR and a
				// CRLF can only be the command's own output line.
				Assert.Contains("\r42\r\n", output.ToString());
				Assert.Contains("45 123", output.ToString());
			}
		}
	}

	[Fact]
	public void Scp_UploadsAndDownloadsContentsAndMode()
	{
		using (var c = ConnectWithPassword())
		{
			string path = c.ResolveHomePath("scp-test.bin");
			// 300000 bytes of the pattern i*7, truncated to a byte, so that the transfer spans
			// many chunks.
			byte[] data = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
			var mtime = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
			// "750" is parsed as octal, so the mode is rwxr-x---.
			using (var stream = c.OpenUploadStream(path, data.Length, mtime, Convert.ToInt32("750", 8)))
				stream.Write(data, 0, data.Length);

			using (var stream = c.OpenReadStream(path))
			{
				var copy = new MemoryStream();
				stream.CopyTo(copy);
				Assert.Equal(data, copy.ToArray());
				Assert.Equal(Convert.ToInt32("750", 8), stream.Mode);
				Assert.Equal(mtime, stream.ModificationTime);
			}
			Assert.Throws<IOException>(() => c.OpenReadStream(path + ".missing"));
		}
	}

	[Fact]
	public void X11_RemoteClientReachesLocalXServer()
	{
		// X11 display n listens on TCP port 6000+n. ClientFactory sends each forwarded X11
		// connection to port 6037 on this machine.
		const int display = 37;
		using (var xserver = Process.Start(new ProcessStartInfo("Xvfb", $":{display} -listen tcp") { UseShellExecute = false }))
		using (var c = ConnectWithPassword())
		{
			try
			{
				// This gives Xvfb time to open its port before xdpyinfo connects.
				Thread.Sleep(1000);
				c.ClientFactory = () => new TcpClient("127.0.0.1", 6000 + display);
				var lines = c.RunCommand("xdpyinfo", out int? exitCode);
				Assert.Equal(0, exitCode);
				Assert.Contains(lines, l => l.StartsWith("vendor string:"));
			}
			finally
			{
				xserver.Kill();
			}
		}
	}

	[Fact]
	public void Proxy_TunnelsWithAndWithoutBasicAuthentication()
	{
		var settings = Settings();
		settings.ProxyServer = "127.0.0.1";
		settings.ProxyPort = TestServer.ProxyPort;
		using (var c = Connect(settings, TestServer.Password))
			Assert.Equal(new[] { TestServer.User }, c.RunCommandLines("whoami"));

		settings.ProxyPort = TestServer.ProxyAuthPort;
		string asked = null;
		// The handler receives the proxy's realm and supplies the credentials. The last assertion
		// shows that accepted credentials are written back into settings.ProxyAuth.
		using (var c = Connect(settings, TestServer.Password, proxyPrompt: (BackgroundSessionInitiator s, string realm, ref string auth, ref bool accepted) => { asked = realm; auth = TestServer.ProxyAuth; accepted = true; }))
			Assert.Equal(new[] { TestServer.User }, c.RunCommandLines("whoami"));
		Assert.NotNull(asked);
		Assert.Equal(TestServer.ProxyAuth, settings.ProxyAuth);
	}
}
