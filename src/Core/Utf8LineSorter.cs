/*
 * Converts between byte offsets in a UTF-8 buffer and character offsets that skip a leading
 * byte-order mark and count each multi-byte sequence as one. Each converter walks the bytes from
 * the start and grows a shift by the extra bytes of every sequence it passes. It moves a single
 * index forward through the offsets, so the offsets must be in ascending order. SortElements
 * gathers positions from an IElementTransform, sorts them and hands each back as a character
 * offset; SortElementsStable hands them back as byte offsets instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class Utf8LineSorter
{
	public const int BomLength = 3;

	/// <summary>
	/// Returns the byte count that a lead byte announces through its leading one bits: 0xC3
	/// (110xxxxx) gives 2 and 0xE2 gives 3. A continuation byte (10xxxxxx) gives 1, and 0xFE and
	/// 0xFF give 6.
	/// </summary>
	public static int GetSequenceLength(byte value)
	{
		if (value < 128)
		{
			return 1;
		}
		var length = (byte)1;
		var mask = (byte)64;
		while (length <= 6)
		{
			if ((value & mask) == 0)
			{
				return length;
			}
			length++;
			mask >>= 1;
		}
		return 6;
	}

	public static int GetBomLength(byte[] data)
	{
		if (data.Length >= BomLength && data[0] == 239 && data[1] == 187 && data[2] == 191)
		{
			return BomLength;
		}
		return 0;
	}

	/// <summary>
	/// Converts byte offsets to character offsets. For example, with a BOM, then "é" in bytes 3-4
	/// and "a" at byte 5, offsets [3, 5] become [0, 1], because the shift is 3 at byte 3 and 4 at
	/// byte 5.
	/// </summary>
	public static void UnshiftOffsets(byte[] data, int[] offsets)
	{
		if (data == null || offsets == null)
		{
			return;
		}
		var index = 0;
		int shift;
		var position = shift = GetBomLength(data);
		while (position < data.Length)
		{
			while (index < offsets.Length && offsets[index] <= position)
			{
				offsets[index++] -= shift;
			}
			if (index >= offsets.Length)
			{
				break;
			}
			int codePointSize = GetSequenceLength(data[position]);
			var extra = codePointSize < 1 ? 0 : codePointSize - 1;
			shift += extra;
			position += extra;
			position++;
		}
	}

	private static void UnshiftEntryKeys(byte[] data, SortEntry[] entries)
	{
		if (data == null || entries == null)
		{
			return;
		}
		var index = 0;
		int shift;
		var position = shift = GetBomLength(data);
		while (position < data.Length)
		{
			while (index < entries.Length && entries[index].Key <= position)
			{
				entries[index++].Key -= shift;
			}
			if (index >= entries.Length)
			{
				break;
			}
			int codePointSize = GetSequenceLength(data[position]);
			var extra = codePointSize < 1 ? 0 : codePointSize - 1;
			shift += extra;
			position += extra;
			position++;
		}
	}

	public static void SortElements<TT>(byte[] data, TT[] elements, IElementTransform<TT> transform)
	{
		var list = new List<SortEntry>();
		list.Capacity = elements.Length * 2;
		var insertionPointCount = transform.ItemsPerElement;
		for (var i = 0; i < elements.Length; i++)
		{
			for (var j = 0; j < insertionPointCount; j++)
			{
				list.Add(new SortEntry
				{
					Key = transform.ComputeKey(ref elements[i], j),
					Element = i,
					Index = j
				});
			}
		}
		// This sort must come before the unshift walk, which reads keys only in ascending order.
		list.Sort((x, y) => x.Key.CompareTo(y.Key));
		var entries = list.ToArray();
		UnshiftEntryKeys(data, entries);
		foreach (var entry in entries)
		{
			transform.Apply(ref elements[entry.Element], entry.Index, entry.Key);
		}
	}

	public static void SortElementsStable<TT>(byte[] data, TT[] elements, IElementTransform<TT> transform)
	{
		var list = new List<SortEntry>();
		list.Capacity = elements.Length * 2;
		var insertionPointCount = transform.ItemsPerElement;
		for (var i = 0; i < elements.Length; i++)
		{
			for (var j = 0; j < insertionPointCount; j++)
			{
				list.Add(new SortEntry
				{
					Key = transform.ComputeKey(ref elements[i], j),
					Element = i,
					Index = j
				});
			}
		}
		list.Sort((x, y) => x.Key.CompareTo(y.Key));
		var entries = list.ToArray();
		var offsets = list.Select(e => e.Key).ToArray();
		ShiftOffsets(data, offsets);
		for (var k = 0; k < offsets.Length; k++)
		{
			transform.Apply(ref elements[entries[k].Element], entries[k].Index, offsets[k]);
		}
	}

	/// <summary>
	/// Does the reverse of UnshiftOffsets: with the same bytes, character offsets [0, 1] become [3,
	/// 5]. An offset is matched once the walk reaches the byte where that character begins.
	/// </summary>
	public static void ShiftOffsets(byte[] data, int[] offsets)
	{
		if (data == null || offsets == null)
		{
			return;
		}
		var position = 0;
		var shift = 0;
		var index = 0;
		if (data.Length >= BomLength && data[0] == 239 && data[1] == 187 && data[2] == 191)
		{
			position = BomLength;
			shift = BomLength;
		}
		while (position < data.Length)
		{
			while (index < offsets.Length && offsets[index] <= position - shift)
			{
				offsets[index++] += shift;
			}
			if (index >= offsets.Length)
			{
				break;
			}
			int codePointSize = GetSequenceLength(data[position]);
			var extra = codePointSize < 1 ? 0 : codePointSize - 1;
			shift += extra;
			position += extra;
			position++;
		}
	}

	/// <summary>
	/// The first entry is the byte after any BOM, and each further entry is the byte after a
	/// newline (10). A trailing newline gives an entry equal to data.Length, null gives no entries,
	/// and empty data gives [0].
	/// </summary>
	public static int[] GetLineStarts(byte[] data)
	{
		if (data == null)
		{
			return new int[0];
		}
		var position = 0;
		if (data.Length >= BomLength && data[0] == 239 && data[1] == 187 && data[2] == 191)
		{
			position = BomLength;
		}
		var list = new List<int>();
		list.Add(position);
		while (position < data.Length)
		{
			if (data[position] == 10)
			{
				list.Add(position + 1);
			}
			int codePointSize = GetSequenceLength(data[position]);
			int extra = codePointSize < 1 ? 0 : codePointSize - 1;
			position += extra;
			position++;
		}
		return list.ToArray();
	}

	private struct SortEntry
	{
		public int Key;

		public int Element;

		public int Index;
	}

	public interface IElementTransform<TT>
	{
		int ItemsPerElement { get; }

		int ComputeKey(ref TT element, int index);

		void Apply(ref TT element, int index, int offset);
	}
}
