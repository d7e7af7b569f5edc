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

	public RemotePath GetParent()
	{
		int num = this.Path.TrimEnd(new char[]
		{
			'/'
		}).LastIndexOf('/');
		if (num == -1)
		{
			throw new Exception("Cannot get parent path for " + this.Path);
		}
		return new RemotePath(this.Path.Substring(0, num));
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
