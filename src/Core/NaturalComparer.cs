/*
 * Orders strings so that digit runs compare by numeric value and other runs compare as
 * invariant-culture, case-insensitive text, so "file2" sorts before "file10". Both strings are
 * split into alternating digit and non-digit runs and compared pair by pair. When all shared runs
 * match, the string with fewer runs sorts first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class NaturalComparer : IComparer<string>
{
	private readonly bool splitSuffix;

	public NaturalComparer(bool splitSuffix = false)
	{
		this.splitSuffix = splitSuffix;
	}

	int IComparer<string>.Compare(string left, string right)
	{
		return CompareNatural(left, right, splitSuffix);
	}

	/// <summary>
	/// For example, "ab12c" gives ["ab", "12", "c"], and the last run is added after the loop.
	/// CompareNatural filters out empty strings before calling this.
	/// </summary>
	private static string[] SplitIntoRuns(string text)
	{
		var list = new List<string>();
		var start = -1;
		var wasNumber = false;
		for (var i = 0; i < text.Length; i++)
		{
			var isNumber = char.IsNumber(text[i]);
			if (start != -1 && isNumber != wasNumber)
			{
				list.Add(text.Substring(start, i - start));
			}
			if (start == -1 || isNumber != wasNumber)
			{
				start = i;
			}
			wasNumber = isNumber;
		}
		if (start < text.Length)
		{
			list.Add(text.Substring(start));
		}
		return list.ToArray();
	}

	public static int CompareNatural(string left, string right, bool splitSuffix = false)
	{
		if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
		{
			if (left == right)
			{
				return 0;
			}
			if (string.IsNullOrEmpty(left))
			{
				return -1;
			}
			return 1;
		}
		var leftRuns = SplitIntoRuns(left);
		var rightRuns = SplitIntoRuns(right);
		for (var i = 0; i < Math.Max(leftRuns.Length, rightRuns.Length); i++)
		{
			if (i >= leftRuns.Length)
			{
				return -1;
			}
			if (i >= rightRuns.Length)
			{
				return 1;
			}
			// Both runs must parse as int, so a digit run too large for int is compared as text
			// instead. For "2" and "10" this returns 2 - 10 = -8.
			if (int.TryParse(leftRuns[i], out var leftNumber) && int.TryParse(rightRuns[i], out var rightNumber))
			{
				if (leftNumber != rightNumber)
				{
					return leftNumber - rightNumber;
				}
			}
			else
			{
				var comparison = StringComparer.InvariantCultureIgnoreCase.Compare(leftRuns[i], rightRuns[i]);
				if (comparison != 0)
				{
					return comparison;
				}
			}
		}
		return 0;
	}
}
