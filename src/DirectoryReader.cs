/*
 * Wraps local file-system work on Windows and Unix: paths, directory listings, reading and writing
 * files with timestamps, deletion, moves and symbolic links. Enumerate is the single lister that
 * DeleteRecursively and the FindFirstFile/FindNextFile/FindClose trio build on; the trio keeps a
 * live enumerator behind a GCHandle passed around as an IntPtr. Timestamps travel as UTC FILETIME
 * longs, and FileMetadata compares them to the second. Links are made through kernel32 or libc
 * depending on IsUnix, and SymlinkResolver reads them back with '/' separators. Failures that
 * should not stop a pass go to callbacks as FileEntry2 records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ManagedLibSSH2.QuickSync;

public struct LocalPath
{
	public readonly string FullPath;

	/// <summary>
	/// Private, so paths come only from Create (normalized) or FromString (kept exactly as given,
	/// relative or not).
	/// </summary>
	LocalPath(string path)
	{
		FullPath = path;
	}

	//A normalized full path
	public static LocalPath Create(string path)
	{
		return new LocalPath(Path.GetFullPath(path));
	}

	public static LocalPath FromString(string path)
	{
		return new LocalPath(path);
	}

	public LocalPath Combine(string name)
	{
		// Path.Combine rules apply: combining C:\a with "b" gives C:\a\b, but a rooted name
		// replaces the base entirely.
		return new LocalPath(Path.Combine(FullPath, name));
	}

	public override string ToString()
	{
		return FullPath;
	}
}

public enum EntryKind
{
	None,
	File,
	Directory
}

//A problem reported by DirectoryReader. Type is a QuickSyncWarningType.
public class FileEntry2
{
	public EntryKind Kind;
	public string PathFromSourceRoot;
	/// <summary>
	/// Filled with the HResult of the caught exception.
	/// </summary>
	public int SystemErrorCode;
	public int Type;
}

//Local files, directories, timestamps and symlinks
public static class DirectoryReader
{
	public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	static bool IsUnix
	{
		get { return Environment.OSVersion.Platform == PlatformID.Unix; }
	}

	[Flags]
	public enum SymlinkFlags
	{
		None = 0,
		AllowUnprivileged = 1,
		Relative = 2,
		Overwrite = 4
	}

	public enum FileOpenMode
	{
		Read,
		Create
	}

	[Flags]
	public enum MoveFlags
	{
		CopyAllowed = 2
	}

	public struct FindData
	{
		public FileAttributes dwFileAttributes;
		public long ftLastWriteTime;
		public long Size;
		public string cFileName;

		public string FileName
		{
			get { return cFileName; }
		}

		/// <summary>
		/// True when any one of the given bits is set, not only when all are.
		/// </summary>
		public bool HasAttribute(FileAttributes attributes)
		{
			return (dwFileAttributes & attributes) != 0;
		}
	}

	public struct FileMetadata
	{
		public readonly long Size;
		public readonly long Timestamp;	//UTC FILETIME
		public readonly bool IsValid;

		public FileMetadata(long size, long fileTimeUtc)
		{
			Size = size;
			Timestamp = fileTimeUtc;
			IsValid = true;
		}

		/// <summary>
		/// Unix seconds become a FILETIME by adding them to UnixEpoch.
		/// </summary>
		public FileMetadata(long size, int unixSeconds)
			: this(size, UnixEpoch.AddSeconds(unixSeconds).ToFileTimeUtc())
		{
		}

		public FileMetadata(FindData data)
			: this(data.Size, data.ftLastWriteTime)
		{
		}

		public int TimestampSeconds
		{
			// FILETIME counts 100 ns units, the same as ticks, so the distance from the epoch
			// divided by TicksPerSecond gives whole seconds, truncated; 1.9 s after the epoch
			// gives 1.
			get { return (int)((Timestamp - UnixEpoch.ToFileTimeUtc()) / TimeSpan.TicksPerSecond); }
		}

		//Same size and modification time (to the second)
		public static bool AreEqual(FileMetadata x, FileMetadata y)
		{
			// Differences below a second are ignored, so a copy on a file system that keeps only
			// seconds still compares equal.
			return x.Size == y.Size && x.TimestampSeconds == y.TimestampSeconds;
		}
	}

	public class FileReader : IDisposable
	{
		readonly string _Path;
		FileStream _Stream;

		internal FileReader(string path, FileOpenMode mode)
		{
			_Path = path;
			// Reading shares read, write and delete so others can keep using the file; Create
			// truncates any existing file and lets others only read it meanwhile.
			if (mode == FileOpenMode.Read)
				_Stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			else
				_Stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
		}

		public long GetTimestamp()
		{
			// Read from the path rather than the stream, so it reflects the file on disk at the
			// moment of the call.
			return File.GetLastWriteTimeUtc(_Path).ToFileTimeUtc();
		}

		public long GetSize()
		{
			return _Stream.Length;
		}

		public int Read(byte[] buffer, int count)
		{
			// May return fewer than count bytes, and 0 at end of file; data always lands from
			// index 0 of buffer.
			return _Stream.Read(buffer, 0, count);
		}

		public int Write(byte[] buffer, int count)
		{
			_Stream.Write(buffer, 0, count);
			return count;
		}

		//Closes the file and sets its modification time
		public void Complete(long fileTimeUtc)
		{
			// Closed first so the final flush of buffered data cannot move the modification time
			// after it has been set.
			Dispose();
			File.SetLastWriteTimeUtc(_Path, DateTime.FromFileTimeUtc(fileTimeUtc));
		}

		public void Dispose()
		{
			// A second call does nothing, because _Stream is cleared here.
			_Stream?.Dispose();
			_Stream = null;
		}
	}

	public static void CreateDirectory(LocalPath path)
	{
		Directory.CreateDirectory(path.FullPath);
	}

	public static void RemoveDirectory(LocalPath path)
	{
		// On Unix a symlink to a directory carries the ReparsePoint attribute; deleting it as a
		// file removes the link and leaves its target alone.
		if (IsUnix && (File.GetAttributes(path.FullPath) & FileAttributes.ReparsePoint) != 0)
			File.Delete(path.FullPath);	//a directory symlink
		else
			Directory.Delete(path.FullPath);
	}

	public static void DeleteFile(LocalPath path, bool clearReadOnly, bool ignoreMissing)
	{
		// A missing file throws FileNotFoundException, unless ignoreMissing makes the call do
		// nothing.
		if (!File.Exists(path.FullPath))
		{
			if (ignoreMissing)
				return;
			throw new FileNotFoundException("File not found", path.FullPath);
		}
		// File.Delete refuses read-only files on Windows, so with clearReadOnly the bit is cleared
		// first.
		if (clearReadOnly && (File.GetAttributes(path.FullPath) & FileAttributes.ReadOnly) != 0)
			File.SetAttributes(path.FullPath, File.GetAttributes(path.FullPath) & ~FileAttributes.ReadOnly);
		File.Delete(path.FullPath);
	}

	public static IEnumerable<FindData> Enumerate(LocalPath dir, bool ignoreMissing)
	{
		// An iterator: nothing touches the disk until the first MoveNext, so errors such as a
		// missing directory surface there and not at the call.
		if (ignoreMissing && !Directory.Exists(dir.FullPath))
			yield break;
		foreach (FileSystemInfo info in new DirectoryInfo(dir.FullPath).EnumerateFileSystemInfos())
		{
			// Size is 0 for directories; the time is the UTC last write time as a FILETIME.
			yield return new FindData
			{
				cFileName = info.Name,
				dwFileAttributes = info.Attributes,
				ftLastWriteTime = info.LastWriteTimeUtc.ToFileTimeUtc(),
				Size = (info as FileInfo)?.Length ?? 0
			};
		}
	}

	public static FileReader OpenFile(LocalPath path, FileOpenMode mode)
	{
		return new FileReader(path.FullPath, mode);
	}

	//Deletes a directory tree. Entries that cannot be deleted are passed to onFailure, which may still move them away.
	public static void DeleteRecursively(LocalPath dir, Action<FileEntry2> onFailure)
	{
		// A missing directory yields no entries; its own Directory.Delete at the end then fails
		// and is reported like any other failure.
		foreach (FindData e in Enumerate(dir, true))
		{
			LocalPath path = dir.Combine(e.FileName);
			// Only real directories are descended into; a directory symlink is removed as a link,
			// so the tree it points to is never touched.
			if (e.HasAttribute(FileAttributes.Directory) && !e.HasAttribute(FileAttributes.ReparsePoint))
				DeleteRecursively(path, onFailure);
			else
			{
				try
				{
					if (e.HasAttribute(FileAttributes.Directory))
						RemoveDirectory(path);
					else
						DeleteFile(path, true, true);
				}
				catch (Exception ex)
				{
					// A failing entry does not stop the pass: it is reported and the remaining
					// entries are still tried.
					onFailure(new FileEntry2 { Kind = EntryKind.File, PathFromSourceRoot = path.FullPath, SystemErrorCode = ex.HResult, Type = (int)QuickSyncWarningType.CannotDeleteTargetFile });
				}
			}
		}
		try
		{
			// Not recursive, so it fails whenever any entry above could not be deleted, and that
			// failure is reported too.
			Directory.Delete(dir.FullPath);
		}
		catch (Exception ex)
		{
			onFailure(new FileEntry2 { Kind = EntryKind.Directory, PathFromSourceRoot = dir.FullPath, SystemErrorCode = ex.HResult, Type = (int)QuickSyncWarningType.CannotRemoveTargetDirectory });
		}
	}

	public static void Move(LocalPath from, LocalPath to, MoveFlags flags)
	{
		// Real directories move as directories; files and directory symlinks move as single
		// entries.
		if (Directory.Exists(from.FullPath) && (File.GetAttributes(from.FullPath) & FileAttributes.ReparsePoint) == 0)
			Directory.Move(from.FullPath, to.FullPath);
		else
			File.Move(from.FullPath, to.FullPath);
	}

	public static void CreateFileSymlink(LocalPath link, string target, SymlinkFlags flags, Action<FileEntry2> onWarning)
	{
		CreateSymlink(link, target, false, flags, onWarning);
	}

	public static void CreateDirectorySymlink(LocalPath link, string target, SymlinkFlags flags, Action<FileEntry2> onWarning)
	{
		CreateSymlink(link, target, true, flags, onWarning);
	}

	[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.I1)]
	static extern bool CreateSymbolicLinkW(string link, string target, int flags);

	[DllImport("libc", SetLastError = true)]
	static extern int symlink(string target, string link);

	static void CreateSymlink(LocalPath link, string target, bool isDirectory, SymlinkFlags flags, Action<FileEntry2> onWarning)
	{
		// With Overwrite, whatever occupies the link path is removed first: a real directory with
		// all its contents, a directory link as a link only, or a file.
		if ((flags & SymlinkFlags.Overwrite) != 0 && (File.Exists(link.FullPath) || Directory.Exists(link.FullPath)))
		{
			try
			{
				if (Directory.Exists(link.FullPath) && (File.GetAttributes(link.FullPath) & FileAttributes.ReparsePoint) == 0)
					Directory.Delete(link.FullPath, true);
				else if (Directory.Exists(link.FullPath))
					RemoveDirectory(link);
				else
					DeleteFile(link, true, true);
			}
			catch (Exception ex)
			{
				// onWarning may be null; a failed delete is only reported, and creating the link
				// is still attempted.
				onWarning?.Invoke(new FileEntry2 { Kind = isDirectory ? EntryKind.Directory : EntryKind.File, PathFromSourceRoot = link.FullPath, SystemErrorCode = ex.HResult, Type = (int)QuickSyncWarningType.CannotDeleteTargetFile });
			}
		}

		bool done;
		// libc symlink takes the target first and kernel32 the link first; the kernel32 call also
		// gets backslashes, bit 1 for a directory and bit 2 when AllowUnprivileged is set.
		if (IsUnix)
			done = symlink(target, link.FullPath) == 0;
		else
			done = CreateSymbolicLinkW(link.FullPath, target.Replace('/', '\\'), (isDirectory ? 1 : 0) | ((flags & SymlinkFlags.AllowUnprivileged) != 0 ? 2 : 0));
		// A failure throws an IOException whose HResult is the last error code of the native call.
		if (!done)
			throw new IOException("Cannot create symbolic link " + link.FullPath, Marshal.GetLastWin32Error());
	}

	//Directory scans in the style of kernel32 FindFirstFile/FindNextFile/FindClose. The name part of the pattern is ignored.
	public static IntPtr FindFirstFile(string pattern, out FindData data)
	{
		data = default(FindData);
		IEnumerator<FindData> e;
		try
		{
			// The directory is everything before the last slash or backslash: C:\data\*.txt lists
			// C:\data, so the name part plays no role.
			e = Enumerate(LocalPath.FromString(pattern.Substring(0, Math.Max(0, pattern.LastIndexOfAny(new[] { '\\', '/' })))), false).GetEnumerator();
			// An empty directory, or any error while opening the listing, returns the invalid
			// handle -1 just as kernel32 does, with data left at its default.
			if (!e.MoveNext())
				return new IntPtr(-1L);
		}
		catch
		{
			return new IntPtr(-1L);
		}
		data = e.Current;
		// A normal GCHandle keeps the enumerator alive; the returned IntPtr stays valid until
		// FindClose frees it, so each handle must be closed exactly once.
		return GCHandle.ToIntPtr(GCHandle.Alloc(e));
	}

	public static bool FindNextFile(IntPtr handle, out FindData data)
	{
		var e = (IEnumerator<FindData>)GCHandle.FromIntPtr(handle).Target;
		bool found = e.MoveNext();
		// At the end data is default and false is returned; the handle stays open until FindClose.
		data = found ? e.Current : default(FindData);
		return found;
	}

	public static void FindClose(IntPtr handle)
	{
		// Disposes the enumerator to end the listing, then frees the handle so the enumerator can
		// be collected.
		GCHandle h = GCHandle.FromIntPtr(handle);
		((IDisposable)h.Target).Dispose();
		h.Free();
	}
}

public static class SymlinkResolver
{
	[DllImport("libc", SetLastError = true)]
	static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

	[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern IntPtr CreateFileW(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);

	[DllImport("kernel32", SetLastError = true)]
	static extern bool DeviceIoControl(IntPtr handle, uint code, IntPtr input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);

	[DllImport("kernel32")]
	static extern bool CloseHandle(IntPtr handle);

	//Reads the target of a symbolic link: (target, true), or (null, false) if it is not a readable link
	public static KeyValuePair<string, bool> Resolve(string path)
	{
		// Room for up to 16 KiB of link text or reparse data.
		byte[] buffer = new byte[16384];
		if (Environment.OSVersion.Platform == PlatformID.Unix)
		{
			// readlink returns the byte count and writes no terminator, so exactly that many bytes
			// are decoded as UTF-8; a negative result means the path is not a readable link.
			int done = (int)readlink(path, buffer, new IntPtr(buffer.Length));
			if (done < 0)
				return new KeyValuePair<string, bool>(null, false);
			return new KeyValuePair<string, bool>(Encoding.UTF8.GetString(buffer, 0, done), true);
		}

		//FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS, FSCTL_GET_REPARSE_POINT
		IntPtr handle = CreateFileW(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, 0x00200000 | 0x02000000, IntPtr.Zero);
		// Opening with the reparse-point flag yields the link itself rather than its target; a
		// failed open returns the invalid-handle value.
		if (handle == new IntPtr(-1L))
			return new KeyValuePair<string, bool>(null, false);
		try
		{
			int returned;
			// Gives (null, false) unless the control call succeeds and the first four bytes hold
			// the expected tag value.
			if (!DeviceIoControl(handle, 0x000900A8, IntPtr.Zero, 0, buffer, buffer.Length, out returned, IntPtr.Zero) || BitConverter.ToUInt32(buffer, 0) != 0xA000000C)
				return new KeyValuePair<string, bool>(null, false);
			//SYMBOLIC_LINK_REPARSE_BUFFER: the print name follows the 4-byte flags
			string target = Encoding.Unicode.GetString(buffer, 20 + BitConverter.ToUInt16(buffer, 12), BitConverter.ToUInt16(buffer, 14));
			// Backslashes become '/', the reverse of what CreateSymlink does on Windows, so both
			// platforms report targets in the same form.
			return new KeyValuePair<string, bool>(target.Replace('\\', '/'), true);
		}
		finally
		{
			// Runs for every path after a successful open, including the early failure return.
			CloseHandle(handle);
		}
	}
}
