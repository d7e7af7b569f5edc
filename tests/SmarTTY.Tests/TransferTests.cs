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
	string _Asked;

	public TransferTests()
	{
		Directory.CreateDirectory(_Local);
		_Remote = _Ssh.RunCommandLines("mktemp -d")[0];
		_Manager = new FileTransferManager { Connection = _Ssh, AskWarning = q => { _Asked = q; return AnswerOverwrite; } };
	}

	bool AnswerOverwrite;

	public void Dispose()
	{
		_Manager.Dispose();
		_Ssh.RunCommandLines("rm -rf " + _Remote);
		_Ssh.Dispose();
		Directory.Delete(_Local, true);
	}

	//SessionWrapper.ExecuteAsyncCommand
	void ExecuteAsyncCommand(string command, string args, ref IPipeSession job)
	{
		job = new CapturedCommand(_Ssh.OpenChannel(command + " " + args, null, ChannelMode.Default));
	}

	//SessionWrapper.DoUploadFile and DoDownloadFile
	FileTransferManager.Transfer DoUploadFile(string file, string remoteDir)
	{
		var transfer = _Manager.CreateSimpleUploadTransfer(file, remoteDir.TrimEnd('/') + "/" + Path.GetFileName(file), null, true);
		if (transfer != null)
			_SCP.AddTransfer(transfer);
		return transfer;
	}

	SCPController.TransferObject DoDownloadFile(string file, string localDir)
	{
		_SCP.AddTransfer(_Manager.CreateSimpleDownloadTransfer(file, Path.Combine(localDir, Path.GetFileName(file)), null, false));
		return _SCP.Transfers.Last();
	}

	//The status bar's timer, until nothing is queued or running
	SCPController.SCPStatistics WaitForTransfers()
	{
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
		Assert.Equal((512L << 20) + 5, stats.TotalSize);
		Assert.True(_SCP.IsVisible);

		_SCP.Transfers[1].Cancel();
		while (_SCP.SendUpdateEventsAndGetStatistics().TotalDone == 0)
			Thread.Sleep(5);
		_SCP.Transfers[0].Cancel();
		WaitForTransfers();
		Assert.Equal(new[] { FileTransferManager.TransferStatus.Cancelled, FileTransferManager.TransferStatus.Cancelled }, _SCP.Transfers.Select(t => t.Status).ToArray());
		Assert.True(long.Parse(Remote($"stat -c %s {_Remote}/big.bin")) < 512L << 20);
		Assert.Equal("big.bin", Remote($"ls {_Remote}"));

		_SCP.Transfers[1].Retry();
		Assert.Equal(0, WaitForTransfers().TotalActiveOrQueuedTransfers);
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
			Assert.Equal("2 files copied (8 bytes).", RunDirectoryTransfer(frm));
		}
		Assert.Equal("two\n", File.ReadAllText(Path.Combine(local, "sub", "b.txt")));

		File.WriteAllText(Path.Combine(local, "c.txt"), "three");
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
