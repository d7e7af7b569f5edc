/*
 * Builds an `ls` command line for a remote directory and turns each line of its output into a
 * FileEntry. BuildCommand picks the short or long format, and ParseLine accepts lines in either
 * format, so the same flags must be used for both. In the long format the size and name are taken
 * from fixed columns; in either format the trailing `-F` type marker sets the directory and
 * executable flags and is removed from the name.
 */
using System.Text.RegularExpressions;

//Lists a remote directory with `ls -aF` (names only, or the long format with sizes) and reads its lines back.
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
        /// <summary>
        /// Group 1 is the size, which is empty for device files that show "major, minor". Group 2
        /// is everything after the numeric timestamp produced by `--time-style=+%s`. For
        /// "-rwxr-xr-x 1 u g 512 123 run*", group 1 is "512" and group 2 is "run*".
        /// </summary>
        static readonly Regex LongLine = new Regex(@"^[-dlcbps][^ ]{9}\S*\s+\d+\s+\S+\s+\S+\s+(?:(\d+)|\d+,\s*\d+)\s+\d+ (.+)$");

        public static string BuildCommand(string directory, bool withSizes, bool directoriesOnly, bool followLinks)
        {
            // `-N` prints names without quoting, and `-F` appends the type marker that ParseLine
            // strips.
            string cmd = "command ls -aFN" + (withSizes ? "l" : "1") + (followLinks ? "L" : "") + " --color=never --time-style=+%s \"" + SessionAnalyzer.Escape(directory) + "\"";
            if (withSizes)
                cmd += " | tail -n +2"; //the "total" line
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
            Match m = LongLine.Match(line);
            if (m.Success)
            {
                // When group 1 is empty, as for a device file, TryParse fails and Size stays 0.
                long.TryParse(m.Groups[1].Value, out entry.Size);
                entry.Name = m.Groups[2].Value;
                // Only symlink lines are split at " -> ". The link's own name is kept, and the
                // target's marker decides the flags.
                int arrow = line[0] == 'l' ? entry.Name.IndexOf(" -> ") : -1;
                if (arrow != -1)
                {
                    //A link shows its target's type: "name -> target/"
                    char targetType = entry.Name[entry.Name.Length - 1];
                    entry.Name = entry.Name.Substring(0, arrow);
                    entry.IsDirectory = targetType == '/';
                    entry.IsExecutable = targetType == '*';
                    return entry;
                }
            }
            char suffix = entry.Name[entry.Name.Length - 1];
            // The Length check keeps a one-character name such as "*" intact instead of emptying
            // it.
            if ("/*@|=>".IndexOf(suffix) != -1 && entry.Name.Length > 1)
            {
                entry.Name = entry.Name.Substring(0, entry.Name.Length - 1);
                entry.IsDirectory = suffix == '/';
                entry.IsExecutable = suffix == '*';
            }
            return entry;
        }
    }
}
