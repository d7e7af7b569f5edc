//Lists a remote directory with `ls -1aF` (or `ls -laF` when sizes are needed) and reads its lines back.
public static class RemoteListing
{
    public struct FileEntry
    {
        public string Name;
        public bool IsDirectory;
        public bool IsExecutable;
        public long Size;
    }

    public static class LsParser
    {
        //longFormat: sizes too (FileExplorer), without the error text
        public static string BuildCommand(string directory, bool longFormat, bool directoriesOnly, bool followLinks)
        {
            string cmd = "command ls -1aFN" + (longFormat ? "l" : "") + (followLinks ? "L" : "") + " --color=never \"" + SessionAnalyzer.Escape(directory) + "\"";
            if (longFormat)
                cmd += " 2>/dev/null";
            if (directoriesOnly)
                cmd += " | grep '/$'";
            return cmd;
        }

        static readonly System.Text.RegularExpressions.Regex LongListingLine = new System.Text.RegularExpressions.Regex(@"^[-dlcbps][-rwxsStT]{9}\S*\s+\d+\s+\S+\s+\S+\s+(\d+)\s+\S+\s+\S+\s+\S+\s(.+)$");
        static readonly System.Text.RegularExpressions.Regex LongListingTotal = new System.Text.RegularExpressions.Regex(@"^total \d+$");

        //Name is null for a line that is not an entry
        public static FileEntry ParseLine(string line)
        {
            line = line?.TrimEnd('\r');
            if (string.IsNullOrEmpty(line) || LongListingTotal.IsMatch(line))
                return default(FileEntry);
            long size = 0;
            var m = LongListingLine.Match(line);
            if (m.Success)
            {
                size = long.Parse(m.Groups[1].Value);
                line = m.Groups[2].Value;
                int arrow = line.IndexOf(" -> ");
                if (arrow > 0)
                    line = line.Substring(0, arrow);
            }
            var entry = new FileEntry { Name = line, Size = size };
            char suffix = line[line.Length - 1];
            if ("/*@|=>".IndexOf(suffix) != -1 && line.Length > 1)
            {
                entry.Name = line.Substring(0, line.Length - 1);
                entry.IsDirectory = suffix == '/';
                entry.IsExecutable = suffix == '*';
            }
            return entry;
        }
    }
}
