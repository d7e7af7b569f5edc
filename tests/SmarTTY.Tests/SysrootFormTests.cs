/*
 * Drives real forms by reaching into their private fields and handlers, using Get, Call and Pump
 * from WinFormsDriver and the local Set. Modal dialogs are operated from UiDriver's timer, which
 * ticks on the UI thread inside the modal loop. The timer closes message boxes while recording
 * them and passes other forms to a one-shot OnForm callback. The SSH test server runs on this
 * machine, so trees created under _Dir are read remotely at the same paths. ChooseHost saves a
 * temporary connection so that a form's host picker can select it. _Dir is created per test
 * instance and removed by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using VisualTTY;
using Xunit;
using static WinFormsDriver;

//Sysroot forms, remote file/folder dialogs, About box, yum client and the tree grid, under Mono + Xvfb
public class SysrootFormTests : IDisposable
{
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "smartty-wt12-" + Guid.NewGuid().ToString("N"));

	public SysrootFormTests()
	{
		Directory.CreateDirectory(_Dir);
	}

	public void Dispose()
	{
		try { Directory.Delete(_Dir, true); } catch { }
	}

	static void Set(object obj, string name, object value)
	{
		// The field is searched for up the base-type chain, because GetField with NonPublic does
		// not return private fields declared in base classes.
		for (Type t = obj.GetType(); t != null; t = t.BaseType)
		{
			var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
			if (f != null) { f.SetValue(obj, value); return; }
		}
		throw new MissingFieldException(obj.GetType().Name, name);
	}

	//Runs on the UI thread while a modal dialog is shown: closes every message box and records "caption: text"
	sealed class UiDriver : IDisposable
	{
		public readonly List<string> Messages = new List<string>();
		/// <summary>
		/// Ticks run on the UI thread in whichever message loop is pumping, including that of a
		/// modal dialog opened by a click.
		/// </summary>
		readonly System.Windows.Forms.Timer _Timer = new System.Windows.Forms.Timer { Interval = 50 };
		public Func<Form, bool> OnForm;

		public UiDriver()
		{
			_Timer.Tick += (s, e) =>
			{
				// The forms are copied to an array first, because closing a form changes
				// Application.OpenForms during the loop.
				foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
				{
					// Message boxes are recognised by their runtime type name, and their text is
					// read from the private msgbox_text field.
					if (f.GetType().Name == "MessageBoxForm")
					{
						Messages.Add(f.Text + ": " + Get<string>(f, "msgbox_text"));
						f.Close();
					}
					else if (OnForm != null && OnForm(f))
						OnForm = null;
				}
			};
			_Timer.Start();
		}

		public void Dispose() => _Timer.Dispose();
	}

	//The test server is this machine: a tree the test user can read, with a folder, a file, an executable and a link
	string MakeRemoteTree(string name)
	{
		string root = Path.Combine(_Dir, name);
		Directory.CreateDirectory(Path.Combine(root, "sub", "deeper"));
		File.WriteAllText(Path.Combine(root, "file.txt"), "hello");
		File.WriteAllText(Path.Combine(root, "sub", "inner.h"), "#define X 1");
		File.WriteAllText(Path.Combine(root, "run.sh"), "#!/bin/sh");
		// The SSH user must be able to read and traverse the tree, so read and execute rights are
		// opened on _Dir and on the tree. run.sh is made executable and link.txt is a relative
		// link, which gives the listings one entry of each kind.
		Process.Start("chmod", "-R a+rX " + _Dir + " " + root).WaitForExit();
		Process.Start("chmod", "755 " + Path.Combine(root, "run.sh")).WaitForExit();
		Process.Start("ln", "-s file.txt " + Path.Combine(root, "link.txt")).WaitForExit();
		return root;
	}

	//What SessionWrapper.ExecuteAsyncCommand does
	static AsyncCommandDelegate AsyncCommands(SshConnection connection) => (string command, string args, ref IPipeSession job) =>
	{
		// The command and its arguments run in a channel. If no channel opens, job is left as it
		// was.
		var process = connection.OpenChannel(command + " " + args, null, ChannelMode.Default);
		if (process != null)
			job = new CapturedCommand(process);
	};

	//Picks the test server in the HostSelectionForm that the form's "Select..." button opens, as a user does with a saved connection
	static void ChooseHost(UiDriver driver, Form form, string selectButton)
	{
		// A unique alias lets the host list's filter match this one saved entry.
		string alias = "sysroot-" + Guid.NewGuid().ToString("N");
		var settings = new SSHConnectionSettings { HostName = TestServer.Host + ":" + TestServer.Port, UserName = TestServer.User, ConnectionAlias = alias, AuthenticationType = ManagedLibSSH2.AuthType.Password };
		settings.EncryptedSavedPassword = PasswordProtector.EncryptPassword(TestServer.Password, "com.dravidor.smartty.passwords");
		var store = new ConnectionStore();
		store.SaveSettings(settings);
		Form hosts = null;
		try
		{
			// The button shows HostSelectionForm modally. The callback filters the list to the
			// alias and posts the double-click with BeginInvoke, so the choice is made after the
			// timer tick has returned.
			driver.OnForm = f =>
			{
				if (!(f is HostSelectionForm))
					return false;
				hosts = f;
				f.Controls["txtFilter"].Text = alias;
				f.BeginInvoke((Action)(() => Call(f, "lvConfiguration_DoubleClick", null, EventArgs.Empty)));
				return true;
			};
			// PerformClick returns only after the modal host dialog has closed.
			Get<Button>(form, selectButton).PerformClick();
			hosts.Dispose();
		}
		finally
		{
			// The saved connection is found again by alias in a fresh store, and its file is
			// deleted even if selection failed.
			File.Delete(new ConnectionStore().SshConnections.First(c => c.ConnectionAlias == alias).FileName);
		}
	}

	[Fact]
	public void SysrootSync_DownloadsByTarAndByFileRecordsInfoCancelsAndCopiesLog()
	{
		string remote = MakeRemoteTree("remote");
		// The tar run goes through the program's entry point; the file-by-file run shows the form
		// directly.
		foreach (bool fileByFile in new[] { false, true })
		{
			// The directory name ends in "False" or "True" from the bool, so the two runs never
			// share a sysroot.
			string sysroot = Path.Combine(_Dir, "sysroot" + fileByFile);
			Directory.CreateDirectory(sysroot);
			using (var driver = new UiDriver())
			{
				Action<SysrootSyncForm> sync = form =>
				{
					ChooseHost(driver, form, "_btnSelectLinuxMachine");
					Assert.Equal(TestServer.Host + ":" + TestServer.Port, Get<TextBox>(form, "_txtLinuxMachine").Text);
					// The form takes one remote directory per line.
					Get<TextBox>(form, "_txtRemoteDirs").Text = remote + "\r\n" + remote + "/sub";
					Get<CheckBox>(form, "_cbFileByFile").Checked = fileByFile;
					Get<Button>(form, "_btnSync").PerformClick();
				};
				if (!fileByFile)
				{
					//The tar run starts as `SmarTTY.exe /UpdateSysroot:<dir>` does: Program.Main runs the form until it closes
					driver.OnForm = f => f is SysrootSyncForm form && f.Visible && f.BeginInvoke(new Action(() => sync(form))) != null;
					ProgramTests.RunMain("/UpdateSysroot:" + sysroot);
				}
				else
				{
					var form = new SysrootSyncForm(sysroot);
					form.Show();
					sync(form);
					// After a successful sync the form disposes itself, and pumping continues
					// until it has.
					Pump(() => form.IsDisposed);
				}
				// Exactly one message box must appear, and it must be the success notice.
				Assert.Equal(new[] { "Information: Sysroot synchronized successfully" }, driver.Messages);
			}
			// Each remote absolute path is mirrored under the sysroot by simple concatenation,
			// because remote begins with "/".
			Assert.Equal("hello", File.ReadAllText(Path.Combine(sysroot + remote, "file.txt")));
			Assert.Equal("#define X 1", File.ReadAllText(Path.Combine(sysroot + remote, "sub", "inner.h")));
			SysrootInfo info;
			// The info file is XML. It records the origin host, the directories in the order
			// entered, and an update time within five minutes.
			using (var fs = File.OpenRead(Path.Combine(sysroot, SysrootInfo.FileName)))
				info = (SysrootInfo)new XmlSerializer(typeof(SysrootInfo)).Deserialize(fs);
			Assert.Equal(TestServer.Host + ":" + TestServer.Port, info.HostNameOfOrigin);
			Assert.Equal(new[] { remote, remote + "/sub" }, info.SynchronizedDirectories);
			Assert.True((DateTime.Now - info.UpdateTime).TotalMinutes < 5);
		}

		using (var driver = new UiDriver())
		using (var form = new SysrootSyncForm(Path.Combine(_Dir, "cancelled")))
		{
			form.Show();
			ChooseHost(driver, form, "_btnSelectLinuxMachine");
			Get<TextBox>(form, "_txtRemoteDirs").Text = remote;
			Get<Button>(form, "_btnSync").PerformClick();
			// Cancel is clicked right after the sync starts. The error box must mention the
			// cancellation, Sync must be enabled again and no info file may be written.
			Get<Button>(form, "_btnCancel").PerformClick();
			Pump(() => driver.Messages.Count > 0);
			Assert.StartsWith("Error: ", driver.Messages[0]);
			Assert.Contains("cancel", driver.Messages[0]);
			Assert.True(Get<Button>(form, "_btnSync").Enabled);
			Assert.False(File.Exists(Path.Combine(_Dir, "cancelled", SysrootInfo.FileName)));

			// Text appended to the form's private log must be exactly what the link click puts on
			// the clipboard.
			Get<StringBuilder>(form, "_progressLog").Append("log line");
			Call(form, "_linkLabel1_Click", null, null);
			Assert.Equal("log line", Clipboard.GetText());
		}
	}

	const string Target = "arm-test-linux-gnueabihf";

	static readonly string[] QmakeKeys = { "qt_prfxpath=", "qt_hdrspath=", "qt_libspath=", "qt_binspath=", "qt_datapath=" };

	//A toolchain as the form expects it: <tc>/bin/<target>-gcc.exe, <tc>/<target>/sysroot, and a qmake.exe holding qt_*path= strings
	(string qmake, string gcc, string sysroot) MakeToolchain()
	{
		string tc = Path.Combine(_Dir, "toolchain");
		Directory.CreateDirectory(Path.Combine(tc, "bin"));
		string sysroot = Path.Combine(tc, Target, "sysroot");
		Directory.CreateDirectory(sysroot);
		string gcc = Path.Combine(tc, "bin", Target + "-gcc.exe");
		File.WriteAllText(gcc, "");
		string qmake = Path.Combine(_Dir, "qt", "qmake.exe");
		Directory.CreateDirectory(Path.GetDirectoryName(qmake));
		// The fake qmake starts with "MZ". Each qt_*path= key carries a placeholder value followed
		// by 300 zero bytes, so each patched value ends in a NUL, and the final assertions look
		// for that NUL.
		var bytes = new List<byte>(Encoding.ASCII.GetBytes("MZ"));
		foreach (string key in QmakeKeys)
		{
			bytes.AddRange(Encoding.ASCII.GetBytes(key + "C:/Qt/4.8"));
			bytes.AddRange(new byte[300]);
		}
		File.WriteAllBytes(qmake, bytes.ToArray());
		return (qmake, gcc, sysroot);
	}

	class SetupForm : SysrootSetupForm
	{
		//The body of the worker thread StartPreparation starts, with the test's directories instead of Qt's
		public void Build(string sysroot, string[] dirs, string qmake, string gcc)
			=> new Thread(() => StartToolchainBuild(sysroot, dirs, false, TestServer.Host, qmake, gcc, Target)).Start();
	}

	[Fact]
	public void CrossToolchain_RefusesMissingInputsPreparesQmakeSysrootAndMkspecs()
	{
		var (qmake, gcc, sysroot) = MakeToolchain();
		string remote = MakeRemoteTree("remote");
		using (var driver = new UiDriver())
		using (var form = new SetupForm())
		{
			form.Show();
			var txtLocalFile = Get<TextBox>(form, "txtLocalFile");
			Get<TextBox>(form, "txtGcc").Text = gcc;
			// The target is derived from the gcc file name, which is <target>-gcc.exe.
			Assert.Equal(Target, Get<TextBox>(form, "txtTarget").Text);
			//Missing qmake, then no host: refused before anything starts
			txtLocalFile.Text = qmake + ".missing";
			Get<Button>(form, "btnMake").PerformClick();
			txtLocalFile.Text = qmake;
			Get<Button>(form, "btnMake").PerformClick();
			Pump(() => driver.Messages.Count == 2);
			Assert.Contains("does not exist", driver.Messages[0]);
			Assert.Contains("Linux machine", driver.Messages[1]);
			Assert.False(Get<Panel>(form, "pnlProgress").Visible);
			Assert.True(Get<Button>(form, "btnMake").Enabled);
			Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(gcc), "qmake.exe")));

			//Cancel during the download of the Qt directories stops the job and says so
			ChooseHost(driver, form, "btnSelectHost");
			Get<Button>(form, "btnMake").PerformClick();
			Get<Button>(form, "btnCancel").PerformClick();
			Pump(() => driver.Messages.Count == 3);
			Assert.StartsWith("Error: ", driver.Messages[2]);
			Assert.Contains("cancel", driver.Messages[2]);
			Assert.True(Get<Button>(form, "btnMake").Enabled);
		}
		using (var driver = new UiDriver())
		{
			// This form is not in a using block because it disposes itself when the build
			// finishes, and Pump waits for that.
			var form = new SetupForm();
			form.Show();
			ChooseHost(driver, form, "btnSelectHost");
			// A directory that does not exist is in the list, yet the only message box is the
			// success notice.
			form.Build(sysroot, new[] { remote, "/nonexistent-dir" }, qmake, gcc);
			Pump(() => form.IsDisposed);
			Assert.Single(driver.Messages);
			Assert.StartsWith("Information: The cross-toolchain is now ready", driver.Messages[0]);
		}
		// qmake.exe is copied into the toolchain's bin folder and patched there. The headers path
		// now points into the sysroot with forward slashes, binspath points to the toolchain root,
		// and the old C:/Qt/4.8 value is gone.
		string localQmake = Path.Combine(Path.GetDirectoryName(gcc), "qmake.exe");
		string patched = Encoding.ASCII.GetString(File.ReadAllBytes(localQmake));
		string sysrootSlash = sysroot.Replace('\\', '/');
		Assert.Contains("qt_hdrspath=" + sysrootSlash + "/usr/include/qt4\0", patched);
		Assert.Contains("qt_binspath=" + Path.GetDirectoryName(Path.GetDirectoryName(gcc)).Replace('\\', '/') + "\0", patched);
		Assert.DoesNotContain("C:/Qt/4.8", patched);
		Assert.Equal("hello", File.ReadAllText(Path.Combine(sysroot + remote, "file.txt")));
		string mkspecs = Path.Combine(sysroot, "usr", "share", "qt4", "mkspecs", Target);
		// The mkspecs for the target are written under the sysroot. qmake.conf names the g++ that
		// sits beside gcc, and a .bat beside the copied qmake sets QMAKESPEC to that folder.
		Assert.Contains("QMAKE_CXX               = " + gcc.Replace("-gcc.exe", "-g++.exe"), File.ReadAllText(Path.Combine(mkspecs, "qmake.conf")));
		Assert.True(File.Exists(Path.Combine(mkspecs, "qplatformdefs.h")));
		string bat = File.ReadAllText(Path.ChangeExtension(localQmake, ".bat"));
		Assert.Contains("set QMAKESPEC=" + sysrootSlash + "/usr/share/qt4/mkspecs/" + Target, bat);
		Assert.True(File.Exists(Path.Combine(sysroot, SysrootInfo.FileName)));
	}

	[Fact]
	public void RemoteFileDialog_ListsGoesUpAndIntoFoldersReturnsPathAndShowsErrors()
	{
		string remote = MakeRemoteTree("files");
		string locked = Path.Combine(remote, "locked");
		Directory.CreateDirectory(locked);
		// The locked folder is unreadable after chmod 000, and gone is a link to nothing.
		Process.Start("chmod", "000 " + locked).WaitForExit();
		Process.Start("ln", "-s nowhere " + Path.Combine(remote, "gone")).WaitForExit();
		using (var connection = SshTests.ConnectWithPassword())
		using (var driver = new UiDriver())
		{
			var seen = new List<string>();
			int step = 0;
			Form dialog = null;
			// The dialog is driven as a step machine from the timer. Each step waits until the
			// progress panel is hidden and the expected directory is shown, acts, then moves on to
			// the next step.
			driver.OnForm = f =>
			{
				if (!(f is RemoteFileDialog) || Get<ProgressPanel>(f, "iwcProgress").Visible)
					return false;
				dialog = f;
				var list = Get<FileListView>(f, "lvFiles");
				string dir = Get<string>(f, "CurrentDirectory");
				switch (step)
				{
					case 0:
						if (dir != remote)
							return false;
						seen.AddRange(list.Items.Cast<ListViewItem>().Select(i => i.Text + ":" + i.ImageIndex));
						// Up moves to the parent, which is _Dir.
						Get<ToolStripButton>(f, "tspUp").PerformClick();
						break;
					case 1:
						if (dir != _Dir)
							return false;
						list.Items.Cast<ListViewItem>().First(i => i.Text == "files").Selected = true;
						Get<Button>(f, "btnOpen").PerformClick();	//Open on a folder browses into it
						break;
					case 2:
						if (dir != remote)
							return false;
						list.Items.Cast<ListViewItem>().First(i => i.Text == "locked").Selected = true;
						//Later: the error box must not open inside this timer tick
						f.BeginInvoke((Action)(() => Call(f, "lvFiles_DoubleClick", list, EventArgs.Empty)));
						break;
					case 3:
						// Step 3 waits until the error box for the locked folder has been
						// recorded, then picks file.txt. Open returns its path, and returning true
						// ends the callback.
						if (driver.Messages.Count == 0)
							return false;
						list.Items.Cast<ListViewItem>().First(i => i.Text == "file.txt").Selected = true;
						Get<Button>(f, "btnOpen").PerformClick();
						return true;
				}
				step++;
				return false;
			};
			string chosen = RemoteFileDialog.ShowBrowseDialog(AsyncCommands(connection), startDirectory: remote, hostName: "test server");
			dialog.Dispose();	//Mono's finalizer of an undisposed form fails
			Assert.Equal(remote + "/file.txt", chosen);
			//EntryKind: 0 folder, 1 file, 2 executable, 3 link (ls -L follows the links that resolve); folders first
			Assert.Equal(new[] { "locked:0", "sub:0", "file.txt:1", "gone:3", "link.txt:1", "run.sh:2" }, seen);
			// Only the permission error is shown. The listing of the dangling link does not raise
			// a box.
			Assert.Single(driver.Messages);
			Assert.Contains("Permission denied", driver.Messages[0]);
		}
	}

	[Fact]
	public void RemoteFolderBrowser_ExpandsLazilyAndReturnsFolder()
	{
		string remote = MakeRemoteTree("folders");
		using (var connection = SshTests.ConnectWithPassword())
		using (var driver = new UiDriver())
		{
			int step = 0;
			Form dialog = null;
			driver.OnForm = f =>
			{
				if (!(f is RemoteFolderBrowser))
					return false;
				dialog = f;
				var tree = Get<TreeView>(f, "tvDirectories");
				var node = tree.SelectedNode;
				if (step == 0)
				{
					//NavigateTo(initial folder) selected it and listed its subfolders only
					if (node == null || node.FullPath != "/" + remote.TrimStart('/') && node.FullPath != "//" + remote.TrimStart('/'))
						return false;
					Assert.Equal(new[] { "sub" }, node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
					var sub = node.Nodes[0];
					// An unexpanded folder holds one placeholder child with empty text. Expanding
					// it replaces the placeholder with the listed subfolders.
					Assert.Equal(new[] { "" }, sub.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
					sub.Expand();
					Assert.Equal(new[] { "deeper" }, sub.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
					// deeper is selected, and OK on the next tick makes SelectFolder return
					// remote/sub/deeper.
					tree.SelectedNode = sub.Nodes[0];
					step++;
					return false;
				}
				Get<Button>(f, "bOK").PerformClick();
				return true;
			};
			string folder = RemoteFolderBrowser.SelectFolder(AsyncCommands(connection), false, remote, "test server");
			dialog.Dispose();
			Assert.Equal(remote + "/sub/deeper", folder);
		}
	}

	[Fact]
	public void AboutBox_ShowsTextAndLinks()
	{
		// VersionText is static and must be set before the form is constructed.
		AboutForm.VersionText = "Version 9.9";
		using (var form = new AboutForm())
		{
			form.Show();
			Application.DoEvents();
			var texts = form.Controls.Cast<Control>().Select(c => c.Text).ToArray();
			Assert.Contains("SmarTTY", texts);
			Assert.Contains("Version 9.9", texts);
			Assert.NotNull(Get<PictureBox>(form, "pictureBox").Image);
			Assert.StartsWith("http", Get<LinkLabel>(form, "websiteLink").Text);
		}
	}

	//The ISSHCommandRunner of SessionWrapper, with a fake yum first on the PATH
	class Runner : ISSHCommandRunner
	{
		public SshConnection Connection;
		public string Path;
		/// <summary>
		/// Prepending the fake bin folder to PATH makes the fake yum win. A failing command gives
		/// null, and the ?. passes that null on.
		/// </summary>
		public string[] RunCommand(string command)
			=> Connection.RunCommandLines("export PATH=" + Path + ":$PATH; " + command, true, null)?.ToArray();
	}

	[Fact]
	public void YumClient_ProbesListsPackagesAndBuildsCommandLines()
	{
		string bin = Path.Combine(_Dir, "bin");
		Directory.CreateDirectory(bin);
		// The fake yum prints a plugins line, then a table chosen by its second argument. The long
		// package name pushes its version and repository onto the next line. Any other subcommand
		// exits with status 1.
		File.WriteAllText(Path.Combine(bin, "yum"), "#!/bin/sh\n" +
			"echo 'Loaded plugins: fastestmirror, langpacks'\n" +
			"case \"$2\" in\n" +
			"installed) printf 'Installed Packages\\nbash.x86_64                 4.2.46-34.el7          @anaconda\\nzlib.x86_64      1.2.7-18.el7    @base\\nverylongpackagename-devel.x86_64\\n                 2.0-1.el7               @updates\\n' ;;\n" +
			"available) printf 'Available Packages\\nnano.x86_64   2.3.1-10.el7   base\\n' ;;\n" +
			"*) exit 1 ;;\nesac\n");
		Process.Start("chmod", "-R a+rX " + _Dir).WaitForExit();
		Process.Start("chmod", "755 " + Path.Combine(bin, "yum")).WaitForExit();
		var client = new YumPackageManagerClient();
		using (var connection = SshTests.ConnectWithPassword())
		{
			// Probe returns 500 when yum answers and 0 when it cannot be found.
			Assert.Equal(500, client.Probe(new Runner { Connection = connection, Path = bin }));
			Assert.Equal(0, client.Probe(new Runner { Connection = connection, Path = "/nonexistent" }));
			var packages = client.QueryAllPackages(new Runner { Connection = connection, Path = bin }, true);
			// The result is ordered by ID, the wrapped entry is joined back into one package, and
			// each package's state comes from its section header.
			Assert.Equal(new[] { "bash.x86_64 4.2.46-34.el7 Installed", "nano.x86_64 2.3.1-10.el7 Available", "verylongpackagename-devel.x86_64 2.0-1.el7 Installed", "zlib.x86_64 1.2.7-18.el7 Installed" },
				packages.Select(p => p.ID + " " + p.Version + " " + p.State).ToArray());
		}
		var two = new[] { new LinuxPackageInfo { ID = "a" }, new LinuxPackageInfo { ID = "b" } };
		// NoPrompt adds -y, null options add nothing, and an empty package list gives null.
		Assert.Equal("yum install -y a b", client.GetCommandLineForPackageOperation(two, LinuxPackageInfo.PackageAction.Install, new PackageCommitOptions { NoPrompt = true }));
		Assert.Equal("yum remove a b", client.GetCommandLineForPackageOperation(two, LinuxPackageInfo.PackageAction.Remove, null));
		Assert.Null(client.GetCommandLineForPackageOperation(new LinuxPackageInfo[0], LinuxPackageInfo.PackageAction.Install, null));
	}

	class TreeGrid : DataGridTreeView
	{
		/// <summary>
		/// These members expose the grid's protected handlers, so the test can send key presses and
		/// clicks.
		/// </summary>
		public void Key(Keys key) => OnKeyDown(new KeyEventArgs(key));
		/// <summary>
		/// The left click lands in column 0 of the given row, at x pixels into the cell and 5
		/// pixels down.
		/// </summary>
		public void MouseDownAt(int row, int x) => OnCellMouseDown(new DataGridViewCellMouseEventArgs(0, row, x, 5, new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0)));
	}

	[Fact]
	public void TreeGrid_ExpandsCollapsesFiltersNavigatesAndPaintsLines()
	{
		using (var form = new Form { Size = new Size(400, 300) })
		{
			var grid = new TreeGrid { Dock = DockStyle.Fill, RowHeadersVisible = false };
			grid.Columns.Add(new TreeColumn { HeaderText = "Name", Width = 200 });
			form.Controls.Add(grid);
			var root = new TreeItem("root");
			var a = new TreeItem("a");
			var lazy = new TreeItem("lazy") { LoadCallback = item => item.Children.Add(new TreeItem("loaded")) };
			root.Children.Add(a);
			root.Children.Add(lazy);
			a.Children.Add(new TreeItem("a1"));
			// lazy starts collapsed with no children. Its LoadCallback adds "loaded" on the first
			// expand, so the first listing ends at lazy.
			lazy.Collapsed = true;
			grid.Nodes.Add(root);
			form.Show();
			Application.DoEvents();
			string Rows() => string.Join(",", Enumerable.Range(0, grid.RowCount).Select(i => grid[0, i].FormattedValue.ToString()));
			Assert.Equal("root,a,a1,lazy", Rows());

			var toggled = new List<string>();
			grid.NodeToggled += (s, node) => toggled.Add(node.Text);
			//A click on the expander loads the lazy children and shows them
			Assert.True(grid[0, 3].InheritedStyle.Padding.Left > 16 + 19);
			grid.MouseDownAt(3, 19 + 8);
			Assert.Equal("root,a,a1,lazy,loaded", Rows());
			//Left collapses the current node, Right expands it
			grid.SelectNode(a);
			Assert.Same(a, grid.CurrentNode);
			// Left collapses a and hides a1, and NodeToggled reports a once. Right expands a
			// again.
			grid.Key(Keys.Left);
			Assert.Equal("root,a,lazy,loaded", Rows());
			Assert.Equal(new[] { "a" }, toggled);
			grid.Key(Keys.Right);
			Assert.Equal("root,a,a1,lazy,loaded", Rows());

			//Filter: only the branches with a match stay
			TreeItem.ShowMatching(root, item => item.Text == "loaded");
			Assert.Equal("root,lazy,loaded", Rows());
			TreeItem.ShowSubtree(root);
			Assert.Equal("root,a,a1,lazy,loaded", Rows());

			//Tree lines and +/- boxes are painted left of the text
			using (var bmp = new Bitmap(grid.Width, grid.Height))
			{
				// The grid is drawn to a bitmap, and the background colour is taken from inside
				// row 1's cell. More than 10 differing pixels in the first 30 columns means lines
				// or boxes were painted there.
				grid.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
				var rect = grid.GetCellDisplayRectangle(0, 1, false);
				Color back = bmp.GetPixel(rect.Left + 2, rect.Top + 2);
				int marks = 0;
				for (int x = rect.Left; x < rect.Left + 30; x++)
					for (int y = rect.Top; y < rect.Bottom; y++)
						if (bmp.GetPixel(x, y) != back)
							marks++;
				Assert.True(marks > 10, "no tree lines painted");
			}
		}
	}
}
