/*
 * Path utilities for Windows-style paths: rootedness checks, relative-path computation, file name
 * sanitizing, directory containment and comparison, and casing and short-name lookups against the
 * file system. Many helpers accept both slash kinds. Several catch exceptions and return null,
 * false or the input instead of throwing. GetRelativePath can route both paths through
 * GetShortPath, which calls the Win32 GetShortPathName function imported from kernel32.
 */
using MeldeTia.Tools;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;

public class PathHelper
{
	/// <summary>
	/// Writes into a buffer sized by the caller and returns the number of characters written, or 0
	/// on failure.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
	static protected extern uint GetShortPathName(
		[MarshalAs(UnmanagedType.LPTStr)]
		 string path,
		[MarshalAs(UnmanagedType.LPTStr)]
		 StringBuilder shortPath,
		int shortPathLength);

	public static bool IsRootedOrThrow(string path)
	{
		try
		{
			return Path.IsPathRooted(path);
		}
		catch (ArgumentException)
		{
			// Rethrows with the offending path in the message, without the original exception as
			// inner exception.
			throw new ArgumentException("Invalid path: " + path);
		}
	}

	/// <summary>
	/// Three-way result: null means Path.IsPathRooted rejected the path with an ArgumentException.
	/// </summary>
	public static bool? TryIsRooted(string path)
	{
		try
		{
			return Path.IsPathRooted(path);
		}
		catch (ArgumentException)
		{
			return null;
		}
	}

	/// <summary>
	/// Compares s1 and s2 and returns what's left when s1 is subtracted from s2 (assuming that s1 is a prefix of s2)
	/// </summary>
	public static string StripPrefix(string s1, string s2)
	{
		// The prefix test ignores case, and separators at the start of the rest are trimmed: s1
		// "C:\a" and s2 "c:\a\b\c" give "b\c".
		if (!s2.StartsWith(s1, StringComparison.InvariantCultureIgnoreCase))
			throw new Exception(s2 + " does not start with " + s1);
		return s2.Substring(s1.Length).TrimStart('\\', '/');
	}

