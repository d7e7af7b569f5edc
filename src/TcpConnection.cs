/*
 * Opens a TCP client to the host and port from the settings, optionally passing the host name
 * through a HostResolver first, and hands out the client's network stream.
 */
using System;
using System.Net.Sockets;
using System.IO;
using VisualTTY.DeviceTerminal;

class TcpConnection : Connection, IDisposable
{
	TcpClient _Client = new TcpClient();
	DeviceTerminalSettings.ConnectionSettings.Tcp _TcpSettings;
	public TcpConnection (DeviceTerminalSettings.ConnectionSettings.Tcp settings)
	{
		_TcpSettings = settings;
	}

	public string Description => "Connecting to " + _TcpSettings.Host + ":" + _TcpSettings.Port + "...";

    public void Open(HostResolver proxyLookup)
    {
        // If no resolver is given, or it returns null, the host name is used as written.
        _Client.Connect(proxyLookup?.ResolveHostName(_TcpSettings.Host) ?? _TcpSettings.Host, _TcpSettings.Port);
    }
	
	public void Close()
	{
		_Client.Close ();
	}

	public Stream GetStream()
	{
		return _Client.GetStream ();
	}

	public string GetEndpoint(bool differentiateDialupConnections)
	{
		return _TcpSettings.Host + ":" + _TcpSettings.Port;
	}

	public void Dispose()
	{
		_Client.Close ();
	}
}
