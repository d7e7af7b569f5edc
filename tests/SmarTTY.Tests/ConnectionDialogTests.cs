/*
 * Each test writes connection files into the shared SavedConnections folder through
 * ConnectionStore. It then opens a HostSelectionForm filtered to a unique alias and fires the
 * form's handlers, either by control name or through Call. It pumps messages until the form
 * closes, then reads the chosen session or settings. Modal dialogs are answered by Answerer.For
 * callbacks registered before the action that opens them. Each test undoes its changes to files,
 * the registry or the server in finally.
 */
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
using static WinFormsDriver;

//The WinForms connection dialogs, driven as the user drives them, against the test SSH server
public class ConnectionDialogTests
{
	/// <summary>
	/// Entropy for each password these tests encrypt for the dialogs, or decrypt from what a dialog
	/// saved.
	/// </summary>
	const string PasswordEntropy = "com.dravidor.smartty.passwords";
	//"localhost:port" keeps the saved file (user@host) apart from the other tests' 127.0.0.1 connections
	static string Host => "localhost:" + TestServer.Port;
	static string SavedFile => Path.Combine(GlobalSettings.DataDirectory, "SavedConnections", TestServer.User + "@localhost_" + TestServer.Port + ".sshconnection");

	/// <summary>
	/// Keeps 12 of the 32 hex digits of an "N"-format GUID, which keeps other tests' entries out of
	/// a list filtered by it.
	/// </summary>
	static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);

	/// <summary>
	/// A null password leaves EncryptedSavedPassword unset, so connecting to the entry has to
	/// prompt for it.
	/// </summary>
	static SSHConnectionSettings Save(string alias, string password)
	{
		var s = new SSHConnectionSettings { HostName = Host, UserName = TestServer.User, ConnectionAlias = alias, AuthenticationType = AuthType.Password };
		if (password != null)
			s.EncryptedSavedPassword = PasswordProtector.EncryptPassword(password, PasswordEntropy);
		new ConnectionStore().SaveSettings(s);
		return s;
	}

	/// <summary>
	/// A new store per call follows the files as they are now; the result is null when no
	/// connection has the alias.
	/// </summary>
	static SSHConnectionSettings Load(string alias) => new ConnectionStore().SshConnections.FirstOrDefault(c => c.ConnectionAlias == alias);

	/// <summary>
	/// Without search, a filter matching nothing leaves one item, "new SSH". With search, the list
	/// also holds raw connections and a "new serial/TCP" item, so two items remain.
	/// </summary>
	static HostSelectionForm OpenHostList(string filter, bool search = false)
	{
		var form = new HostSelectionForm(search);
		form.Show();
		form.Controls["txtFilter"].Text = filter;
		Application.DoEvents();
		return form;
	}

	static ListView List(Form form) => (ListView)form.Controls["lvConnections"];

	/// <summary>
	/// The chosen entry leads to the form being disposed or hidden, so either state ends the wait.
	/// </summary>
	static void WaitClosed(HostSelectionForm form) => PumpUntil(() => form.IsDisposed || !form.Visible, "the host list closes");

	[Fact]
	public void HostList_ShowsSavedConnectionsWithIconsFiltersAndRemembersTheView()
	{
		string alias = Unique("list");
		Save(alias, TestServer.Password);
		// A raw TCP connection whose host is the alias, so the same filter matches it; it shows as
		// "alias:23".
		var raw = new RawConnectionSettings { Settings = new DeviceTerminalSettings { Connection = new DeviceTerminalSettings.ConnectionSettings.Tcp { Host = alias, Port = 23 } } };
		new ConnectionStore().SaveRaw(raw);
		// The user's view setting is kept here and restored in finally, with a missing value
		// restored as 0.
		var key = DirectoryResolver.GetConfigurationRegistryKey();
		object view = key.GetValue("DetailedHostSelectionView");
		try
		{
			key.SetValue("DetailedHostSelectionView", 0);
			using (var form = OpenHostList(alias, true))
			{
				var lv = List(form);
				Assert.Equal(View.LargeIcon, lv.View);
				Assert.Equal(28, lv.LargeImageList.Images.Count); //7 icons, with a lock, then all of them dimmed
				Assert.Equal(4, lv.VirtualListSize); //the SSH and the raw connection, "new SSH" and "new serial/TCP"
				Assert.Equal(new[] { alias, alias + ":23", "Setup a new SSH connection...", "Setup a new Serial or TCP connection..." }, Enumerable.Range(0, 4).Select(i => lv.Items[i].Text));
				// The SSH entry shows image 3 here and 4 after the laptop icon (IconIndex 1) in
				// the edit test. Image 2 is the raw entry, and 0 and 1 are the two "new" items.
				Assert.Equal(new[] { 3, 2, 0, 1 }, Enumerable.Range(0, 4).Select(i => lv.Items[i].ImageIndex));

				// Matching is by user@host here. Other localhost entries may match as well, so
				// only membership among the items before the two fixed ones is checked.
				form.Controls["txtFilter"].Text = TestServer.User + "@localhost";
				Assert.Contains(Enumerable.Range(0, lv.VirtualListSize - 2).Select(i => lv.Items[i].Text), t => t == alias);
				form.Controls["txtFilter"].Text = Unique("nothing");
				Assert.Equal(2, lv.VirtualListSize);

				((CheckBox)form.Controls["cbList"]).Checked = true;
				// Checking cbList switches to Details at once; closing the form stores the choice
				// as 1.
				Assert.Equal(View.Details, lv.View);
				form.Close();
			}
			Assert.Equal(1, key.GetValue("DetailedHostSelectionView"));
			using (var form = OpenHostList(alias))
			{
				Assert.True(((CheckBox)form.Controls["cbList"]).Checked);
				Assert.Equal(View.Details, List(form).View);
				Assert.Equal(new[] { Host, TestServer.User, "Password" }, List(form).Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
			}
		}
		finally
		{
			File.Delete(SavedFile);
			File.Delete(raw.FileName);
			key.SetValue("DetailedHostSelectionView", view ?? 0);
		}
	}

	[Fact]
	public void SavedConnection_ConnectsWithTheSavedPasswordOrAsksAgainAfterAWrongOne()
	{
		string alias = Unique("saved");
		try
		{
			Save(alias, TestServer.Password);
			using (var form = OpenHostList(alias))
			{
				// Call runs the private double-click handler, which connects with the saved
				// password without any dialog.
				Call(form, "lvConfiguration_DoubleClick");
				WaitClosed(form);
				Assert.Equal(alias, form.SelectedSshSettings.ConnectionAlias);
				using (var session = form.SelectedSession)
					Assert.Equal(new[] { TestServer.User }, session.RunCommandLines("whoami"));
			}

			// Resaving the alias without a password replaces the file, so this connect has to
			// prompt.
			Save(alias, null);
			var prompts = new List<string>();
			// Answers each CredentialPrompt with a wrong password first and the right one second,
			// recording each label. Two prompts show that a failed login asks again.
			using (Answerer.For<CredentialPrompt>(p =>
			{
				prompts.Add(p.Controls["lblPrompt"].Text);
				p.Password = prompts.Count == 1 ? "wrong password" : TestServer.Password;
				((Button)p.AcceptButton).PerformClick();
			}))
			using (var form = OpenHostList(alias))
			{
				Call(form, "lvConfiguration_DoubleClick");
				WaitClosed(form);
				using (var session = form.SelectedSession)
					Assert.Equal(new[] { TestServer.User }, session.RunCommandLines("whoami"));
			}
			Assert.Equal(2, prompts.Count);
			Assert.DoesNotContain("failed", prompts[0]);
			Assert.Contains("Authentication failed", prompts[1]);
		}
		finally
		{
			File.Delete(SavedFile);
		}
	}

	[Fact]
	public void NewConnection_IsValidatedConnectedAndSaved()
	{
		string alias = Unique("new");
		var messages = new List<string>();
		try
		{
			File.Delete(SavedFile);
			// Each failing Connect leaves its validation message in lblStatus and keeps the form
			// open. The fifth click, with valid fields and an alias, connects and saves.
			using (Answerer.For<NewConnectionForm>(f =>
			{
				var status = Get<Label>(f, "lblStatus");
				Func<string> connect = () => { Get<Button>(f, "btnConnect").PerformClick(); return status.Text; };
				messages.Add(connect());
				Get<TextBox>(f, "txtHost").Text = "localhost";
				messages.Add(connect());
				Get<TextBox>(f, "txtHost").Text = Host;
				messages.Add(connect());
				Get<TextBox>(f, "txtUser").Text = TestServer.User;
				Get<RadioButton>(f, "rbPublicKey").Checked = true;
				Get<TextBox>(f, "txtKeyFile").Text = TestServer.KeyFile + ".missing";
				messages.Add(connect());
				Get<RadioButton>(f, "rbPassword").Checked = true;
				Get<TextBox>(f, "txtPassword").Text = TestServer.Password;
				Get<CheckBox>(f, "cbSetupPublicKey").Checked = false;
				Get<CheckBox>(f, "cbAlias").Checked = true;
				Get<TextBox>(f, "txtAlias").Text = alias;
				connect();
			}))
			using (var form = OpenHostList(Unique("none")))
			{
				// The "new SSH" item is the only one left, at index 0; double-clicking it opens
				// the form answered above.
				Assert.Equal(1, List(form).VirtualListSize);
				List(form).SelectedIndices.Add(0);
				Call(form, "lvConfiguration_DoubleClick");
				WaitClosed(form);
				using (var session = form.SelectedSession)
					Assert.Equal(new[] { TestServer.User }, session.RunCommandLines("whoami"));
			}
			Assert.Equal(4, messages.Count);
			Assert.Contains("host name cannot be empty", messages[0]);
			Assert.Contains("'localhost' is not a valid name", messages[1]);
			Assert.Contains("user name cannot be empty", messages[2]);
			Assert.Contains("key file does not exist", messages[3]);
			var saved = Load(alias);
			Assert.Equal(SavedFile, saved.FileName);
			Assert.Equal(TestServer.Password, PasswordProtector.DecryptPassword(saved.EncryptedSavedPassword, PasswordEntropy));

			//The WPF window's controller applies the same rules
			var controller = new NewConnectionController(null, null, null);
			Func<string> error = () => Assert.ThrowsAny<Exception>(() => controller.Connect()).Message;
			Assert.Contains("host name cannot be empty", error());
			controller.HostName = "localhost";
			Assert.Contains("'localhost' is not a valid name", error());
			controller.HostName = Host;
			Assert.Contains("user name cannot be empty", error());
			controller.UserName = TestServer.User;
			controller.HasCustomSSHKeyFile = true;
			controller.CustomSSHKeyFile = TestServer.KeyFile + ".missing";
			Assert.Contains("key file does not exist", error());
		}
		finally
		{
			File.Delete(SavedFile);
		}
	}

	[Fact]
	public void SavedEntry_ChangeIconEditAndConnectAndRemove_NewRawConnectionIsSaved()
	{
		string alias = Unique("edit"), renamed = Unique("edited"), rawHost = Unique("raw");
		// Raw connections are saved as host_port.rawconnection.
		string rawFile = Path.Combine(GlobalSettings.DataDirectory, "SavedConnections", rawHost + "_23.rawconnection");
		try
		{
			using (Answerer.For<DeviceSettingsDialog>(d =>
			{
				var settings = Get<DeviceTerminalSettingsControl>(d, "settingsControl");
				Get<RadioButton>(settings, "rbTcp").Checked = true;
				Get<TextBox>(settings, "txtTcpHost").Text = rawHost;
				Get<NumericUpDown>(settings, "numTcpPort").Value = 23;
				((Button)d.AcceptButton).PerformClick();
			}))
			using (var form = OpenHostList(Unique("none"), true))
			{
				// With search on and nothing matching, index 1 is the "new serial/TCP" item;
				// accepting its dialog also saves the raw connection.
				List(form).SelectedIndices.Add(1);
				Call(form, "lvConfiguration_DoubleClick");
				WaitClosed(form);
				Assert.Equal(rawHost + ":23", form.SelectedDeviceSettings.Connection.ToString());
			}
			Assert.True(File.Exists(rawFile));

			Save(alias, TestServer.Password);
			using (var form = OpenHostList(alias))
			{
				var menu = List(form).ContextMenuStrip;
				var icons = (ToolStripMenuItem)menu.Items["changeIconToolStripMenuItem"];
				Assert.True(icons.Available);
				// The icon is written to disk at once (laptop is IconIndex 1), and the item's
				// image becomes 4.
				icons.DropDownItems["laptopToolStripMenuItem"].PerformClick();
				Assert.Equal(1, Load(alias).IconIndex);
				Assert.Equal(4, List(form).Items[0].ImageIndex);

				string shownHost = null, shownPassword = null;
				// Edit opens the NewConnectionForm filled from the entry, password included.
				// Renaming and connecting closes the list and replaces the entry, keeping its
				// icon.
				using (Answerer.For<NewConnectionForm>(f =>
				{
					shownHost = Get<TextBox>(f, "txtHost").Text;
					shownPassword = Get<TextBox>(f, "txtPassword").Text;
					Get<TextBox>(f, "txtAlias").Text = renamed;
					Get<Button>(f, "btnConnect").PerformClick();
				}))
				{
					menu.Items["editSettingsToolStripMenuItem"].PerformClick();
					WaitClosed(form);
				}
				Assert.Equal(Host, shownHost);
				Assert.Equal(TestServer.Password, shownPassword);
				form.SelectedSession.Dispose();
				Assert.Null(Load(alias));
				Assert.Equal(1, Load(renamed).IconIndex);
			}

			using (var form = OpenHostList(renamed))
			{
				// Remove deletes the entry and its file, leaving only "new SSH".
				List(form).ContextMenuStrip.Items["removeToolStripMenuItem"].PerformClick();
				Assert.Equal(1, List(form).VirtualListSize);
			}
			Assert.False(File.Exists(SavedFile));
		}
		finally
		{
			File.Delete(SavedFile);
			File.Delete(rawFile);
		}
	}

	[Fact]
	public void PublicKeyManager_ShowsExportsImportsResetsAllowsAndStopsAllowingTheKey()
	{
		string dir = Path.Combine(Path.GetTempPath(), Unique("keys")), exported = Path.Combine(dir, "smartty.sshkey");
		Directory.CreateDirectory(dir);
		var keyLogin = SshTests.Settings(AuthType.PublicKey);
		// authorized_keys is copied with cp -p before the test changes it and moved back in
		// finally.
		string backup = "~/.ssh/" + Unique("authorized_keys");
		using (var session = SshTests.ConnectWithPassword())
		using (var form = new PublicKeyManagerForm(session, SshTests.Settings()))
		{
			session.RunCommandLines("cp -p ~/.ssh/authorized_keys " + backup);
			try
			{
				form.Show();
				var status = Get<Label>(form, "txtKeyStatus");
				// Both final statuses end with "accepted", so this waits for the key check to
				// finish and returns "accepted" or "not accepted".
				Func<string> result = () => { PumpUntil(() => status.Text.EndsWith("accepted"), "the key status"); return status.Text; };
				Func<string> shownKey = () => Get<TextBox>(form, "txtPublicKey").Text;
				string original = DirectoryResolver.KeyPairProvider.CreateKey(PublicKeyType.RSA, false).ToAuthorizedKeyLine(Environment.UserName + "@" + Environment.MachineName);
				Assert.Equal(original, shownKey());

				// The starting state depends on what the server holds, so an accepted key is
				// stopped first. Each state is then confirmed by a real key login.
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
				// Resetting makes a new key, which changes the shown line; importing the exported
				// file then restores the original.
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
		// Encrypted with the same entropy, so the reconnect needs no prompt; ConnectionResult
		// turns non-null once connected.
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
