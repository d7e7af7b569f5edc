/*
 * A small modal dialog that asks for proxy credentials. PromptCredentials splits an existing
 * "user:password" string into the two boxes, shows the dialog, and on OK writes the rejoined
 * string back through its ref parameter.
 */
using System.Drawing;
using System.Windows.Forms;

//Asks for the user name and password of an HTTP proxy; the result is "user:password"
public class ProxyAuthDialog : BaseForm2
{
	readonly TextBox txtUser = new TextBox { Location = new Point(90, 38), Size = new Size(222, 20), Name = "txtUser" };
	readonly TextBox txtPassword = new TextBox { Location = new Point(90, 64), Size = new Size(222, 20), UseSystemPasswordChar = true, Name = "txtPassword" };
	readonly Button btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(156, 96), Size = new Size(75, 23), Name = "btnOK" };
	readonly Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(237, 96), Size = new Size(75, 23), Name = "btnCancel" };

	public ProxyAuthDialog(string realm)
	{
		Controls.AddRange(new Control[] {
			new Label { Location = new Point(12, 9), Size = new Size(300, 20), Text = "The proxy server " + realm + " requires a password." },
			new Label { Location = new Point(12, 41), AutoSize = true, Text = "User name:" },
			new Label { Location = new Point(12, 67), AutoSize = true, Text = "Password:" },
			txtUser, txtPassword, btnOK, btnCancel });
		AcceptButton = btnOK;
		CancelButton = btnCancel;
		ClientSize = new Size(324, 131);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		Text = "Proxy authentication";
	}

	public string Auth
	{
		get { return txtUser.Text + ":" + txtPassword.Text; }
		set
		{
			// The split is at the first colon, so the password may contain colons: "u:p:q" gives
			// user "u" and password "p:q". Without a colon the whole value is the user name and
			// the password is empty.
			int p = value?.IndexOf(':') ?? -1;
			txtUser.Text = p == -1 ? value : value.Substring(0, p);
			txtPassword.Text = p == -1 ? "" : value.Substring(p + 1);
		}
	}

	public static bool PromptCredentials(string realm, ref string auth)
	{
		using (var form = new ProxyAuthDialog(realm) { Auth = auth })
		{
			// On any result other than OK, `auth` is left as it was.
			if (form.ShowModal() != DialogResult.OK)
				return false;
			auth = form.Auth;
			return true;
		}
	}
}
