/*
 * Runs a connection on background threads and reports to its owner through a
 * SynchronizationContext. Start launches a control thread that retries Open until it succeeds or
 * the timeout passes. That thread then starts a write thread and reads the stream until it ends or
 * fails, closing the transport afterwards. Write queues byte arrays that the write thread sends
 * one at a time. Every event except the first Connecting from Start is posted to the context, and
 * Dispose stops both threads and silences later events.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using VisualTTY.DeviceTerminal;

class TerminalSession : IDisposable
{
    readonly Connection _Transport;
    readonly SynchronizationContext _Dispatcher;
    /// <summary>
    /// Retry window for opening, in milliseconds; with the default of 0 the first failed attempt
    /// already ends the connection as Failed.
    /// </summary>
    readonly int _ConnectionTimeout;
    readonly HostResolver _ProxyLookup;

    bool _CancelConnection, _Disposed, _Started;
    bool _IsWaitingForData;
    Thread _ControlThread, _WriteThread;
    ConnectionStateEnum _State;

    public delegate void ConnectionStateChangedHandler(object sender, ConnectionStateEnum state, string text);
    public delegate void DataReceivedHandler(object sender, byte[] data, int length);

    public bool IsWaitingForData => _IsWaitingForData;

    public SerialStreamAdapter SerialPortStream => (_Transport as SerialConnection)?.Adapter;

    public TerminalSession(Connection transport, 
        SynchronizationContext dispatcher,
        int connectionTimeout = 0,
        HostResolver proxyLookup = null)
    {
        _Transport = transport;
        _Dispatcher = dispatcher;
        _ConnectionTimeout = connectionTimeout;
        _ProxyLookup = proxyLookup;
    }

    /// <summary>
    /// Post runs the action later on the context's thread; an exception thrown by Post itself is
    /// ignored.
    /// </summary>
    private void DispatcherInvoke(ThreadStart action)
    {
        try
        {
            _Dispatcher.Post(state => action(), null);
        }
        catch
        {
        }
    }

    private void AttemptConnect()
    {
        try
        {
            _State = ConnectionStateEnum.Connecting;
            // The notification reads _State when the posted callback runs, not when it is posted.
            DispatcherInvoke(() => DoNotifyStateChanged());
            var started = DateTime.Now;
            while (true)
            {
                try
                {
                    _Transport.Open(_ProxyLookup);
                    break;
                }
                catch
                {
                    // Rethrowing passes the error to the outer catch, which records Failed with
                    // its message; after Dispose the notification callbacks drop it.
                    if ((DateTime.Now - started).TotalMilliseconds >= _ConnectionTimeout || _CancelConnection)
                        throw; //Die silently on an intended cancellation.
                    //Otherwise continue trying to connect until the timeout elapses.
                    Thread.Sleep(100);
                }
            }

            _State = ConnectionStateEnum.Connected;
            DispatcherInvoke(() => DoNotifyStateChanged());
        }
        catch (Exception ex)
        {
            _State = ConnectionStateEnum.Failed;
            DispatcherInvoke(() => DoNotifyStateChanged(ex.Message));
            return;
        }

        _WriteThread = new Thread(new ThreadStart(WriteThreadProc)) { IsBackground = true };
        _WriteThread.Start();

        try
        {
            var stream = _Transport.GetStream();
            var buffer = new byte[1024];
            while (!_Disposed)
            {
                var rd = stream.Read(buffer, 0, buffer.Length);
                if (rd <= 0)
                    break;
                // The next Read reuses the buffer before the posted callback runs, so each chunk
                // gets its own array.
                var copy = new byte[rd];
                for (int i = 0; i < rd; i++)
                    copy[i] = buffer[i];
                DispatcherInvoke(() => DoNotifyDataReceived(copy, rd));
            }
        }
        catch { }

        try
        {
            _Transport.Close();
        }
        catch { }
        _State = ConnectionStateEnum.Disconnected;
        DispatcherInvoke(DoNotifyDisconneted);
    }

    private void WriteThreadProc()
    {
        while(!_Disposed)
        {
            // While this is true the write thread is blocked on the semaphore; QueueChanged fires
            // both here and after an item is taken.
            _IsWaitingForData = true;
            DispatcherInvoke(DoNotifyWaitingForData);
            // Each Release from Write matches one queued item; the extra Release from Dispose only
            // wakes the thread so it can see _Disposed.
            _WriteSemaphore.WaitOne();
            if(_Disposed)
                break;

            _IsWaitingForData = false;
            DispatcherInvoke(DoNotifyDataSent);

            try
            {
                PendingWrite command;
                lock (_WriteCommands)
                    command = _WriteCommands.Dequeue();
                _Transport.GetStream().Write(command.Data, 0, command.Length);
            }
            catch { }
        }
    }

    class PendingWrite
    {
        public byte[] Data;
        public int Length;
    }

    Queue<PendingWrite> _WriteCommands = new Queue<PendingWrite>();
    /// <summary>
    /// Counts queued writes; it starts at 0, so the write thread blocks until Write or Dispose
    /// releases it.
    /// </summary>
    Semaphore _WriteSemaphore = new Semaphore(0, int.MaxValue);

    /// <summary>
    /// Asynchronously initiates a connection.
    /// </summary>
    public void Start()
    {
        if (_Started)
            return;
        // This first Connecting event is raised synchronously on the caller's thread;
        // AttemptConnect later posts another one carrying the transport's description.
        StateChanged?.Invoke(this, ConnectionStateEnum.Connecting, null);
        _Started = true;

        _ControlThread = new Thread(new ThreadStart(AttemptConnect)) { IsBackground = true };
        _ControlThread.Start();
    }

    public void Dispose()
    {
        // Set before the write thread is woken so it exits instead of dequeuing; closing the
        // transport then ends a blocked Read on the control thread.
        _Disposed = true;
        _WriteSemaphore.Release();
        try
        {
            _Transport.Close();
            _Transport.Dispose();
        }
        catch
        {
        }

        _CancelConnection = true;
    }

    public void Write(byte[] data, int length)
    {
        // The array itself is queued, not copied, and it is written later on the write thread.
        lock(_WriteCommands)
            _WriteCommands.Enqueue(new PendingWrite() { Data = data, Length = length });
        _WriteSemaphore.Release();
    }

    #region "Callbacks"
    public event ConnectionStateChangedHandler StateChanged;

    private void DoNotifyStateChanged(string errorText = null)
    {
        // Only Failed carries the error text and only Connecting carries the transport
        // description; other states pass null.
        if (StateChanged != null && !_CancelConnection)
            StateChanged(this, _State, (_State == ConnectionStateEnum.Failed) ? errorText : ((_State == ConnectionStateEnum.Connecting) ? _Transport.Description : null));
    }
    private void DoNotifyDisconneted()
    {
        if (StateChanged != null && !_CancelConnection)
            StateChanged(this, _State, null);
    }

    public event DataReceivedHandler DataReceived;

    private void DoNotifyDataReceived(byte[] data, int length)
    {
        if (DataReceived != null && !_CancelConnection)
            DataReceived(this, data, length);
    }

    public event EventHandler QueueChanged;

    private void DoNotifyDataSent()
    {
        if (QueueChanged != null && !_CancelConnection)
            QueueChanged(this, EventArgs.Empty);
    }

    private void DoNotifyWaitingForData()
    {
        if (QueueChanged != null && !_CancelConnection)
            QueueChanged(this, EventArgs.Empty);
    }

    #endregion
    public bool MatchesEndpoint(string connectionName)
    {
        // An empty name matches any session; otherwise only a serial connection whose port name
        // equals it matches.
        if (string.IsNullOrEmpty(connectionName))
            return true;

        var serial = _Transport as SerialConnection;
        return serial != null && serial.PortName == connectionName;
    }

    public string ResolveEndpoint(bool differentiateDialupConnections, HostResolver proxyLookup)
    {
        var name = _Transport.GetEndpoint(differentiateDialupConnections);
        return proxyLookup?.ResolveHostName(name) ?? name;
    }
}
