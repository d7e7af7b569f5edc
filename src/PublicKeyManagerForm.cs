/*
 * Shows the public key of the local SSH key pair as an authorized-key line, lets the user export,
 * import or regenerate that key, and switches whether the session's remote account accepts it.
 * Checks and changes against the server run on new background threads, so the dialog stays
 * responsive. Each of those threads ends in worker_RefreshKeyStatus, which posts the result back
 * to the UI thread with BeginInvoke. The two toggle buttons are disabled while work runs and
 * re-enabled by that refresh according to the server's answer. After an add or remove, the
 * connection settings' authentication type is switched to match and saved.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using ManagedLibSSH2;

using VisualTTY;
using VisualTTY.Properties;

/** @brief `public` class PublicKeyManagerForm
!*/
public class PublicKeyManagerForm : BaseForm2
{
	/** @brief private SshSession session
	!*/
	private SshSession session;

	/** @brief private string publicKeyText
	!*/
	private String publicKeyText;

	/** @brief private SSHConnectionSettings sshConnectionSettings
	!*/
	private SSHConnectionSettings sshConnectionSettings;

	/** @brief private ISshKey sshKey
	!*/
	private ISshKey sshKey;

	/** @brief  private IContainer components
	!*/
	private IContainer components = null;

	/** @brief private GroupBox gbPublicKey
	!*/
	private GroupBox gbPublicKey;

	/** @brief private PictureBox picPublicKey
	!*/
	private PictureBox picPublicKey;

	/** @brief private Button btnResetKey
	!*/
	private Button btnResetKey;

	/** @brief private Button btnImportKey
	!*/
	private Button btnImportKey;

	/** @brief private Button btnExportKey
	!*/
	private Button btnExportKey;

	/** @brief private TextBox txtPublicKey
	!*/
	private TextBox txtPublicKey;

	/** @brief private Label lblKeyContainer
	!*/
	private Label lblKeyContainer;

	/** @brief private Label lblKeyContainerDesc
	!*/
	private Label lblKeyContainerDesc;

	/** @brief private Label lblPublicKeyDesc
	!*/
	private Label lblPublicKeyDesc;

	/** @brief private OpenFileDialog openFileDialog
	!*/
	private OpenFileDialog openFileDialog;

	/** @brief private SaveFileDialog saveFileDialog
	!*/
	private SaveFileDialog saveFileDialog;

	/** @brief private Button btnClose
	!*/
	private Button btnClose;

	/** @brief private PictureBox picRemoteSettings
	!*/
	private PictureBox picRemoteSettings;

	/** @brief private GroupBox gbRemoteSettings
	!*/
	private GroupBox gbRemoteSettings;

	/** @brief private Button btnStopAccepting
	!*/
	private Button btnStopAccepting;

	/** @brief private Button btnAccept
	!*/
	private Button btnAccept;

	/** @brief private Label lblYourPublicKeyDesc
	!*/
	private Label lblYourPublicKeyDesc;

	/** @brief private Label lblUserNameDesc
	!*/
	private Label lblUserNameDesc;

	/** @brief private Label txtKeyStatus
	!*/
	private Label txtKeyStatus;

	/** @brief private Label txtUser
	!*/
	private Label txtUser;

	/** @brief private Label txtHost
	!*/
	private Label txtHost;

	/** @brief private Label lblRemoteHostDesc
	!*/
	private Label lblRemoteHostDesc;

	/** @brief private Label lblRemoteSettingsDesc
	!*/
	private Label lblRemoteSettingsDesc;


