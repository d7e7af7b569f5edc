using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

public static class FileSystemHelper {
	/// <summary>Gets the last write time of the specified file.</summary>
    public static DateTime GetLastWriteTimeOrDefault(string path) {
        // Returns default(DateTime), i.e. DateTime.MinValue, for a null, empty, missing or
        // unreadable path.
        if (string.IsNullOrEmpty(path))
            return default;
        try {
            if (!File.Exists(path))
                return default;
            return File.GetLastWriteTime(path);
        }
        catch { }
        return default;
    }

	/// <summary>Deletes a file if it exists. Unlike File.Delete, ignores errors.</summary>
	/// <param name="directory">The directory containing the file.</param>
	/// <param name="name">The name of the file to delete.</param>
    public static void TryDeleteFileIn(string directory, string name) {
        try {
            var path = Path.Combine(directory, name);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }

	/// <summary>Deletes a file if it exists. Unlike File.Delete, ignores errors.</summary>
	/// <param name="path">The path of the file to delete.</param>
    public static void TryDeleteFile(string path) {
        try {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }

	/// <summary>Copies a file, overwriting the destination file even if it's read-only.</summary>
	/// <param name="source">The source file path.</param>
	/// <param name="destination">The destination file path.</param>
    public static void CopyFileOverwrite(string source, string destination) {
        // File.Copy fails on a read-only destination even with overwrite set, so the flag is
        // cleared first.
        if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            File.SetAttributes(destination, File.GetAttributes(destination) & ~FileAttributes.ReadOnly);

        File.Copy(source, destination, true);
    }

	/// <summary>Copies the contents of a directory (files and folders) to a new directory.</summary>
	/// <param name="source">The path of the directory to copy from.</param>
	/// <param name="destination">The path of the directory to copy to.</param>
	/// <param name="filter">A filter delegate, which is called for each child file or directory to determine whether to copy it or whether to recurse into it.</param>
    public static void CopyDirectory(string source, string destination, FileSystemHelper.FileFilter filter = null) {
        // Trimming separators lets Substring(source.Length + 1) drop exactly one separator:
        // "C:\a\" becomes "C:\a", and "C:\a\x.txt" then yields "x.txt".
        source = source.TrimEnd(new[] { '/', '\\' });
        destination = destination.TrimEnd(new[] { '/', '\\' });
        if (!Directory.Exists(destination))
            Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source)) {
            if (filter == null || filter(file, false)) {
                string suffix = file.Substring(source.Length + 1);
                FileSystemHelper.CopyFileOverwrite(file, Path.Combine(destination, suffix));
            }
        }

        foreach (var dir in Directory.GetDirectories(source)) {
            if (filter == null || filter(dir, true)) {
                string suffix = dir.Substring(source.Length + 1);
                var subDestination = Path.Combine(destination, suffix);
                if (!Directory.Exists(subDestination))
                    Directory.CreateDirectory(subDestination);
                FileSystemHelper.CopyDirectory(dir, subDestination, filter);
            }
        }
    }

