using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class SlashPath
{
	/// <summary>
	/// Returns the parent directory for a given path, or null if the path is null
	/// </summary>
	public static string GetDirectory(string path)
	{
		if (path == null)
			return null;
		int iSeparator = path.LastIndexOfAny(new[] { '/', '\\' });
		// A separator at index 0 means the parent is the root: "/foo" gives "/", while "/" alone
		// or a name with no separator gives "".
		if (iSeparator <= 0)
		{
			if (path.Length == 1 || iSeparator < 0)
				return "";
			return "/";
		}
		return path.Substring(0, iSeparator);
	}

	/// <summary>
	/// Returns the file name for a given path (i.e. everything after the last slash)
	/// </summary>
	public static string GetFileName(string path)
	{
		if (path == null)
			return null;
		int iSeparator = path.LastIndexOfAny(new[] { '/', '\\' });
		if (iSeparator < 0)
			return path;
		// A trailing separator yields null, not "": "dir/" has no file name.
		if (iSeparator == path.Length - 1)
			return null;

		return path.Substring(iSeparator + 1);
	}

	/// <summary>
	/// Returns the file extension (including the dot), or an empty string.
	/// </summary>
	public static string GetExtension(string path)
	{
		// A null path, or one ending in a separator, has no file name and therefore returns "".
		string name = GetFileName(path) ?? "";
		int dotPos = name.LastIndexOf('.');
		if (dotPos == -1)
			return "";
		string result = name.Substring(dotPos);
		if (result.IndexOfAny(new[] { '\\', '/' }) != -1)
			return "";
		return result;
	}

	/// <summary>
	/// Replaces (or appends) extension in a given path
	/// </summary>
	public static string ChangeExtension(string path, string newExtension)
	{
		int dotPos = path.LastIndexOf('.');
		if (dotPos == -1)
			return path + newExtension;

		// A dot inside a directory name is not an extension, so "a.b/c" becomes "a.b/c.txt" rather
		// than being cut at the dot.
		if (path.Substring(dotPos).IndexOfAny(new[] { '\\', '/' }) != -1)
			return path + newExtension;
		return path.Substring(0, dotPos) + newExtension;
	}

	/// <summary>
	/// Normalizes the specified path by removing relative components (e.g. /foo/../bar.txt becomes /bar.txt). Preserves ellipsis (...) components and leading slashes.
	/// </summary>
	public static string NormalizePath(string path)
	{
		// A path without any dot cannot hold "." or "..", so it is returned untouched, including
		// doubled slashes: "a//b" stays as is, but "a//./b" becomes "a/b".
		if (string.IsNullOrEmpty(path) || path.IndexOf('.') == -1)
			return path;

		int initialSlashes = 0;
		// Leading slashes are counted and restored after the split, so "//host/x" keeps both;
		// empty entries are dropped, so inner and trailing slashes collapse.
		for (initialSlashes = 0; initialSlashes < path.Length; initialSlashes++)
		{
			if (path[initialSlashes] != '/')
				break;
		}

		List<string> components = new List<string>();
		foreach (var s in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
		{
			if (s == ".")
				continue;
			if (s == "..")
			{
				// A ".." that has nothing left to cancel is kept, so "../../a/.." becomes "../..",
				// and "/.." stays "/..".
				if (components.Count > 0 && components[components.Count - 1] != "..")
					components.RemoveAt(components.Count - 1);
				else
					components.Add("..");
			}
			else
				components.Add(s);
		}
		string result = string.Join("/", components.ToArray());
		for (; initialSlashes > 0; initialSlashes--)
			result = "/" + result;
		return result;
	}

	/// <summary>
	/// Normalizes the specified path by removing relative components while preserving the separators as is (e.g. /foo/../bar.txt becomes /bar.txt). Preserves ellipsis (...) components and trailing slashes.
	/// </summary>
	public static string SimplifySegments(string path)
	{
		if (string.IsNullOrEmpty(path) || path.IndexOf('.') == -1)
			return path;

		int iNext = 0;
		List<string> components = new List<string>();
		for (int i = 0; i < path.Length; i = iNext)
		{
			//Windows supports both slashes and backslashes
			iNext = path.IndexOfAny(new[] { '\\', '/' }, i + 1);
			if (iNext == -1)
				iNext = path.Length;
			i = Math.Max(i, 0);
			components.Add(path.Substring(i, iNext - i));
		}
		for (int i = 0; i < components.Count; i++)
		{
			string comp = components[i].TrimStart('\\', '/');
			if (comp == ".")
				components.RemoveAt(i--);
			else if (comp == ".." && i > 0 && components[i - 1].TrimStart('\\', '/') != "..")
			{
				// A ".." removes itself together with the component before it: "a/b/../c" splits
				// into "a", "/b", "/..", "/c" and yields "a/c".
				components.RemoveRange(i - 1, 2);
				i -= 2;
			}
		}
		return string.Join("", components.ToArray());
	}

	/// <summary>
	/// Returns the filename without path and without extension
	/// </summary>
	public static string GetFileNameWithoutExtension(string path)
	{
		string result = GetFileName(path);
		if (result != null)
		{
			// Here only the last extension is cut ("foo.sys.x" gives "foo.sys"); GetFirstSegment
			// cuts at the first dot instead.
			int dotPos = result.LastIndexOf('.');
			if (dotPos != -1)
				result = result.Substring(0, dotPos);
		}
		return result;
	}

	/// <summary>
	/// Gets the first component of the filename, e.g. for 'foo.sys.x' would return 'foo'.
	/// </summary>
	public static string GetFirstSegment(string path)
	{
		string result = GetFileName(path);
		if (result != null)
		{
			int dotPos = result.IndexOf('.');
			if (dotPos != -1)
				result = result.Substring(0, dotPos);
		}
		return result;
	}

	/// <summary>
	/// Replaces the file name in path with newDirName (or returns null if path is null)
	/// </summary>
	public static string ChangeFileName(string path, string newDirName)
	{
		if (path == null)
			return null;
		if (string.IsNullOrEmpty(newDirName))
			return path;
		int iSeparator = path.LastIndexOfAny(new[] { '\\', '/' });
		if (iSeparator == -1)
			return newDirName;
		// The last separator is kept, so "a/b.txt" becomes "a/c" and "a/" becomes "a/c".
		return path.Substring(0, iSeparator + 1) + newDirName;
	}

	public static bool IsSubPathOf(string path, string prefix)
	{
		path = path.Replace('\\', '/');
		prefix = prefix.Replace('\\', '/');
		// A trailing slash is forced onto both paths so that "/ab" does not count as under "/a",
		// while "/a" counts as under itself; the comparison ignores case.
		if (!path.EndsWith("/"))
			path += "/";
		if (!prefix.EndsWith("/"))
			prefix += "/";

		return path.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase);
	}

	/// <summary>
	/// Returns true if the path is relative, i.e. starts with a dot or does not start with a slash or a drive letter.
	/// </summary>
	public static bool IsRelativePath(string path)
	{
		//We don't use System.Path.IsPathRooted() because it is built around Windows path conventions.
		if (string.IsNullOrEmpty(path))
			return false;
		if (path[0] == '.')
			return true;
		// A colon at index 1 is treated as a drive letter whatever the first character is.
		if (path[0] == '/' || path[0] == '\\' || (path.Length >= 2 && path[1] == ':'))
			return false;
		return true;
	}

	/// <summary>
	/// Determines if the specified string is a valid path with Windows drive letter, e.g. "C:\path\file"
	/// </summary>
	public static bool HasDriveLetter(string str)
	{
		return str.Length >= 3 && char.IsLetter(str[0]) && str[1] == ':' && (str[2] == '\\' || str[2] == '/');
	}

	/// <summary>
	/// Converts localPath to a relative (if possible) path from rootPath, assuming that both paths are rooted at the same directory.
	/// </summary>
	public static string GetRelativePath(string rootPath, string localPath, bool failIfCantConvert = true)
	{
		// Equal strings give "." before any normalization, but paths that differ only in form,
		// such as "/a" and "/a/", give "".
		if (rootPath == localPath)
			return ".";
		rootPath = rootPath.Replace('\\', '/');
		localPath = localPath.Replace('\\', '/');

		if (IsRelativePath(localPath))
			return localPath;

		char[] Separator = new[] { '/', '\\' };

		rootPath = NormalizePath(rootPath);
		localPath = NormalizePath(localPath);

		var comp1 = rootPath.Split(Separator, StringSplitOptions.RemoveEmptyEntries);
		var comp2 = localPath.Split(Separator, StringSplitOptions.RemoveEmptyEntries);
		// Components are compared ignoring case only when localPath has a drive letter.
		bool ignoreCase = SlashPath.HasDriveLetter(localPath);
		int iToPath;
		for (iToPath = 0; iToPath < Math.Min(comp1.Length, comp2.Length); iToPath++)
		{
			if (string.Compare(comp1[iToPath], comp2[iToPath], ignoreCase) != 0)
				break;
		}
		// With no common leading component and failIfCantConvert set, the normalized forward-slash
		// form of localPath is returned.
		if (iToPath == 0 & failIfCantConvert)
			return localPath;

		// Example: root "/a/b/c" and local "/a/x" share one component, which gives "../../x".
		string res = "";
		for (int i = iToPath; i < comp1.Length; i++)
			res = SlashPath.CombinePaths(res, "..");
		for (int i = iToPath; i < comp2.Length; i++)
			res = SlashPath.CombinePaths(res, comp2[i]);
		return res;
	}

	/// <summary>
	/// Combines two paths using a forward slash; returns path2 if it is absolute.
	/// </summary>
	public static string CombinePaths(string path1, string path2)
	{
		if (string.IsNullOrEmpty(path2))
			return path1;
		if (string.IsNullOrEmpty(path1) || !IsRelativePath(path2))
			return path2;
		if (path2[0] == '/' || (path2.Length >= 2 && path2[1] == ':'))
			return path2;
		// Trailing slashes of path1 are trimmed so exactly one slash joins them: "a/" plus "b"
		// gives "a/b".
		return path1.TrimEnd('/') + '/' + path2;
	}
}
