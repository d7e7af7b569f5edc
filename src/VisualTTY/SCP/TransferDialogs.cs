using System.Windows.Forms;

// Declarations only, with the members MainWindowController uses; FileTransferManager's owner (wt-14) writes these dialogs.
public class UploadDialog : Form
{
    public UploadDialog(AsyncCommandDelegate connection) { }
    public string RemotePath { get; set; }
    public string LocalPath { get; set; }
}

public class DownloadFileDialog : Form
{
    public DownloadFileDialog(AsyncCommandDelegate connection, string currentRemoteDir, bool allowDirectories) { }
    public bool OpenLocalDirAfterDownload { get; set; }
    public string LocalPath { get; set; }
    public string RemotePath { get; set; }
}
