/*
 * Converts 64-bit values between hex, binary, octal and decimal text, and reads or replaces bit
 * fields inside them. A field is addressed by a start index counted from the least significant bit
 * and a bit count. ExtractField and ReplaceField back the field formatting helpers. The
 * Hex-to-float helpers reinterpret the parsed bits as IEEE floating point and return the input
 * text unchanged when parsing fails.
 */
using System;
using System.Linq;

public class BitTextConverter
{
	/// <summary>
	/// Returns the specified subrange of bits.
	/// </summary>
	public static ulong ExtractBits(ulong val, int IndexFromLSB, int count)
	{
		// Shifts the field down to bit 0 and keeps its low count bits. The count >= 64 branch is
		// needed because C# masks a ulong shift count to six bits, so 1ul << 64 would be 1.
		// Example: val 0xABCD, index 4, count 8 gives 0xBC.
		return (val >> IndexFromLSB) & (count >= 64 ? ulong.MaxValue : (1ul << count) - 1ul);
	}
	/// <summary>
	/// Replaces the specified subrange of bits.
	/// </summary>
	public static ulong InsertBits(ulong val, int IndexFromLSB, int count, ulong newValue)
	{
		// Builds count one-bits at the field position, clears them in val and ORs in newValue
		// shifted into place; bits of newValue beyond count are cut off. Example: val 0xFF, index
		// 4, count 4, newValue 0x3 gives mask 0xF0 and result 0x3F.
		ulong mask = (count >= 64 ? ulong.MaxValue : ((1ul << count) - 1)) << IndexFromLSB;
		return (val & ~mask) | ((newValue << IndexFromLSB) & mask);
	}

	/// <summary>
	/// Formats Hex64 as double
	/// </summary>
	public static string HexToDoubleText(string val)
	{
		try
		{
			string cur = val;
			// Only a lowercase "0x" prefix is stripped here; with "0X" TryParse fails and the
			// input comes back unchanged.
			if (cur.StartsWith("0x"))
				cur = cur.Substring("0x".Length);
			ulong bits;
			if (!ulong.TryParse(cur, System.Globalization.NumberStyles.AllowHexSpecifier, null, out bits))
				return val;
			// The bits go to bytes and back, so the double has exactly the hex bit pattern; for
			// example, 3ff0000000000000 gives 1.
			return BitConverter.ToDouble(BitConverter.GetBytes(bits), 0).ToString();
		}
		catch
		{
			return val;
		}
	}

	/// <summary>
	/// Formats Hex64 as two single-precision floats
	/// </summary>
	public static string[] HexToSinglePair(string val)
	{
		try
		{
			string cur = val;
			if (cur.StartsWith("0x"))
				cur = cur.Substring("0x".Length);
			ulong bits;
			if (!ulong.TryParse(cur, System.Globalization.NumberStyles.AllowHexSpecifier, null, out bits))
				return new[] { val };

			var bytes = BitConverter.GetBytes(bits);
			// The first four bytes of the array form the first float; on a little-endian machine
			// these are the low 32 bits of the value.
			float d1 = BitConverter.ToSingle(bytes, 0);
			float d2 = BitConverter.ToSingle(bytes, 4);
			return new[] { d1.ToString(), d2.ToString() };
		}
		catch
		{
			return new[] { val };
		}
	}

