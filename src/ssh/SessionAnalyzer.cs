using System;
using System.Collections.Generic;
using System.Linq;
using VisualTTY;

//What the Smart Terminals of one session share: the executables on the remote $PATH, the command history and the completion database.
public class SessionAnalyzer : IDisposable
{
    private readonly ISessionContext owner;
    private readonly SshConnection session;
    private readonly object sync = new object();
    private string[] executables;
    private List<string> history;
    private readonly List<string> addedCommands = new List<string>();
    public readonly CommandCompletionDatabase provider;

    public SessionAnalyzer(ISessionContext owner, SshConnection session)
    {
        this.owner = owner;
        this.session = session;
        try
        {
            provider = CommandCompletionDatabase.Load();
        }
        catch
        {
            provider = null;
        }
    }

    public void AddCommand(string command)
    {
        lock (sync)
            addedCommands.Add(command);
    }

    //The remote shell's saved history followed by the commands run since
    public string[] GetHistory()
    {
        lock (sync)
        {
            if (history == null)
                history = session.RunCommandLines("cat \"${HISTFILE:-$HOME/.bash_history}\"", false, null) ?? new List<string>();
            return history.Concat(addedCommands).ToArray();
        }
    }

    //Full paths of the executables in the remote $PATH (the first one of each name), read once
    public IEnumerable<string> GetRemoteExecutables(SmartTerminal terminal)
    {
        lock (sync)
        {
            if (executables == null)
            {
                string script = "IFS=:; for d in $PATH; do for f in \"$d\"/*; do [ -f \"$f\" ] && [ -x \"$f\" ] && echo \"$f\"; done; done; true";
                executables = (session.RunCommandLines(terminal.BuildCommand("sh -c '" + script + "'", false), false, null) ?? new List<string>())
                    .GroupBy(SlashPath.GetFileName).Select(g => g.First()).ToArray();
            }
            return executables;
        }
    }

    //Escapes a string for use inside "..." in a shell command
    public static string Escape(string text)
    {
        return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
    }

    public void Dispose()
    {
    }
}
