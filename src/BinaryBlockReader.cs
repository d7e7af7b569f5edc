/*
 * Reads fixed-size values one after another from a byte array through a cursor, Position. Each
 * Read or Skip call checks that cursor against the array length and then advances it by the bytes
 * consumed. Running past the end throws an exception that names BlockName and the offset where the
 * read started, so callers can set BlockName to label errors.
 */
using System;
using System.Text;

public class BinaryBlockReader
{
	public readonly byte[] Data;
	/// <summary>
	/// Public and writable, so callers can seek by assigning it directly; every read starts from
	/// whatever value it holds.
	/// </summary>
	public int Position;

	public string BlockName = "Raw block";

	public BinaryBlockReader(byte[] bytes, int idx = 0)
	{
		Data = bytes;
		Position = idx;
	}

	public int ReadInt32()
	{
		if (Position + 4 > Data.Length)
			throw new Exception(BlockName + " corrupt at offset " + Position.ToString());
		int ret = BitConverter.ToInt32(Data, Position);
		Position += 4;
		return ret;
	}

	public byte ReadByte()
	{
		if (Position + 1 > Data.Length)
			throw new Exception(BlockName + " corrupt at offset " + Position.ToString());
		var ret = Data[Position];
		Position++;
		return ret;
	}

	public int Remaining {
		get { return Data.Length - Position;  }
	}

	public byte[] ReadBytes(int count)
	{
		if (Position + count > Data.Length)
			throw new Exception(BlockName + " corrupt at offset " + Position.ToString());
		byte[] ret = new byte[count];
		Array.Copy(Data, Position, ret, 0, count);
		Position += count;
		return ret;
	}

	public long ReadInt64()
	{
		if (Position + 8 > Data.Length)
			throw new Exception(BlockName + " corrupt at offset " + Position.ToString());
		long ret = BitConverter.ToInt64(Data, Position);
		Position += 8;
		return ret;
	}

	public ulong ReadUInt64()
	{
		if (Position + 8 > Data.Length)
			throw new Exception(BlockName + " corrupt at offset " + Position.ToString());
		ulong ret = BitConverter.ToUInt64(Data, Position);
		Position += 8;
		return ret;
	}

	/// <summary>
	/// Uses the array and index passed in, not Data and Position. It reads a 4-byte length and then
	/// that many UTF-8 bytes, moving index past both; a length of 3 followed by "abc" advances
	/// index by 7.
	/// </summary>
	public string ReadString(byte[] data, ref int index)
	{
		if (index + 4 > data.Length)
			throw new Exception(BlockName + " corrupt at offset " + index.ToString());
		int len = BitConverter.ToInt32(data, index);
		index += 4;
		if (index + len > data.Length)
			throw new Exception(BlockName + " corrupt at offset " + index.ToString());
		string res = Encoding.UTF8.GetString(data, index, len);
		index += len;
		return res;
	}

	public void Skip(int bytes)
	{
		if (Position + bytes > Data.Length)
			throw new Exception(BlockName + " corrupt at offset " + Position.ToString());
		Position += bytes;
	}
}
