/*
 * Decodes UTF-8 that may be split across chunks: trailing bytes of an incomplete sequence are held
 * back and put in front of the next chunk, so a character split between reads still decodes whole.
 */
using System;
using System.Text;

public class Utf8ChunkDecoder
{
	private int _PendingCount;
	private byte[] _PendingBytes = new byte[10];

	/// <summary>
	/// Sequence length is read from the lead byte's leading 1 bits: 0x41 gives 1, 0xC3 gives 2,
	/// 0xE2 gives 3, and a continuation byte gives 1.
	/// </summary>
	private int GetSequenceLength(byte leadByte)
	{
		if (leadByte < 128)
			return 1;

		byte length = 1;
		byte mask = 64;
		while (length <= 6)
		{
			if ((leadByte & mask) == 0)
				return length;
			length++;
			mask >>= 1;
		}
		return 6;
	}

	private int GetIncompleteTailLength(byte[] data, int offset, int count)
	{
		int pos = offset, end = offset + count;
		while (pos < end)
		{
			int length = GetSequenceLength(data[pos]);
			if (length <= 0)
				length = 1;
			if (pos + length > end)
				return end - pos;
			pos += length;
		}
		return 0;
	}

	public string Decode(byte[] data, int offset, int count)
	{
		if (_PendingCount != 0)
		{
			byte[] merged = new byte[_PendingBytes.Length + count];
			_PendingBytes.CopyTo(merged, 0);
			Array.Copy(data, offset, merged, _PendingCount, count);
			count += _PendingCount;
			data = merged;
			offset = 0;
			_PendingCount = 0;
		}

		int incomplete = GetIncompleteTailLength(data, offset, count);
		if (incomplete != 0)
		{
			// At most 10 bytes are held back.
			_PendingCount = Math.Min(incomplete, _PendingBytes.Length);
			Array.Copy(data, offset + count - _PendingCount, _PendingBytes, 0, _PendingCount);
			count -= _PendingCount;
		}

		try
		{
			return Encoding.UTF8.GetString(data, offset, count);
		}
		catch
		{
			return Encoding.ASCII.GetString(data, offset, count);
		}
	}
}
