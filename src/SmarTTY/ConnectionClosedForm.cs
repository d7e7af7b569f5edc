/*
 * Dialog that offers to reconnect with the saved connection settings. Connect disables the Connect
 * and Exit buttons, relabels Ignore as "Cancel" and starts a background connect on
 * sshConnectionBackend1. The backend's events then show status text, ask the user for passwords or
 * prompt responses, and report errors or success. On an error the buttons and caption are restored
 * so the user can retry. On success the connection is stored in ConnectionResult and the dialog
 * closes with OK.
 */
using System;
using System.Windows.Forms;
using VisualTTY;

public partial class ConnectionClosedForm : BaseForm2 {
    private string _IgnoreText;
    private SSHConnectionSettings _Settings;
    public SshConnection ConnectionResult;

    public ConnectionClosedForm(SSHConnectionSettings settings) {
        InitializeComponent();
        _Settings = settings;
        // Keeps the designer caption so it can be put back after an attempt ends.
        _IgnoreText = btnIgnore.Text;
    }

    private void btnConnect_Click(object sender, EventArgs e) {
        btnConnect.Enabled = btnExit.Enabled = false;
        btnIgnore.Text = "Cancel";
        sshConnectionBackend1.BeginConnect(_Settings, null, false);
    }

    private void sshConnectionBackend1_ConnectionError(BackgroundSessionInitiator sender, string status, Exception error) {
        // Status text and an error can arrive separately, so each is checked for null on its own.
        if (status != null) {
            toolStripStatusLabel1.Text = status;
        }
        if (error != null) {
            // A cancelled attempt still restores the buttons, just without an error box.
            if (!(error is OperationCanceledException)) {
                MessageBox.Show("Cannot connect: " + error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            btnConnect.Enabled = btnExit.Enabled = true;
            btnIgnore.Text = _IgnoreText;
        }
    }

    private void sshConnectionBackend1_CredentialsRequested(BackgroundSessionInitiator sender, SSHConnectionSettings settings, ref string password, ref bool accepted, bool isRetry) {
        // If the prompt returns false, accepted is false.
        accepted = CredentialPrompt.Prompt(settings, ref password, isRetry, false);
    }

    private void sshConnectionBackend1_PromptRequested(BackgroundSessionInitiator sender, string prompt, ref string response, ref bool accepted) {
        accepted = ProxyAuthDialog.PromptCredentials(prompt, ref response);
    }

    private void sshConnectionBackend1_ConnectionCompleted(BackgroundSessionInitiator sender, SshConnection connection, SSHConnectionSettings settings) {
        ConnectionResult = connection;
        // Setting DialogResult closes the modal dialog, and the caller can then read
        // ConnectionResult.
        DialogResult = DialogResult.OK;
    }
}
