/*
 * Writes a zip file front to back. Each WriteEntry reserves a 30-byte local header, writes the
 * name and the stored or deflated data, then seeks back to fill in the CRC, sizes and DOS
 * timestamp, and records the entry in a list. Dispose uses that list to write the central
 * directory and the end record, so it must run once, after the last entry. Sizes and offsets are
 * kept as 32-bit values and entry counts as 16-bit values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

public class ZipWriter : IDisposable
{
    /// <summary>
    /// Packs local time into DOS fields: years since 1980, month and day for the date; hour, minute
    /// and seconds/2 for the time. For example, 02:30:15 gives (2&lt;&lt;11)|(30&lt;&lt;5)|7 =
    /// 5063. It always returns true.
    /// </summary>
    private static bool FileTimeToDosDateTime(ref long fileTime, out ushort fatDate, out ushort fatTime)
    {
        DateTime t = DateTime.FromFileTime(fileTime);
        fatDate = (ushort)(((t.Year - 1980) << 9) | (t.Month << 5) | t.Day);
        fatTime = (ushort)((t.Hour << 11) | (t.Minute << 5) | (t.Second / 2));
        return true;
    }
	/// <summary>
	/// Data kept for the central directory; Data holds the UTF-8 name bytes, not the file content.
	/// </summary>
	class ZipEntry
	{
		public int HeaderOffset, CompressedSize, UncompressedSize;
		public uint Crc32;
		public byte[] Data;
		public ushort DosTime, DosDate, Method;
	}
	public enum CompressionMethod
	{
		Store = 0,
		/// <summary>
		/// The enum value is 1, but WriteEntry writes method code 8 for it.
		/// </summary>
		Deflate = 1,
	}
	private FileStream _fs;
	List<ZipEntry> _entries = new List<ZipEntry>();
	public ZipWriter(string zipPath)
	{
		_fs = new FileStream(zipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
	}
	/// <summary>
	/// Forces exactly one trailing slash and writes a zero-length entry; a default DateTime leaves
	/// the date and time zero.
	/// </summary>
	public void AddDirectory(string path, DateTime lastWriteTime = new DateTime())
	{
		WriteEntry(null, path.Replace('\\', '/').TrimEnd('/') + "/", lastWriteTime);
	}
	public void AddFile(string localPath, string remotePath, CompressionMethod compression = CompressionMethod.Store)
	{
		using (var fs = localPath == null ? null : new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			WriteEntry(fs, remotePath, localPath == null ? new DateTime() : File.GetLastWriteTime(localPath), compression);
		}
	}
	public void AddBytes(byte[] data, string remotePath, DateTime timestamp, CompressionMethod compression = CompressionMethod.Store)
	{
		using (var ms = data ==  null ? null : new MemoryStream(data, false))
			WriteEntry(ms, remotePath, timestamp, compression);
	}
	/// <summary>
	/// The source's Length is read up front, so the stream must report its length; a null source
	/// gives an empty entry.
	/// </summary>
	public void WriteEntry(Stream dataSource, string remotePath, DateTime timestamp, CompressionMethod compression = CompressionMethod.Store)
	{
		const int blockSize = 1024 * 1024;
		
		byte[] buffer = new byte[blockSize];
		byte[] name = System.Text.Encoding.UTF8.GetBytes(remotePath.Replace('\\', '/'));
		byte[] fileHeader = new byte[30];
		long fileHeaderPosition = _fs.Position;
		_fs.Write(fileHeader, 0, fileHeader.Length);
		_fs.Write(name, 0, name.Length);
		long initialSize = dataSource?.Length ?? 0;
		long totalSizeRead = 0;
		long dataPosition = _fs.Position;
		ushort method = compression == CompressionMethod.Deflate ? (ushort)8 : (ushort)0;
		var hash = new Crc32Hash();
		Stream compressingStream;
		// leaveOpen is true, so disposing the DeflateStream flushes the compressed bytes without
		// closing _fs. It must be disposed before _fs.Position is read for the compressed size.
		if (compression == CompressionMethod.Deflate && dataSource != null)
			compressingStream = new DeflateStream(_fs, System.IO.Compression.CompressionMode.Compress, true);
		else
			compressingStream = _fs;
		while (totalSizeRead < initialSize)
		{
			int currentBlockSize = (int)Math.Min(initialSize - totalSizeRead, buffer.Length);
			// Any read returning fewer bytes than requested throws.
			if (dataSource.Read(buffer, 0, currentBlockSize) != currentBlockSize)
				throw new Exception("Cannot read data for " + remotePath);
			compressingStream.Write(buffer, 0, currentBlockSize);
			// The CRC covers the uncompressed bytes.
			hash.TransformBlock(buffer, 0, currentBlockSize, null, 0);
			totalSizeRead += currentBlockSize;
		}
		if (compressingStream != _fs)
			compressingStream.Dispose();

		hash.TransformFinalBlock(buffer, 0, 0);
		var hashBytes = hash.Hash;
		// Assembles the first four hash bytes with the first byte as the most significant.
		uint crc32 = ((uint)hashBytes[0] << 24) | ((uint)hashBytes[1] << 16) | ((uint)hashBytes[2] << 8) | hashBytes[3];

		long newDataPosition = _fs.Position;
		_fs.Position = fileHeaderPosition;

		// Local header layout: signature at 0, version needed (10) at 4, method at 8, time at 10,
		// date at 12, CRC at 14, compressed size at 18, uncompressed size at 22, name length at
		// 26. Flags and extra length stay zero.
		BitConverter.GetBytes(0x04034b50).CopyTo(fileHeader, 0);
		BitConverter.GetBytes(method).CopyTo(fileHeader, 8);
		BitConverter.GetBytes(crc32).CopyTo(fileHeader, 14);
		BitConverter.GetBytes((int)(newDataPosition - dataPosition)).CopyTo(fileHeader, 18);
		BitConverter.GetBytes((int)initialSize).CopyTo(fileHeader, 22);
		BitConverter.GetBytes(((ushort)name.Length)).CopyTo(fileHeader, 26);
		fileHeader[4] = 10;
		ushort zipTime = 0;
		ushort zipDate = 0;
		if (timestamp != new DateTime())
		{
			var filetime = timestamp.ToFileTime();
			FileTimeToDosDateTime(ref filetime, out zipDate, out zipTime);
			BitConverter.GetBytes(zipTime).CopyTo(fileHeader, 10);
			BitConverter.GetBytes(zipDate).CopyTo(fileHeader, 12);
		}

		_fs.Write(fileHeader, 0, fileHeader.Length);

		// Returns to the end of the data, so the next entry or the central directory follows it.
		_fs.Position = newDataPosition;
		_entries.Add(new ZipEntry() { Crc32 = crc32, Data = name, CompressedSize = (int)(newDataPosition - dataPosition), UncompressedSize = (int)initialSize, DosTime = zipTime, DosDate = zipDate, HeaderOffset = (int)fileHeaderPosition, Method = method });
	}

	public void Dispose()
	{
		WriteCdAndEnd();
		_fs.Dispose();
	}

	private void WriteCdAndEnd()
	{
		// The central directory begins right after the last entry's data.
		long cdStart = _fs.Position;
		foreach (var e in _entries)
		{
			byte[] buffer = new byte[46];
			BitConverter.GetBytes(0x02014b50).CopyTo(buffer, 0);
			BitConverter.GetBytes(e.Method).CopyTo(buffer, 10);
			BitConverter.GetBytes(e.Crc32).CopyTo(buffer, 16);
			BitConverter.GetBytes(e.CompressedSize).CopyTo(buffer, 20);
			BitConverter.GetBytes(e.UncompressedSize).CopyTo(buffer, 24);
			// Version made by (20) goes at offset 4 and version needed (10) at offset 6; extra,
			// comment and attribute fields stay zero.
			buffer[4] = 20;
			buffer[6] = 10;
			BitConverter.GetBytes(e.DosTime).CopyTo(buffer, 12);
			BitConverter.GetBytes(e.DosDate).CopyTo(buffer, 14);
			BitConverter.GetBytes(((ushort)e.Data.Length)).CopyTo(buffer, 28);
			BitConverter.GetBytes(e.HeaderOffset).CopyTo(buffer, 42);

			_fs.Write(buffer, 0, buffer.Length);
			_fs.Write(e.Data, 0, e.Data.Length);
		}

		// End record: disk numbers zero, entry count on this disk and in total, directory size and
		// offset, comment length zero.
		byte[] endCdBlock = new byte[22];
		BitConverter.GetBytes(0x06054b50).CopyTo(endCdBlock, 0);
		BitConverter.GetBytes((ushort)_entries.Count).CopyTo(endCdBlock, 8);
		BitConverter.GetBytes((ushort)_entries.Count).CopyTo(endCdBlock, 10);
		BitConverter.GetBytes((uint)(_fs.Position - cdStart)).CopyTo(endCdBlock, 12);
		BitConverter.GetBytes((uint)cdStart).CopyTo(endCdBlock, 16);
		_fs.Write(endCdBlock, 0, endCdBlock.Length);
	}
}
