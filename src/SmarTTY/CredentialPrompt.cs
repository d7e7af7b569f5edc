/*
 * Modal dialog asking for an SSH password, or for the passphrase of the explicit key file, with a
 * red "Authentication failed." prefix when isRetry is set. The static Prompt shows it and copies
 * the typed text back through its ref parameter only when the user confirms.
 */
using System.Drawing;
using System.Windows.Forms;
using VisualTTY;

//Asks for the password (or the key passphrase) of a connection; isRetry says the last one was wrong
public class CredentialPrompt : BaseForm2
{
	readonly TextBox txtPassword = new TextBox { Location = new Point(12, 48), Size = new Size(300, 20), UseSystemPasswordChar = true, Name = "txtPassword" };
	readonly Button btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(156, 80), Size = new Size(75, 23), Name = "btnOK" };
	readonly Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(237, 80), Size = new Size(75, 23), Name = "btnCancel" };

	public CredentialPrompt(SSHConnectionSettings settings, bool isRetry, bool passphrase)
	{
		// For user "root" on host "server", the text reads "the password of root@server"; in
		// passphrase mode the key file path is shown instead.
		string what = passphrase ? "the passphrase of " + settings.ExplicitKeyFile : "the password of " + settings.UserName + "@" + settings.HostName;
		var lblPrompt = new Label { Location = new Point(12, 9), Size = new Size(300, 36), Name = "lblPrompt", Text = (isRetry ? "Authentication failed. " : "") + "Please enter " + what + ":" };
		if (isRetry)
			lblPrompt.ForeColor = Color.Red;
		Controls.AddRange(new Control[] { lblPrompt, txtPassword, btnOK, btnCancel });
		AcceptButton = btnOK;
		CancelButton = btnCancel;
		ClientSize = new Size(324, 115);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		Text = passphrase ? "Key passphrase" : "SSH password";
	}

	public string Password
	{
		get { return txtPassword.Text; }
		set { txtPassword.Text = value; }
	}

	/// <summary>
	/// On cancel it returns false and password keeps its value; the value passed in is not put into
	/// the text box.
	/// </summary>
	public static bool Prompt(SSHConnectionSettings settings, ref string password, bool isRetry, bool passphrase)
	{
		using (var form = new CredentialPrompt(settings, isRetry, passphrase))
		{
			if (form.ShowModal() != DialogResult.OK)
				return false;
			password = form.Password;
			return true;
		}
	}

	/// <summary>
	/// Same as Prompt.
	/// </summary>
	public static bool RequestCredentials(SSHConnectionSettings settings, ref string password, bool isRetry, bool passphrase)
	{
		return Prompt(settings, ref password, isRetry, passphrase);
	}
}
