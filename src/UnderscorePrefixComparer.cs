/*
 * CountLeadingUnderscores counts the underscores before the first other character. Compare orders
 * by the difference of the two counts before falling back to the case-insensitive comparer.
 * Default is a shared instance.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Orders names with fewer leading underscores first, then compares them case-insensitively.
/// </summary>
public class UnderscorePrefixComparer : IComparer<string>
{
	public static int CountLeadingUnderscores(string s)
	{
		int i;
		for (i = 0; i < s.Length; i++)
			if (s[i] != '_')
				break;
		// A string made only of underscores, or an empty one, returns its full length.
		return i;
	}

	static public readonly UnderscorePrefixComparer Default = new UnderscorePrefixComparer();

	public int Compare(string x, string y)
	{
		// With a null on either side the count step is skipped. Otherwise fewer underscores win,
		// so "_Zed" sorts before "__init" (1 against 2) whatever the letters that follow.
		if (x != null && y != null)
		{
			int underscoreCountX = CountLeadingUnderscores(x);
			int underscoreCountY = CountLeadingUnderscores(y);
			if (underscoreCountX != underscoreCountY)
				return underscoreCountX - underscoreCountY;
		}
		return StringComparer.InvariantCultureIgnoreCase.Compare(x, y);
	}
}
