/*
 * Static string helpers: cutting text around a separator character, formatting and parsing byte
 * sizes with K/M/G units, expanding brace templates through a caller-supplied resolver, and
 * splitting, quoting and joining argument text. EnumParser maps enum member names to values
 * through dictionaries built once per enum type, either case-sensitive or case-insensitive.
 * PathComparer compares and hashes paths with backslashes replaced by forward slashes, so both
 * separators count as equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MeldeTia.Tools;

public static class TextHelpers
{
	public enum SizeFormatFlags
	{
		None = 0,
		Hex = 1,
		Kilobytes = 2,
		Megabytes = 4,
		Gigabytes = 8,
		AllUnits = 14,
	}

	public delegate string TokenResolver(string name, string format);

	public struct ArgumentPair
	{
		public string Head;
		public string Tail;
	}

	/// <summary>
	/// This returns the text after the first separator. For example, "a=b=c" with '=' gives "b=c".
	/// Null input gives null, and a missing separator gives def.
	/// </summary>
	public static string SubstringAfter(string text, char sep, string def = null)
	{
		if (text == null)
			return null;
		int index = text.IndexOf(sep);
		if (index == -1)
			return def;

		return text.Substring(index + 1);
	}

	/// <summary>
	/// Indexes are yielded lazily, one at a time. For example, "a,b,,c" with ',' yields 1, 3 and 4.
	/// </summary>
	public static IEnumerable<int> IndexesOf(string str, char c)
	{
		int last = 0;
		while (true)
		{
			last = str.IndexOf(c, last);
			if (last == -1)
				break;
			else
				yield return last;
			last++;
		}
	}

	/// <summary>
	/// For example, "a.b.c" with '.' gives "c".
	/// </summary>
	public static string SubstringAfterLast(string v, char c, string def = null)
	{
		if (v == null)
			return null;
		int index = v.LastIndexOf(c);
		if (index == -1)
			return def;
		else
			return v.Substring(index + 1);
	}

	/// <summary>
	/// For example, "a.b.c" with '.' gives "a".
	/// </summary>
	public static string SubstringBeforeFirst(string txt, char c, string def = null)
	{
		if (txt == null)
			return null;
		int index = txt.IndexOf(c);
		if (index == -1)
			return def;
		else
			return txt.Substring(0, index);
	}

	/// <summary>
	/// For example, "a.b.c" with '.' gives "a.b".
	/// </summary>
	public static string SubstringBeforeLast(string txt, char c, string def = null)
	{
		if (txt == null)
			return null;
		int index = txt.LastIndexOf(c);
		if (index == -1)
			return def;
		else
			return txt.Substring(0, index);
	}

	/// <summary>
	/// A unit is chosen only when the value is strictly above ten of that unit, and division
	/// truncates. For example, 20480 gives "20K" but 10240 stays "10240", and 15000000 gives "14M".
	/// With autoByteSuffix these become "20KB" and "10240 bytes".
	/// </summary>
	public static string FormatByteSize(long value, bool autoByteSuffix = false)
	{
		string suffix = "";
		if (value > 10L * 1024 * 1024 * 1024)
		{
			value /= 1024L * 1024 * 1024;
			suffix = "G";
		}
		else if (value > 10L * 1024 * 1024)
		{
			value /= 1024L * 1024;
			suffix = "M";
		}
		else if (value > 10L * 1024)
		{
			value /= 1024L;
			suffix = "K";
		}
		if (autoByteSuffix)
		{
			if (suffix == "")
				suffix = " bytes";
			else
				suffix += "B";
		}

		return value.ToString() + suffix;
	}

	/// <summary>
	/// A value is converted only if no larger unit was already applied, the unit's flag is set, and
	/// the value divides exactly. This way no precision is lost.
	/// </summary>
	private static void TryConvert(ref ulong value, ref string suffix, ulong displayedSizeDivider, string newSuffix, SizeFormatFlags displayOptions, SizeFormatFlags validOptionsMask)
	{
		if (!string.IsNullOrEmpty(suffix))
			return; //Already converted
		if ((displayOptions & validOptionsMask) == 0)
			return;

		if (value % displayedSizeDivider == 0)
		{
			value /= displayedSizeDivider;
			suffix = newSuffix;
		}
	}

	/// <summary>
	/// Units are tried from largest to smallest, and only exact multiples convert. For example,
	/// 3145728 with AllUnits gives "3M", while 1536 gives "1536", or "0x600" with Hex. Zero always
	/// gives "0", even in hex mode.
	/// </summary>
	public static string FormatSize(ulong value, SizeFormatFlags options)
	{
		string postfix = null;

		if (value == 0)
			return "0";

		TryConvert(ref value, ref postfix, 1024 * 1024 * 1024, "G", options, SizeFormatFlags.Gigabytes);
		TryConvert(ref value, ref postfix, 1024 * 1024, "M", options, SizeFormatFlags.Megabytes);
		TryConvert(ref value, ref postfix, 1024, "K", options, SizeFormatFlags.Kilobytes);

		if ((options & SizeFormatFlags.Hex) != 0)
			return string.Format("0x{0:X}", value) + postfix;
		else
			return value.ToString() + postfix;
	}

	public static string ReadCString(byte[] buffer, int start, Encoding encoding)
	{
		int end = start;
		while (end < buffer.Length && buffer[end] != 0)
			end++;

		// The string stops at the first zero byte or at the end of the buffer, and the terminator
		// is not included.
		return encoding.GetString(buffer, start, end - start);
	}

	/// <summary>
	/// For example, "k=v=w" split on '=' gives ("k", "v=w"). Null input or a missing separator
	/// gives (nullKey, nullValue).
	/// </summary>
	public static KeyValuePair<string, string> SplitFirst(string txt, char v, string nullKey = null, string nullValue = null)
	{
		int index = txt?.IndexOf(v) ?? -1;
		if (index == -1)
			return new KeyValuePair<string, string>(nullKey, nullValue);
		else
			return new KeyValuePair<string, string>(txt.Substring(0, index), txt.Substring(index + 1));
	}
	/// <summary>
	/// For example, "k=v=w" gives ("k=v", "w").
	/// </summary>
	public static KeyValuePair<string, string> SplitLast(string txt, char v, string nullKey = null, string nullValue = null)
	{
		int index = txt?.LastIndexOf(v) ?? -1;
		if (index == -1)
			return new KeyValuePair<string, string>(nullKey, nullValue);
		else
			return new KeyValuePair<string, string>(txt.Substring(0, index), txt.Substring(index + 1));
	}


	/// <summary>
	/// Expands each top-level {name} or {name:format} by calling formatter(name, format) and copies
	/// other text through. At depth zero "{{" gives "{" and "}}" gives "}". A stray '}' throws,
	/// while text after an unclosed '{' is dropped.
	/// </summary>
	public static string FormatTemplate(string format, TokenResolver formatter, char formatSeparator = ':')
	{
		if (format == null)
			return null;

		int openCount = 0;

		int openIndex = -1;
		StringBuilder output = new StringBuilder();

		for (int i = 0; i < format.Length; i++)
		{
			if (openCount == 0 && format[i] == '}' && i < format.Length - 1 && format[i + 1] == '}')
			{
				output.Append(format[i]);
				i++;
			}
			else if (format[i] == '{' && i < format.Length - 1 && format[i + 1] == '{')
			{
				output.Append(format[i]);
				i++;
			}
			else if (format[i] == '{')
			{
				if (openCount == 0)
					openIndex = i;
				openCount++;
			}
			else if (format[i] == '}')
			{
				if (openCount <= 0)
					throw new Exception("Unexpected '}' in format string");

				if (--openCount == 0)
				{
					string sub = format.Substring(openIndex + 1, i - openIndex - 1);

					int indexOfSeparator = -2;


					// A doubled separator is skipped, not treated as a split. For example,
					// "A::B:fmt" gives the name "A::B" and the format "fmt", and the "::" is left
					// as is.
					do
					{
						indexOfSeparator = sub.IndexOf(formatSeparator, indexOfSeparator + 2);
					} while (indexOfSeparator != -1 && (indexOfSeparator < sub.Length - 2 && sub[indexOfSeparator + 1] == formatSeparator));

					string customFormat = null;
					if (indexOfSeparator != -1)
					{
						customFormat = sub.Substring(indexOfSeparator + 1);
						sub = sub.Substring(0, indexOfSeparator);
					}

					// Inner tokens are resolved first. For example, "{Item{Idx}}" calls
					// formatter("Idx", null), say giving "3", and then formatter("Item3", null).
					// The separator is found before this step, so a separator inside the inner
					// braces splits the outer token.
					if (sub.Contains("{"))
						sub = FormatTemplate(sub, formatter, formatSeparator);

					output.Append(formatter(sub, customFormat));
				}
			}
			else if (openCount == 0)
				output.Append(format[i]);
		}

		return output.ToString();
	}

	/// <summary>
	/// Characters are compared case-insensitively with char.ToLower. For example, "Abc" and "abD"
	/// give 2.
	/// </summary>
	public static int CommonPrefixLength(string a, string b)
	{
		int len = Math.Min(a.Length, b.Length);
		for (int i = 0; i < len; i++)
			if (char.ToLower(a[i]) != char.ToLower(b[i]))
				return i;

		return len;
	}

	/// <summary>
	/// Each value goes on its own CRLF line, prefixed with a tab. For example, header "H", values 1
	/// and 2, and footer "F" give "H\r\n\t1\r\n\t2\r\nF".
	/// </summary>
	public static string JoinLines(string header, IEnumerable values, string footer)
	{
		StringBuilder sb = new StringBuilder();
		if (!string.IsNullOrEmpty(header))
		{
			sb.Append(header);
		}


		if (values != null)
			foreach (var v in values)
			{
				sb.Append("\r\n\t");
				sb.Append(v.ToString());
			}

		if (!string.IsNullOrEmpty(footer))
		{
			sb.Append("\r\n");
			sb.Append(footer);
		}

		return sb.ToString();
	}

	public static string GetIndentation(string line)
	{
		if (line == null)
			return "";

		for (int i = 0; i < line.Length; i++)
			if (line[i] != '\t' && line[i] != ' ')
				return line.Substring(0, i);
		// A line made only of tabs and spaces is returned whole.
		return line;
	}

	public static string Join(string sep, IEnumerable<string> arr)
	{
		if (arr == null)
			return null;
		return string.Join(sep, arr.ToArray());
	}

	public static string PrefixEachLine(IEnumerable<string> input, string prefix = "")
	{
		if (input == null)
			return null;
		return string.Join("\r\n", input.Select(x => prefix + x).ToArray());
	}

	public static string JoinNonEmptyWithSpace(params string[] args)
	{
		return string.Join(" ", args.Where(x => !string.IsNullOrEmpty(x)).ToArray());
	}

	public static string JoinNonEmpty(string v, params string[] args)
	{
		return string.Join(v, args.Where(x => !string.IsNullOrEmpty(x)).ToArray());
	}

	/// <summary>
	/// Splits on spaces outside double quotes. The quotes stay in the tokens, and runs of spaces
	/// give no empty tokens. For example, `a  "b c" d` gives a, "b c" and d.
	/// </summary>
	public static List<string> SplitArguments(string line)
	{
		int start = 0;
		bool quoted = false;
		var list = new List<string>();
		if (line == null)
			return list;
		for (int i = 0; i < line.Length; i++)
		{
			if (line[i] == '"')
				quoted = !quoted;
			else if (line[i] == ' ' && !quoted)
			{
				if (i != start)
					list.Add(line.Substring(start, i - start));
				start = i + 1;
			}
		}

		if (start != line.Length)
			list.Add(line.Substring(start));

		return list;
	}

	public static string ToWords(string text)
	{
		for (int i = 0; i < text.Length; i++)
		{
			if (i > 0 && char.IsUpper(text[i]))
			{
				// The index is advanced past the inserted space, so the next line lowercases the
				// capital itself. For example, "FileSizeLimit" gives "File size limit".
				text = text.Insert(i++, " ");
				text = text.Substring(0, i) + char.ToLower(text[i]) + text.Substring(i + 1);
			}
		}

		return text;
	}

	/// <summary>
	/// An "s" is appended unless the raw value is exactly 1, so 0 gives "0 files". With
	/// showSizeSuffix the number is shortened by FormatByteSize, but the plural still follows the
	/// raw value.
	/// </summary>
	public static string FormatCount(long value, string word, bool showSizeSuffix = false)
	{
		string stringValue = showSizeSuffix ? FormatByteSize(value) : value.ToString();
		if (value == 1)
			return stringValue + " " + word;
		else
			return stringValue + " " + word + "s";
	}

	public static bool TryParseNumber(string str, out ulong value)
	{
		var result = ParseNumber(str);
		if (result.HasValue)
		{
			value = result.Value;
			return true;
		}
		else
		{
			value = 0;
			return false;
		}
	}

	/// <summary>
	/// Only the text before the first space is parsed, and a "0x" or "0X" prefix means hex. For
	/// example, "0x1F bytes" gives 31. Negative, malformed or overflowing text gives null.
	/// </summary>
	public static ulong? ParseNumber(string str)
	{
		if (str == null)
			return null;
		int space = str.IndexOf(' ');
		if (space != -1)
			str = str.Substring(0, space);

		ulong res;
		if (str.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
		{
			if (ulong.TryParse(str.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out res))
				return res;
			else
				return null;
		}
		if (ulong.TryParse(str, out res))
			return res;
		else
			return null;
	}

	/// <summary>
	/// Parses a number that may have a k, m or g suffix
	/// </summary>
	public static ulong? ParseSizeWithSuffix(string str)
	{
		str = str?.Trim();
		if (string.IsNullOrEmpty(str))
			return null;
		// The suffix is matched in either case after trimming. For example, "4k" gives 4096, and
		// "0x10M" gives 16 * 1048576 = 16777216. In "4 K", the space left after the suffix is
		// removed is cut off by ParseNumber.
		char lastChar = char.ToUpper(str[str.Length - 1]);
		ulong mul;

		switch (lastChar)
		{
			case 'K':
				mul = 1024;
				break;
			case 'M':
				mul = 1024 * 1024;
				break;
			case 'G':
				mul = 1024 * 1024 * 1024;
				break;
			default:
				mul = 1;
				break;
		}

		if (mul != 1)
			str = str.Substring(0, str.Length - 1);

		var value = ParseNumber(str);

		if (value.HasValue)
			return value.Value * mul;
		return null;
	}


	/// <summary>
	/// A leading quoted part becomes Head without its quotes; otherwise Head ends at the first
	/// space. For example, "\"my file\" rest" gives Head "my file" and Tail "rest". Without a
	/// closing quote, Head is the whole trimmed text, quote included, and Tail is null.
	/// </summary>
	public static ArgumentPair ParseArgument(string arg)
	{
		if (arg == null)
			return new ArgumentPair();
		arg = arg.Trim();

		int spaceToUse;
		if (arg.StartsWith("\""))
		{
			spaceToUse = arg.IndexOf("\"", 1);
			if (spaceToUse == -1)
				return new ArgumentPair() { Head = arg }; //Incompliant quotes
			else
				return new ArgumentPair() { Head = arg.Substring(1, spaceToUse - 1).Trim(), Tail = arg.Substring(spaceToUse + 1).Trim() };
		}
		else
			spaceToUse = arg.IndexOf(" ");

		if (spaceToUse == -1)
			return new ArgumentPair() { Head = arg };
		else
			return new ArgumentPair() { Head = arg.Substring(0, spaceToUse).Trim(), Tail = arg.Substring(spaceToUse + 1).Trim() };
	}


	public static string QuoteIfNeeded(string text)
	{
		if (text == null)
			return text;

		// Text that already starts with a quote is left alone even when it contains spaces.
		if (text.IndexOf(' ') != -1 && !text.StartsWith("\""))
			return "\"" + text + "\"";
		return text;
	}

	public static string EscapeAndQuote(string v)
	{
		// Regex.Escape escapes backslashes, regex metacharacters and whitespace.
		// UnquoteAndUnescape undoes this through Regex.Unescape.
		return "\"" + Regex.Escape(v) + "\"";
	}

	public static string UnquoteAndUnescape(string text)
	{
		if (string.IsNullOrEmpty(text) || !text.Contains("\""))
			return text;

		text = text.Trim();

		// Text is unescaped only when, once trimmed, it both starts and ends with a quote;
		// otherwise the trimmed text is returned.
		if (text[0] != '"' || text[text.Length - 1] != '"')
			return text;

		return Regex.Unescape(text.Substring(1, text.Length - 2));
	}

	public static string SafeSubstring(this string text, int start, int length)
	{
		if (text == null)
			return null;
		if (start < 0 || start > text.Length)
			return null;
		// Any out-of-range start or length gives null instead of an exception. A start equal to
		// the length with a length of zero gives "".
		if (length < 0 || start + length < 0 || start + length > text.Length)
			return null;

		return text.Substring(start, length);
	}
}

public class EnumParser<_Type> where _Type : struct
{
	/// <summary>
	/// The map is built once per enum type from each member's ToString name, so lookups are exact
	/// and case-sensitive. Unknown or null text gives null.
	/// </summary>
	static Dictionary<string, _Type> _Map = Enum.GetValues(typeof(_Type)).OfType<_Type>().ToOverridingDictionary(x => x.ToString());

	public static _Type? Parse(string text)
	{
		_Type type;
		if (text != null && _Map.TryGetValue(text, out type))
			return type;
		return null;
	}

	public static class CaseInsensitiveEnumParser
	{
		/// <summary>
		/// This is the same mapping with an invariant case-insensitive comparer, so "red" can match
		/// a member named Red.
		/// </summary>
		static Dictionary<string, _Type> _Map = Enum.GetValues(typeof(_Type)).OfType<_Type>().ToOverridingDictionary(x => x.ToString(), StringComparer.InvariantCultureIgnoreCase);

		public static _Type? TryParseNullable(string text)
		{
			_Type type;
			if (text != null && _Map.TryGetValue(text, out type))
				return type;
			return null;
		}
	}
}

/// <summary>
/// Backslashes are replaced by forward slashes before every comparison and hash. That makes "a\b"
/// equal to "a/b", and equal paths always get equal hashes.
/// </summary>
public class PathComparer : IComparer<string>, IEqualityComparer<string>
{
	StringComparer _Comparer;

	public PathComparer(StringComparer comparer)
	{
		_Comparer = comparer;
	}

	public static readonly PathComparer InvariantPathComparer = new PathComparer(StringComparer.InvariantCulture);
	public static readonly PathComparer CaseInsensitivePathComparer = new PathComparer(StringComparer.InvariantCultureIgnoreCase);

	public int Compare(string x, string y)
	{
		return _Comparer.Compare(x?.Replace('\\', '/'), y?.Replace('\\', '/'));
	}

	public bool Equals(string x, string y)
	{
		return Compare(x, y) == 0;
	}

	public int GetHashCode(string obj)
	{
		return _Comparer.GetHashCode(obj?.Replace('\\', '/'));
	}
}
