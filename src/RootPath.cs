/*
 * Holds a base path plus a fixed choice between slash-style and platform path handling, then
 * resolves or relativizes other paths against it. The style is settled once in the constructor,
 * and Autodetect is resolved there too. Combine and MakeRelative then route either to the
 * SlashPath helpers or to System.IO.Path and PathHelper. Equality and hashing take both the path
 * text and the style flag into account, so the same text under two styles gives two distinct
 * roots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor;

public class RootPath
{
    public readonly string path;
    public readonly bool useUnixPaths;

    public RootPath(string basePath, RootKind pathStyle)
    {
        path = basePath;
        // Autodetect is never stored. For example, "C:\work" or "dir\sub" detect as Windows, while
        // "/home/user" or a null path detect as Unix.
        if (pathStyle == RootKind.Autodetect)
            pathStyle = DetectPathStyle(basePath);
        useUnixPaths = pathStyle == RootKind.Unix;
    }

    static RootKind DetectPathStyle(string basePath)
    {
        if (basePath == null)
            return RootKind.Unix;

        if (basePath.Contains(':') || basePath.Contains('\\'))
            return RootKind.Windows;

        return RootKind.Unix;
    }

    public string Combine(string child)
    {
        // A null or empty child returns the base exactly as given, without the normalization that
        // the other branches apply.
        if (string.IsNullOrEmpty(child))
            return path;
        if (useUnixPaths)
            return SlashPath.NormalizePath(SlashPath.CombinePaths(path, child));
        else
            return Path.GetFullPath(Path.Combine(path, child));
    }

    public FilePath GetEntry(string filePath)
    {
        return new FilePath(this, filePath);
    }

    public override string ToString()
    {
        return path;
    }

    public string MakeRelative(string path)
    {
        if (useUnixPaths)
            return SlashPath.GetRelativePath(this.path, path, true);
        else
            return PathHelper.GetRelativePath(this.path, path, false);
    }

    public override bool Equals(object obj)
    {
        var pc = obj as RootPath;
        // The path text is compared with string ==, which is ordinal and case-sensitive, so "C:\A"
        // and "c:\a" are not equal here.
        return pc != null && path == pc.path && useUnixPaths == pc.useUnixPaths;
    }

    public override int GetHashCode()
    {
        return unchecked((-1262627782 * -1521134295) + EqualityComparer<string>.Default.GetHashCode(path)) * -1521134295 + useUnixPaths.GetHashCode();
    }

    public static RootPath Create(string basePath, RootKind pathStyle)
    {
        // A null or empty base gives no RootPath at all, so callers must check for null.
        if (string.IsNullOrEmpty(basePath))
            return null;
        return new RootPath(basePath, pathStyle);
    }
}
