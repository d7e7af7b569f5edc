/*
 * Writes lines prefixed with one tab per indentation level. IndentedStringWriter collects the
 * output in memory. Disposing the writer disposes the underlying TextWriter.
 */
using System;
using System.IO;

public class IndentedWriter : IDisposable
{
	protected readonly TextWriter Writer;
	private string _currentIndent = "";
	private int _currentLevel = 0;

	public IndentedWriter(TextWriter underlying)
	{
		Writer = underlying;
	}

	public void Indent()
	{
		_currentLevel++;
		// The prefix is rebuilt only when the level changes, so WriteLine just concatenates.
		_currentIndent = new string('\t', _currentLevel);
	}

	public void Unindent()
	{
		// Extra Unindent calls stop at level zero.
		if (_currentLevel > 0)
			_currentLevel--;
		_currentIndent = new string('\t', _currentLevel);
	}

	public void Dispose()
	{
		Writer.Dispose();
	}

	public void WriteLine(string line)
	{
		Writer.WriteLine(_currentIndent + line);
	}
}

public class IndentedStringWriter : IndentedWriter
{
	public IndentedStringWriter()
		: base(new StringWriter())
	{
	}

	public override string ToString()
	{
		return Writer.ToString();
	}
}
