using VisualTTY;

//What a Smart Terminal or a remote file editor needs from the session it runs in (SessionWrapper implements it).
public interface ISessionContext
{
    SshConnection Session { get; }
    VirtualTerminalSettings VTSettings { get; }
    string TitleWithUserName { get; }
    bool IsRoot { get; }
    SessionAnalyzer ProvideAnalyzer();
}
