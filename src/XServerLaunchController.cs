/*
 * Waits on two background threads for the first X connection from either of two sources: the
 * asynchronous connect passed in, or a launched X server polled on localhost:6000. Complete,
 * guarded by _Lock, takes the first connection into SuccessfulSocket and closes any later one
 * other than the initial client. Start begins the work, and StartXServer can be called again with
 * another type. Subclasses supply the initial choice, the custom path and the mode arguments, and
 * save the choice that worked. StatusText raises PropertyChanged from background threads too.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Gets a connection to the local X server (localhost:6000) for X11 forwarding: waits for the first attempt
/// to complete, or starts VcXsrv, Xming or a custom X server and retries until it accepts connections.
/// </summary>
public abstract class XServerLaunchController : INotifyPropertyChanged
{
    readonly TcpClient _InitialClient;
    readonly IAsyncResult _PendingConnection;
    readonly object _Lock = new object();
    /// <summary>
    /// Set once by the winning connection and only read or written under _Lock.
    /// </summary>
    bool _Completed;

    protected XServerLaunchController(TcpClient initialClient, IAsyncResult pendingConnection)
    {
        _InitialClient = initialClient;
        _PendingConnection = pendingConnection;
    }

    protected abstract XServerType InitialXServer { get; }
    protected abstract string InitialCustomXServer { get; }
    protected abstract string XServerMode { get; }
    protected abstract void DoSaveSettings(XServerType xServer, string customXServerPath);

    public event Action SignalCompletion;
    public event PropertyChangedEventHandler PropertyChanged;

    public TcpClient SuccessfulSocket { get; private set; }

    string _StatusText;
    public string StatusText
    {
        get => _StatusText;
        private set
        {
            _StatusText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
        }
    }

    public void Start()
    {
        if (_PendingConnection != null)
            new Thread(() =>
            {
                try
                {
                    // A failed connect makes EndConnect throw; the exception is swallowed, so a
                    // launched server can still win.
                    _PendingConnection.AsyncWaitHandle.WaitOne();
                    _InitialClient.EndConnect(_PendingConnection);
                    // Passes no type, so this path saves no settings.
                    Complete(_InitialClient, null, null);
                }
                catch
                {
                }
            }) { IsBackground = true }.Start();

        if (InitialXServer != XServerType.None)
            StartXServer(InitialXServer);
    }

    public void StartXServer(XServerType type)
    {
        string exe = null;
        switch (type)
        {
            case XServerType.Vcxsrv:
                exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VcXsrv", "vcxsrv.exe");
                break;
            case XServerType.XMing:
                exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Xming", "Xming.exe");
                break;
            case XServerType.Custom:
                exe = InitialCustomXServer;
                // Asks the user for the executable when the saved custom path is empty or missing.
                // Cancelling gives null and ends in the status message below.
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                    using (var dlg = new System.Windows.Forms.OpenFileDialog { Title = "Locate your X server", Filter = "Executables|*.exe|All files|*" })
                        exe = dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.FileName : null;
                break;
        }

        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
        {
            StatusText = "Cannot find the " + type + " X server" + (exe == null ? "" : " at " + exe);
            return;
        }

        try
        {
            // Display :0 is the display whose server listens on TCP port 6000, the port polled
            // below.
            Process.Start(exe, ":0 " + XServerMode);
        }
        catch (Exception ex)
        {
            StatusText = "Cannot start " + exe + ": " + ex.Message;
            return;
        }

        StatusText = "Waiting for " + Path.GetFileName(exe) + " to accept connections...";
        new Thread(() =>
        {
            // Polls every 200 ms for up to 10 seconds and stops early once another connection has
            // completed.
            for (var start = DateTime.Now; (DateTime.Now - start).TotalSeconds < 10; Thread.Sleep(200))
            {
                lock (_Lock)
                    if (_Completed)
                        return;
                try
                {
                    // The TcpClient constructor throws SocketException while nothing is listening;
                    // that exception only triggers another try.
                    Complete(new TcpClient("localhost", 6000), type, exe);
                    return;
                }
                catch (SocketException)
                {
                }
            }
            StatusText = Path.GetFileName(exe) + " did not accept connections on localhost:6000";
        }) { IsBackground = true }.Start();
    }

    void Complete(TcpClient client, XServerType? launchedType, string launchedPath)
    {
        lock (_Lock)
        {
            if (_Completed)
            {
                // A connection that arrives late is closed, except the initial client.
                if (client != _InitialClient)
                    client.Close();
                return;
            }
            _Completed = true;
            SuccessfulSocket = client;
        }
        StatusText = "Connected to the X server";
        // Only a launched server saves its type, and a non-custom type keeps the existing custom
        // path.
        if (launchedType.HasValue)
            DoSaveSettings(launchedType.Value, launchedType == XServerType.Custom ? launchedPath : InitialCustomXServer);
        // Raised outside the lock on whichever thread won.
        SignalCompletion?.Invoke();
    }
}
