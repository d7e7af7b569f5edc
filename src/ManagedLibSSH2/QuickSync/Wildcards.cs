/*
 * Turns semicolon-separated wildcard masks into anchored regular expressions. ParseMask reads a
 * leading '-' as an exclude mask and strips surrounding quotes before building the regex. The
 * result is wrapped in an ExcludePattern together with its include or exclude action.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ManagedLibSSH2.QuickSync;

public static class Wildcards
{
	public static Regex ToRegex(string filter, bool ignoreCase = false, bool matchAnywhere = false)
	{
		// The backslash is listed first, so the backslashes added for later characters are not
		// escaped again. '.' is escaped before '?' becomes '.', so a mask dot stays literal.
		// Example: "*.txt;a?" becomes ^(.*\.txt|a.)$.
		string specials = @"\/[]().{}-+";
		for (int i = 0; i < specials.Length; i++)
			filter = filter.Replace(specials.Substring(i, 1), @"\" + specials.Substring(i, 1));
		filter = filter.Replace("*", ".*");
		filter = filter.Replace("?", ".");
		var sb = new System.Text.StringBuilder();
		if (matchAnywhere)
			sb.Append(@"(^|.*/)(");
		else
			sb.Append("^(");
		bool first = true;
		foreach (var sub in filter.Split(new char[] { ';' }))
		{
			if (first)
				first = false;
			else
				sb.Append("|");
			sb.Append(sub);
		}
		sb.Append(")$");
		if (ignoreCase)
			return new System.Text.RegularExpressions.Regex(sb.ToString(), RegexOptions.IgnoreCase);
		else
			return new System.Text.RegularExpressions.Regex(sb.ToString());
	}

	public static ExcludePattern ParseMask(string filter, bool ignoreCase = false)
	{
		// An empty mask, "-", or -"" gives a pattern with no regex, so HasPattern is false and
		// Matches returns false.
		if (string.IsNullOrEmpty(filter) || filter == "-" || filter == "-\"\"")
			return new ExcludePattern(null, QuickSyncAction.Exclude);
		bool isIncludeMask = true;
		if (filter.StartsWith("-"))
		{
			isIncludeMask = false;
			filter = filter.Substring(1);
		}
		// Example: -"*.log" becomes an Exclude pattern with the regex ^(.*\.log)$.
		if (filter.Length >= 2 && filter.StartsWith("\"") && filter.EndsWith("\""))
			filter = filter.Substring(1, filter.Length - 2);

		return new ExcludePattern(ToRegex(filter, ignoreCase, false), isIncludeMask ? QuickSyncAction.Include : QuickSyncAction.Exclude);
	}
}

namespace ManagedLibSSH2.QuickSync
{
	public struct ExcludePattern
	{
		public static readonly ExcludePattern[] Empty = new ExcludePattern[0];
		public readonly Regex Parsed;
		public readonly QuickSyncAction Action;
		public bool HasPattern { get { return Parsed != null; } }

		public ExcludePattern(Regex filterRegex, QuickSyncAction action)
		{
			Parsed = filterRegex;
			Action = action;
		}

		public bool Matches(string path)
		{
			return Parsed != null && Parsed.IsMatch(path);
		}
	}
}
