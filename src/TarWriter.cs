/*
 * Builds a gzip-compressed tar archive of a directory tree. CreateTarGz opens the gzip stream and
 * hands it to WriteDir, which walks each folder with native find-file calls. For every file
 * WriteDir writes a header from CreateHeader, the data and zero padding, then a header for each
 * subfolder before recursing into it. CreateHeader fills 512-byte ustar headers with octal numbers
 * and UTF-8 text, adds a GNU long-name record when needed, and sets the checksum. The 1 KB buffer
 * shared through the walk is never written into, so it stays all zero and supplies both the
 * padding and the end marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using MeldeTia.Tools;

public class TarWriter
{
	/// <summary>
	/// Tar record size; CreateHeader also uses BlockSize - 1 as a bit mask, so it must stay a power
	/// of two.
	/// </summary>
	public const int BlockSize = 512;
	/// <summary>
	/// Subfolders found during a scan are queued here, so a folder's files are written before its
	/// subfolders and the find handle is closed before recursing.
	/// </summary>
	class PendingDirectory
	{
		public string Name;
		public DateTime LastWriteTime;
	}
	readonly NameFilter _executableFilter;
	/// <summary>
	/// Copies the UTF-8 bytes of str into the field, cutting them at fieldLength and zero-filling
	/// the rest. A null str leaves the field as it is, which in a fresh block is all zero.
	/// </summary>
	static void StoreString(byte[] block, int position, int fieldLength, string str)
	{
		if (str == null)
			return;
		var cs = Encoding.UTF8.GetBytes(str);
		for (int i = 0; i < fieldLength; i++)
			if (i < cs.Length)
				block[position + i] = cs[i];
			else
				block[position + i] = 0;
	}

	/// <summary>
	/// Writes l as octal, left-padded with zeros to blockLength - 1 digits, so the last byte stays
	/// zero. For example, 1000 in a 12-byte field becomes "00000001750" followed by NUL.
	/// </summary>
	static void WriteNumber(byte[] block, int position, int blockLength, long l)
	{
		var s = Convert.ToString(l, 8);
		if (s.Length < blockLength - 1)
			s = s.Insert(0, new string('0', blockLength - 1 - s.Length));
		StoreString(block, position, blockLength, s);
	}

	public TarWriter(string[] executableExtensions)
	{
		_executableFilter = new NameFilter(executableExtensions);
	}
	public byte[] CreateHeader(string relativeName, bool isDir, long size, DateTime lastWriteTime, out int tail, bool longName = false, int? mode = null)
	{
		byte[] result = new byte[BlockSize];
		byte[] resultMeta = null;
		relativeName = relativeName.Replace('\\', '/');
		if (isDir && !relativeName.EndsWith("/"))
			relativeName += "/";

		string longPath = null;

		if (relativeName.Length > 100)
		{
			// The slash search starts 100 characters from the end, so the part after it fits the
			// name field. For a 130-character name with a slash at index 42, the prefix gets 42
			// characters and the name gets 87.
			int nameStart = relativeName.Length - 100;
			nameStart = relativeName.IndexOf('/', nameStart);
			// If no slash is found, or the only one is a directory's trailing slash, a long-name
			// record carries the full name.
			if (nameStart != -1 && nameStart != relativeName.Length - 1)
			{
				longPath = relativeName.Substring(0, nameStart);
				relativeName = relativeName.Substring(nameStart + 1);
			}
			else
			{
				//We need to create a GNU long name record

				var longBytes = Encoding.UTF8.GetBytes(relativeName);
				// Rounds up to whole blocks: 300 bytes of name need 1 block.
				int nRecordsLongName = (longBytes.Length + 511) / BlockSize;

				resultMeta = new byte[BlockSize + nRecordsLongName * BlockSize];

				CreateHeader("././@LongLink", false, longBytes.Length, lastWriteTime, out int metatail, true).CopyTo(resultMeta, 0);
				resultMeta[156] = (byte)'L';
				longBytes.CopyTo(resultMeta, BlockSize);
			}
		}

		// Padding up to the next block boundary: size 1000 gives 1000 & 511 = 488, so tail = 24.
		tail = (int)size & (BlockSize - 1);
		if (tail != 0)
			tail = BlockSize - tail;

		// The name field holds at most 100 bytes; when a long-name record precedes this header,
		// the full name is in that record.
		StoreString(result, 0, 100, relativeName);
		if (longName)
		{
			WriteNumber(result, 100, 8, 0);
			WriteNumber(result, 108, 8, 0);
			WriteNumber(result, 116, 8, 0);
			WriteNumber(result, 136, 12, 0);
		}
		else
		{
			// Directories, and files whose extension passes the filter (without the dot), get 755;
			// all other files get 644.
			if (mode == null)
				if (isDir || _executableFilter.IsIncluded(SlashPath.GetExtension(relativeName)?.TrimStart('.')))
					mode = Convert.ToInt32("755", 8);
				else
					mode = Convert.ToInt32("644", 8);
			WriteNumber(result, 100, 8, mode.Value);
			WriteNumber(result, 108, 8, 500);   //uid
			WriteNumber(result, 116, 8, 544);    //gid
			// Modification time as whole seconds since the Unix epoch, in UTC.
			WriteNumber(result, 136, 12, (long)(lastWriteTime.ToUniversalTime() - _unixEpoch).TotalSeconds);
		}
		WriteNumber(result, 124, 12, size);

		StoreString(result, 257, 8, "ustar\0" + "00");
		StoreString(result, 345, 155, longPath);

		if (longName)
			result[156] = (byte)'L';
		else if (isDir)
			result[156] = (byte)'5';
		else
			result[156] = (byte)'0';


		// The checksum field is still zero here, so starting at 256 counts its 8 bytes as spaces
		// (8 × 32), as the tar checksum requires.
		int checksum = 256;
		for (int i = 0; i < result.Length; i++)
			checksum += result[i];
		WriteNumber(result, 148, 8, checksum);

		if (resultMeta != null)
		{
			byte[] result2 = new byte[resultMeta.Length + result.Length];
			resultMeta.CopyTo(result2, 0);
			result.CopyTo(result2, resultMeta.Length);
			return result2;
		}

		return result;
	}



	private static DateTime _unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

	/// <summary>
	/// With "*", every extension passes except those given as "-ext"; without it, only the listed
	/// extensions pass. Matching ignores case.
	/// </summary>
	public class NameFilter
	{
		private bool _all;
		private readonly HashSet<string> _includedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
		private readonly HashSet<string> _excludedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

		public NameFilter(string[] extensions)
		{
			foreach (var ext in extensions.EnsureNotNull())
			{
				if (ext == "*")
					_all = true;
				else if (ext.StartsWith("-"))
					_excludedExtensions.Add(ext.TrimStart('-'));
				else
					_includedExtensions.Add(ext);
			}
		}

		public bool IsIncluded(string ext)
		{
			if (_all)
			{
				if (_excludedExtensions.Contains(ext))
					return false;
				else
					return true;
			}
			if (_includedExtensions.Contains(ext))
				return true;
			return false;
		}
	}
	/// <summary>
	/// Copies up to limit bytes in buffer-sized chunks and stops early when src reaches its end; a
	/// negative limit means src.Length. nBlocksWritten goes up once per call, so it counts files
	/// rather than tar blocks.
	/// </summary>
	private static void CopyData(Stream src, Stream dst, ref int nBlocksWritten, ref long totalBytesWritten, byte[] block, long limit = -1)
	{
		long totalSizeRead = 0;
		if (limit < 0)
			limit = src.Length;
		while (totalSizeRead < limit)
		{
			long currentBlockSize = Math.Min(block.Length, limit - totalSizeRead);
			int readSize = src.Read(block, 0, (int)currentBlockSize);
			if (readSize <= 0)
				break;
			dst.Write(block, 0, readSize);
			totalSizeRead += readSize;
			totalBytesWritten += readSize;
		}
		nBlocksWritten++;
	}
	/// <summary>
	/// includeFile receives the full local path, but includeDirectory receives only the folder
	/// name. relativePath is "" at the root, so archive names have no leading slash.
	/// </summary>
	private void WriteDir(Stream output, string path, string relativePath, ref int nBlocksWritten, ref long totalBytesWritten, byte[] block1k, byte[] block1m, Predicate<string> includeFile, Predicate<string> includeDirectory = null)
	{
		List<PendingDirectory> pendingFolderList = new List<PendingDirectory>();
		IntPtr handle;
		// The value -1 is the invalid handle; in that case the folder adds nothing to the archive.
		if ((handle = DirectoryReader.FindFirstFile(path + "\\*.*", out var fd)) == new IntPtr(-1L))
			return;
		try
		{
			do
			{
				if (fd.cFileName == "." || fd.cFileName == "..")
					continue;
				if ((fd.dwFileAttributes & FileAttributes.Directory) != 0)
				{
					pendingFolderList.Add(new TarWriter.PendingDirectory()
					{
						Name = fd.cFileName,
						LastWriteTime = DateTime.FromFileTime(fd.ftLastWriteTime)
					});
					continue;
				}

				var localpath = System.IO.Path.Combine(path, fd.cFileName);

				if (includeFile != null && !includeFile(localpath))
					continue;

				// FileShare.ReadWrite lets files that other processes hold open still be read.
				using (var src = File.Open(localpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					var remotepath = relativePath;
					if (remotepath != "")
						remotepath += "/";
					remotepath += fd.cFileName;
					var lastWriteTime = DateTime.FromFileTime(fd.ftLastWriteTime);
					var dataSize = src.Length;
					byte[] header = CreateHeader(remotepath, false, dataSize, lastWriteTime, out int bytesToAdd);
					output.Write(header, 0, header.Length);
					CopyData(src, output, ref nBlocksWritten, ref totalBytesWritten, block1m, dataSize);
					// Pads the data to a block boundary from the all-zero buffer; bytesToAdd is
					// always below 512.
					output.Write(block1k, 0, bytesToAdd);
				}
			} while (DirectoryReader.FindNextFile(handle, out fd));
		}
		finally
		{
			DirectoryReader.FindClose(handle);
		}
		foreach (var dir in pendingFolderList)
		{
			var remotepath = relativePath;
			if (remotepath != "")
				remotepath += "/";
			remotepath += dir.Name;

			// A rejected folder loses both its header and its whole subtree.
			if (includeDirectory != null && !includeDirectory(dir.Name))
				continue;

			byte[] dirHeader = CreateHeader(remotepath, true, 0, dir.LastWriteTime, out int dummy);
			output.Write(dirHeader, 0, dirHeader.Length);
			WriteDir(output, Path.Combine(path, dir.Name), remotepath, ref nBlocksWritten, ref totalBytesWritten, block1k, block1m, includeFile, includeDirectory);
		}
	}
	public void CreateTarGz(string dir, string tarGzFile, Predicate<string> includeFile, Predicate<string> includeDirectory = null)
	{
		byte[] block1k = new byte[TarWriter.BlockSize * 2];
		byte[] block1m = new byte[0x100000];
		int nBlocksWritten = 0;
		long totalBytesWritten = 0;
		using (var dest = File.Create(tarGzFile))
		using (var gs = new GZipStream(dest, CompressionMode.Compress))
		{
			WriteDir(gs, dir, "", ref nBlocksWritten, ref totalBytesWritten, block1k, block1m, includeFile, includeDirectory);
			// Two zero blocks mark the end of the archive; disposing the gzip stream and then the
			// file flushes everything.
			gs.Write(block1k, 0, TarWriter.BlockSize * 2);
		}
	}
}
