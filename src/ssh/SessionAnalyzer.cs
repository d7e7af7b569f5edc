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

    //Escapes a string for use inside "..." in a shell command
    public static string Escape(string text)
    {
        return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
    }

    public void Dispose()
    {
    }
}
