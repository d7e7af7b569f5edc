/*
 * A dialog that collects SSH connection details, checks them and connects in the background. The
 * Settings setter fills the fields from a copy of saved settings. Connect runs
 * UpdateSettingsOrThrow, which writes the fields back into that copy, and then starts
 * BackgroundSessionInitiator. The initiator reports back through events. Completion stores Session
 * and ResultSettings and closes the dialog with OK. An error or a cancellation re-enables the
 * fields. Cancel, or closing the window while connecting, only asks the initiator to stop; the
 * form then closes after the error event arrives.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ManagedLibSSH2;
using VisualTTY;

public class ConnectionFormOptions
{
	public string Title = "SmarTTY - New SSH Connection";
	public string HeadingText = "Setup new SSH connection";
	public bool AliasVisible;
}

//The WinForms twin of NewConnectionController: the same fields and rules; it connects through BackgroundSessionInitiator
public class NewConnectionForm : BaseForm2
{
	/// <summary>
	/// DPAPI entropy used both when saving and when reading passwords. A password saved under a
	/// different value cannot be decrypted, and the Settings setter then leaves the box empty.
	/// </summary>
	const string PasswordEntropy = "com.dravidor.smartty.passwords";

	readonly BackgroundSessionInitiator initiator = new BackgroundSessionInitiator();
	SSHConnectionSettings settings = new SSHConnectionSettings();
	readonly TextBox txtAlias = new TextBox(), txtHost = new TextBox(), txtUser = new TextBox(), txtPassword = new TextBox { UseSystemPasswordChar = true },
		txtKeyFile = new TextBox(), txtPassphrase = new TextBox { UseSystemPasswordChar = true }, txtProxy = new TextBox();
	readonly CheckBox cbAlias = new CheckBox { Text = "Alias:" }, cbProxy = new CheckBox { Text = "HTTP proxy:" }, cbKeepalive = new CheckBox { Text = "Keepalive (sec):" },
		cbSetupPublicKey = new CheckBox { Text = "Setup public key authentication", Checked = true, AutoSize = true },
		cbSave = new CheckBox { Text = "Save this connection", Checked = true, AutoSize = true };
	readonly RadioButton rbPassword = new RadioButton { Text = "Password", Checked = true, AutoSize = true }, rbPublicKey = new RadioButton { Text = "Public key", AutoSize = true };
	readonly NumericUpDown numKeepalive = new NumericUpDown { Minimum = 1, Maximum = 3600, Value = 30 };
	readonly Label lblStatus = new Label { AutoEllipsis = true };
	readonly Button btnConnect = new Button { Text = "Connect" }, btnCancel = new Button { Text = "Cancel" }, btnBrowse = new Button { Text = "..." };
	/// <summary>
	/// Top coordinate of the next row. Row advances it by 26, and the constructor uses its final
	/// value to place the status label and buttons and to size the client area.
	/// </summary>
	int y = 40;
	/// <summary>
	/// `connecting` is true from BeginConnect until the initiator reports completion or a final
	/// error. `closeWhenStopped` records a close request made during that time, so the form closes
	/// once the cancelled attempt ends.
	/// </summary>
	bool connecting, closeWhenStopped;

	public NewConnectionForm(ConnectionFormOptions options)
	{
		Text = options.Title;
		Controls.Add(new Label { Text = options.HeadingText, Font = new Font(Font, FontStyle.Bold), Location = new Point(12, 12), AutoSize = true });
		if (options.AliasVisible)
			Row(cbAlias, txtAlias);
		Row(new Label { Text = "Host name:" }, txtHost);
		Row(new Label { Text = "User name:" }, txtUser);
		var authPanel = new FlowLayoutPanel { Height = 22 };
		authPanel.Controls.AddRange(new Control[] { rbPassword, rbPublicKey });
		Row(new Label { Text = "Authentication:" }, authPanel);
		Row(new Label { Text = "Password:" }, txtPassword);
		Row(null, cbSetupPublicKey);
		Row(new Label { Text = "Key file (optional):" }, txtKeyFile);
		// This runs after Row has set the width to 260, so the box is narrowed to make room for
		// the browse button placed at its right edge.
		txtKeyFile.Width -= 30;
		btnBrowse.SetBounds(txtKeyFile.Right + 5, txtKeyFile.Top - 1, 25, 22);
		Row(new Label { Text = "Key passphrase:" }, txtPassphrase);
		Row(cbProxy, txtProxy);
		Row(cbKeepalive, numKeepalive);
		Row(null, cbSave);
		lblStatus.SetBounds(12, y, 388, 30);
		btnConnect.SetBounds(244, y + 34, 75, 23);
		btnCancel.SetBounds(325, y + 34, 75, 23);
		Controls.AddRange(new Control[] { btnBrowse, lblStatus, btnConnect, btnCancel });
		// The height covers the status label plus the button row: 34 below `y`, 23 for the
		// buttons, and a margin.
		ClientSize = new Size(412, y + 69);
		AcceptButton = btnConnect;
		CancelButton = btnCancel;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;

		btnConnect.Click += btnConnect_Click;
		btnCancel.Click += btnCancel_Click;
		btnBrowse.Click += btnBrowse_Click;
		initiator.OwnerForm = this;
		initiator.ConnectionError += initiator_ConnectionError;
		initiator.ConnectionCompleted += initiator_ConnectionCompleted;
		initiator.CredentialsRequested += initiator_CredentialsRequested;
		initiator.PromptRequested += initiator_PromptRequested;
	}

	void Row(Control caption, Control field)
	{
		// Rows without a caption, such as plain check boxes, still take the caption column's
		// space. Check boxes keep their AutoSize width instead of the fixed 260.
		if (caption != null)
		{
			caption.SetBounds(12, y + 3, 125, 17);
			Controls.Add(caption);
		}
		field.Location = new Point(140, y);
		if (!(field is CheckBox))
			field.Width = 260;
		Controls.Add(field);
		y += 26;
	}

	public SSHConnectionSettings Settings
	{
		set
		{
			// The form edits the result of CloneSlow, not the object passed in.
			// UpdateSettingsOrThrow later writes into this field.
			settings = value.CloneSlow();
			cbAlias.Checked = !string.IsNullOrEmpty(settings.ConnectionAlias);
			txtAlias.Text = settings.ConnectionAlias;
			txtHost.Text = settings.HostName;
			txtUser.Text = settings.UserName;
			rbPublicKey.Checked = settings.AuthenticationType == AuthType.PublicKey;
			rbPassword.Checked = !rbPublicKey.Checked;
			txtKeyFile.Text = settings.ExplicitKeyFile;
			cbProxy.Checked = !string.IsNullOrEmpty(settings.ProxyServer);
			// The proxy box is rebuilt as "[auth@]server:port", the same form
			// UpdateSettingsOrThrow parses back.
			txtProxy.Text = cbProxy.Checked ? (string.IsNullOrEmpty(settings.ProxyAuth) ? "" : settings.ProxyAuth + "@") + settings.ProxyServer + ":" + settings.ProxyPort : "";
			cbKeepalive.Checked = settings.KeepaliveInterval > 0;
			if (cbKeepalive.Checked)
				numKeepalive.Value = Math.Min(settings.KeepaliveInterval, numKeepalive.Maximum);
			if (rbPassword.Checked)
			{
				// If decryption throws, for example when no password was saved, the box stays
				// empty and the public-key setup option keeps its state. When a password is
				// restored, that option is turned off.
				try
				{
					txtPassword.Text = PasswordProtector.DecryptPassword(settings.EncryptedSavedPassword, PasswordEntropy);
					cbSetupPublicKey.Checked = false;
				}
				catch
				{
				}
			}
		}
	}

	public SshConnection Session { get; private set; }
	public SSHConnectionSettings ResultSettings { get; private set; }
	public bool SaveConnection => cbSave.Checked;

	//The rules of NewConnectionController.Connect
	void UpdateSettingsOrThrow()
	{
		// Fields are assigned before validation, so a failed check still leaves the host, user,
		// auth type and key file updated in `settings`. Each message is shown in the status label
		// by btnConnect_Click.
		settings.HostName = txtHost.Text.Trim();
		settings.UserName = txtUser.Text.Trim();
		settings.AuthenticationType = rbPassword.Checked ? AuthType.Password : AuthType.PublicKey;
		settings.ExplicitKeyFile = rbPublicKey.Checked && txtKeyFile.Text != "" ? txtKeyFile.Text : null;
		if (string.IsNullOrEmpty(settings.HostName))
			throw new Exception("The host name cannot be empty!");
		// Only the bare name is refused, in any letter case. "localhost:22" does not equal it and
		// passes.
		if (settings.HostName.ToLower() == "localhost")
			throw new Exception("'localhost' is not a valid name for a remote Linux machine.\nIf you are using containers/WSL, consider using the IP address instead, or specifying the port explicitly (e.g. 'localhost:22')");
		if (string.IsNullOrEmpty(settings.UserName))
			throw new Exception("The user name cannot be empty!");
		if (settings.ExplicitKeyFile != null && !File.Exists(settings.ExplicitKeyFile))
			throw new Exception("The specified OpenSSH key file does not exist!");

		settings.ProxyServer = settings.ProxyAuth = null;
		if (cbProxy.Checked)
		{
			string proxy = txtProxy.Text.Trim();
			// The last '@' separates the credentials, so the credentials may contain '@'. For
			// example, "u:p@proxy:3128" gives ProxyAuth "u:p", ProxyServer "proxy" and ProxyPort
			// 3128.
			int p = proxy.LastIndexOf('@');
			if (p != -1)
			{
				settings.ProxyAuth = proxy.Substring(0, p);
				proxy = proxy.Substring(p + 1);
			}
			p = proxy.IndexOf(':');
			int port;
			// `p <= 0` rejects both a missing colon and an empty host such as ":8080". Anything
			// after the colon must parse as an integer.
			if (p <= 0 || !int.TryParse(proxy.Substring(p + 1), out port))
				throw new Exception("Please specify the proxy server address as host:port");
			settings.ProxyServer = proxy.Substring(0, p);
			settings.ProxyPort = port;
		}
		settings.ConnectionAlias = cbAlias.Checked && txtAlias.Text != "" ? txtAlias.Text : null;
		settings.KeepaliveInterval = cbKeepalive.Checked ? (int)numKeepalive.Value : 0;
		// A password is stored only for password authentication without public-key setup. In every
		// other case a saved password is cleared.
		settings.EncryptedSavedPassword = rbPassword.Checked && !cbSetupPublicKey.Checked ? PasswordProtector.EncryptPassword(txtPassword.Text, PasswordEntropy) : null;
	}

	void SetConnecting(bool value)
	{
		connecting = value;
		btnConnect.Enabled = !value;
		// The radio buttons sit inside the FlowLayoutPanel, so disabling the panel covers them.
		// Buttons are not in the list, so Cancel stays usable to abort the attempt.
		foreach (Control c in Controls)
			if (c is TextBox || c is CheckBox || c is FlowLayoutPanel || c is NumericUpDown)
				c.Enabled = !value;
	}

	void btnConnect_Click(object sender, EventArgs e)
	{
		try
		{
			UpdateSettingsOrThrow();
		}
		catch (Exception ex)
		{
			lblStatus.ForeColor = Color.Red;
			lblStatus.Text = ex.Message;
			return;
		}
		lblStatus.ForeColor = SystemColors.ControlText;
		SetConnecting(true);
		bool isPasswordAuth = rbPassword.Checked;
		// The secret passed is the password in password mode, otherwise the key passphrase, or
		// null when it is empty. Public-key setup is requested only together with password
		// authentication.
		initiator.BeginConnect(settings, isPasswordAuth ? txtPassword.Text : (txtPassphrase.Text == "" ? null : txtPassphrase.Text), cbSetupPublicKey.Checked && isPasswordAuth);
	}

	void btnCancel_Click(object sender, EventArgs e)
	{
		// While connecting, Cancel only stops the attempt and the dialog stays open. Otherwise it
		// dismisses the dialog.
		if (connecting)
			initiator.Cancel();
		else
			DialogResult = DialogResult.Cancel;
	}

	void btnBrowse_Click(object sender, EventArgs e)
	{
		using (var dlg = new OpenFileDialog { Filter = "OpenSSH keys|id_dsa;id_rsa|All files|*.*" })
			if (dlg.ShowDialog(this) == DialogResult.OK)
				txtKeyFile.Text = dlg.FileName;
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		if (connecting)
		{
			// The close is refused for now. After the cancellation comes back as an error event,
			// the handler closes the form, and `connecting` is false by then.
			e.Cancel = closeWhenStopped = true;
			initiator.Cancel();
		}
		base.OnFormClosing(e);
	}

	void initiator_ConnectionError(BackgroundSessionInitiator sender, string status, Exception error)
	{
		// A call with a status and no error is a progress update. Only a non-null error ends the
		// attempt.
		if (status != null)
			lblStatus.Text = status;
		if (error == null)
			return;
		SetConnecting(false);
		lblStatus.ForeColor = Color.Red;
		// A cancellation clears the label instead of showing an error.
		lblStatus.Text = error is OperationCanceledException ? "" : "Cannot connect: " + error.Message;
		if (closeWhenStopped)
			BeginInvoke(new Action(Close));
	}

	void initiator_ConnectionCompleted(BackgroundSessionInitiator sender, SshConnection session, SSHConnectionSettings result)
	{
		SetConnecting(false);
		Session = session;
		ResultSettings = result;
		// Setting DialogResult closes the modal dialog, and the caller then reads Session and
		// ResultSettings.
		DialogResult = DialogResult.OK;
	}

	void initiator_CredentialsRequested(BackgroundSessionInitiator sender, SSHConnectionSettings s, ref string password, ref bool accepted, bool isRetry)
	{
		// A false `accepted` tells the initiator the user refused to give credentials.
		accepted = CredentialPrompt.Prompt(s, ref password, isRetry, false);
	}

	void initiator_PromptRequested(BackgroundSessionInitiator sender, string prompt, ref string response, ref bool accepted)
	{
		// Proxy credentials travel as the "user:password" string that ProxyAuthDialog edits.
		accepted = ProxyAuthDialog.PromptCredentials(prompt, ref response);
	}
}
