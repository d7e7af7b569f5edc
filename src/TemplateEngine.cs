/*
 * Replaces placeholders of the form open-delimiter, name, close-delimiter with values from a
 * resolver. A placeholder whose value resolves to null is left as written. The three static
 * delimiter sets cover {name}, ${name} and $(name).
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

public static class TemplateEngine
{
	public static readonly TemplateDelimiters Braces = new TemplateDelimiters("{", "}");
	public static readonly TemplateDelimiters DollarBraces = new TemplateDelimiters("${", "}");
	public static readonly TemplateDelimiters Parentheses = new TemplateDelimiters("$(", ")");

	public struct TemplateDelimiters
	{
		public readonly string Open, Close;
		public readonly Regex Pattern;
		public TemplateDelimiters(string open, string close, string nameRegex=null)
		{
			Open = open;
			Close = close;
			if (nameRegex == null)
				nameRegex = @"[a-zA-Z0-9_\-\.]+";
			// The delimiters are escaped, so characters such as '$' and '(' match literally.
			Pattern = new Regex(Regex.Escape(open) + "(" + nameRegex + ")" + Regex.Escape(close));
		}
	}

	/// <summary>
	/// Looks up variable names in the dictionary. A variable that is not found is replaced with the default marker, or left intact if the marker is null.
	/// </summary>
	public static string ExpandWithValues(string source, TemplateDelimiters lookup, Dictionary<string, string> dictionary, HashSet<string> unresolvedVariables=null, string unresolvedDefaultMarker=null)
	{
		return Expand(source, lookup, (name) =>
		{
			string val;
			if (dictionary.TryGetValue(name, out val))
				return val;
			else if (unresolvedVariables!=null)
				unresolvedVariables.Add(name);
			return unresolvedDefaultMarker;
		});
	}

	public static string Expand(string source, TemplateDelimiters lookup, Func<string, string> variableResolver)
	{
		// Returns a null or empty source, or one without the opening delimiter, unchanged, without
		// scanning.
		if (string.IsNullOrEmpty(source) || source.IndexOf(lookup.Open) == -1)
			return source;
		int lastCopyEnd=0;
		StringBuilder sb = new StringBuilder();
		foreach (Match m in lookup.Pattern.Matches(source))
		{
			string name = m.Groups[1].ToString();
			string value = variableResolver != null ? variableResolver(name) : null;
			// lastCopyEnd moves only on a replacement, so an unresolved match is copied later as
			// part of the surrounding text. Example: "a ${x} ${y}" with x = 1 and y unresolved
			// gives "a 1 ${y}".
			if (value != null)
			{
				int matchStart = m.Groups[0].Index;
				sb.Append(source.Substring(lastCopyEnd, matchStart - lastCopyEnd));
				sb.Append(value);
				lastCopyEnd = matchStart+m.Groups[0].Length;
			}
		}
		// Appends the text after the last replaced match.
		if (lastCopyEnd<source.Length)
			sb.Append(source.Substring(lastCopyEnd));
		return sb.ToString();
	}
}
