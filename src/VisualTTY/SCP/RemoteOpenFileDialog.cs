// Picks a remote file to open (the session's "Open file" and "Quick download"): RemoteFileDialog over the session's commands.
public class RemoteOpenFileDialog
{
    public string InitialDir { get; set; }
    public event AsyncCommandDelegate CreateProcess;

    // The chosen remote path, or null when cancelled
    public string ShowFileDialog()
    {
        return RemoteFileDialog.ShowBrowseDialog(CreateProcess, null, InitialDir);
    }
}
