/*
 * Mirrors directories from a Linux machine reached over SSH into a local sysroot folder, through a
 * Windows Forms dialog. The host-selection dialog hands over an open SSH session, which this form
 * then owns. Pressing Synchronize switches to a progress panel and starts a worker thread. That
 * thread downloads each remote directory through SshDirectoryTransfer, then writes a SysrootInfo
 * XML file with the time, host and directory list. Worker callbacks write plain fields and a
 * locked log buffer, which a UI timer copies into the controls; Cancel sets a flag that the next
 * progress callback turns into an exception.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

using VisualTTY;

public class SysrootSyncForm : BaseForm2
{
    /// <summary>
    /// Replaced when another host is picked and disposed when the form is disposed.
    /// </summary>
    SshConnection _linuxMachineSshClient = null;
    /// <summary>
    /// Shared by the worker thread and the UI thread; every access here locks on this object.
    /// </summary>
    StringBuilder _progressLog = new StringBuilder();
    /// <summary>
    /// These progress fields are written by the worker and read by the timer without a lock, so the
    /// timer copies them once per tick.
    /// </summary>
    string _currentStageDescription;
    long _currentProgressValue;
    long _currentProgressMaximumValue;
    string _currentSysrootPath;
    string _currentDirectoryDescription = "sysroot";
    /// <summary>
    /// Read by the progress callback on the worker thread, which throws once it is set.
    /// </summary>
    bool _cancelPending = false;

    IContainer components;
    Label _label1;
    TextBox _txtSysroot;
    RadioButton _rbSyncSelectedDirsOnly;
    RadioButton _rbSyncAll;
    Label _lblSysroot;
    TextBox _txtRemoteDirs;
    Button _btnSync;
    Button _btnCancel;
    Label _label2;
    TextBox _txtLinuxMachine;
    Button _btnSelectLinuxMachine;
    Panel _pnlSelection;
    Panel _pnlProgress;
    Label _labelCurrentStage;
    TextBox _txtProgress;
    ProgressBar _progBar;
    System.Windows.Forms.Timer _progTimer;
    CheckBox _cbFileByFile;
    LinkLabel _linkLabel1;

    #region Constructors

    public SysrootSyncForm(string targetSysrootPath)
    {
        InitializeComponent();

        _txtSysroot.Text = targetSysrootPath;
        // Default list, one directory per line; the Sync handler splits it again on CR and LF.
        _txtRemoteDirs.Text = string.Join("\r\n", new string[]
        {
            "/lib",
            "/usr/include",
            "/usr/lib",
            "/usr/local/include",
            "/usr/local/lib"
        });
        ShowProgressPanel = false;

        // Disposes the SSH session together with the form.
        Disposed += BasicSysrootSyncForm_Disposed;
    }

    #endregion

    #region Private methods

    void BasicSysrootSyncForm_Disposed(object sender, EventArgs e)
    {
        if (_linuxMachineSshClient != null)
        {
            _linuxMachineSshClient.Dispose();
            _linuxMachineSshClient = null;
        }
    }

    /// <summary>
    /// Every control value is read here on the UI thread before the worker starts, so the worker
    /// never touches controls.
    /// </summary>
    void _btnSync_Click(object sender, EventArgs e)
    {
        try
        {
            if (_linuxMachineSshClient == null)
            {
                throw new Exception("Please select a Linux computer you are targeting with the cross-toolchain.");
            }

            _btnSync.Enabled = false;
            ShowProgressPanel = true;

            string targetWindowsPath = _txtSysroot.Text;
            string[] remoteDirsToSync;
            if (_rbSyncSelectedDirsOnly.Checked)
            {
                // Splitting on both CR and LF with RemoveEmptyEntries turns "/lib\r\n\r\n/usr/lib"
                // into exactly two entries.
                remoteDirsToSync = _txtRemoteDirs.Text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                // "Synchronize all" copies the whole remote tree from root.
                remoteDirsToSync = new string[] { "/" };
            }
            bool fileByFile = _cbFileByFile.Checked;
            string hostNameOfOrigin = _txtLinuxMachine.Text;

            _txtProgress.Text = string.Empty;
            lock (_progressLog) _progressLog.Length = 0;

            _progTimer.Enabled = true;
            _cancelPending = false;

            new Thread(delegate()
            {
                SynchronizeSysroot(targetWindowsPath, remoteDirsToSync, fileByFile, hostNameOfOrigin);
            }).Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void _btnSelectLinuxMachine_Click(object sender, EventArgs e)
    {
        HostSelectionForm form = new HostSelectionForm(false);
        form.ShowSelectionDialog();

        // Closing the dialog without a choice keeps the current session.
        if (form.SelectedSshSettings == null || form.SelectedSession == null) return;

        if (_linuxMachineSshClient != null)
        {
            _linuxMachineSshClient.Dispose();
        }

        _linuxMachineSshClient = form.SelectedSession;
        _txtLinuxMachine.Text = form.SelectedSshSettings.HostName;
    }

    void _rbSyncSelectedDirsOnly_CheckedChanged(object sender, EventArgs e)
    {
        _txtRemoteDirs.Enabled = _rbSyncSelectedDirsOnly.Checked;
    }

    void _btnCancel_Click(object sender, EventArgs e)
    {
        // An enabled Sync button means no run is active, so the form closes; otherwise the worker
        // stops at its next progress callback.
        if (_btnSync.Enabled)
        {
            Close();
        }
        else
        {
            _cancelPending = true;
        }
    }

    bool ShowProgressPanel
    {
        set
        {
            _pnlProgress.Visible = value;
            _pnlSelection.Visible = !value;
            // The copy-log link is shown only in progress mode.
            _linkLabel1.Visible = value;
        }
    }

    /// <summary>
    /// Runs on the worker thread. The old metadata file is deleted first and rewritten only after
    /// every directory downloads, so a failed or cancelled run leaves none.
    /// </summary>
    void SynchronizeSysroot(string targetWindowsPath, string[] remoteDirsToSync, bool fileByFile, string remoteHostName)
    {
        try
        {
            // Calculate the location of the metadata file 
            string metadataFilePath = System.IO.Path.Combine(targetWindowsPath, SysrootInfo.FileName);

            // Initialize the transfer client
            SshDirectoryTransfer mirrorClient = new SshDirectoryTransfer(_linuxMachineSshClient, "/tmp");
            // Tar mode is the default; the checkbox switches to file-by-file transfer.
            mirrorClient.UseTarArchive = !fileByFile;
            mirrorClient.Progress += new SshDirectoryTransfer.ProgressHandler(mirrorClient_CurrentStateChanged);
            mirrorClient.Message += new MessageHandler<object, string>(mirrorClient_LogSentToRemoteTarget);
            _currentSysrootPath = targetWindowsPath;

            int counter = 0;

            // Delete the metadata file
            try
            {
                if (System.IO.File.Exists(metadataFilePath))
                {
                    System.IO.File.Delete(metadataFilePath);
                }
            }
            catch { }

            // Synchronize the directories
            foreach (string dirToCopy in remoteDirsToSync)
            {
                // The counter advances before the skip check, so for "/lib", "usr", "/usr/lib" the
                // last entry shows "(3/3)" and "usr" is skipped.
                _currentDirectoryDescription = string.Format("{0} ({1}/{2})", dirToCopy, ++counter, remoteDirsToSync.Length);
                if (string.IsNullOrEmpty(dirToCopy) || !dirToCopy.StartsWith("/")) continue;
                string localDirPath = (targetWindowsPath + dirToCopy).Replace('/', System.IO.Path.DirectorySeparatorChar);

                mirrorClient.DownloadDirectory(dirToCopy, localDirPath, null, null, false);
            }

            // Serialize the metadata to the file
            try
            {
                // Errors while writing metadata are swallowed, so the success message still
                // appears.
                XmlSerializer ser = new XmlSerializer(typeof(SysrootInfo));
                using (System.IO.FileStream fs = System.IO.File.Create(metadataFilePath))
                {
                    ser.Serialize(fs, new SysrootInfo()
                        {
                            UpdateTime = DateTime.Now,
                            HostNameOfOrigin = remoteHostName,
                            SynchronizedDirectories = remoteDirsToSync
                        });
                }
            }
            catch { }

            // Marshals back to the UI thread, since message boxes and Close must run there.
            if (!IsDisposed) BeginInvoke(new ThreadStart(delegate()
            {
                MessageBox.Show("Sysroot synchronized successfully", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }));
        }
        catch (Exception ex)
        {
            // Also reached on cancel, because the progress callback throws
            // OperationCanceledException; the form returns to the selection panel so the user can
            // retry.
            if (!IsDisposed) BeginInvoke(new ThreadStart(delegate()
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                ShowProgressPanel = false;
                _btnSync.Enabled = true;
                _progTimer.Enabled = false;
            }));
        }
    }

    /// <summary>
    /// Throwing here unwinds through DownloadDirectory into the catch of SynchronizeSysroot.
    /// </summary>
    void mirrorClient_CurrentStateChanged(SshDirectoryTransfer.ProgressInfo e)
    {
        if (_cancelPending) throw new OperationCanceledException();

        string filePath = e.Path;
        if (filePath != null && filePath.StartsWith(_currentSysrootPath, StringComparison.InvariantCultureIgnoreCase))
        {
            filePath = filePath.Substring(_currentSysrootPath.Length).Replace('\\', '/');
        }

        switch (e.Kind)
        {
            case SshDirectoryTransfer.ProgressKind.Scanning:
                _currentStageDescription = string.Format("Scanning {0}...", _currentDirectoryDescription);
                break;
            case SshDirectoryTransfer.ProgressKind.Synchronizing:
                _currentStageDescription = string.Format("Synchronizing {0}...", _currentDirectoryDescription);
                // Only Synchronizing events add file paths to the log.
                if (filePath != null)
                {
                    lock (_progressLog) _progressLog.AppendLine(filePath);
                }
                break;
            case SshDirectoryTransfer.ProgressKind.DownloadingLinks:
                _currentStageDescription = string.Format("Downloading external symbolic link targets for {0}...", _currentDirectoryDescription);
                break;
        }

        _currentProgressValue = e.BytesDone;
        _currentProgressMaximumValue = e.BytesTotal;
    }

    void mirrorClient_LogSentToRemoteTarget(object sender, string logText)
    {
        lock (_progressLog) _progressLog.AppendLine(logText);
    }

    void _progTimer_Tick(object sender, EventArgs e)
    {
        long currentProgressValue = _currentProgressValue;
        long currentProgressMaximumValue = _currentProgressMaximumValue;
        string currentStageDescription = _currentStageDescription;

        // An unknown total (0) or an overshoot shows a marquee, which also keeps the division
        // below from dividing by zero.
        if (currentProgressMaximumValue == 0 || currentProgressValue > currentProgressMaximumValue)
        {
            _progBar.Style = ProgressBarStyle.Marquee;
        }
        else
        {
            _progBar.Style = ProgressBarStyle.Continuous;
            // The long product is scaled to the bar's range: with the default Maximum of 100, 250
            // of 1000 bytes gives 25.
            _progBar.Value = (int)(currentProgressValue * _progBar.Maximum / currentProgressMaximumValue);
            currentStageDescription += string.Format(
                " [{0}B/{1}B]", TextHelpers.FormatByteSize(currentProgressValue, false),
                TextHelpers.FormatByteSize(currentProgressMaximumValue, false));
        }

        _labelCurrentStage.Text = currentStageDescription;
        string logText;
        lock (_progressLog)
        {
            logText = _progressLog.ToString();
        }

        // The whole log is redrawn each tick, and the caret moves to the end so the box scrolls to
        // the newest line.
        _txtProgress.Text = logText;
        _txtProgress.SelectionStart = logText.Length;
        _txtProgress.SelectionLength = 0;
        _txtProgress.ScrollToCaret();
    }

    void _linkLabel1_Click(object sender, LinkLabelLinkClickedEventArgs e)
    {
        lock (_progressLog)
        {
            // Copied under the lock so the worker cannot append mid-read.
            Clipboard2.SetClipboardText(Handle, _progressLog.ToString());
        }
    }

    #endregion

    #region Designer code

    /// <summary>
    /// Disposing components also disposes the progress timer created on that container.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Both panels share one location and size; ShowProgressPanel keeps only one visible. Enter
    /// triggers Synchronize and Escape triggers Cancel.
    /// </summary>
    void InitializeComponent()
    {
        components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(SysrootSyncForm));
        _label1 = new Label();
        _txtSysroot = new TextBox();
        _rbSyncSelectedDirsOnly = new RadioButton();
        _rbSyncAll = new RadioButton();
        _lblSysroot = new Label();
        _txtRemoteDirs = new TextBox();
        _btnSync = new Button();
        _btnCancel = new Button();
        _label2 = new Label();
        _txtLinuxMachine = new TextBox();
        _btnSelectLinuxMachine = new Button();
        _pnlSelection = new Panel();
        _pnlProgress = new Panel();
        _labelCurrentStage = new Label();
        _txtProgress = new TextBox();
        _progBar = new ProgressBar();
        _progTimer = new System.Windows.Forms.Timer(components);
        _cbFileByFile = new CheckBox();
        _linkLabel1 = new LinkLabel();
        _pnlSelection.SuspendLayout();
        _pnlProgress.SuspendLayout();
        SuspendLayout();
        // 
        // label1
        // 
        _label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _label1.Location = new Point(12, 9);
        _label1.Name = "label1";
        _label1.Size = new Size(491, 41);
        _label1.TabIndex = 13;
        _label1.Text = resources.GetString("label1.Text");
        // 
        // txtSysroot
        // 
        _txtSysroot.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _txtSysroot.Location = new Point(131, 35);
        _txtSysroot.Name = "txtSysroot";
        _txtSysroot.ReadOnly = true;
        _txtSysroot.Size = new Size(357, 20);
        _txtSysroot.TabIndex = 9;
        // 
        // rbSyncSelectedDirsOnly
        // 
        _rbSyncSelectedDirsOnly.AutoSize = true;
        _rbSyncSelectedDirsOnly.Checked = true;
        _rbSyncSelectedDirsOnly.Location = new Point(3, 95);
        _rbSyncSelectedDirsOnly.Name = "rbSyncSelectedDirsOnly";
        _rbSyncSelectedDirsOnly.Size = new Size(275, 17);
        _rbSyncSelectedDirsOnly.TabIndex = 11;
        _rbSyncSelectedDirsOnly.TabStop = true;
        _rbSyncSelectedDirsOnly.Text = "Synchronize selected directories only (recommended)";
        _rbSyncSelectedDirsOnly.UseVisualStyleBackColor = true;
        _rbSyncSelectedDirsOnly.CheckedChanged += new EventHandler(_rbSyncSelectedDirsOnly_CheckedChanged);
        // 
        // rbSyncAll
        // 
        _rbSyncAll.AutoSize = true;
        _rbSyncAll.Location = new Point(3, 71);
        _rbSyncAll.Name = "rbSyncAll";
        _rbSyncAll.Size = new Size(96, 17);
        _rbSyncAll.TabIndex = 10;
        _rbSyncAll.Text = "Synchronize all";
        _rbSyncAll.UseVisualStyleBackColor = true;
        // 
        // lblSysroot
        // 
        _lblSysroot.AutoSize = true;
        _lblSysroot.Location = new Point(3, 38);
        _lblSysroot.Name = "lblSysroot";
        _lblSysroot.Size = new Size(115, 13);
        _lblSysroot.TabIndex = 12;
        _lblSysroot.Text = "Local sysroot directory:";
        // 
        // txtRemoteDirs
        // 
        _txtRemoteDirs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _txtRemoteDirs.Location = new Point(2, 127);
        _txtRemoteDirs.Multiline = true;
        _txtRemoteDirs.Name = "txtRemoteDirs";
        _txtRemoteDirs.Size = new Size(486, 124);
        _txtRemoteDirs.TabIndex = 14;
        // 
        // btnSync
        // 
        _btnSync.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _btnSync.Location = new Point(347, 336);
        _btnSync.Name = "btnSync";
        _btnSync.Size = new Size(75, 23);
        _btnSync.TabIndex = 15;
        _btnSync.Text = "Synchronize";
        _btnSync.UseVisualStyleBackColor = true;
        _btnSync.Click += new EventHandler(_btnSync_Click);
        // 
        // button2
        // 
        _btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnCancel.Location = new Point(428, 336);
        _btnCancel.Name = "button2";
        _btnCancel.Size = new Size(75, 23);
        _btnCancel.TabIndex = 15;
        _btnCancel.Text = "Cancel";
        _btnCancel.UseVisualStyleBackColor = true;
        _btnCancel.Click += new EventHandler(_btnCancel_Click);
        // 
        // label2
        // 
        _label2.AutoSize = true;
        _label2.Location = new Point(3, 8);
        _label2.Name = "label2";
        _label2.Size = new Size(124, 13);
        _label2.TabIndex = 12;
        _label2.Text = "Targeted Linux machine:";
        // 
        // txtLinuxMachine
        // 
        _txtLinuxMachine.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _txtLinuxMachine.Location = new Point(131, 5);
        _txtLinuxMachine.Name = "txtLinuxMachine";
        _txtLinuxMachine.ReadOnly = true;
        _txtLinuxMachine.Size = new Size(276, 20);
        _txtLinuxMachine.TabIndex = 9;
        // 
        // button3
        // 
        _btnSelectLinuxMachine.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _btnSelectLinuxMachine.Location = new Point(413, 3);
        _btnSelectLinuxMachine.Name = "button3";
        _btnSelectLinuxMachine.Size = new Size(75, 23);
        _btnSelectLinuxMachine.TabIndex = 16;
        _btnSelectLinuxMachine.Text = "Select...";
        _btnSelectLinuxMachine.UseVisualStyleBackColor = true;
        _btnSelectLinuxMachine.Click += new EventHandler(_btnSelectLinuxMachine_Click);
        // 
        // pnlSelection
        // 
        _pnlSelection.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _pnlSelection.Controls.Add(_cbFileByFile);
        _pnlSelection.Controls.Add(_label2);
        _pnlSelection.Controls.Add(_btnSelectLinuxMachine);
        _pnlSelection.Controls.Add(_lblSysroot);
        _pnlSelection.Controls.Add(_rbSyncAll);
        _pnlSelection.Controls.Add(_rbSyncSelectedDirsOnly);
        _pnlSelection.Controls.Add(_txtRemoteDirs);
        _pnlSelection.Controls.Add(_txtSysroot);
        _pnlSelection.Controls.Add(_txtLinuxMachine);
        _pnlSelection.Location = new Point(12, 53);
        _pnlSelection.Name = "pnlSelection";
        _pnlSelection.Size = new Size(491, 277);
        _pnlSelection.TabIndex = 17;
        // 
        // pnlProgress
        // 
        _pnlProgress.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _pnlProgress.Controls.Add(_progBar);
        _pnlProgress.Controls.Add(_txtProgress);
        _pnlProgress.Controls.Add(_labelCurrentStage);
        _pnlProgress.Location = new Point(12, 53);
        _pnlProgress.Name = "pnlProgress";
        _pnlProgress.Size = new Size(491, 277);
        _pnlProgress.TabIndex = 18;
        _pnlProgress.Visible = false;
        // 
        // lblCurrentStage
        // 
        _labelCurrentStage.AutoSize = true;
        _labelCurrentStage.Location = new Point(3, 5);
        _labelCurrentStage.Name = "lblCurrentStage";
        _labelCurrentStage.Size = new Size(118, 13);
        _labelCurrentStage.TabIndex = 0;
        _labelCurrentStage.Text = "Synchronizing sysroot...";
        // 
        // txtProgress
        // 
        _txtProgress.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _txtProgress.Location = new Point(6, 24);
        _txtProgress.Multiline = true;
        _txtProgress.Name = "txtProgress";
        _txtProgress.ReadOnly = true;
        _txtProgress.ScrollBars = ScrollBars.Both;
        _txtProgress.Size = new Size(482, 221);
        _txtProgress.TabIndex = 1;
        _txtProgress.WordWrap = false;
        // 
        // progressBar1
        // 
        _progBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _progBar.Location = new Point(6, 251);
        _progBar.Name = "progressBar1";
        _progBar.Size = new Size(482, 23);
        _progBar.TabIndex = 2;
        // 
        // progTimer
        // 
        _progTimer.Tick += new EventHandler(_progTimer_Tick);
        // 
        // cbFileByFile
        // 
        _cbFileByFile.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        _cbFileByFile.AutoSize = true;
        _cbFileByFile.Location = new Point(2, 257);
        _cbFileByFile.Name = "cbFileByFile";
        _cbFileByFile.Size = new Size(366, 17);
        _cbFileByFile.TabIndex = 17;
        _cbFileByFile.Text = "Use file-by-file transfer instead of on-the-fly TAR (slower, but more stable)";
        _cbFileByFile.UseVisualStyleBackColor = true;
        // 
        // linkLabel1
        // 
        _linkLabel1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        _linkLabel1.AutoSize = true;
        _linkLabel1.Location = new Point(15, 341);
        _linkLabel1.Name = "linkLabel1";
        _linkLabel1.Size = new Size(106, 13);
        _linkLabel1.TabIndex = 19;
        _linkLabel1.TabStop = true;
        _linkLabel1.Text = "Copy log to clipboard";
        _linkLabel1.Visible = false;
        _linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(_linkLabel1_Click);
        // 
        // SysrootSyncForm
        // 
        AcceptButton = _btnSync;
        AutoScaleDimensions = new SizeF(6F, 13F);
        CancelButton = _btnCancel;
        ClientSize = new Size(515, 371);
        Controls.Add(_linkLabel1);
        Controls.Add(_btnCancel);
        Controls.Add(_btnSync);
        Controls.Add(_label1);
        Controls.Add(_pnlProgress);
        Controls.Add(_pnlSelection);
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new Size(531, 409);
        Name = "BasicSysrootSyncForm";
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Synchronize sysroot";
        _pnlSelection.ResumeLayout(false);
        _pnlSelection.PerformLayout();
        _pnlProgress.ResumeLayout(false);
        _pnlProgress.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
