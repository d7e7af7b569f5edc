/*
 * Represents a file or directory as a root plus a relative path, storing the relative part with
 * the root's separator style: forward slashes for Unix roots, backslashes otherwise. The
 * constructor turns absolute inputs into root-relative ones. FullPath, NormalizedPath and RawPath
 * are rebuilt from root and relativePath on each call. Sibling, Combine, FromRoot and RelativeTo
 * return other instances instead of changing this one.
 */
using System;
using System.Collections.Generic;
using Dravidor;

using static System.Math;

public class FilePath {
    public readonly RootPath root;
    public readonly string relativePath;
    public FilePath(RootPath from, string path) {
        this.root = from ?? throw new ArgumentException("Root path cannot be null");
        // A leading "./" is dropped first, so "./src/a.c" is stored as "src/a.c".
        if (path != null && path.StartsWith("./")) {
            path = path.Substring(2);
        }
        this.relativePath = path ?? "";
        // An empty path stays "" and stands for the root itself; only non-empty paths are made
        // relative and have their separators unified.
        if (this.relativePath != "") {
            if (this.root.useUnixPaths) {
                if (!SlashPath.IsRelativePath(path)) {
                    this.relativePath = SlashPath.GetRelativePath(this.root.path, path, true);
                }
                this.relativePath = this.relativePath.Replace('\\', '/');
                return;
            }
            if (PathHelper.IsRootedOrThrow(path)) {
                this.relativePath = PathHelper.GetRelativePath(this.root.path, path, false);
            }
            this.relativePath = this.relativePath.Replace('/', '\\');
        }
    }
    public bool IsUnder(RootPath other) {
        if (other == null) {
            return false;
        }
        // Appending "/" keeps a longer name from matching as a prefix: with other.path "/home/u",
        // "/home/u2/x" fails while "/home/u/x" passes.
        string otherPath = other.path.Replace('\\', '/');
        return this.NormalizedPath == otherPath || this.NormalizedPath.StartsWith(otherPath + "/");
    }
    public string RawPath {
        get {
            return this.relativePath?.Replace('\\', '/');
        }
    }
    public string NormalizedPath {
        get {
            return this.FullPath?.Replace('\\', '/');
        }
    }
    public string FullPath {
        get {
            return this.root.Combine(this.relativePath);
        }
    }
    public string FileName {
        get {
            return SlashPath.GetFileName(this.relativePath);
        }
    }
    public FilePath RelativeTo(RootPath root) {
        if (root == null || root.Equals(this.root)) {
            return this;
        }
        var path = FullPath;
        // Fast path when the full path starts with the new root followed by a separator: root
        // "/home/u" and path "/home/u/src/a.c" give the entry "src/a.c".
        if (path.StartsWith(root.path) && path.Length > root.path.Length) { // A simple case
            if (path[root.path.Length] == '\\' || path[root.path.Length] == '/') {
                return root.GetEntry(path.Substring(root.path.Length + 1));
            }
        }
        if (root.useUnixPaths) {
            return root.GetEntry(SlashPath.GetRelativePath(root.path, path, true));
        }
        return root.GetEntry(PathHelper.GetRelativePath(root.path, path, false));
    }
    public override string ToString() {
        return FullPath;
    }
    public override bool Equals(object obj) {
        var other = obj as FilePath;
        // The relativePath comparison is exact and case-sensitive; it relies on the constructor
        // having unified separators for each root kind.
        return other != null && EqualityComparer<RootPath>.Default.Equals(this.root, other.root) && this.relativePath == other.relativePath;
    }
    public override int GetHashCode() {
        return unchecked(((-1082885109 * -1521134295 + EqualityComparer<RootPath>.Default.GetHashCode(this.root)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.relativePath)));
    }
    public FilePath Sibling(string fileName) {
        // Finds the last separator of either kind: "dir/file.txt" gives pos 3 and the sibling
        // "dir/" + fileName, while a bare "file.txt" is replaced by fileName alone.
        int pos = this.relativePath.LastIndexOfAny(new[] { '\\', '/' });
        if (pos == -1) return new FilePath(this.root, fileName);
        else return new FilePath(this.root, this.relativePath.Substring(0, pos + 1) + fileName);
    }
    public FilePath FromRoot(string path) {
        return this.root.GetEntry(path);
    }
    public bool IsSamePath(string name) {
        if (this.root.useUnixPaths) { 
            return SlashPath.NormalizePath(this.FullPath) == SlashPath.NormalizePath(name);
        }
        return System.IO.Path.GetFullPath(this.FullPath) == System.IO.Path.GetFullPath(name);
    }
    public FilePath Combine(string subdirectory) {
        if (String.IsNullOrEmpty(this.relativePath) || this.relativePath == ".") {
            return new FilePath(this.root, subdirectory);
        } else {
            string newPath;
            if (root.useUnixPaths) {
                newPath = SlashPath.NormalizePath(SlashPath.CombinePaths(this.relativePath, subdirectory));
            } else {
                newPath = System.IO.Path.Combine(this.relativePath, subdirectory);
            }
            return new FilePath(this.root, newPath);
        }
    }
    /// <summary>
    /// Cached result of PathParts, filled on the first call; it stays valid because relativePath is
    /// readonly.
    /// </summary>
    string[] splitParts = null;
    public string[] PathParts() {
        return splitParts = splitParts ?? (this.relativePath ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
    }
    public bool HasExtension(string ext, bool caseInsensitive = true) { // Extension includes dot
        var name = this.FileName;
        var pos = name.LastIndexOf('.');
        // A name without a dot matches only an empty ext or "."; otherwise the suffix from the
        // last dot is compared, so "a.TXT" matches ".txt" unless caseInsensitive is false.
        if (pos == -1) {
            return ext == "." || String.IsNullOrEmpty(ext);
        }
        var nameExt = name.Substring(pos);
        if (caseInsensitive) {
            return StringComparer.InvariantCultureIgnoreCase.Compare(nameExt, ext) == 0;
        }
        return StringComparer.InvariantCulture.Compare(nameExt, ext) == 0;
    }
    public RootPath ToRoot() {
        return new RootPath(this.FullPath, this.root.useUnixPaths ? RootKind.Unix : RootKind.Windows);
    }
}
