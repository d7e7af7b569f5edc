using System;
using System.Collections.Generic;
using System.Globalization;

internal enum ListingSource
{
	None,
	GnuFind,
	Fallback	//sh, stat -c and readlink, e.g. BusyBox
}

//Builds the remote listing commands and parses their output: one line per entry, "type<TAB>size<TAB>mtime<TAB>device<TAB>link target<TAB>name"
internal class ListingParser
{
	/// <summary>
	/// %T@ prints the mtime with a fractional part, which is why ParseLine reads it as a double and
	/// floors it.
	/// </summary>
	const string FindFormat = " -printf '%y\\t%s\\t%T@\\t%D\\t%l\\t%f\\n'";
	/// <summary>
	/// The stat format leaves the link target field empty (two tabs) to keep the six-field layout
	/// of the find format.
	/// </summary>
	const string StatFormat = " -c '%F\t%s\t%Y\t%d\t\t%n'";
	readonly ListingSource source;

	public ListingParser(ListingSource source)
	{
		this.source = source;
	}

	/// <summary>
	/// Single-quotes for sh: O'Brien becomes 'O'\''Brien'.
	/// </summary>
	static string Quote(string value)
	{
		return "'" + value.Replace("'", "'\\''") + "'";
	}

	//Finds out which listing commands the remote side supports by listing the probe path
	public static ListingSource DetectSource(Func<string, List<string>> run, string probe)
	{
		// GNU find is assumed if at least one line of the probe listing parses. No output or no
		// parsable line gives Fallback.
		ListingParser parser = new ListingParser(ListingSource.GnuFind);
		List<string> lines = run(parser.GetListCommand(probe, true));
		if (lines != null && lines.Exists(line => parser.ParseLine(line).Name != null))
			return ListingSource.GnuFind;
		return ListingSource.Fallback;
	}

	//entryItself: the path itself, following symlinks (fails on a dangling link); otherwise the entries of the directory
	public string GetListCommand(string path, bool entryItself)
	{
		string p = Quote(path);
		if (source == ListingSource.GnuFind)
		{
			if (entryItself)
				return "test -e " + p + " && find -L " + p + " -maxdepth 0" + FindFormat;
			return "find " + p + " -mindepth 1 -maxdepth 1" + FindFormat;
		}
		if (entryItself)
			return "stat -L" + StatFormat + " " + p;
		// The three globs cover plain names, dot names other than . and .., and names starting
		// with two dots. Globs that match nothing stay literal and fail the -e test. Links print
		// zeros for size, time and device.
		return "for f in " + p + "/* " + p + "/.[!.]* " + p + "/..?*; do if [ -L \"$f\" ]; then printf 'l\\t0\\t0\\t0\\t%s\\t%s\\n' \"$(readlink \"$f\")\" \"$f\"; elif [ -e \"$f\" ]; then stat" + StatFormat + " \"$f\"; fi; done";
	}

	public ListedEntry ParseLine(string line)
	{
		ListedEntry entry = default(ListedEntry);
		// At most 6 fields, so any tab inside the name stays part of the name.
		string[] fields = line.Split(new[] { '\t' }, 6);
		long size, device;
		double time;
		// Any missing or non-numeric field gives the default entry, whose Name is null.
		if (fields.Length < 6 || !long.TryParse(fields[1], out size) || !double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out time) || !long.TryParse(fields[3], out device))
			return entry;

		// The fallback lister prints full paths, so everything up to the last '/' is dropped.
		entry.Name = fields[5].Substring(fields[5].LastIndexOf('/') + 1);
		entry.Size = size;
		entry.Time = (int)Math.Floor(time);
		entry.Device = (int)device;
		entry.LinkTarget = fields[4] == "" ? null : fields[4];
		string type = fields[0];
		// Accepts both the find letters and stat %F words, such as "regular file" and "regular
		// empty file". Unknown types keep Kind None.
		if (type == "f" || type.StartsWith("regular"))
			entry.Kind = EntryKind.File;
		else if (type == "d" || type == "directory")
			entry.Kind = EntryKind.Directory;
		else if (type == "l" || type == "symbolic link")
			entry.Kind = EntryKind.Symlink;
		return entry;
	}

	public enum EntryKind
	{
		None,
		File,
		Directory,
		Symlink
	}

	public struct ListedEntry
	{
		public string Name;	//null if the line did not parse
		public EntryKind Kind;
		public long Size;
		public int Time;	//modification time, Unix seconds
		public string LinkTarget;
		public int Device;
	}
}
