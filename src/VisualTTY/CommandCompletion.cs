/*
 * Describes completion entries for shell command lines and a database of them, loaded from
 * CommandCompletions.xml in the executing assembly's directory. LookupCommand checks the entries
 * in array order and returns the first one whose IsMatch accepts the line. An entry matches
 * through its own regex when one is set. Otherwise it matches when the line starts with the
 * command name followed by a space.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VisualTTY
{
    public class CommandCompletion
    {
        public struct OptionDescription
        {
            public string Summary { get; set; }
            public string Info { get; set; }
        }

        public class Option
        {
            public string Value { get; set; }
            public string Aliases;
            public string ShortDescription { get; set; }
            public OptionDescription LongDescription { get; set; }

            public override string ToString() {
                return Value;
            }
        }

        Regex _Regex;
        public string CommandLineRegex {
            get {
                return _Regex?.ToString();
            }
            // An invalid pattern is swallowed and clears the regex, so matching falls back to the
            // command-prefix test.
            set {
                try {
                    if (value == null) _Regex = null;
                    else _Regex = new Regex(value);
                } catch {
                    _Regex = null;
                }
            }
        }

        public string Command;
        public string Description;
        public bool SuppressAutoTriggers;
        public Option[] Options;

        public bool IsMatch(string cmdLine) {
            if (cmdLine == null)
                return false;
            // A regex, once set, replaces the prefix test entirely.
            if (_Regex != null)
                return _Regex.IsMatch(cmdLine);
            // For example, with Command "git", "git commit" matches, but "git" alone and "gitk" do
            // not.
            return cmdLine.StartsWith(Command + " ");
        }
    }

    public class CommandCompletionDatabase
    {
        public CommandCompletion[] Completions;

        public static CommandCompletionDatabase Load() {
            return FileSerializer.Deserialize<CommandCompletionDatabase>(Path.Combine(
                Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                "CommandCompletions.xml"), new Type[0]);
        }

        public CommandCompletion LookupCommand(string cmdLine) {
            // The first match wins, so an earlier entry shadows a later one. Returns null when
            // nothing matches.
            return Completions.FirstOrDefault(c => c.IsMatch(cmdLine));
        }
    }
}
