using System;
using System.Linq;
using VisualTTY;
using Xunit;

public class SmartTerminalTests
{
    //The completion data FileExplorer and the completion popup read: a remote listing through RemoteListing, the options of CommandCompletions.xml
    [Fact]
    public void CompletionData_RemoteListingAndCommandOptions()
    {
        using (var c = SshTests.ConnectWithPassword())
        {
            string dir = c.RunCommandLines("mktemp -d")[0] + "/a \"b\" $c";
            try
            {
                c.RunCommandLines("cd \"" + SessionAnalyzer.Escape(dir) + "\" 2>/dev/null || mkdir \"" + SessionAnalyzer.Escape(dir) + "\" && cd \"" + SessionAnalyzer.Escape(dir) + "\" && mkdir sub && touch 'plain file' && printf '#!/bin/sh\\n' >run && chmod +x run && ln -s sub link");
                var entries = c.RunCommandLines(RemoteListing.LsParser.BuildCommand(dir, false, false, false), true, "xterm")
                    .Select(RemoteListing.LsParser.ParseLine).Where(e => e.Name != null).ToDictionary(e => e.Name);
                Assert.Equal(new[] { ".", "..", "link", "plain file", "run", "sub" }, entries.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.True(entries["sub"].IsDirectory && !entries["sub"].IsExecutable);
                Assert.True(entries["run"].IsExecutable && !entries["run"].IsDirectory);
                Assert.False(entries["plain file"].IsExecutable || entries["plain file"].IsDirectory);
                Assert.Null(c.RunCommandLines(RemoteListing.LsParser.BuildCommand(dir + "/missing", false, false, false)));
            }
            finally
            {
                c.RunCommandLines("rm -rf \"" + SessionAnalyzer.Escape(SlashPath.GetDirectory(dir)) + "\"");
            }
        }

        var database = CommandCompletionDatabase.Load();
        var ls = database.LookupCommand("ls -");
        Assert.Contains(ls.Options, o => o.Value == "-l");
        Assert.Null(database.LookupCommand("lsblk -"));
    }
}
