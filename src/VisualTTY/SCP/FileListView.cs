using System.Windows.Forms;

//The file list of RemoteFileDialog
public class FileListView : ListView
{
	public FileListView()
	{
		DoubleBuffered = true;
	}
}
