//Lists a remote directory with `ls -1aF` and reads its lines back.
public static class RemoteListing
{
    public struct FileEntry
    {
        public string Name;
        public bool IsDirectory;
        public bool IsExecutable;
    }

    public static class LsParser
    {
        public static string BuildCommand(string directory, bool suppressErrors, bool directoriesOnly, bool followLinks)
        {
            string cmd = "command ls -1aFN" + (followLinks ? "L" : "") + " --color=never \"" + SessionAnalyzer.Escape(directory) + "\"";
            if (suppressErrors)
                cmd += " 2>/dev/null";
            if (directoriesOnly)
                cmd += " | grep '/$'";
            return cmd;
        }

        //Name is null for a line that is not an entry
        public static FileEntry ParseLine(string line)
        {
            line = line?.TrimEnd('\r');
            if (string.IsNullOrEmpty(line))
                return default(FileEntry);
            var entry = new FileEntry { Name = line };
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
