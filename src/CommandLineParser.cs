/*
 * Builds a tree of nodes from text lines, nesting each line under the nearest earlier line with
 * less leading whitespace. Blank lines, and lines that are blank once the part from
 * commentLineStart onward is cut off, are skipped. Parse reads top-level blocks one after another,
 * and ReadBlock calls itself for deeper lines. All of them share one position index, passed by
 * ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public static class CommandLineParser
{
	/// <summary>
	/// Leading spaces and tabs count one character each. The rest is trimmed and cut at the first
	/// commentLineStart, unless that is '\0'. A null line is treated as empty.
	/// </summary>
	private static void AnalyzeIndentation(string line, char commentLineStart, out string indentation, out string text)
	{
		if (line == null)
			line = "";
		int indentLength;
		for (indentLength = 0; indentLength < line.Length; indentLength++)
			if (line[indentLength] != ' ' && line[indentLength] != '\t')
				break;
		indentation = line.Substring(0, indentLength);
		text = line.Substring(indentLength).Trim();
		if (commentLineStart != 0)
		{
			int idx = text.IndexOf(commentLineStart);
			if (idx != -1)
				text = text.Substring(0, idx).Trim();
		}
	}

	private static bool DropEmptyLines(string[] text, ref int idx, char commentLineStart)
	{
		string indent, nonComment;
		while (++idx < text.Length)
		{
			AnalyzeIndentation(text[idx], commentLineStart, out indent, out nonComment);
			if (nonComment.Length != 0)
				break;
		}
		return idx < text.Length;
	}

	public static ArgumentNode[] Parse(string[] source, char commentLineStart='\0')
	{
		List<ArgumentNode> result = new List<ArgumentNode>();
		if (source == null)
			source = new string[0];
		int pos = -1;
		DropEmptyLines(source, ref pos, commentLineStart);
		while (pos<source.Length)
			result.Add(ReadBlock(source, ref pos, commentLineStart));
		return result.ToArray();
	}

	private static ArgumentNode ReadBlock(string[] source, ref int pos, char commentLineStart)
	{
		string indent, nonComment;
		AnalyzeIndentation(source[pos], commentLineStart, out indent, out nonComment);
		string startLine = indent;

		ArgumentNode result = new ArgumentNode() { Name = nonComment, Index = pos };

		if (DropEmptyLines(source, ref pos, commentLineStart))
		{
			do
			{
				AnalyzeIndentation(source[pos], commentLineStart, out indent, out nonComment);
				// A next line no deeper than this one is a sibling or belongs to an ancestor, so
				// this node gets no children. Example: lines "a", "  b", "  c", "d" have depths 0,
				// 2, 2, 0 and give a{b,c} then d.
				if (indent.Length <= startLine.Length)
					break;

				List<ArgumentNode> children = null;
				while (true)
				{
					ArgumentNode child=ReadBlock(source, ref pos, commentLineStart);
					if (children == null)
						children = new List<ArgumentNode>();
					children.Add(child);
					// Each child leaves pos on the next non-empty line or past the end, so that
					// line's depth decides whether another child follows. Children stays null for
					// leaves.
					if (pos >= source.Length)
						break;
					AnalyzeIndentation(source[pos], commentLineStart, out indent, out nonComment);
					if (indent.Length <= startLine.Length)
						break;
				}
				result.Children = children.ToArray();
			} while (false);
		}

		return result;
	}

	public struct ArgumentNode
	{
		public string Name;
		public int Index;
		public ArgumentNode[] Children;
		public override string ToString()
		{
			return Name;
		}
	}
}
