using System;
using System.IO;
using System.IO.Ports;
using VisualTTY.DeviceTerminal;

class SerialConnection : Connection
{
    readonly DeviceTerminalSettings.ConnectionSettings.Serial _Settings;

    public SerialConnection(DeviceTerminalSettings.ConnectionSettings.Serial settings)
    {
        _Settings = settings;
    }

    public string PortName => _Settings.ComPortName;

    public SerialStreamAdapter Adapter { get; private set; }

    public string Description => "Opening " + _Settings.ComPortName + "...";

    public void Open(HostResolver proxyLookup)
    {
        // Missing advanced settings fall back to a default-constructed settings object, so the
        // baud rate, parity and other line settings come from its defaults.
        var s = _Settings.AdvancedSettings ?? new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings();
        var port = new SerialPort(_Settings.ComPortName, s.BaudRate, s.Parity, s.DataBits, s.StopBits)
        {
            Handshake = s.FlowControl,
            ReadTimeout = SerialPort.InfiniteTimeout
        };
        port.Open();
        Adapter = new SerialStreamAdapter(port);
    }

    public void Close()
    {
        // Does nothing when Open was never called; Adapter stays set after the port is closed.
        Adapter?.Port.Close();
    }

    public Stream GetStream() => Adapter;

    public string GetEndpoint(bool differentiateDialupConnections)
    {
        // With the flag set, the text of the whole settings object is returned instead of just the
        // port name.
        return differentiateDialupConnections ? _Settings.ToString() : _Settings.ComPortName;
    }

    public void Dispose()
    {
        Close();
    }
}

/// <summary>
/// An open serial port as a blocking stream; the port itself stays reachable for live changes.
/// </summary>
public class SerialStreamAdapter : Stream
{
    public SerialPort Port { get; }

    public SerialStreamAdapter(SerialPort port)
    {
        Port = port;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    /// <summary>
    /// Length, Position, Seek and SetLength throw because a serial link has no length or position.
    /// </summary>
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => Port.BaseStream.Flush();
    /// <summary>
    /// Reads and writes go straight to the port's base stream; when the port comes from
    /// SerialConnection.Open, a read blocks until data arrives.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => Port.BaseStream.Read(buffer, offset, count);
    public override void Write(byte[] buffer, int offset, int count) => Port.BaseStream.Write(buffer, offset, count);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
