/*
 * Plain counters of files, directories, symlinks and total bytes, with no logic of their own.
 */
namespace MeldeTia
{
	public class DirectoryStatistics
	{
		public int TotalFiles;
		public int TotalDirectories;
		public int TotalSymlinks;
		public long TotalBytes;
	}
}
