/*
 * Accumulates lines, each tagged with the indentation depth in force when it was added, and
 * renders them with one tab per level. Indent raises the depth until the returned scope is
 * disposed, so a using block brackets a nested run of lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class IndentedTextBuilder
{
	struct IndentedLine
	{
		int _Indentation;
		public string Text;

		public IndentedLine(int indentation, string node)
		{
			// The depth is captured at add time, so a later Indent or Dispose does not change
			// lines already added.
			_Indentation = indentation;
			Text = node;
		}
		public override string ToString()
		{
			return Text;
		}

		public string ToIndentedString()
		{
			return new string('\t', _Indentation) + Text;
		}
	}


	private int _Indentation;

	class IndentScope : IDisposable
	{
		IndentedTextBuilder _Owner;
		public IndentScope(IndentedTextBuilder owner)
		{
			_Owner = owner;
			_Owner._Indentation++;
		}
		public void Dispose()
		{
			_Owner._Indentation--;
		}
	}

	public IDisposable Indent()
	{
		return new IndentScope(this);
	}

	List<IndentedLine> _Nodes = new List<IndentedLine>();

	public void AddLine(string node)
	{
		_Nodes.Add(new IndentedLine(_Indentation, node));
	}
	public string GetText()
	{
		StringBuilder sb = new StringBuilder();
		foreach (var n in _Nodes)
			sb.AppendLine(n.ToIndentedString());

		return sb.ToString();
	}

	public void SaveToFile(string fileName)
	{
		File.WriteAllText(fileName, GetText());
	}
}