	/// <summary>
	/// Computes the relative (if possible) path from 'fromPath' to 'toPath'.
	/// </summary>
	public static string GetRelativePath(string fromPath, string toPath, bool useShortNames = false)
	{
		try
		{
			if (toPath.Length == 2 && toPath.EndsWith(":"))		//Path.GetFullPath() thinks that F: means the current directory on drive F, whereas we treat is as the root of the drive.
				toPath += "\\";

			// A relative target comes back unchanged and is not resolved against fromPath.
			if (!Path.IsPathRooted(toPath))
				return toPath;
			char[] Separator = new[] { '/', '\\' };

			fromPath = Path.GetFullPath(fromPath);
			toPath = Path.GetFullPath(toPath);

			if (useShortNames)
			{
				fromPath = GetShortPath(fromPath);
				toPath = GetShortPath(toPath);
			}
			var comp1 = fromPath.Split(Separator, StringSplitOptions.RemoveEmptyEntries);
			var comp2 = toPath.Split(Separator, StringSplitOptions.RemoveEmptyEntries);
			int iToPath;
			// iToPath ends as the number of leading components the two paths share, compared
			// without regard to case.
			for (iToPath = 0; iToPath < Math.Min(comp1.Length, comp2.Length); iToPath++)
			{
				if (string.Compare(comp1[iToPath], comp2[iToPath], true) != 0)
					break;
			}
			// With no shared first component, such as paths on different drives, the full absolute
			// target is returned.
			if (iToPath == 0)
				return Path.GetFullPath(toPath);

			string res = "";
			// Adds one ".." for each remaining fromPath component, then the rest of toPath. From
			// C:\a\b to C:\a\c\d the shared count is 2, giving ..\c\d.
			for (int i = iToPath; i < comp1.Length; i++)
				res = Path.Combine(res, "..");
			for (int i = iToPath; i < comp2.Length; i++)
				res = Path.Combine(res, comp2[i]);
			if (res == "")
				res = ".";
			return res;
		}
		catch (Exception ex)
		{
			// Wraps any failure with both paths in the message; if the failure came after
			// expansion, these are already the full paths.
			throw new TargetInvocationException("GetRelativePath('" + fromPath + "', '" + toPath + "') failed - " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Tested as bit flags in SanitizeFileName, except Strict, which selects the alphanumeric-only
	/// branch only when passed exactly.
	/// </summary>
	public enum SanitizeOptions
	{
		Basic = 1,
		Parentheses = 2,
		Separators = 4,
		Spaces = 8,
		Standard = Basic | Separators,
		Extended = Basic | Parentheses | Separators,
		Strict = 0xFFFF
	}

	public static string SanitizeFileName(string source, SanitizeOptions options = SanitizeOptions.Standard)
	{
		if (source == null)
			return "";

		char[] chars = source.ToCharArray();

		if (options == SanitizeOptions.Strict)
		{
			for (int i = 0; i < chars.Length; i++)
			{
				// Keeps only ASCII letters and digits, so "a b.c" becomes "a_b_c".
				if (chars[i] < 'a' || chars[i] > 'z')
					if (chars[i] < 'A' || chars[i] > 'Z')
						if (chars[i] < '0' || chars[i] > '9')
							chars[i] = '_';
			}
		}
		else
		{
			// These are replaced in every non-strict mode, as are control characters and anything
			// at or above 127.
			string invalidChars = "<>:| ;&=";
			if ((options & SanitizeOptions.Separators) == SanitizeOptions.Separators)
				invalidChars += "\\/";
			if ((options & SanitizeOptions.Parentheses) == SanitizeOptions.Parentheses)
				invalidChars += "()";
			if ((options & SanitizeOptions.Spaces) == SanitizeOptions.Spaces)
				invalidChars += " ";
			for (int i = 0; i < chars.Length; i++)
			{
				if (invalidChars.IndexOf(chars[i]) != -1)
					chars[i] = '_';
				else if (chars[i] < ' ' || chars[i] >= 127)
					chars[i] = '_';
			}
		}
		return new string(chars);
	}

	public static string SafeGetFullPath(string path)
	{
		try
		{
			if (path == null)
				return null;
			return Path.GetFullPath(path);
		}
		catch
		{
			return null;
		}
	}

	public static bool IsSubDirectory(string subdir, string parentDir)
	{
		if (subdir == null || parentDir == null)
			return false;
		// Converts to backslashes and appends a trailing one, so "C:\fo" is not taken as a parent
		// of "C:\foo". The comparison ignores case, and a directory counts as its own
		// subdirectory.
		subdir = subdir.Replace('/', '\\');
		parentDir = parentDir.Replace('/', '\\');
		if (!subdir.EndsWith("\\"))
			subdir += "\\";
		if (!parentDir.EndsWith("\\"))
			parentDir += "\\";

		return subdir.StartsWith(parentDir, StringComparison.InvariantCultureIgnoreCase);
	}

	/// <summary>
	/// Normalizes the provided path through Path.GetFullPath(), but throws NotSupportedException mentioning the path in case of an unsupported path format.
	/// </summary>
	public static string GetFullPathOrThrow(string path)
	{
		try
		{
			return Path.GetFullPath(path);
		}
		catch (NotSupportedException)
		{
			throw new NotSupportedException("Unsupported path format: " + path);
		}
	}

	/// <summary>
	/// Works on file or directory name that must exist in the filesystem
	/// </summary>
	public static string GetCorrectCasing(string filename)
	{
		try
		{
			// A path that does not exist is returned unchanged.
			if (!File.Exists(filename) && !Directory.Exists(filename))
				return filename;

			DirectoryInfo di = new DirectoryInfo(filename);

			if (di.Parent != null)
			{
				// Recurses up to the root, taking each component's on-disk casing from a parent
				// listing filtered by its name; the root itself is upper-cased, so "c:\" becomes
				// "C:\".
				return Path.Combine(
					GetCorrectCasing(di.Parent.FullName),
					di.Parent.GetFileSystemInfos(di.Name)[0].Name);
			}
			else
				return di.Name.ToUpper();
		}
		catch
		{
			return filename;
		}
	}

	public static string GetShortPath(string longFilename)
	{
		try
		{
			if (longFilename == null)
				return null;

			// A path without spaces is returned as is, without calling into Win32.
			if (longFilename.IndexOf(' ') == -1)
				return longFilename;

			StringBuilder shortenedPath = new StringBuilder(512);
			// Uses a 512-character buffer; a zero return keeps the original path.
			if (GetShortPathName(longFilename, shortenedPath, shortenedPath.Capacity) != 0)
				return shortenedPath.ToString();
		}
		catch { }

		return longFilename;		//Use the original value in case shortening failed, so that the tool built-in spaces support can handle the path.
	}

	public static bool IsRootedSafe(string path)
	{
		try
		{
			if (string.IsNullOrEmpty(path))
				return false;
			return Path.IsPathRooted(path);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Same as Path.Combine(), but allows any number of arguments
	/// </summary>
	public static string JoinPaths(params string[] components)
	{
		if (components.Length == 0)
			throw new ArgumentException("No path components provided");
		string res = components[0];
		foreach (string comp in components.Skip(1))
		{
			// An empty first component is kept, while later null or empty components are skipped;
			// a rooted later component makes Path.Combine drop what came before it.
			if (!comp.IsNullOrEmpty())
				res = Path.Combine(res, comp);
		}
		return res;
	}

	/// <summary>
	/// Equivalent of Path.GetFileName() which accepts forward slashes
	/// </summary>
	public static string GetFileNameOnly(string path)
	{
		if (path == null)
			return null;

		int pos = path.LastIndexOfAny(new[] { '\\', '/' });
		if (pos == -1)
			return path;
		else
			return path.Substring(pos + 1);
	}

	/// <summary>
	/// Equivalent of Path.GetDirectoryName() which accepts forward slashes.
	/// </summary>
	public static string GetParentDirectory(string path)
	{
		if (path == null)
			return null;

		int pos = path.LastIndexOfAny(new[] { '\\', '/' });
		if (pos == -1)
			return "";
		else
			return path.Substring(0, pos).TrimEnd('\\', '/');
	}

	public static bool PathsEqual(string path1, string path2)
	{
		if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
			return string.IsNullOrEmpty(path1) == string.IsNullOrEmpty(path2);		//Only consider paths equal if both are empty 

		try
		{
			// Compares the expanded full paths ignoring case; if either cannot be expanded, it
			// compares the raw strings instead.
			return StringComparer.InvariantCultureIgnoreCase.Compare(GetFullPathOrThrow(path1), GetFullPathOrThrow(path2)) == 0;
		}
		catch
		{
			return StringComparer.InvariantCultureIgnoreCase.Compare(path1, path2) == 0;
		}
	}

	public static string GetCommonDirectory(IEnumerable<string> paths)
	{
		string result = null;
		foreach (string path in paths)
		{
			if (path.IsNullOrEmpty())
				continue;

			if (result == null)
				result = path;

			// result narrows to the prefix shared with each non-empty path, and a negative length
			// from TextHelpers ends the call with null.
			int index = TextHelpers.CommonPrefixLength(result, path);
			if (index >= 0)
				result = result.Substring(0, index);
			else
				return null;
		}
		if (!string.IsNullOrEmpty(result))
		{
			// Cuts at the last separator so no partial name remains: a shared prefix of "C:\src\a"
			// gives "C:\src".
			int iSlash = result.LastIndexOfAny(new[] { '/', '\\' });
			if (iSlash != -1)
				return result.Substring(0, iSlash);
		}
		return null;
	}

	public static string ReplaceFileName(string path1, string path2)
	{
		// Keeps the directory of path1 and puts path2 in place of its file name.
		return Path.Combine(Path.GetDirectoryName(path1), path2);
	}
}