	/// <summary>Moves a directory, merging it into the destination if that already exists or the move fails.</summary>
	/// <param name="source">The path of the directory to move.</param>
	/// <param name="destination">The new path of the directory.</param>
    public static void MoveDirectory(string source, string destination) {
        string nestedName = null;
        // A destination inside source cannot be reached by Directory.Move, so nestedName keeps the
        // first segment below source (C:\a to C:\a\b\c gives "b"). That subtree is skipped while
        // merging, and source is kept.
        if (destination.StartsWith(source.TrimEnd(new[] { '\\' }) + "\\", StringComparison.InvariantCultureIgnoreCase)) {
            // Creating destination here also makes the Directory.Move attempt below skip, so
            // nested moves always take the merge path.
            Directory.CreateDirectory(destination);
            nestedName = PathHelper.GetRelativePath(source, destination, false).Split(new[] { '\\' }).FirstOrDefault();
            if (nestedName == null || nestedName == "..")
                throw new Exception("Invalid path while trying to move " + source + " to " + destination);
        }

        // Directory.Move needs an absent destination and an existing parent; if it fails, the
        // merge below runs instead.
        if (!Directory.Exists(destination)) {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            try {
                Directory.Move(source, destination);
                return;
            }
            catch { }
        }

        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source)) {
            // Swaps the source prefix for destination: source C:\a, destination D:\b and file
            // C:\a\x.txt give D:\b\x.txt.
            string target = destination + file.Substring(source.Length);
            if (File.Exists(target))
                File.Delete(target);
            File.Move(file, target);
        }

        foreach (var dir in Directory.GetDirectories(source)) {
            if (nestedName == null || StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(dir), nestedName) != 0) {
                string target = destination + dir.Substring(source.Length);
                FileSystemHelper.MoveDirectory(dir, target);
            }
        }

        // Directory.Delete is not recursive here, so it throws if anything is left in source.
        if (nestedName == null)
            Directory.Delete(source);
    }

	/// <summary>Writes text to a file, if the file exists and its contents are equal to the specified text, writes nothing to save time.</summary>
	/// <param name="path">The path of the file to write.</param>
	/// <param name="s">The text to write to the file.</param>
    public static void WriteTextIfChanged(string path, string s) {
        try {
            // A failed read counts as changed; errors from the write itself are not caught.
            if (File.Exists(path) && File.ReadAllText(path) == s)
                return;
        }
        catch { }

        File.WriteAllText(path, s);
    }

	/// <summary>Writes bytes to a file, if the file exists and its contents are equal to the specified bytes, writes nothing to save time.</summary>
	/// <param name="path">The path of the file to write.</param>
	/// <param name="data">The data to write to the file.</param>
    public static void WriteBytesIfChanged(string path, byte[] data) {
        try {
            if (File.Exists(path) && EnumerableHelpers.BytesEqual(File.ReadAllBytes(path), data))
                return;
        }
        catch { }

        File.WriteAllBytes(path, data);
    }

	/// <summary>Splits each of the specified items at semicolons.</summary>
	/// <param name="items">The items, each of which may hold several semicolon-separated values.</param>
    public static IEnumerable<string> SplitSemicolonList(IEnumerable<string> items) {
        // Empty segments are kept: "a;;b" yields "a", "" and "b".
        foreach (var path in items)
            if (path.Contains(';'))
                foreach (var p in path.Split(';'))
                    yield return p;
            else
                yield return path;
    }

	/// <summary>Enumerates files (optionally using an asterisk/star wildcard) that exist in any of the specified paths. Allows missing files, unlike Directory.GetFiles.</summary>
	/// <param name="paths">The paths which may or may not contain the specified file name.</param>
    public static IEnumerable<string> ExpandWildcards(IEnumerable<string> paths) {
        foreach (var p in paths) {
            // Only the last segment may hold wildcards; the directory part is taken literally, and
            // Directory.GetFiles throws if it does not exist.
            if (p.IndexOfAny(new[] { '?', '*' }) != -1) {
                var i = p.LastIndexOfAny(new[] { '\\', '/' });
                string dir, filter;
                if (i == -1) {
                    dir = ".";
                    filter = p;
                }
                else {
                    dir = p.Substring(0, i);
                    filter = p.Substring(i + 1);
                }
                foreach (var file in Directory.GetFiles(dir, filter))
                    yield return file;
            }
            else {
                // Paths without wildcards are returned as full paths whether or not the file
                // exists.
                yield return Path.GetFullPath(p);
            }
        }
    }

	/// <summary>Moves the entries found at the specified path into a trash directory and throws if any entries could not be handled.</summary>
	/// <param name="path">The path of the entries to delete.</param>
	/// <param name="trashDirectory">The directory to move the entries to, or null.</param>
	/// <param name="tolerateSkipped">Whether unhandled entries of the skipped kind are not counted as failures.</param>
    public static void DeleteItems(string path, string trashDirectory, bool tolerateSkipped = false) {
        var errorCount = 0;
        var list = new List<FileEntry2>();
        DirectoryReader.DeleteRecursively(LocalPath.Create(path), delegate (FileEntry2 item) {
            // An entry counts as unhandled unless it is a file moved into trashDirectory; with a
            // null trashDirectory every entry does.
            if (item.Kind == EntryKind.File && trashDirectory != null) {
                if (!Directory.Exists(trashDirectory))
                    Directory.CreateDirectory(trashDirectory);
                try {
                    // The Guid prefix keeps same-named files from different folders from colliding
                    // in the trash directory.
                    DirectoryReader.Move(LocalPath.FromString(item.PathFromSourceRoot), LocalPath.Create(Path.Combine(trashDirectory, string.Format("{0}-{1}", Guid.NewGuid(), SlashPath.GetFileName(item.PathFromSourceRoot)))), DirectoryReader.MoveFlags.CopyAllowed);
                }
                catch { list.Add(item); }
            }
            else {
                list.Add(item);
            }
        });

        // With tolerateSkipped, directory entries are left out of the count.
        errorCount = list.Count(i => !(i.Kind == EntryKind.Directory && tolerateSkipped));
        if (errorCount > 0)
            throw new Exception(string.Format("Failed to delete {0} items.", errorCount));
    }

	/// <summary>Enumerates entries (files and/or directories) matching a relative pattern under the specified directory.</summary>
	/// <param name="rootPath">The directory in which to search.</param>
	/// <param name="relativePattern">The pattern relative to the directory, whose segments may contain wildcards.</param>
    public static IEnumerable<string> EnumerateNestedEntries(string rootPath, string relativePattern) {
        // Leading segments match directories only; the last segment matches both files and
        // directories.
        var i = relativePattern.IndexOfAny(new[] { '/', '\\' });
        if (i == -1) {
            foreach (var file in Directory.GetFileSystemEntries(rootPath, relativePattern))
                yield return file;
        }
        else {
            var t = relativePattern.Substring(0, i);
            relativePattern = relativePattern.Substring(i + 1);
            foreach (var next in Directory.GetDirectories(rootPath, t))
                foreach (var file in FileSystemHelper.EnumerateNestedEntries(next, relativePattern))
                    yield return file;
        }
    }

	/// <summary>Gets a list of strings from the specified glob pattern, including files and/or directories.</summary>
	/// <param name="pattern">The glob pattern.</param>
    public static IEnumerable<string> ExpandPathPattern(string pattern) {
        var i = pattern.IndexOfAny(new[] { '?', '*' });
        if (i == -1) {
            yield return Path.GetFullPath(pattern);
            yield break;
        }
        var j = pattern.LastIndexOfAny(new[] { '\\', '/' }, i);
        string p;
        if (j == -1) {
            p = ".";
        }
        else {
            p = pattern.Substring(0, j);
            pattern = pattern.Substring(j + 1);
        }
        foreach (var e in FileSystemHelper.EnumerateNestedEntries(p, pattern))
            yield return e;
    }
	/// <summary>Gets a list of strings from the specified glob patterns, including files and/or directories.</summary>
	/// <param name="items">The glob patterns.</param>
    public static IEnumerable<string> FlattenPaths(IEnumerable<string> items) {
        foreach (var p in items)
            foreach (var e in FileSystemHelper.ExpandPathPattern(p))
                yield return e;
    }

    /// <summary>
    /// Returning false for a directory skips its whole subtree.
    /// </summary>
    public delegate bool FileFilter(string name, bool isDirectory);

}
