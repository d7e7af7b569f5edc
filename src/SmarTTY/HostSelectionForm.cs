/*
 * Lets the user pick a saved SSH connection or a raw serial or TCP connection, or set up a new
 * one, and exposes the chosen session or device settings through public properties. The list view
 * runs in virtual mode. UpdateConnectionList rebuilds connectionEntries from the connection store,
 * the filter text and any devices found by the background probe. lvConnections_RetrieveVirtualItem
 * then builds each row on demand, followed by one or two rows for new connections. Opening an SSH
 * entry hands it to the background session initiator, whose callbacks either store the session and
 * close the form or restore the list. Callers show the form with SelectHost and then read the
 * Selected properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VisualTTY;
using VisualTTY.DeviceTerminal;
using VisualTTY.Properties;

public class HostSelectionForm : BaseForm2
{
    private RegistryKey configurationRegistryKey;
    /// <summary>
    /// Image count loaded from the resource stream; SSH icon indices at or above this are reset to
    /// zero when a row is built.
    /// </summary>
    private int numIcons;
    /// <summary>
    /// Offset from a base image to its copy with the unlocked32 overlay; equals numIcons.
    /// </summary>
    private int numConfigurations;
    /// <summary>
    /// Offset from any image to its disabled-looking copy; twice numConfigurations.
    /// </summary>
    private int numConfigurationsDimmed;
    private SshConnection sshtransport;
    private SSHConnectionSettings CurrentSSHConnectionSettings;
    private bool searchForDisconnected;
    private VisualTTY.DeviceTerminal.DeviceTerminalSettings CurrentDeviceTerminalSettings;
    /// <summary>
    /// Created only when the form searches for disconnected devices; started in OnLoad.
    /// </summary>
    private readonly Thread hostProbingThread;
    /// <summary>
    /// Written by the probing thread and read by UpdateConnectionList once RefreshListing is posted
    /// back to the UI thread; null until the probe finishes or if it fails.
    /// </summary>
    private DeviceScanner.DeviceInfo[] detectedDevices;

    private IContainer components;
    private Label lblIntro;
    private ListView lvConnections;
    private ImageList imageList1;
    private Button btnCancel;
    private ProgressBar progressBar1;
    private Label lbConnecting;
    private BackgroundSessionInitiator backgroundSessionInitiator;
    private ContextMenuStrip contextMenuStrip1;
    private ToolStripMenuItem editSettingsToolStripMenuItem;
    private ToolStripMenuItem removeToolStripMenuItem;
    private TextBox txtFilter;
    private Label label1;
    private CheckBox cbList;
    private ColumnHeader colMachineName;
    private ColumnHeader colUserName;
    private ColumnHeader colAuthentication;
    private ToolStripMenuItem changeIconToolStripMenuItem;
    private ToolStripMenuItem computerToolStripMenuItem;
    private ToolStripMenuItem laptopToolStripMenuItem;
    private ToolStripMenuItem serverToolStripMenuItem;
    private ToolStripMenuItem embeddedDeviceToolStripMenuItem;

    ConnectionStore savedConnectionSettings = new ConnectionStore(null);
    /// <summary>
    /// Row i of the list view shows connectionEntries[i]; rows past the end are the new-connection
    /// placeholders.
    /// </summary>
    List<ConnectionEntry> connectionEntries = new List<ConnectionEntry>();

    public HostSelectionForm(bool search)
    {
        InitializeComponent();
        this.searchForDisconnected = search;
        // A null key just skips loading and saving the view preference.
        configurationRegistryKey = DirectoryResolver.GetConfigurationRegistryKey();
        if (configurationRegistryKey != null)
        {
            object detailview = configurationRegistryKey.GetValue("DetailedHostSelectionView");
            if (detailview != null && detailview is int && (int)detailview != 0)
            {
                // Setting Checked raises cbList_CheckedChanged, which switches the list to the
                // Details view.
                this.cbList.Checked = true;
            }
        }
        // Builds the image list in three bands: base images, then base images with an overlay,
        // then disabled copies of both bands. With seven base images, indices 0-6, 7-13 and 14-27
        // hold those bands.
        numIcons = numConfigurations = this.imageList1.Images.Count;
        for (int i = 0; i < numConfigurations; ++i)
        {
            Bitmap dimmedBitmap = new Bitmap(this.imageList1.Images[i]);
            using (Graphics gr = Graphics.FromImage(dimmedBitmap))
            {
                gr.DrawImage(VisualTTY.Properties.Resources.unlocked32, new Point(44, 36));
            }
            this.imageList1.Images.Add(dimmedBitmap);
        }
        numConfigurationsDimmed = this.imageList1.Images.Count;
        // Loops over both earlier bands, so the dimmed band is twice as long as the base set.
        for (int i = 0; i < numConfigurationsDimmed; ++i)
        {
            Image image = this.imageList1.Images[i];
            Bitmap dimmedBitmap = new Bitmap(image);
            using (Graphics gr = Graphics.FromImage(dimmedBitmap))
            {
                ControlPaint.DrawImageDisabled(gr, image, 0, 0, SystemColors.Control);
            }
            this.imageList1.Images.Add(dimmedBitmap);
        }
        var smallImageList = new ImageList();
        smallImageList.ImageSize = new Size(16, 16);
        // The small list copies every band at 16x16 so the same indices work in the Details view.
        for (int i = 0; i < imageList1.Images.Count; ++i)
        {
            var bitmap = new Bitmap(this.imageList1.Images[i], new Size(16, 16));
            smallImageList.Images.Add(bitmap);
        }
        lvConnections.SmallImageList = smallImageList;
        // Fills the list once so the form opens with saved connections; detected devices are added
        // later by the probe.
        UpdateConnectionList(null, null);

        if (this.searchForDisconnected)
        {
            hostProbingThread = new Thread(ThreadProbeHosts);
        }
    }
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The thread starts here instead of in the constructor because its BeginInvoke needs the
        // window handle to exist.
        if (hostProbingThread != null)
        {
            hostProbingThread.Start();
        }
    }
    private void ThreadProbeHosts()
    {
        // Any failure in scanning is swallowed, which leaves detectedDevices null and the list
        // without detected devices.
        try
        {
            DeviceScanner scanner = new DeviceScanner(new Guid("4d36e978-e325-11ce-bfc1-08002be10318"));
            detectedDevices = EnumerableHelpers.ToArray<DeviceScanner.DeviceInfo>(scanner.GetDevices());
            // Hands the refresh to the UI thread, since the list view may only be changed there.
            BeginInvoke(new ThreadStart(RefreshListing));
        }
        catch // ignore errors here
        {
        }
    }
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        try
        {
            if (configurationRegistryKey != null)
            {
                // Stored as 1 or 0; the constructor treats any nonzero int as the Details view.
                configurationRegistryKey.SetValue("DetailedHostSelectionView", this.cbList.Checked ? 1 : 0);
            }
        }
        catch { }
        base.OnFormClosing(e);
    }
    private void lvConfigurations_SelectedIndexChanged(object sender, EventArgs e)
    {
        bool showAdvanced = false;
        // Change icon is shown only if at least one selected row is an SSH entry, because only
        // those carry an IconIndex.
        foreach (int index in lvConnections.SelectedIndices)
        {
            if (index < connectionEntries.Count && connectionEntries[index] is ConnectionEntry.SshEntry)
            {
                showAdvanced = true;
                break;
            }
        }
        changeIconToolStripMenuItem.Visible = showAdvanced;
    }
    private void btnCancel_Click(object sender, EventArgs e)
    {
        // While a connection attempt runs, Cancel stops the attempt and keeps the form open;
        // otherwise it closes the form.
        if (this.waitingForConnection)
        {
            this.waitingForConnection = false;
            this.lbConnecting.Visible = this.progressBar1.Visible = false;
            this.backgroundSessionInitiator.Cancel();
        }
        else
        {
            this.Close();
        }
    }
    /// <summary>
    /// Returns true when the caller should close the form: the dialog produced a session, or it was
    /// cancelled while the list view had no items. A session is kept in sshtransport and
    /// CurrentSSHConnectionSettings, and it is saved only when the dialog's SaveConnection is set.
    /// </summary>
    private bool EditSSHConnectionSetting(SSHConnectionSettings settings = null)
    {
        ConnectionFormOptions options;
        if (settings == null)
        {
            options = new ConnectionFormOptions() { AliasVisible = true };
        }
        else
        {
            options = new ConnectionFormOptions() { Title = "Edit an SSH Connection", AliasVisible = true, HeadingText = "SSH Connection Settings" };
        }
        {
            NewConnectionForm secureShellDialog = new NewConnectionForm(options);
            if (settings != null)
            {
                secureShellDialog.Settings = settings;
            }
            if (secureShellDialog.ShowModal() == DialogResult.OK && secureShellDialog.Session != null)
            {
                if (secureShellDialog.SaveConnection)
                {
                    this.savedConnectionSettings.SaveSettings(secureShellDialog.ResultSettings, null);
                }
                this.sshtransport = secureShellDialog.Session;
                this.CurrentSSHConnectionSettings = secureShellDialog.ResultSettings;
            }
            else if (this.lvConnections.Items.Count > 0)
            {
                return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Has no field of its own: the list's Enabled state is the flag. Refresh makes the virtual
    /// rows rebuild with or without the dimmed images.
    /// </summary>
    bool waitingForConnection
    {
        get
        {
            return !this.lvConnections.Enabled;
        }
        set
        {
            this.lvConnections.Enabled = !value;
            this.lvConnections.Refresh();
            this.txtFilter.Enabled = !value;
        }
    }
    private void lvConfiguration_DoubleClick(object sender, EventArgs e)
    {
        if (this.lvConnections.SelectedIndices.Count < 1)
        {
            return;
        }
        int selectIndex = this.lvConnections.SelectedIndices[0];
        // Indices at or past connectionEntries.Count are placeholder rows and map to null.
        var selectedItem = selectIndex >= connectionEntries.Count ? null : connectionEntries[selectIndex];
        if (selectedItem == null)
        {
            // The form is hidden during the setup dialog. On success it closes; otherwise it is
            // shown again.
            Hide();
            bool success;
            // The first placeholder, at connectionEntries.Count, sets up SSH; the one after it
            // sets up a serial or TCP connection.
            if (this.lvConnections.SelectedIndices[0] == connectionEntries.Count)
            {
                success = EditSSHConnectionSetting();
            }
            else
            {
                success = EditRawConnectionSetting();
            }
            if (success)
            {
                Close();
            }
            else
            {
                Show();
                BringToFront();
            }
            return;
        }

        if (selectedItem is ConnectionEntry.SshEntry)
        {
            // Disables the list and shows the progress UI until ConnectionCompleted or
            // ConnectionError reports back.
            waitingForConnection = true;
            this.lbConnecting.Visible = this.progressBar1.Visible = true;
            backgroundSessionInitiator.BeginConnect(((ConnectionEntry.SshEntry)selectedItem).Settings, null, false);
            return;
        }
        else if (selectedItem is ConnectionEntry.RawEntry)
        {
            VisualTTY.DeviceTerminal.RawConnectionSettings rawSettings = ((ConnectionEntry.RawEntry)selectedItem).RawSettings;
            // Entries with a null FileName go through the settings dialog before use; others are
            // used as they are.
            if (rawSettings.FileName == null)
            {
                if (EditRawConnectionSetting(rawSettings))
                {
                    this.Close(); return;
                }
                else
                {
                    this.Show();
                    this.BringToFront();
                    return;
                }
            }
            this.CurrentDeviceTerminalSettings = rawSettings.Settings;
            this.Close();
        }
    }
    /// <summary>
    /// Returns false if the dialog is cancelled. On OK it stores the dialog's settings in
    /// CurrentDeviceTerminalSettings and, if the dialog's save flag is set, persists them wrapped
    /// in a new RawConnectionSettings.
    /// </summary>
    bool EditRawConnectionSetting(VisualTTY.DeviceTerminal.RawConnectionSettings settings = null)
    {
        using (DeviceSettingsDialog connectDialog = new DeviceSettingsDialog(settings))
        {
            if (connectDialog.ShowModal() != DialogResult.OK)
            {
                return false;
            }
            this.CurrentDeviceTerminalSettings = connectDialog.Settings;
            if (connectDialog.save)
            {
                savedConnectionSettings.SaveRaw(new RawConnectionSettings { Settings = this.CurrentDeviceTerminalSettings });
            }
            return true;
        }
    }
    private void backgroundSessionInitiator_ConnectionError(BackgroundSessionInitiator sender, string status, Exception error)
    {
        // A non-null status only updates the progress text. The attempt is treated as finished
        // only when error is non-null.
        if (status != null)
        {
            this.lbConnecting.Text = status;
        }
        if (error != null)
        {
            // OperationCanceledException is not reported, so a user cancel does not show an error
            // box.
            if (!(error is OperationCanceledException))
            {
                MessageBox.Show("Cannot connect: " + error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            this.waitingForConnection = false;
            this.lbConnecting.Visible = this.progressBar1.Visible = false;
        }
    }
    private void backgroundSessionInitiator_ConnectionCompleted(BackgroundSessionInitiator sender, SshConnection session, SSHConnectionSettings settings)
    {
        try
        {
            this.sshtransport = session;
            this.CurrentSSHConnectionSettings = settings;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        // Close is posted through BeginInvoke, so it runs on the form's thread after this handler
        // returns.
        this.BeginInvoke(new ThreadStart(Close));
    }
    private void backgroundSessionInitiator_CredentialsRequested(BackgroundSessionInitiator sender, SSHConnectionSettings settings, ref string secret, ref bool accepted, bool retry)
    {
        // The result of the prompt is returned through the ref parameters; accepted tells the
        // initiator whether to go on.
        accepted = CredentialPrompt.RequestCredentials(settings, ref secret, retry, false);
    }
    private void editSettingsToolStripMenuItem_Click(object sender, EventArgs e)
    {
        if (this.lvConnections.SelectedIndices.Count < 1)
        {
            return;
        }
        int selectIndex = this.lvConnections.SelectedIndices[0];
        var selectedItem = selectIndex >= connectionEntries.Count ? null : connectionEntries[selectIndex];
        // Placeholder rows cannot be edited, so the menu does nothing for them.
        if (selectedItem == null)
        {
            return;
        }
        bool success = false;
        if (selectedItem is ConnectionEntry.SshEntry)
        {
            success = EditSSHConnectionSetting(((ConnectionEntry.SshEntry)selectedItem).Settings);
        }
        else if (selectedItem is ConnectionEntry.RawEntry)
        {
            success = EditRawConnectionSetting(((ConnectionEntry.RawEntry)selectedItem).RawSettings);
        }
        // A successful edit also connects or selects the connection, so the form closes.
        if (success)
        {
            Close();
        }
    }
    private void removeToolStripMenuItem_Click(object sender, EventArgs e)
    {
        // The indices are copied first because removing entries changes what the live collection
        // reports.
        ArrayList selectedIndices = new ArrayList();
        selectedIndices.AddRange(this.lvConnections.SelectedIndices);
        // offset counts the entries already removed (as a negative number), so later indices point
        // at the shifted entries. With rows 1 and 3 selected, row 1 is removed, offset becomes -1,
        // and the old row 3 is found at 2.
        int offset = 0;
        foreach (int index in selectedIndices)
        {
            if (index + offset < connectionEntries.Count)
            {
                var entry = connectionEntries[index + offset];
                if (entry is ConnectionEntry.SshEntry)
                {
                    savedConnectionSettings.DeleteSsh(((ConnectionEntry.SshEntry)entry).Settings);
                    connectionEntries.RemoveAt(index + offset);
                    offset--;
                }
                else if (entry is ConnectionEntry.RawEntry)
                {
                    savedConnectionSettings.DeleteRaw(((ConnectionEntry.RawEntry)entry).RawSettings);
                    connectionEntries.RemoveAt(index + offset);
                    offset--;
                }
            }
        }
        // Shrinks the virtual row count by the number of entries removed, without rebuilding from
        // the store.
        this.lvConnections.VirtualListSize += offset;
    }
    private void backgroundSessionInitiator_PromptRequested(BackgroundSessionInitiator sender, string prompt, ref string response, ref bool accepted)
    {
        accepted = ProxyAuthDialog.PromptCredentials(prompt, ref response);
    }
    private void UpdateConnectionList(object sender, EventArgs e)
    {
        String filter = this.txtFilter.Text;
        connectionEntries.Clear();
        foreach (var connectionSettings in savedConnectionSettings.SshConnections)
        {
            if (string.IsNullOrEmpty(filter) || MatchesSettingFilter(connectionSettings, filter))
            {
                connectionEntries.Add(new ConnectionEntry.SshEntry() { Settings = connectionSettings });
            }
        }
        if (this.searchForDisconnected)
        {
            // Saved serial connections are keyed by description and port name so that a detected
            // device can reuse its saved settings. Saved serial entries appear only when a
            // matching device is detected.
            Dictionary<string, RawConnectionSettings> savedSerialConnections = new Dictionary<string, RawConnectionSettings>();
            foreach (RawConnectionSettings rawConnection in this.savedConnectionSettings.RawConnections)
            {
                if (rawConnection.Settings?.Connection is DeviceTerminalSettings.ConnectionSettings.Serial)
                {
                    var serial = ((DeviceTerminalSettings.ConnectionSettings.Serial)rawConnection.Settings.Connection);
                    savedSerialConnections[serial.DeviceDescription + "_" + serial.ComPortName] = rawConnection;
                }
                else
                {
                    // Non-serial raw connections match when their Connection text contains the
                    // filter, ignoring case.
                    if (string.IsNullOrEmpty(filter) || rawConnection.Settings.Connection.ToString().IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1)
                    {
                        connectionEntries.Add(new ConnectionEntry.RawEntry() { RawSettings = rawConnection });
                    }
                }
            }
            if (this.detectedDevices != null)
            {
                foreach (var device in this.detectedDevices)
                {
                    if (string.IsNullOrEmpty(filter) || device.Description.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1 || device.PortNumber.ToString().IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1)
                    {
                        RawConnectionSettings connectiontoOpen;
                        // A device with description "USB Serial" on port 3 looks up "USB
                        // Serial_COM3", which matches a saved serial connection with ComPortName
                        // "COM3".
                        if (savedSerialConnections.TryGetValue(device.Description + "_COM" + device.PortNumber.ToString(), out connectiontoOpen))
                        {
                            connectionEntries.Add(new ConnectionEntry.RawEntry() { RawSettings = connectiontoOpen });
                            continue;
                        }

                        // An unmatched device gets fresh unsaved settings for its COM port.
                        connectionEntries.Add(new ConnectionEntry.RawEntry() { RawSettings = new RawConnectionSettings
                        {
                            Settings = new DeviceTerminalSettings { Connection = new DeviceTerminalSettings.ConnectionSettings.Serial { ComPortName = "COM" + device.PortNumber.ToString(), DeviceDescription = device.Description } } } });
                    }
                }
            }
        }
        // Adds the placeholder rows: one for a new SSH connection, and a second for serial or TCP
        // when devices are searched.
        this.lvConnections.VirtualListSize = connectionEntries.Count + (this.searchForDisconnected ? 2 : 1);
        // With exactly one match, that entry is preselected, so pressing Enter in the filter box
        // opens it.
        if (connectionEntries.Count == 1)
        {
            lvConnections.SelectedIndices.Clear();
            lvConnections.SelectedIndices.Add(0);
        }
    }
    private void lvConnections_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
    {
        // Placeholder rows use base images 0 and 1 and carry a NewConnectionKind tag.
        if (e.ItemIndex >= connectionEntries.Count)
        {
            if (e.ItemIndex == connectionEntries.Count)
            {
                e.Item = new ListViewItem { Text = "Setup a new SSH connection...", ImageIndex = 0, Tag = NewConnectionKind.SetupSsh };
            }
            else
            {
                e.Item = new ListViewItem { Text = "Setup a new Serial or TCP connection...", ImageIndex = 1, Tag = NewConnectionKind.SetupSerialOrTcp };
            }
            if (this.lvConnections.View == View.Details)
            {
                // Details view has three columns, so each row gets two extra subitems.
                e.Item.SubItems.Add("");
                e.Item.SubItems.Add("");
            }
        }
        else
        {
            var entry = connectionEntries[e.ItemIndex];
            if (entry is ConnectionEntry.SshEntry)
            {
                var sshConnectionSetting = ((ConnectionEntry.SshEntry)entry).Settings;
                // IconIndex 0-3 maps to base images 3-6. The overlay offset is added below for
                // non-password authentication.
                var lvi = new ListViewItem(sshConnectionSetting.ToString()) { Tag = entry, ImageIndex = sshConnectionSetting.IconIndex + 3 };
                if (!String.IsNullOrEmpty(sshConnectionSetting.ConnectionAlias))
                {
                    lvi.Text = sshConnectionSetting.ConnectionAlias;
                }
                if (sshConnectionSetting.IconIndex >= numIcons)
                {
                    sshConnectionSetting.IconIndex = 0;
                }
                if (sshConnectionSetting.AuthenticationType != ManagedLibSSH2.AuthType.Password)
                {
                    lvi.ImageIndex = lvi.ImageIndex + numConfigurations;
                }
                if (this.lvConnections.View == View.Details)
                {
                    // The Details view shows the host name even when an alias exists, because the
                    // alias is in the large-icon text only.
                    lvi.Text = sshConnectionSetting.HostName;
                    lvi.SubItems.Add(sshConnectionSetting.UserName);
                    lvi.SubItems.Add(sshConnectionSetting.AuthenticationType.ToString());
                }
                e.Item = lvi;
            }
            else if (entry is ConnectionEntry.RawEntry)
            {
                var lvi = new ListViewItem(((ConnectionEntry.RawEntry)entry).RawSettings.Settings.Connection.ToString()) { Tag = entry, ImageIndex = 2 };
                if (this.lvConnections.View == View.Details)
                {
                    lvi.SubItems.Add("");
                    lvi.SubItems.Add("");
                }
                e.Item = lvi;
            }
        }
        // A disabled list means a connection is in progress. For example, icon 2 with key
        // authentication and seven base images goes 5, then 12, then 26.
        if (!this.lvConnections.Enabled)
        {
            e.Item.ImageIndex = e.Item.ImageIndex + numConfigurationsDimmed;
        }
    }

    private void lvConfigurations_KeyPress(object sender, KeyPressEventArgs e)
    {
        // Enter acts like a double-click on the current selection.
        if (e.KeyChar == (char)Keys.Return)
        {
            this.lvConfiguration_DoubleClick(sender, e);
        }
    }

    private void txtFilter_KeyPress(object sender, KeyPressEventArgs e)
    {
        if (e.KeyChar == (char)Keys.Return)
        {
            this.lvConfiguration_DoubleClick(sender, e);
        }
    }

    private void cbList_CheckedChanged(object sender, EventArgs e)
    {
        this.lvConnections.View = cbList.Checked ? View.Details : View.LargeIcon;
        this.lvConnections.Refresh();
    }

    private void iconPicker_Click(object sender, EventArgs e)
    {
        // The menu item Tags "1" to "4" become IconIndex 0 to 3. Refresh re-requests the rows so
        // the new image appears.
        int index = Int32.Parse((sender as ToolStripMenuItem).Tag.ToString());
        foreach (int selectedIndex in lvConnections.SelectedIndices)
        {
            if (selectedIndex < connectionEntries.Count)
            {
                var entry = connectionEntries[selectedIndex];
                if (entry is ConnectionEntry.SshEntry)
                {
                    var connection = ((ConnectionEntry.SshEntry)entry).Settings;
                    connection.IconIndex = index - 1;
                    connection.Save();
                }
            }
        }
        lvConnections.Refresh();
    }

    /// <summary>
    /// Blocks until the form closes. Afterwards only the properties set by the chosen path are
    /// non-null, and all may be null after a cancel.
    /// </summary>
    public void SelectHost()
    {
        ShowModal();
    }

    public void ShowSelectionDialog()
    {
        SelectHost();
    }

    public DeviceTerminalSettings SelectedDeviceSettings
    {
        get { return this.CurrentDeviceTerminalSettings; }
    }
    public SshConnection SelectedSession
    {
        get { return this.sshtransport; }
    }
    public SSHConnectionSettings SelectedSshSettings
    {
        get { return this.CurrentSSHConnectionSettings; }
    }

    private bool MatchesSettingFilter(SSHConnectionSettings sshConnectionSetting, string filter)
    {
        int atpos = filter.IndexOf('@');
        if (atpos == -1)
        {
            return
                   (sshConnectionSetting.ConnectionAlias != null && sshConnectionSetting.ConnectionAlias.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1)
                   || (sshConnectionSetting.HostName != null && sshConnectionSetting.HostName.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1)
                || (sshConnectionSetting.UserName != null && sshConnectionSetting.UserName.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1);
        }
        string username = filter.Substring(0, atpos), hostname = filter.Substring(atpos + 1);
        return sshConnectionSetting.HostName != null && sshConnectionSetting.HostName.IndexOf(hostname, StringComparison.InvariantCultureIgnoreCase) != -1 &&
            (sshConnectionSetting.UserName != null && sshConnectionSetting.UserName.IndexOf(username, StringComparison.InvariantCultureIgnoreCase) != -1);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The image key order set here, 0 to 6, is what the index arithmetic in the constructor and
    /// RetrieveVirtualItem relies on. VirtualMode makes the list call RetrieveVirtualItem for every
    /// row it draws.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(HostSelectionForm));
        this.lblIntro = new Label();
        this.lvConnections = new ListView();
        this.colMachineName = new ColumnHeader();
        this.colUserName = new ColumnHeader();
        this.colAuthentication = new ColumnHeader();
        this.contextMenuStrip1 = new ContextMenuStrip(this.components);
        this.editSettingsToolStripMenuItem = new ToolStripMenuItem();
        this.removeToolStripMenuItem = new ToolStripMenuItem();
        this.changeIconToolStripMenuItem = new ToolStripMenuItem();
        this.computerToolStripMenuItem = new ToolStripMenuItem();
        this.laptopToolStripMenuItem = new ToolStripMenuItem();
        this.serverToolStripMenuItem = new ToolStripMenuItem();
        this.embeddedDeviceToolStripMenuItem = new ToolStripMenuItem();
        this.imageList1 = new ImageList(this.components);
        this.btnCancel = new Button();
        this.progressBar1 = new ProgressBar();
        this.lbConnecting = new Label();
        this.txtFilter = new TextBox();
        this.label1 = new Label();
        this.cbList = new CheckBox();
        this.backgroundSessionInitiator = new BackgroundSessionInitiator(this.components);
        this.contextMenuStrip1.SuspendLayout();
        this.SuspendLayout();
        // 
        // lblIntro
        // 
        this.lblIntro.AutoSize = true;
        this.lblIntro.Location = new Point(12, 12);
        this.lblIntro.Name = "lblIntro";
        this.lblIntro.Size = new Size(223, 13);
        this.lblIntro.TabIndex = 0;
        this.lblIntro.Text = "Please double-click on a connection to begin.";
        // 
        // lvConnections
        // 
        this.lvConnections.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.lvConnections.BackColor = SystemColors.Control;
        this.lvConnections.Columns.AddRange(new ColumnHeader[] { this.colMachineName, this.colUserName, this.colAuthentication });
        this.lvConnections.ContextMenuStrip = this.contextMenuStrip1;
        this.lvConnections.FullRowSelect = true;
        this.lvConnections.GridLines = true;
        this.lvConnections.HideSelection = false;
        this.lvConnections.LargeImageList = this.imageList1;
        this.lvConnections.Location = new Point(12, 36);
        this.lvConnections.Name = "lvConnections";
        this.lvConnections.Size = new Size(554, 245);
        this.lvConnections.TabIndex = 2;
        this.lvConnections.UseCompatibleStateImageBehavior = false;
        this.lvConnections.VirtualMode = true;
        this.lvConnections.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler(this.lvConnections_RetrieveVirtualItem);
        this.lvConnections.SelectedIndexChanged += new EventHandler(this.lvConfigurations_SelectedIndexChanged);
        this.lvConnections.DoubleClick += new EventHandler(this.lvConfiguration_DoubleClick);
        this.lvConnections.KeyPress += new KeyPressEventHandler(this.lvConfigurations_KeyPress);
        // 
        // colMachineName
        // 
        this.colMachineName.Text = "Machine name";
        this.colMachineName.Width = 200;
        // 
        // colUserName
        // 
        this.colUserName.Text = "User name";
        this.colUserName.Width = 100;
        // 
        // colAuthentication
        // 
        this.colAuthentication.Text = "Authentication";
        this.colAuthentication.Width = 100;
        // 
        // contextMenuStrip1
        // 
        this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] { this.editSettingsToolStripMenuItem, this.removeToolStripMenuItem, this.changeIconToolStripMenuItem });
        this.contextMenuStrip1.Name = "contextMenuStrip1";
        this.contextMenuStrip1.Size = new Size(154, 70);
        // 
        // editSettingsToolStripMenuItem
        // 
        this.editSettingsToolStripMenuItem.Name = "editSettingsToolStripMenuItem";
        this.editSettingsToolStripMenuItem.Size = new Size(153, 22);
        this.editSettingsToolStripMenuItem.Text = "Edit && connect";
        this.editSettingsToolStripMenuItem.Click += new EventHandler(this.editSettingsToolStripMenuItem_Click);
        // 
        // removeToolStripMenuItem
        // 
        this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
        this.removeToolStripMenuItem.Size = new Size(153, 22);
        this.removeToolStripMenuItem.Text = "Remove";
        this.removeToolStripMenuItem.Click += new EventHandler(this.removeToolStripMenuItem_Click);
        // 
        // changeIconToolStripMenuItem
        // 
        this.changeIconToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { this.computerToolStripMenuItem, this.laptopToolStripMenuItem, this.serverToolStripMenuItem, this.embeddedDeviceToolStripMenuItem });
        this.changeIconToolStripMenuItem.Name = "changeIconToolStripMenuItem";
        this.changeIconToolStripMenuItem.Size = new Size(153, 22);
        this.changeIconToolStripMenuItem.Text = "Change icon";
        // 
        // computerToolStripMenuItem
        // 
        this.computerToolStripMenuItem.Name = "computerToolStripMenuItem";
        this.computerToolStripMenuItem.Size = new Size(168, 22);
        this.computerToolStripMenuItem.Tag = "1";
        this.computerToolStripMenuItem.Text = "Computer";
        this.computerToolStripMenuItem.Click += new EventHandler(this.iconPicker_Click);
        // 
        // laptopToolStripMenuItem
        // 
        this.laptopToolStripMenuItem.Name = "laptopToolStripMenuItem";
        this.laptopToolStripMenuItem.Size = new Size(168, 22);
        this.laptopToolStripMenuItem.Tag = "2";
        this.laptopToolStripMenuItem.Text = "Laptop";
        this.laptopToolStripMenuItem.Click += new EventHandler(this.iconPicker_Click);
        // 
        // serverToolStripMenuItem
        // 
        this.serverToolStripMenuItem.Name = "serverToolStripMenuItem";
        this.serverToolStripMenuItem.Size = new Size(168, 22);
        this.serverToolStripMenuItem.Tag = "3";
        this.serverToolStripMenuItem.Text = "Server";
        this.serverToolStripMenuItem.Click += new EventHandler(this.iconPicker_Click);
        // 
        // embeddedDeviceToolStripMenuItem
        // 
        this.embeddedDeviceToolStripMenuItem.Name = "embeddedDeviceToolStripMenuItem";
        this.embeddedDeviceToolStripMenuItem.Size = new Size(168, 22);
        this.embeddedDeviceToolStripMenuItem.Tag = "4";
        this.embeddedDeviceToolStripMenuItem.Text = "Embedded device";
        this.embeddedDeviceToolStripMenuItem.Click += new EventHandler(this.iconPicker_Click);
        // 
        // imageList1
        // 
        this.imageList1.ImageStream = (ImageListStreamer)resources.GetObject("imageList1.ImageStream");
        this.imageList1.TransparentColor = Color.Transparent;
        this.imageList1.Images.SetKeyName(0, "Actions-document-new-72.png");
        this.imageList1.Images.SetKeyName(1, "newnet.png");
        this.imageList1.Images.SetKeyName(2, "Actions-network-disconnect-72.png");
        this.imageList1.Images.SetKeyName(3, "Devices-computer-72.png");
        this.imageList1.Images.SetKeyName(4, "Devices-computer-laptop-72.png");
        this.imageList1.Images.SetKeyName(5, "Places-network-server-72.png");
        this.imageList1.Images.SetKeyName(6, "board72.png");
        // 
        // btnCancel
        // 
        this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.btnCancel.DialogResult = DialogResult.Cancel;
        this.btnCancel.Location = new Point(491, 287);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new Size(75, 23);
        this.btnCancel.TabIndex = 10;
        this.btnCancel.Text = "Cancel";
        this.btnCancel.UseVisualStyleBackColor = true;
        this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
        // 
        // progressBar1
        // 
        this.progressBar1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.progressBar1.Location = new Point(107, 287);
        this.progressBar1.Name = "progressBar1";
        this.progressBar1.Size = new Size(378, 23);
        this.progressBar1.Style = ProgressBarStyle.Marquee;
        this.progressBar1.TabIndex = 8;
        this.progressBar1.Visible = false;
        // 
        // lbConnecting
        // 
        this.lbConnecting.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        this.lbConnecting.AutoSize = true;
        this.lbConnecting.Location = new Point(12, 292);
        this.lbConnecting.Name = "lblConnecting";
        this.lbConnecting.Size = new Size(70, 13);
        this.lbConnecting.TabIndex = 7;
        this.lbConnecting.Text = "Connecting...";
        this.lbConnecting.Visible = false;
        // 
        // txtFilter
        // 
        this.txtFilter.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.txtFilter.Location = new Point(375, 10);
        this.txtFilter.Name = "txtFilter";
        this.txtFilter.Size = new Size(162, 20);
        this.txtFilter.TabIndex = 1;
        this.txtFilter.TextChanged += new EventHandler(this.UpdateConnectionList);
        this.txtFilter.KeyPress += new KeyPressEventHandler(this.txtFilter_KeyPress);
        // 
        // label1
        // 
        this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.label1.AutoSize = true;
        this.label1.Location = new Point(337, 13);
        this.label1.Name = "label1";
        this.label1.Size = new Size(32, 13);
        this.label1.TabIndex = 0;
        this.label1.Text = "Filter:";
        // 
        // cbList
        // 
        this.cbList.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.cbList.Appearance = Appearance.Button;
        this.cbList.Image = (Image)resources.GetObject("cbList.Image");
        this.cbList.Location = new Point(542, 8);
        this.cbList.Name = "cbList";
        this.cbList.Size = new Size(24, 24);
        this.cbList.TabIndex = 12;
        this.cbList.UseVisualStyleBackColor = true;
        this.cbList.CheckedChanged += new EventHandler(this.cbList_CheckedChanged);
        // 
        // backgroundSessionInitiator
        // 
        this.backgroundSessionInitiator.OwnerForm = this;
        this.backgroundSessionInitiator.ConnectionError += new BackgroundSessionInitiator.ConnectionErrorHandler(this.backgroundSessionInitiator_ConnectionError);
        this.backgroundSessionInitiator.ConnectionCompleted += new BackgroundSessionInitiator.ConnectionCompletedHandler(this.backgroundSessionInitiator_ConnectionCompleted);
        this.backgroundSessionInitiator.CredentialsRequested += new BackgroundSessionInitiator.CredentialsRequestHandler(this.backgroundSessionInitiator_CredentialsRequested);
        this.backgroundSessionInitiator.PromptRequested += new BackgroundSessionInitiator.PromptHandler(this.backgroundSessionInitiator_PromptRequested);
        // 
        // HostSelectionForm
        // 
        this.CancelButton = this.btnCancel;
        this.ClientSize = new Size(578, 322);
        this.Controls.Add(this.cbList);
        this.Controls.Add(this.txtFilter);
        this.Controls.Add(this.lvConnections);
        this.Controls.Add(this.btnCancel);
        this.Controls.Add(this.lbConnecting);
        this.Controls.Add(this.progressBar1);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.lblIntro);
        this.Icon = (Icon)resources.GetObject("$this.Icon");
        this.MinimizeBox = false;
        this.MinimumSize = new Size(506, 230);
        this.Name = "HostSelectionForm";
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = "SmarTTY - Select a Host";
        this.contextMenuStrip1.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// Has the ThreadStart shape so the probing thread can post the event-shaped
    /// UpdateConnectionList through BeginInvoke.
    /// </summary>
    private void RefreshListing()
    {
        this.UpdateConnectionList(null, null);
    }

    /// <summary>
    /// Holds either SSH or raw settings for one row; the row type is chosen by type tests on the
    /// subclass.
    /// </summary>
    private abstract class ConnectionEntry
    {
        public class SshEntry : ConnectionEntry
        {
            public SSHConnectionSettings Settings;
        }
        public class RawEntry : ConnectionEntry
        {
            public RawConnectionSettings RawSettings;
        }
    }

    /// <summary>
    /// Tags for the placeholder rows, telling the two setup actions apart.
    /// </summary>
    private enum NewConnectionKind
    {
        SetupSerialOrTcp = 0,
        SetupSsh = 1,
    }
}
