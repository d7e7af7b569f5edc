/*
 * Splices a new value into text, replacing the span a regex group captured.
 */
using System.Text.RegularExpressions;

public static class GroupReplaceExtensions
{
	public static string ReplaceGroup(this Group m, string text, string newValue)
	{
		// Substring throws when the group's span falls outside text.
		return text.Substring(0, m.Index) + newValue + text.Substring(m.Index + m.Length);
	}
}
