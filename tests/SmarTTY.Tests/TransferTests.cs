/*
 * Exercises SCP upload, download, retry, cancellation and directory copy against the test SSH
 * server. The tests drive the real dialogs and feed their results into a FileTransferManager and
 * an SCPController the way the menu code does. xUnit builds a new instance per test, so each test
 * gets a fresh connection, an empty local temp folder and a remote folder from mktemp -d, and
 * Dispose removes all of them. Overwrite questions go through AskWarning into _Asked, with
 * AnswerOverwrite as the reply. WaitForTransfers polls the controller's statistics until nothing
 * is queued or running.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SmarTTY.GUI.Backend;
using Xunit;

//The SCP menu's jobs, called as MainWindowController's menu handlers and SessionWrapper call them
public class TransferTests : IDisposable
{
	readonly SshConnection _Ssh = SshTests.ConnectWithPassword();
	readonly string _Local = Path.Combine(Path.GetTempPath(), "transfertest-" + Guid.NewGuid().ToString("N"));
	readonly string _Remote;
	readonly FileTransferManager _Manager;
	readonly SCPController _SCP = new SCPController(null);
	/// <summary>
	/// Holds the last question the manager asked; null means none was asked.
	/// </summary>
	string _Asked;

	public TransferTests()
	{
		Directory.CreateDirectory(_Local);
		_Remote = _Ssh.RunCommandLines("mktemp -d")[0];
		_Manager = new FileTransferManager { Connection = _Ssh, AskWarning = q => { _Asked = q; return AnswerOverwrite; } };
	}

	/// <summary>
	/// This is the reply returned to AskWarning; false declines an overwrite.
	/// </summary>
	bool AnswerOverwrite;

	public void Dispose()
	{
		// The manager is disposed before the connection it uses, and the remote folder is removed
		// while the connection is still open.
		_Manager.Dispose();
		_Ssh.RunCommandLines("rm -rf " + _Remote);
		_Ssh.Dispose();
		Directory.Delete(_Local, true);
	}

	//SessionWrapper.ExecuteAsyncCommand
	void ExecuteAsyncCommand(string command, string args, ref IPipeSession job)
	{
		// Runs command and args as one line on a new channel, and hands the captured command back
		// to the dialog through the ref parameter.
		job = new CapturedCommand(_Ssh.OpenChannel(command + " " + args, null, ChannelMode.Default));
	}

	//SessionWrapper.DoUploadFile and DoDownloadFile
	FileTransferManager.Transfer DoUploadFile(string file, string remoteDir)
	{
		// TrimEnd keeps a trailing slash from doubling: "/tmp/d/" and "up.txt" give
		// "/tmp/d/up.txt". A null result, seen when an overwrite is declined, is not queued.
		var transfer = _Manager.CreateSimpleUploadTransfer(file, remoteDir.TrimEnd('/') + "/" + Path.GetFileName(file), null, true);
		if (transfer != null)
			_SCP.AddTransfer(transfer);
		return transfer;
	}

	SCPController.TransferObject DoDownloadFile(string file, string localDir)
	{
		_SCP.AddTransfer(_Manager.CreateSimpleDownloadTransfer(file, Path.Combine(localDir, Path.GetFileName(file)), null, false));
		// The new transfer is the last one added, so it is returned as the controller's wrapper,
		// which exposes Status and Retry.
		return _SCP.Transfers.Last();
	}

	//The status bar's timer, until nothing is queued or running
	SCPController.SCPStatistics WaitForTransfers()
	{
		// Polls up to 600 times, 50 ms apart, about 30 seconds in all. Each poll also sends the
		// update events the status bar's timer would send.
		for (int i = 0; i < 600; i++)
		{
			var stats = _SCP.SendUpdateEventsAndGetStatistics();
			if (stats.TotalActiveOrQueuedTransfers == 0)
				return stats;
			Thread.Sleep(50);
		}
		throw new TimeoutException("The transfers did not finish");
	}

	string Remote(string command) => string.Join("\n", _Ssh.RunCommandLines(command));

	//Runs act on the dialog once a modal loop shows it (a WinForms timer ticks inside ShowDialog)
	static void WhenShown<T>(Action<T> act, Func<T, bool> ready = null) where T : Form
	{
		var timer = new System.Windows.Forms.Timer { Interval = 100 };
		timer.Tick += (s, e) =>
		{
			// Only a visible form that passes ready is acted on; if there is none, the next tick
			// tries again.
			var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (ready == null || ready(f)));
			if (form == null)
				return;
			// The timer is disposed before act runs, so the form is handled only once.
			timer.Dispose();
			act(form);
		};
		timer.Start();
	}

	/// <summary>
	/// Searches child controls recursively. A missing name throws on [0].
	/// </summary>
	static TControl Find<TControl>(Form form, string name) where TControl : Control => (TControl)form.Controls.Find(name, true)[0];

	[Fact]
	public void UploadFile_RunsInTheBackgroundAndAsksBeforeOverwriting()
	{
		string file = Path.Combine(_Local, "up.txt");
		File.WriteAllText(file, "uploaded");
		var dlg = new UploadDialog(new AsyncCommandDelegate(ExecuteAsyncCommand));
		dlg.RemotePath = _Remote;
		WhenShown<UploadDialog>(d => { Find<TextBox>(d, "txtLocal").Text = file; Find<Button>(d, "btnOK").PerformClick(); });
		Assert.Equal(DialogResult.OK, dlg.ShowDialog());
		Assert.Equal(file, dlg.LocalPath);

		var transfer = DoUploadFile(dlg.LocalPath, dlg.RemotePath);
		// No question is asked on the first upload, since the remote file does not exist yet.
		Assert.Null(_Asked);
		Assert.Equal("up.txt", _SCP.Transfers.Single().FileName);
		var stats = WaitForTransfers();
		Assert.Equal(FileTransferManager.TransferStatus.Completed, _SCP.Transfers.Single().Status);
		// BytesDone counts the 8 bytes of "uploaded".
		Assert.Equal(8, transfer.BytesDone);
		Assert.Equal("uploaded", Remote($"cat {_Remote}/up.txt"));

		File.WriteAllText(file, "second");
		// With AnswerOverwrite false the manager asks, the answer declines, and no transfer is
		// created.
		Assert.Null(DoUploadFile(file, _Remote));
		Assert.Equal(_Remote + "/up.txt already exists. Overwrite it?", _Asked);
		AnswerOverwrite = true;
		DoUploadFile(file, _Remote);
		WaitForTransfers();
		Assert.Equal("second", Remote($"cat {_Remote}/up.txt"));
	}

	[Fact]
	public void DownloadFile_LandsInTheLocalFolderAndRetrySucceedsOnceTheFileExists()
	{
		Remote($"echo remote > {_Remote}/down.txt");
		var dlg = new DownloadFileDialog(new AsyncCommandDelegate(ExecuteAsyncCommand), _Remote, true) { OpenLocalDirAfterDownload = false };
		dlg.LocalPath = _Local;
		WhenShown<DownloadFileDialog>(d => { Find<TextBox>(d, "txtRemote").Text = _Remote + "/down.txt"; Find<Button>(d, "btnOK").PerformClick(); });
		Assert.Equal(DialogResult.OK, dlg.ShowDialog());
		DoDownloadFile(dlg.RemotePath, dlg.LocalPath);
		WaitForTransfers();
		Assert.Equal(FileTransferManager.TransferStatus.Completed, _SCP.Transfers[0].Status);
		Assert.Equal("remote\n", File.ReadAllText(Path.Combine(_Local, "down.txt")));

		//Quick download of a file that is not there yet
		var failed = DoDownloadFile(_Remote + "/later.txt", _Local);
		WaitForTransfers();
		// The missing source fails the transfer without leaving a local file. Retry reuses the
		// same transfer once the file exists.
		Assert.Equal(FileTransferManager.TransferStatus.Failed, failed.Status);
		Assert.False(File.Exists(Path.Combine(_Local, "later.txt")));
		Remote($"echo later > {_Remote}/later.txt");
		failed.Retry();
		WaitForTransfers();
		Assert.Equal(FileTransferManager.TransferStatus.Completed, failed.Status);
		Assert.Equal("later\n", File.ReadAllText(Path.Combine(_Local, "later.txt")));
	}

	[Fact]
	public void OpenRemoteFile_ReturnsTheChosenPathOrNullOnCancel()
	{
		Remote($"echo x > {_Remote}/pick.txt");
		string home = null;
		var terminal = new TerminalEmulator();
		terminal.WriteText("me@host:~$ ");
		// The "~" in the prompt is expected to resolve to what pwd prints on a new command
		// channel. home is passed by ref so the lookup can be kept.
		Assert.Equal(Remote("pwd"), DirectoryResolver.TryExtract(terminal, _Ssh, ref home));
		terminal.WriteText($"\r\nme@host:{_Remote}$ ls");
		// A prompt that names an absolute folder resolves to that folder, which becomes the
		// dialog's starting directory.
		var fd = new RemoteOpenFileDialog { InitialDir = DirectoryResolver.TryExtract(terminal, _Ssh, ref home) };
		fd.CreateProcess += ExecuteAsyncCommand;
		WhenShown<RemoteFileDialog>(d =>
		{
			Find<ListView>(d, "lvFiles").Items.Cast<ListViewItem>().Single(i => i.Text == "pick.txt").Selected = true;
			Find<Button>(d, "btnOpen").PerformClick();
		}, d => Find<ListView>(d, "lvFiles").Items.Count > 0);
		Assert.Equal(_Remote + "/pick.txt", fd.ShowFileDialog());

		WhenShown<RemoteFileDialog>(d => Find<Button>(d, "btnCancel").PerformClick());
		Assert.Null(fd.ShowFileDialog());
	}

	[Fact]
	public void TransfersPanel_SumsActiveAndQueuedCancelsAndRemovesCompleted()
	{
		string big = Path.Combine(_Local, "big.bin"), small = Path.Combine(_Local, "small.txt");
		using (var f = File.Create(big))
			f.SetLength(512L << 20);
		File.WriteAllText(small, "small");

		var first = DoUploadFile(big, _Remote);
		DoUploadFile(small, _Remote);
		var stats = _SCP.SendUpdateEventsAndGetStatistics();
		Assert.Equal(2, stats.TotalActiveOrQueuedTransfers);
		// TotalSize adds both files: 536,870,912 + 5.
		Assert.Equal((512L << 20) + 5, stats.TotalSize);
		Assert.True(_SCP.IsVisible);

		// The second upload is cancelled first. The loop then waits for TotalDone to leave zero
		// before the big upload is cancelled, so that upload stops partway, as the size check
		// below expects.
		_SCP.Transfers[1].Cancel();
		while (_SCP.SendUpdateEventsAndGetStatistics().TotalDone == 0)
			Thread.Sleep(5);
		_SCP.Transfers[0].Cancel();
		WaitForTransfers();
		Assert.Equal(new[] { FileTransferManager.TransferStatus.Cancelled, FileTransferManager.TransferStatus.Cancelled }, _SCP.Transfers.Select(t => t.Status).ToArray());
		Assert.True(long.Parse(Remote($"stat -c %s {_Remote}/big.bin")) < 512L << 20);
		// Only big.bin exists on the remote side, because the cancelled small upload never created
		// its file.
		Assert.Equal("big.bin", Remote($"ls {_Remote}"));

		_SCP.Transfers[1].Retry();
		Assert.Equal(0, WaitForTransfers().TotalActiveOrQueuedTransfers);
		// RemoveCompleted drops the retried small transfer and keeps the cancelled one.
		_SCP.RemoveCompleted();
		Assert.Equal(new[] { "big.bin" }, _SCP.Transfers.Select(t => t.FileName));
		Assert.Equal("small", Remote($"cat {_Remote}/small.txt"));
	}

	[Fact]
	public void DirectoryTransfer_DownloadsARemoteFolderAndUploadsALocalOne()
	{
		Remote($"mkdir -p {_Remote}/tree/sub && echo one > {_Remote}/tree/a.txt && echo two > {_Remote}/tree/sub/b.txt");
		string local = Path.Combine(_Local, "down");
		using (var frm = new DirectoryTransferForm(_Ssh, false) { LocalDirectory = local })
		{
			frm.Show();
			frm.RemoteDirectory = _Remote + "/tree";
			// a.txt and sub/b.txt hold "one\n" and "two\n", 4 bytes each, which gives 2 files and
			// 8 bytes.
			Assert.Equal("2 files copied (8 bytes).", RunDirectoryTransfer(frm));
		}
		Assert.Equal("two\n", File.ReadAllText(Path.Combine(local, "sub", "b.txt")));

		File.WriteAllText(Path.Combine(local, "c.txt"), "three");
		// The second form uploads the downloaded tree plus c.txt to a new remote folder, so three
		// files are copied.
		using (var frm = new DirectoryTransferForm(_Ssh, true) { RemoteDirectory = _Remote + "/up" })
		{
			frm.Show();
			frm.LocalDirectory = local;
			Assert.StartsWith("3 files copied", RunDirectoryTransfer(frm));
		}
		Assert.Equal("one\ntwo\nthree", Remote($"cd {_Remote}/up && cat a.txt sub/b.txt c.txt"));
	}

	//Clicks the form's start button and pumps messages until the summary shows
	static string RunDirectoryTransfer(DirectoryTransferForm frm)
	{
		// The button stays disabled while the transfer runs. The loop polls up to 1200 times, 50
		// ms apart (about a minute), for it to come back on before the status label is read.
		var start = (Button)frm.Controls.Find("btnStart", true)[0];
		start.PerformClick();
		Assert.False(start.Enabled);
		for (int i = 0; i < 1200 && !start.Enabled; i++)
		{
			Application.DoEvents();
			Thread.Sleep(50);
		}
		Assert.True(start.Enabled);
		return frm.Controls.Find("lblStatus", true)[0].Text;
	}
}
