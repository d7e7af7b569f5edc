/*
 * Modeless window that uploads or downloads a directory tree with RemoteSyncer on a background
 * thread. The form itself is the IBaseChannel that receives progress and warnings. Start locks the
 * inputs and runs the transfer, then posts the summary back to the UI thread with BeginInvoke,
 * which is also how progress reports reach the controls. While _Running is set, the window refuses
 * to close.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

//Downloads a remote directory or uploads a local one through RemoteSyncer, showing its progress and a summary (modeless)
public class DirectoryTransferForm : Form, IBaseChannel
{
	readonly SshConnection _Session;
	readonly TextBox txtLocal = new TextBox { Name = "txtLocal", Location = new Point(110, 12), Width = 300 };
	readonly TextBox txtRemote = new TextBox { Name = "txtRemote", Location = new Point(110, 40), Width = 300 };
	readonly ProgressBar pbProgress = new ProgressBar { Location = new Point(12, 70), Width = 480, Maximum = 1000 };
	readonly Label lblStatus = new Label { Name = "lblStatus", Location = new Point(12, 98), Size = new Size(480, 48) };
	readonly Button btnStart = new Button { Name = "btnStart", Location = new Point(336, 152) };
	readonly Button btnBrowse = new Button { Text = "...", Location = new Point(416, 11), Width = 30 };
	/// <summary>
	/// Counted on the worker thread with Interlocked and read when the summary is built.
	/// </summary>
	int _Warnings;
	/// <summary>
	/// Set on the UI thread and read in OnFormClosing.
	/// </summary>
	volatile bool _Running;

	public bool IsUpload { get; }
	public string LocalDirectory { get => txtLocal.Text; set => txtLocal.Text = value; }
	public string RemoteDirectory { get => txtRemote.Text; set => txtRemote.Text = value; }

	public DirectoryTransferForm(SshConnection session, bool isUpload)
	{
		_Session = session;
		IsUpload = isUpload;
		var btnClose = new Button { Text = "Close", Location = new Point(417, 152) };
		Controls.AddRange(new Control[] { new Label { Text = "Local directory:", Location = new Point(12, 15), AutoSize = true }, txtLocal, btnBrowse,
			new Label { Text = "Remote directory:", Location = new Point(12, 43), AutoSize = true }, txtRemote, pbProgress, lblStatus, btnStart, btnClose });
		btnStart.Text = isUpload ? "Upload" : "Download";
		Text = (isUpload ? "Upload directory to " : "Download directory from ") + session.HostName;
		btnStart.Click += (s, e) => Start();
		btnClose.Click += (s, e) => Close();
		btnBrowse.Click += (s, e) =>
		{
			using (var dlg = new FolderBrowserDialog { SelectedPath = LocalDirectory })
				if (dlg.ShowDialog() == DialogResult.OK)
					LocalDirectory = dlg.SelectedPath;
		};
		AcceptButton = btnStart;
		ClientSize = new Size(504, 187);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
	}

	void Start()
	{
		string remote = RemoteDirectory;
		// A relative path is taken from the home directory: "~/src" becomes "src" after both trims
		// and is passed to ResolveHomePath.
		if (!remote.StartsWith("/"))
			remote = _Session.ResolveHomePath(remote.TrimStart('~').TrimStart('/'));
		var options = new TransferOptions { Direction = IsUpload ? SyncDirection.Upload : SyncDirection.Download, Source = LocalDirectory, Destination = remote };
		_Running = true;
		_Warnings = 0;
		// The inputs stay disabled until the worker's result is posted back, so the paths cannot
		// change during a transfer.
		btnStart.Enabled = txtLocal.Enabled = txtRemote.Enabled = btnBrowse.Enabled = false;
		new Thread(() =>
		{
			string result;
			try
			{
				// The helper source file is looked up next to the executable.
				var totals = new RemoteSyncer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravidorSync.cpp")).Synchronize(_Session, options, this);
				result = totals.BuildSummary() + (_Warnings > 0 ? $" {_Warnings} warnings." : "");
			}
			catch (Exception ex)
			{
				result = "Failed: " + ex.Message;
			}
			// Controls may only be changed on the UI thread, so the final update is posted there;
			// it runs after both success and failure.
			BeginInvoke(new Action(() =>
			{
				_Running = false;
				pbProgress.Value = pbProgress.Maximum;
				lblStatus.Text = result;
				btnStart.Enabled = txtLocal.Enabled = txtRemote.Enabled = btnBrowse.Enabled = true;
			}));
		}) { IsBackground = true, Name = "Directory transfer" }.Start();
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		// Closing is refused while a transfer runs, because the worker still reports into this
		// form.
		e.Cancel = _Running;
		base.OnFormClosing(e);
	}

	ActionFormatter IBaseChannel.Context => null;

	/// <summary>
	/// State reports are ignored; only progress and warnings are shown.
	/// </summary>
	void IBaseChannel.ReportState(RemoteAction action)
	{
	}

	void IBaseChannel.ReportProgress(SyncProgress progress)
	{
		BeginInvoke(new Action(() =>
		{
			// A negative fraction leaves the bar as it is; other values are clamped to 1 and
			// scaled to the 0–1000 range, e.g. 0.25 gives 250.
			if (progress.Fraction >= 0)
				pbProgress.Value = (int)(Math.Min(progress.Fraction, 1) * pbProgress.Maximum);
			lblStatus.Text = progress.StageText + (progress.CurrentFile == null ? "" : "\r\n" + progress.CurrentFile);
		}));
	}

	void IBaseChannel.ReportWarning(SyncError warning)
	{
		Interlocked.Increment(ref _Warnings);
	}
}
