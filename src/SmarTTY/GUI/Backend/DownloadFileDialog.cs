/*
 * Modal dialog collecting a remote file path and a local target directory. Its two browse buttons
 * open a remote file browser over the given connection and a local folder browser. The caller
 * reads RemotePath, LocalPath and OpenLocalDirAfterDownload after the dialog closes with OK.
 */
using System.Drawing;
using System.Windows.Forms;

//Chooses a remote file and the local directory to download it to
public class DownloadFileDialog : Form
{
	readonly AsyncCommandDelegate _Connection;
	/// <summary>
	/// Starting folder for the remote browser when the path box is empty.
	/// </summary>
	readonly string _CurrentRemoteDir;
	readonly TextBox txtRemote = new TextBox { Name = "txtRemote", Location = new Point(110, 12), Width = 300 };
	readonly TextBox txtLocal = new TextBox { Name = "txtLocal", Location = new Point(110, 40), Width = 300 };
	readonly CheckBox cbOpenLocalDir = new CheckBox { Text = "Open the local directory after downloading", Location = new Point(110, 68), AutoSize = true };

	public string RemotePath => txtRemote.Text;
	public string LocalPath { get => txtLocal.Text; set => txtLocal.Text = value; }
	public bool OpenLocalDirAfterDownload { get => cbOpenLocalDir.Checked; set => cbOpenLocalDir.Checked = value; }

	public DownloadFileDialog(AsyncCommandDelegate connection, string currentRemoteDir, bool showOpenLocalDirOption)
	{
		_Connection = connection;
		_CurrentRemoteDir = currentRemoteDir;
		// Hidden when the caller does not offer the option; the property still sets and reads the
		// checkbox.
		cbOpenLocalDir.Visible = showOpenLocalDirOption;
		var btnRemote = new Button { Text = "...", Location = new Point(416, 11), Width = 30 };
		var btnLocal = new Button { Text = "...", Location = new Point(416, 39), Width = 30 };
		// OK closes the dialog through its DialogResult; the paths are not checked here.
		var btnOK = new Button { Name = "btnOK", Text = "Download", DialogResult = DialogResult.OK, Location = new Point(290, 96) };
		var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(371, 96) };
		Controls.AddRange(new Control[] { new Label { Text = "Remote file:", Location = new Point(12, 15), AutoSize = true }, txtRemote, btnRemote,
			new Label { Text = "Local directory:", Location = new Point(12, 43), AutoSize = true }, txtLocal, btnLocal, cbOpenLocalDir, btnOK, btnCancel });
		btnRemote.Click += (s, e) =>
		{
			// A typed path is passed as the initial file with no folder; an empty box starts the
			// browser in the current remote directory instead.
			bool typed = RemotePath != "";
			string fn = RemoteFileDialog.ShowBrowseDialog(_Connection, typed ? RemotePath : null, typed ? null : _CurrentRemoteDir);
			// Null means the browser was cancelled, so the box keeps its text.
			if (fn != null)
				txtRemote.Text = fn;
		};
		btnLocal.Click += (s, e) =>
		{
			using (var dlg = new FolderBrowserDialog { SelectedPath = LocalPath })
				if (dlg.ShowDialog() == DialogResult.OK)
					LocalPath = dlg.SelectedPath;
		};
		AcceptButton = btnOK;
		CancelButton = btnCancel;
		Text = "Download a file";
		ClientSize = new Size(458, 131);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;
	}
}
