/*
 * Immutable slash-separated remote path. Append and WithPrefix add "/" only when the current path
 * is non-trivial, and GetParent cuts the path at its last slash.
 */
using MeldeTia.Tools;
using System;

internal struct RemotePath
{
	public RemotePath(string path)
	{
		this.Path = path;
	}

	public RemotePath Append(string name)
	{
		string text = this.Path;
		if (text.IsNonTrivial())
		{
			text += "/";
		}
		text += name;
		return new RemotePath(text);
	}

	/// <summary>
	/// Trailing slashes are ignored first, so "a/b/" gives "a". A path with no inner slash, such as
	/// "a", throws.
	/// </summary>
	public RemotePath GetParent()
	{
		int lastSlash = this.Path.TrimEnd(new char[]
		{
			'/'
		}).LastIndexOf('/');
		if (lastSlash == -1)
		{
			throw new Exception("Cannot get parent path for " + this.Path);
		}
		return new RemotePath(this.Path.Substring(0, lastSlash));
	}

	public string WithPrefix(string prefix)
	{
		if (this.Path.IsNonTrivial())
		{
			return prefix + "/" + this.Path;
		}
		return prefix;
	}

	public override string ToString()
	{
		return this.Path;
	}

	public readonly string Path;
}