	/// <summary>
	/// Formats Hex32 as single-precision floats
	/// </summary>
	public static string HexToSingleText(string val)
	{
		try
		{
			string cur = val;
			if (cur.StartsWith("0x"))
				cur = cur.Substring("0x".Length);
			uint bits;
			if (!uint.TryParse(cur, System.Globalization.NumberStyles.AllowHexSpecifier, null, out bits))
				return val;
			return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0).ToString();
		}
		catch
		{
			return val;
		}
	}

	/// <summary>
	/// Formats Hex64 as UInt64 number
	/// </summary>
	public static string HexToDecimalText(string val)
	{
		try
		{
			string cur = val;
			if (cur.StartsWith("0x"))
				cur = cur.Substring("0x".Length);
			ulong bits;
			if (!ulong.TryParse(cur, System.Globalization.NumberStyles.AllowHexSpecifier, null, out bits))
				return val;
			return bits.ToString();
		}
		catch
		{
			return val;
		}
	}

	/// <summary>
	/// Checks if the provided string can be parsed as hex
	/// </summary>
	public static bool IsHexDigits(string val, out int OriginalLength)
	{
		// Stays -1 on failure. On success it holds the digit count without the prefix, so "0x1F"
		// gives 2, and a bare "0x" passes with a count of 0.
		OriginalLength = -1;
		if (string.IsNullOrEmpty(val))
			return false;
		if (val.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
			val = val.Substring("0x".Length);
		for (int i = 0; i < val.Length; i++)
		{
			switch (val[i])
			{
				case '0':
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
				case 'a':
				case 'b':
				case 'c':
				case 'd':
				case 'e':
				case 'f':
				case 'A':
				case 'B':
				case 'C':
				case 'D':
				case 'E':
				case 'F':
					break;
				default:
					return false;
			}
		}
		OriginalLength = val.Length;
		return true;
	}

	public static bool IsHexText(string val)
	{
		int L;
		return IsHexDigits(val, out L);
	}

	public static bool IsBinaryText(string val)
	{
		if (string.IsNullOrEmpty(val))
			return false;
		for (int i = 0; i < val.Length; i++)
		{
			if (val[i] != '1' && val[i] != '0')
				return false;
		}
		return true;
	}

	public static string ToBinaryText(ulong val, int startIndex, int count)
	{
		string res = "";
		// Emits at most 64 characters, most significant bit of the field first. Example: val
		// 0b1101, startIndex 1, count 3 shifts to 0b110 and gives "110".
		for (int i = Math.Min(count, 64) - 1; i >= 0; i--)
		{
			if (((val >> startIndex) & (1ul << i)) == (1ul << i))
				res += "1";
			else
				res += "0";
		}
		return res;
	}

	/// <summary>
	/// Converts binary representation to hex. The length must be a multiple of 4.
	/// </summary>
	/// <param name="val">Binary representation</param>
	/// <returns>Hex representation</returns>
	public static string BinaryToHexText(string val, bool prependPrfix = true)
	{
		if (string.IsNullOrEmpty(val) || val.Length % 4 != 0)
			return null;

		string res = "";
		if (prependPrfix)
			res += "0x";
		// Each 4-character group becomes one lowercase hex digit, so "00011010" gives "0x1a". A
		// group that contains a character other than 0 or 1 matches no case and adds nothing.
		for (int bit = 0; bit <= val.Length - 4; bit += 4)
		{
			string curNibble = val.Substring(bit, 4);
			switch (curNibble)
			{
				case "0000": res += "0"; break;
				case "0001": res += "1"; break;
				case "0010": res += "2"; break;
				case "0011": res += "3"; break;
				case "0100": res += "4"; break;
				case "0101": res += "5"; break;
				case "0110": res += "6"; break;
				case "0111": res += "7"; break;
				case "1000": res += "8"; break;
				case "1001": res += "9"; break;
				case "1010": res += "a"; break;
				case "1011": res += "b"; break;
				case "1100": res += "c"; break;
				case "1101": res += "d"; break;
				case "1110": res += "e"; break;
				case "1111": res += "f"; break;
			}
		}
		return res;
	}

	public static ulong ParseBinary(string val)
	{
		if (string.IsNullOrEmpty(val))
			return 0;
		ulong res = 0;
		for (int i = 0; i < val.Length; i++)
		{
			// Any character other than '1' counts as a 0 bit, and digits past the 64th shift
			// earlier bits out of the result.
			res <<= 1;
			if (val[i] == '1')
				res |= 1;
		}
		return res;
	}

	public static string StripHexPrefix(string val)
	{
		if(string.IsNullOrEmpty(val))
            return val;

		if (val.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
			return val.Substring(2);
		return val;
	}

	public static ulong ParseHex(string val)
	{

		// Trim the "0x" prefix.
		val = StripHexPrefix(val);

		return ulong.Parse(val, System.Globalization.NumberStyles.HexNumber);
	}

	/// <summary>
	/// Return the subrange of bits in the specified value (count number of bits starting at index from LSB) as hex
	/// </summary>
	public static string FormatHexField(ulong val, int indexFromLSB, int count, bool prepend0x = true)
	{
		val = ExtractField(val, indexFromLSB, count);

		// Pads to count/4 hex digits, so a 12-bit field holding 0xA prints as "0x00a". A count
		// that is not a multiple of 4 rounds the width down.
		return string.Format((prepend0x ? "0x" : "") + "{0:x" + (count / 4).ToString() + "}",
												val);
	}

	public static string ToOctalField(ulong val, int indexFromLSB, int count)
	{
		val = ExtractField(val, indexFromLSB, count);

		return Convert.ToString((int)val, 8);
	}

	public static ulong ParseOctal(string val)
	{
		return Convert.ToUInt64(val, 8);
	}

	public static string HexToBinaryField(string hexVal, int indexFromLSB, int count)
	{
		return ToBinaryText(ParseHex(hexVal), indexFromLSB, count);
	}

	public static string ReplaceBitsFromBinary(string oldHex, string newBin, int index, int length)
	{
		ulong old = ParseHex(oldHex);
		ulong newVal = ParseBinary(newBin);
		// The result is returned as decimal text: oldHex "0xF0", newBin "1", index 0, length 1
		// turns 240 into "241".
		return ReplaceField(old, newVal, index, length).ToString();
	}

	public static ulong ExtractField(ulong val, int indexFromLSB, int count)
	{
		return (val >> indexFromLSB) & (count >= 64 ? ulong.MaxValue : (1ul << count) - 1ul);
	}

	public static ulong ReplaceField(ulong val, ulong newValue, int indexFromLSB, int count)
	{
		ulong mask = (count >= 64 ? ulong.MaxValue : ((1ul << count) - 1ul)) << indexFromLSB;
		return (val & ~mask) | ((newValue << indexFromLSB) & mask);
	}

	public static ulong ParseUInt64(string val)
	{
		return Convert.ToUInt64(val);
	}
}
