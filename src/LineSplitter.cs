/*
 * Turns text arriving in arbitrary byte chunks into whole lines: decoded text is appended to a
 * buffer, each newline-terminated line is returned without its newline, and the unterminated tail
 * stays in PartialLine.
 */
using System.Collections.Generic;

public class LineSplitter
{
	private Utf8ChunkDecoder _Decoder = new Utf8ChunkDecoder();
	private string _Buffer = "";

	public string PartialLine
	{
		get { return _Buffer; }
	}

	public IEnumerable<string> AppendAndSplit(byte[] data, int offset, int count)
	{
		List<string> lines = new List<string>();
		_Buffer += _Decoder.Decode(data, offset, count);

		int start = 0;
		while (true)
		{
			int end = _Buffer.IndexOf('\n', start);
			if (end == -1)
				break;
			lines.Add(_Buffer.Substring(start, end - start));
			start = end + 1;
		}

		if (start != 0)
			_Buffer = _Buffer.Substring(start);

		return lines;
	}
}
