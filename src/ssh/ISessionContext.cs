//What a remote file editor needs from the session it runs in (SessionWrapper implements it).
//Placeholder of wt-13's declaration (same file), with only the member RemoteFileSaver calls.
public interface ISessionContext
{
    SshConnection Session { get; }
}
