/*
 * Holds the counters for one sync run, lets two sets be summed field by field, and turns them into
 * a short readable sentence. Add returns a new struct and leaves both inputs unchanged, so totals
 * from several runs can be folded together.
 */
using System.Collections.Generic;

public struct SyncTotals
{
    public long BytesCopied;
    public long BytesSummed;
    public long BytesSkipped;
    public int FilesTotal;
    public int FilesCopied;
    public int FilesUpToDate;
    public int Warnings;
    public int FilesDeleted;
    public int Symlinks;
    public int Directories;

    public static SyncTotals Add(SyncTotals a, SyncTotals b) => new SyncTotals
    {
        BytesCopied = a.BytesCopied + b.BytesCopied,
        BytesSummed = a.BytesSummed + b.BytesSummed,
        BytesSkipped = a.BytesSkipped + b.BytesSkipped,
        FilesTotal = a.FilesTotal + b.FilesTotal,
        FilesCopied = a.FilesCopied + b.FilesCopied,
        FilesUpToDate = a.FilesUpToDate + b.FilesUpToDate,
        Warnings = a.Warnings + b.Warnings,
        FilesDeleted = a.FilesDeleted + b.FilesDeleted,
        Symlinks = a.Symlinks + b.Symlinks,
        Directories = a.Directories + b.Directories,
    };

    public string BuildSummary()
    {
        var parts = new List<string>();

        if (FilesCopied > 0)
            parts.Add($"{FilesCopied} files copied ({TextHelpers.FormatByteSize(BytesCopied, true)})");

        // Every file counted in FilesTotal but not in FilesCopied is reported as failed; for
        // example 10 total and 7 copied yields "3 files failed".
        if (FilesCopied != FilesTotal)
            parts.Add($"{FilesTotal - FilesCopied} files failed");

        if (FilesUpToDate != 0)
            parts.Add($"{FilesUpToDate} files are up-to-date");

        if (FilesDeleted != 0)
            parts.Add($"{FilesDeleted} files deleted");
        
        var results = string.Join(", ", parts.ToArray());
        // When no counter produced a part, the joined text is empty and a fallback message is used
        // instead; every result ends with a period.
        if (results.Trim() == "")
            results = "Could not find any files";
        results += ".";
        return results;
    }

    public override string ToString() => BuildSummary();
}
