/*
 * Modal dialog collecting a local file and a remote target directory, with a local file picker and
 * a remote folder browser over the given connection. The caller reads LocalPath and RemotePath
 * after the dialog closes with OK.
 */
using System.Drawing;
using System.Windows.Forms;

//Chooses a local file and the remote directory to upload it to
public class UploadDialog : Form
{
	readonly AsyncCommandDelegate _Connection;
	readonly TextBox txtLocal = new TextBox { Name = "txtLocal", Location = new Point(110, 12), Width = 300 };
	readonly TextBox txtRemote = new TextBox { Name = "txtRemote", Location = new Point(110, 40), Width = 300 };

	public string LocalPath => txtLocal.Text;
	public string RemotePath { get => txtRemote.Text; set => txtRemote.Text = value; }

	public UploadDialog(AsyncCommandDelegate connection)
	{
		_Connection = connection;
		var btnLocal = new Button { Text = "...", Location = new Point(416, 11), Width = 30 };
		var btnRemote = new Button { Text = "...", Location = new Point(416, 39), Width = 30 };
		var btnOK = new Button { Name = "btnOK", Text = "Upload", DialogResult = DialogResult.OK, Location = new Point(290, 72) };
		var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(371, 72) };
		Controls.AddRange(new Control[] { new Label { Text = "Local file:", Location = new Point(12, 15), AutoSize = true }, txtLocal, btnLocal,
			new Label { Text = "Remote directory:", Location = new Point(12, 43), AutoSize = true }, txtRemote, btnRemote, btnOK, btnCancel });
		btnLocal.Click += (s, e) =>
		{
			// The picker starts from the current text, and the box changes only when a file is
			// chosen.
			using (var dlg = new OpenFileDialog { FileName = LocalPath })
				if (dlg.ShowDialog() == DialogResult.OK)
					txtLocal.Text = dlg.FileName;
		};
		btnRemote.Click += (s, e) =>
		{
			// Only an absolute remote path is passed as the starting folder; a relative or empty
			// one gives null.
			string dir = RemoteFolderBrowser.SelectFolder(_Connection, false, RemotePath.StartsWith("/") ? RemotePath : null);
			// Null means no folder was chosen, so the box keeps its text.
			if (dir != null)
				RemotePath = dir;
		};
		AcceptButton = btnOK;
		CancelButton = btnCancel;
		Text = "Upload a file";
		ClientSize = new Size(458, 107);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;
	}
}
