using System;
using System.IO;

public enum ConnectionStateEnum
{
    Disconnected,
    Connecting,
    Connected,
    Failed
}

/// <summary>
/// A raw byte connection (TCP socket, serial port) that TerminalSession reads and writes.
/// </summary>
public interface Connection : IDisposable
{
    string Description { get; }
    void Open(HostResolver proxyLookup);
    void Close();
    Stream GetStream();
    string GetEndpoint(bool differentiateDialupConnections);
}

public interface IProviderSource
{
    Connection GetSource();
}

/// <summary>
/// Creates a fresh connection for every (re)connect.
/// </summary>
public class ConnectionFactory : IProviderSource
{
    public delegate Connection ConnectionArgs();

    readonly ConnectionArgs _Creator;

    public ConnectionFactory(ConnectionArgs creator)
    {
        _Creator = creator;
    }

    /// <summary>
    /// Calls the creator on every request, so each reconnect gets a new Connection.
    /// </summary>
    public Connection GetSource() => _Creator();
}

/// <summary>
/// Translates host names (aliases, variables) before connecting. Returns null for unknown names.
/// </summary>
public class HostResolver
{
    /// <summary>
    /// The base resolves nothing; subclasses override this to map names.
    /// </summary>
    public virtual string ResolveHostName(string hostName) => null;
}