	public PublicKeyManagerForm(SshSession sshSession, SSHConnectionSettings settings)
	{
		InitializeComponent();

		sshConnectionSettings = settings;

		// The key type comes from the settings, with RSA passed to OrDefault as the default.
		sshKey = DirectoryResolver.KeyPairProvider.CreateKey(PublicKeyExtensions.OrDefault(settings.KeyType, ManagedLibSSH2.PublicKeyType.RSA), true);

		session = sshSession;

		txtUser.Text = sshSession.Username;
		txtHost.Text = sshSession.HostName;

		// Must follow the key creation above, because initializePanel reads sshKey.
		initializePanel();
	}



	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		// The first status check waits for the window handle, since the worker's BeginInvoke needs
		// a handle to post to.
		refresh_key_status();
	}



	/// <summary>
	/// Puts the status into a neutral state and disables both toggles before starting the check. It
	/// passes false, so a plain check never rewrites or saves the settings.
	/// </summary>
	private void refresh_key_status()
	{
		txtKeyStatus.Text = "verifying...";
		txtKeyStatus.ForeColor = Color.Black;
		btnAccept.Enabled = false;
		btnStopAccepting.Enabled = false;
		new Thread(new ParameterizedThreadStart(worker_RefreshKeyStatus)).Start(false);
	}



	/// <summary>
	/// Runs on a background thread. Any exception from the server query leaves isAccepted false, so
	/// errors show as "not accepted". The argument is true only when called after an add or remove;
	/// only then is AuthenticationType written and the settings saved.
	/// </summary>
	private void worker_RefreshKeyStatus(object aSettingChange)
	{
		bool persistSettings = (bool)aSettingChange;
		bool isAccepted = false;

		try {
			isAccepted = PublicKeyAuthenticator.IsAuthorized(session, sshKey.PublicKeyBlob());
		}
		catch {
		}
		try {
		// If the form was closed or its handle destroyed before this runs, the exceptions caught
		// below drop the update silently.
		BeginInvoke((ThreadStart)delegate
			{
				if (isAccepted) {
					txtKeyStatus.Text = "accepted";
					txtKeyStatus.ForeColor = Color.DarkGreen;

					picRemoteSettings.Image = Resources.unlocked;
					if (persistSettings && sshConnectionSettings != null) sshConnectionSettings.AuthenticationType = AuthType.PublicKey;
				} else {
					txtKeyStatus.Text = "not accepted";
					txtKeyStatus.ForeColor = Color.Red;

					picRemoteSettings.Image = Resources.locked;
					if (persistSettings && sshConnectionSettings != null) sshConnectionSettings.AuthenticationType = AuthType.Password;
				}

				// Exactly one toggle ends up enabled, which is what picPanel_Click relies on to
				// pick an action.
				btnAccept.Enabled = !isAccepted;
				btnStopAccepting.Enabled = isAccepted;
				if (persistSettings && sshConnectionSettings != null) {
					try {
						// A failed save is ignored; the AuthenticationType already set in memory
						// stays changed.
						sshConnectionSettings.Save();
					} catch { }
				}
			}
		);
		}
		catch (ObjectDisposedException) {
		}
		catch (InvalidOperationException) {
		}
	}



	private void initializePanel()
	{
		lblKeyContainer.Text = sshKey.KeyContainerName;
		// The trailing comment is the local account and machine, for example "user@HOST".
		// worker_EnableAccepting sends this text to the server, so it must be rebuilt after every
		// key change.
		publicKeyText = PublicKeyExtensions.ToAuthorizedKeyLine(sshKey, String.Concat(Environment.UserName, "@", Environment.MachineName));
		txtPublicKey.Text = publicKeyText;
	}



	private void exportKey_Click(object sender, EventArgs e)
	{
		if (MessageBox.Show("If the exported key gets compromised, anyone who has access to it will be able to login to the servers selected for public key authentication. Continue exporting?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
			return;

		try {
			if (saveFileDialog.ShowDialog() == DialogResult.OK) {
				using (FileStream fs = File.Create(saveFileDialog.FileName))
					sshKey.SaveKey(fs);
			}
		}
		catch (Exception ex) {
			MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}



	private void importKey_Click(object sender, EventArgs e)
	{
		if (MessageBox.Show("After you change the key you will need a password to login to servers selected for public key authentication. Continue importing?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
			return;

		try {
			if (openFileDialog.ShowDialog() == DialogResult.OK) {
				using (FileStream fs = File.OpenRead(openFileDialog.FileName))
					sshKey.LoadKey(fs);
				// The key has changed, so the shown text and the server's acceptance must both be
				// rechecked.
				initializePanel();
				refresh_key_status();
			}
		}
		catch (Exception ex) {
			MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}



	private void resetKey_Click(object sender, EventArgs e)
	{
		if (MessageBox.Show("After you change the key you will need a password to login to servers selected for public key authentication. Continue reseting the key?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
			return;

		try {
			// Replaces the key in place; the server still holds only the old public key until the
			// user allows the new one.
			sshKey.Regenerate();
			initializePanel();
			refresh_key_status();
		}
		catch (Exception ex) {
			MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}



	private void btnStopAccepting_Click(object sender, EventArgs e)
	{
		txtKeyStatus.Text = "updating...";
		txtKeyStatus.ForeColor = Color.Black;
		btnAccept.Enabled = false;
		btnStopAccepting.Enabled = false;
		// Disabling both toggles first keeps a second click from starting another change while
		// this one runs.
		new Thread(new ThreadStart(worker_DisableAccepting)).Start();
	}



	private void btnAccept_Click(object sender, EventArgs e)
	{
		txtKeyStatus.Text = "updating...";
		txtKeyStatus.ForeColor = Color.Black;
		btnAccept.Enabled = false;
		btnStopAccepting.Enabled = false;
		new Thread(new ThreadStart(worker_EnableAccepting)).Start();
	}



	private void worker_DisableAccepting()
	{
		try {
			// Remove identifies the key by its blob, while Add sends the full text line. Failures
			// are swallowed, and the refresh that follows reports the server's actual state.
			PublicKeyAuthenticator.Remove(session, sshKey.PublicKeyBlob());
		}
		catch {
		}
		// Passing true makes the refresh save the authentication type that matches the outcome.
		worker_RefreshKeyStatus(true);
	}



	private void worker_EnableAccepting()
	{
		try {
			PublicKeyAuthenticator.Add(session, publicKeyText);
		}
		catch {
		}

		// Runs even if Add failed, so the status, lock image and saved settings reflect what the
		// server really accepts.
		worker_RefreshKeyStatus(true);
	}



	private void picPanel_Click(object sender, EventArgs e)
	{
		// Clicking the lock image performs whichever toggle is enabled. While a check or change is
		// running, both are disabled and the click does nothing.
		if (btnAccept.Enabled) {
			btnAccept_Click(this, EventArgs.Empty);
		} else if (btnStopAccepting.Enabled) {
			btnStopAccepting_Click(this, EventArgs.Empty);
		}
	}



	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null)) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}



	/// <summary>
	/// Builds the controls of both group boxes and wires each button and the lock image to the
	/// handlers above.
	/// </summary>
	private void InitializeComponent()
	{
		ComponentResourceManager resources = new ComponentResourceManager(typeof(PublicKeyManagerForm));
		this.gbPublicKey = new GroupBox();
		this.picPublicKey = new PictureBox();
		this.btnResetKey = new Button();
		this.btnImportKey = new Button();
		this.btnExportKey = new Button();
		this.txtPublicKey = new TextBox();
		this.lblKeyContainer = new Label();
		this.lblKeyContainerDesc = new Label();
		this.lblPublicKeyDesc = new Label();
		this.openFileDialog = new OpenFileDialog();
		this.saveFileDialog = new SaveFileDialog();
		this.btnClose = new Button();
		this.picRemoteSettings = new PictureBox();
		this.gbRemoteSettings = new GroupBox();
		this.btnStopAccepting = new Button();
		this.btnAccept = new Button();
		this.lblYourPublicKeyDesc = new Label();
		this.lblUserNameDesc = new Label();
		this.txtKeyStatus = new Label();
		this.txtUser = new Label();
		this.txtHost = new Label();
		this.lblRemoteHostDesc = new Label();
		this.lblRemoteSettingsDesc = new Label();
		this.gbPublicKey.SuspendLayout();
		((ISupportInitialize)(this.picPublicKey)).BeginInit();
		((ISupportInitialize)(this.picRemoteSettings)).BeginInit();
		this.gbRemoteSettings.SuspendLayout();
		this.SuspendLayout();
		//
		// gbPublicKey
		//
		this.gbPublicKey.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
			| AnchorStyles.Left)
			| AnchorStyles.Right)));
		this.gbPublicKey.Controls.Add(this.picPublicKey);
		this.gbPublicKey.Controls.Add(this.btnResetKey);
		this.gbPublicKey.Controls.Add(this.btnImportKey);
		this.gbPublicKey.Controls.Add(this.btnExportKey);
		this.gbPublicKey.Controls.Add(this.txtPublicKey);
		this.gbPublicKey.Controls.Add(this.lblKeyContainer);
		this.gbPublicKey.Controls.Add(this.lblKeyContainerDesc);
		this.gbPublicKey.Controls.Add(this.lblPublicKeyDesc);
		this.gbPublicKey.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(186)));
		this.gbPublicKey.Location = new Point(12, 12);
		this.gbPublicKey.Name = "gbPublicKey";
		this.gbPublicKey.Size = new Size(620, 229);
		this.gbPublicKey.TabIndex = 0;
		this.gbPublicKey.TabStop = false;
		this.gbPublicKey.Text = "SmarTTY public key";
		//
		// picPublicKey
		//
		this.picPublicKey.Image = ((Image)(resources.GetObject("picPublicKey.Image")));
		this.picPublicKey.Location = new Point(6, 32);
		this.picPublicKey.Name = "picPublicKey";
		this.picPublicKey.Size = new Size(128, 128);
		this.picPublicKey.SizeMode = PictureBoxSizeMode.AutoSize;
		this.picPublicKey.TabIndex = 2;
		this.picPublicKey.TabStop = false;
		//
		// btnResetKey
		//
		this.btnResetKey.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
		this.btnResetKey.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.btnResetKey.Location = new Point(454, 200);
		this.btnResetKey.Name = "btnResetKey";
		this.btnResetKey.Size = new Size(160, 23);
		this.btnResetKey.TabIndex = 4;
		this.btnResetKey.Text = "&Reset key";
		this.btnResetKey.UseVisualStyleBackColor = true;
		this.btnResetKey.Click += new EventHandler(this.resetKey_Click);
		//
		// btnImportKey
		//
		this.btnImportKey.Anchor = AnchorStyles.Bottom;
		this.btnImportKey.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.btnImportKey.Location = new Point(236, 200);
		this.btnImportKey.Name = "btnImportKey";
		this.btnImportKey.Size = new Size(160, 23);
		this.btnImportKey.TabIndex = 3;
		this.btnImportKey.Text = "&Import key";
		this.btnImportKey.UseVisualStyleBackColor = true;
		this.btnImportKey.Click += new EventHandler(this.importKey_Click);
		//
		// btnExportKey
		//
		this.btnExportKey.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
		this.btnExportKey.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.btnExportKey.Location = new Point(6, 200);
		this.btnExportKey.Name = "btnExportKey";
		this.btnExportKey.Size = new Size(160, 23);
		this.btnExportKey.TabIndex = 2;
		this.btnExportKey.Text = "&Export key";
		this.btnExportKey.UseVisualStyleBackColor = true;
		this.btnExportKey.Click += new EventHandler(this.exportKey_Click);
		//
		// txtPublicKey
		//
		this.txtPublicKey.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
			| AnchorStyles.Left)
			| AnchorStyles.Right)));
		this.txtPublicKey.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.txtPublicKey.Location = new Point(140, 32);
		this.txtPublicKey.Multiline = true;
		this.txtPublicKey.Name = "txtPublicKey";
		this.txtPublicKey.ReadOnly = true;
		this.txtPublicKey.ScrollBars = ScrollBars.Vertical;
		this.txtPublicKey.Size = new Size(474, 138);
		this.txtPublicKey.TabIndex = 1;
		//
		// lblKeyContainer
		//
		this.lblKeyContainer.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
			| AnchorStyles.Right)));
		this.lblKeyContainer.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
		this.lblKeyContainer.Location = new Point(330, 173);
		this.lblKeyContainer.Name = "lblKeyContainer";
		this.lblKeyContainer.Size = new Size(284, 13);
		this.lblKeyContainer.TabIndex = 0;
		this.lblKeyContainer.Text = "com";
		//
		// lblKeyContainerDesc
		//
		this.lblKeyContainerDesc.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
		this.lblKeyContainerDesc.AutoSize = true;
		this.lblKeyContainerDesc.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.lblKeyContainerDesc.Location = new Point(6, 173);
		this.lblKeyContainerDesc.Name = "lblKeyContainerDesc";
		this.lblKeyContainerDesc.Size = new Size(318, 13);
		this.lblKeyContainerDesc.TabIndex = 0;
		this.lblKeyContainerDesc.Text = "The key is stored in the following container under your user profile:";
		//
		// lblPublicKeyDesc
		//
		this.lblPublicKeyDesc.AutoSize = true;
		this.lblPublicKeyDesc.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.lblPublicKeyDesc.Location = new Point(6, 16);
		this.lblPublicKeyDesc.Name = "lblPublicKeyDesc";
		this.lblPublicKeyDesc.Size = new Size(553, 13);
		this.lblPublicKeyDesc.TabIndex = 0;
		this.lblPublicKeyDesc.Text = "SmarTTY has generated a keypair to automatically logon to SSH servers. Here is the public key in OpenSSH format:";
		//
		// openFileDialog
		//
		this.openFileDialog.DefaultExt = "sshkey";
		this.openFileDialog.Filter = "SSH keys|*.sshkey";
		//
		// saveFileDialog
		//
		this.saveFileDialog.DefaultExt = "sshkey";
		this.saveFileDialog.Filter = "SSH keys|*.sshkey";
		//
		// btnClose
		//
		this.btnClose.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
		this.btnClose.AutoSize = true;
		this.btnClose.DialogResult = DialogResult.Cancel;
		this.btnClose.Location = new Point(557, 427);
		this.btnClose.Name = "btnClose";
		this.btnClose.Size = new Size(75, 23);
		this.btnClose.TabIndex = 7;
		this.btnClose.Text = "Close";
		this.btnClose.UseVisualStyleBackColor = true;
		//
		// picRemoteSettings
		//
		this.picRemoteSettings.Cursor = Cursors.Hand;
		this.picRemoteSettings.Image = Resources.locked;
		this.picRemoteSettings.Location = new Point(6, 22);
		this.picRemoteSettings.Name = "PicRemoteSettings";
		this.picRemoteSettings.Size = new Size(128, 128);
		this.picRemoteSettings.SizeMode = PictureBoxSizeMode.AutoSize;
		this.picRemoteSettings.TabIndex = 2;
		this.picRemoteSettings.TabStop = false;
		this.picRemoteSettings.Click += new EventHandler(this.picPanel_Click);
		//
		// gbRemoteSettings
		//
		this.gbRemoteSettings.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
			| AnchorStyles.Right)));
		this.gbRemoteSettings.Controls.Add(this.btnStopAccepting);
		this.gbRemoteSettings.Controls.Add(this.btnAccept);
		this.gbRemoteSettings.Controls.Add(this.lblYourPublicKeyDesc);
		this.gbRemoteSettings.Controls.Add(this.lblUserNameDesc);
		this.gbRemoteSettings.Controls.Add(this.txtKeyStatus);
		this.gbRemoteSettings.Controls.Add(this.txtUser);
		this.gbRemoteSettings.Controls.Add(this.txtHost);
		this.gbRemoteSettings.Controls.Add(this.lblRemoteHostDesc);
		this.gbRemoteSettings.Controls.Add(this.picRemoteSettings);
		this.gbRemoteSettings.Controls.Add(this.lblRemoteSettingsDesc);
		this.gbRemoteSettings.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(186)));
		this.gbRemoteSettings.Location = new Point(12, 256);
		this.gbRemoteSettings.Name = "gbRemoteSettings";
		this.gbRemoteSettings.Size = new Size(620, 165);
		this.gbRemoteSettings.TabIndex = 3;
		this.gbRemoteSettings.TabStop = false;
		this.gbRemoteSettings.Text = "Remote computer settings";
		//
		// btnStopAccepting
		//
		this.btnStopAccepting.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
		this.btnStopAccepting.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.btnStopAccepting.Location = new Point(414, 134);
		this.btnStopAccepting.Name = "btnStopAccepting";
		this.btnStopAccepting.Size = new Size(200, 23);
		this.btnStopAccepting.TabIndex = 6;
		this.btnStopAccepting.Text = "&Stop accepting your public key";
		this.btnStopAccepting.UseVisualStyleBackColor = true;
		this.btnStopAccepting.Click += new EventHandler(this.btnStopAccepting_Click);
		//
		// btnAccept
		//
		this.btnAccept.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
		this.btnAccept.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.btnAccept.Location = new Point(140, 134);
		this.btnAccept.Name = "btnAccept";
		this.btnAccept.Size = new Size(200, 23);
		this.btnAccept.TabIndex = 5;
		this.btnAccept.Text = "&Allow accepting your public key";
		this.btnAccept.UseVisualStyleBackColor = true;
		this.btnAccept.Click += new EventHandler(this.btnAccept_Click);
		//
		// lblYourPublicKeyDesc
		//
		this.lblYourPublicKeyDesc.AutoSize = true;
		this.lblYourPublicKeyDesc.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.lblYourPublicKeyDesc.Location = new Point(140, 110);
		this.lblYourPublicKeyDesc.Name = "lblYourPublicKeyDesc";
		this.lblYourPublicKeyDesc.Size = new Size(93, 13);
		this.lblYourPublicKeyDesc.TabIndex = 3;
		this.lblYourPublicKeyDesc.Text = "Your public key is:";
		//
		// lblUserNameDesc
		//
		this.lblUserNameDesc.AutoSize = true;
		this.lblUserNameDesc.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.lblUserNameDesc.Location = new Point(140, 87);
		this.lblUserNameDesc.Name = "lblUserNameDesc";
		this.lblUserNameDesc.Size = new Size(61, 13);
		this.lblUserNameDesc.TabIndex = 3;
		this.lblUserNameDesc.Text = "User name:";
		//
		// txtKeyStatus
		//
		this.txtKeyStatus.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
			| AnchorStyles.Right)));
		this.txtKeyStatus.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
		this.txtKeyStatus.Location = new Point(239, 110);
		this.txtKeyStatus.Name = "txtKeyStatus";
		this.txtKeyStatus.Size = new Size(375, 13);
		this.txtKeyStatus.TabIndex = 3;
		this.txtKeyStatus.Text = "verifying...";
		//
		// txtUser
		//
		this.txtUser.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
			| AnchorStyles.Right)));
		this.txtUser.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
		this.txtUser.Location = new Point(239, 87);
		this.txtUser.Name = "txtUser";
		this.txtUser.Size = new Size(375, 13);
		this.txtUser.TabIndex = 3;
		this.txtUser.Text = "hostname";
		//
		// txtHost
		//
		this.txtHost.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
			| AnchorStyles.Right)));
		this.txtHost.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
		this.txtHost.Location = new Point(239, 65);
		this.txtHost.Name = "txtHost";
		this.txtHost.Size = new Size(375, 13);
		this.txtHost.TabIndex = 3;
		this.txtHost.Text = "hostname";
		//
		// lblRemoteHostDesc
		//
		this.lblRemoteHostDesc.AutoSize = true;
		this.lblRemoteHostDesc.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.lblRemoteHostDesc.Location = new Point(140, 65);
		this.lblRemoteHostDesc.Name = "lblRemoteHostDesc";
		this.lblRemoteHostDesc.Size = new Size(70, 13);
		this.lblRemoteHostDesc.TabIndex = 3;
		this.lblRemoteHostDesc.Text = "Remote host:";
		//
		// lblRemoteSettingsDesc
		//
		this.lblRemoteSettingsDesc.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
			| AnchorStyles.Right)));
		this.lblRemoteSettingsDesc.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(186)));
		this.lblRemoteSettingsDesc.Location = new Point(140, 16);
		this.lblRemoteSettingsDesc.Name = "lblRemoteSettingsDesc";
		this.lblRemoteSettingsDesc.Size = new Size(474, 43);
		this.lblRemoteSettingsDesc.TabIndex = 0;
		this.lblRemoteSettingsDesc.Text = resources.GetString("lblRemoteSettingsDesc.Text");
		//
		// PublicKeyManagerForm
		//
		this.AutoScaleDimensions = new SizeF(6F, 13F);
		this.CancelButton = this.btnClose;
		this.ClientSize = new Size(644, 462);
		this.Controls.Add(this.gbRemoteSettings);
		this.Controls.Add(this.btnClose);
		this.Controls.Add(this.gbPublicKey);
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.MinimumSize = new Size(600, 490);
		this.Name = "PublicKeyManagerForm";
		this.ShowIcon = false;
		this.StartPosition = FormStartPosition.CenterParent;
		this.Text = "Manage Public Key";
		this.gbPublicKey.ResumeLayout(false);
		this.gbPublicKey.PerformLayout();
		((ISupportInitialize)(this.picPublicKey)).EndInit();
		((ISupportInitialize)(this.picRemoteSettings)).EndInit();
		this.gbRemoteSettings.ResumeLayout(false);
		this.gbRemoteSettings.PerformLayout();
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
