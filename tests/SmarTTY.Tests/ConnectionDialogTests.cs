using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ManagedLibSSH2;
using VisualTTY;
using VisualTTY.Backend;
using VisualTTY.DeviceTerminal;
using Xunit;

//The WinForms connection dialogs, driven as the user drives them, against the test SSH server
public class ConnectionDialogTests
{
	const string PasswordEntropy = "com.dravidor.smartty.passwords";
	//"localhost:port" keeps the saved file (user@host) apart from the other tests' 127.0.0.1 connections
	static string Host => "localhost:" + TestServer.Port;
	static string SavedFile => Path.Combine(GlobalSettings.DataDirectory, "SavedConnections", TestServer.User + "@localhost_" + TestServer.Port + ".sshconnection");

	static T Get<T>(object o, string name)
	{
		for (var t = o.GetType(); ; t = t.BaseType)
		{
			var field = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
			if (field != null)
				return (T)field.GetValue(o);
		}
	}
	static void Call(object o, string handler) => o.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, new object[] { o, EventArgs.Empty });
	static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);

	static void PumpUntil(Func<bool> done, string what)
	{
		var sw = Stopwatch.StartNew();
		while (!done())
		{
			Assert.True(sw.Elapsed.TotalSeconds < 30, "Timed out: " + what);
			Application.DoEvents();
			Thread.Sleep(10);
		}
	}

	//Answers each dialog that opens and passes the filter, from a WinForms timer: modal dialogs run their own message loop
	sealed class Answerer : IDisposable
	{
		readonly System.Windows.Forms.Timer _Timer = new System.Windows.Forms.Timer { Interval = 50 };
		readonly HashSet<Form> _Seen = new HashSet<Form>();
		public Exception Error;

		public Answerer(Func<Form, bool> filter, Action<Form> answer)
		{
			_Timer.Tick += (s, e) =>
			{
				foreach (var f in Application.OpenForms.Cast<Form>().ToList())
					if (f.Visible && filter(f) && _Seen.Add(f))
						try { answer(f); }
						catch (Exception ex) { Error = Error ?? ex; f.Close(); }
			};
			_Timer.Start();
		}

		public static Answerer For<T>(Action<T> answer) where T : Form => new Answerer(f => f is T, f => answer((T)f));

		public void Dispose()
		{
			_Timer.Dispose();
			if (Error != null)
				throw new Exception("The dialog answer failed", Error);
		}
	}

	//Mono's message box and file dialogs (the names are Mono's own)
	static Answerer AnswerYes() => new Answerer(f => f.GetType().Name == "MessageBoxForm", f => f.DialogResult = DialogResult.Yes);
	static Answerer AnswerFileDialog(FileDialog dialog, string path)
	{
		dialog.InitialDirectory = Path.GetDirectoryName(path);
		return new Answerer(f => f == Get<ComboBox>(dialog, "fileNameComboBox").FindForm(), f =>
		{
			Get<ComboBox>(dialog, "fileNameComboBox").Text = Path.GetFileName(path);
			Get<Button>(dialog, "openSaveButton").PerformClick();
		});
	}

	[Fact]
	public void PublicKeyManager_ShowsExportsImportsResetsAllowsAndStopsAllowingTheKey()
	{
		string dir = Path.Combine(Path.GetTempPath(), Unique("keys")), exported = Path.Combine(dir, "smartty.sshkey");
		Directory.CreateDirectory(dir);
		var keyLogin = SshTests.Settings(AuthType.PublicKey);
		string backup = "~/.ssh/" + Unique("authorized_keys");
		using (var session = SshTests.ConnectWithPassword())
		using (var form = new PublicKeyManagerForm(session, SshTests.Settings()))
		{
			session.RunCommandLines("cp -p ~/.ssh/authorized_keys " + backup);
			try
			{
				form.Show();
				var status = Get<Label>(form, "txtKeyStatus");
				Func<string> result = () => { PumpUntil(() => status.Text.EndsWith("accepted"), "the key status"); return status.Text; };
				Func<string> shownKey = () => Get<TextBox>(form, "txtPublicKey").Text;
				string original = DirectoryResolver.KeyPairProvider.CreateKey(PublicKeyType.RSA, false).ToAuthorizedKeyLine(Environment.UserName + "@" + Environment.MachineName);
				Assert.Equal(original, shownKey());

				if (result() == "accepted")
					Get<Button>(form, "btnStopAccepting").PerformClick();
				Assert.Equal("not accepted", result());
				Assert.ThrowsAny<Exception>(() => SshTests.Connect(keyLogin, null));
				Get<Button>(form, "btnAccept").PerformClick();
				Assert.Equal("accepted", result());
				using (var c = SshTests.Connect(keyLogin, null))
					Assert.Equal(new[] { TestServer.User }, c.RunCommandLines("whoami"));
				Get<Button>(form, "btnStopAccepting").PerformClick();
				Assert.Equal("not accepted", result());
				Assert.ThrowsAny<Exception>(() => SshTests.Connect(keyLogin, null));

				using (AnswerYes())
				using (AnswerFileDialog(Get<SaveFileDialog>(form, "saveFileDialog"), exported))
					Get<Button>(form, "btnExportKey").PerformClick();
				Assert.True(File.Exists(exported));
				using (AnswerYes())
					Get<Button>(form, "btnResetKey").PerformClick();
				result();
				Assert.NotEqual(original, shownKey());
				using (AnswerYes())
				using (AnswerFileDialog(Get<OpenFileDialog>(form, "openFileDialog"), exported))
					Get<Button>(form, "btnImportKey").PerformClick();
				result();
				Assert.Equal(original, shownKey());
			}
			finally
			{
				session.RunCommandLines("mv " + backup + " ~/.ssh/authorized_keys");
				Directory.Delete(dir, true);
			}
		}
	}

	[Fact]
	public void ConnectionClosed_ReconnectsWithTheSameSettings()
	{
		var settings = SshTests.Settings();
		settings.EncryptedSavedPassword = PasswordProtector.EncryptPassword(TestServer.Password, PasswordEntropy);
		using (var form = new ConnectionClosedForm(settings))
		{
			form.Show();
			Get<Button>(form, "btnConnect").PerformClick();
			PumpUntil(() => form.ConnectionResult != null, "the reconnection");
			Assert.Equal(DialogResult.OK, form.DialogResult);
			using (var session = form.ConnectionResult)
				Assert.Equal(new[] { TestServer.User }, session.RunCommandLines("whoami"));
		}
	}
}
