/*
 * Keeps a named pipe listening by handing each accepted connection to the handler on the thread
 * that accepted it, while a new thread waits on a freshly created server instance. Dispose sets
 * the disposed flag and then connects a throwaway client, so the blocked wait returns and the loop
 * ends. It then closes the instance that was still waiting.
 */
using System;
using System.IO;
using System.Threading;

public class PipeServerLoop : IDisposable {
    public delegate void ConnectionHandler(PipeHandle connection);
    private ConnectionHandler handler;
    protected PipeServer currentServer;
    protected string pipeName;
    bool disposed;
    public bool autoDispose = true;
    readonly bool messageMode;

    public PipeServerLoop(string pipeName, ConnectionHandler handler, bool messageMode) {
        this.pipeName = pipeName;
        this.handler = handler;
        this.messageMode = messageMode;
        currentServer = PipeServer.Create(this.pipeName, NativePipe.PipeDirection.Duplex, messageMode);
        System.Threading.Thread serverThread = new Thread(RunServer);
        serverThread.Start();
    }

    protected void RunServer() {
        try {
            System.Threading.Thread.CurrentThread.Name = "Server thread";
            currentServer.WaitForConnection();
            if (disposed) return;
            // Swap in the next listening instance before the handler runs, so new clients can
            // connect while this one is served.
            var connectedPipe = Interlocked.Exchange(ref currentServer, PipeServer.Create(pipeName, NativePipe.PipeDirection.Duplex, messageMode));
            try {
                new Thread(RunServer).Start();
                handler?.Invoke(connectedPipe);
            } finally {
                // With autoDispose cleared, the handler owns connectedPipe and must dispose it.
                if(autoDispose) connectedPipe?.Dispose();
            }
        } catch { 
        }
    }

    public void Dispose() {
        disposed = true;
        try {
            // Unblock RunServer()
            using (PipeClient.Connect(pipeName, FileAccess.ReadWrite, 1000)) {
            }
        } catch { }
        // Release resources
        currentServer?.Close();
    }
}
