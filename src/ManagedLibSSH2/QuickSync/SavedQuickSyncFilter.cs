/*
 * Converts between a saved filter string, where a leading "-" marks an exclude rule, and a
 * compiled ExcludePattern. The string constructor strips that prefix and ToString adds it back, so
 * the two round-trip.
 */
using System;
using System.Text.RegularExpressions;

namespace ManagedLibSSH2.QuickSync
{
	public class SavedQuickSyncFilter
	{
		public string RegularExpression;
		public QuickSyncAction Action;

		public override string ToString()
		{
			if (Action == QuickSyncAction.Include)
				return RegularExpression ?? "";
			else
				return "-" + RegularExpression;
		}

		public SavedQuickSyncFilter() { }
		public SavedQuickSyncFilter(string prefixedRegex)
		{
			if (prefixedRegex == null)
				return;
			if (prefixedRegex.StartsWith("-"))
			{
				prefixedRegex = prefixedRegex.Substring(1);
				Action = QuickSyncAction.Exclude;
			}
			else
				Action = QuickSyncAction.Include;
			RegularExpression = prefixedRegex;
		}

		/// <summary>
		/// Returns default(ExcludePattern) instead of throwing when RegularExpression is null or is
		/// not a valid pattern.
		/// </summary>
		public ExcludePattern ToFilter(bool caseInsensitive)
		{
			try
			{
				return new ExcludePattern(new Regex(RegularExpression, caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None), Action);
			}
			catch
			{
				return default(ExcludePattern);
			}
		}
	}
}
