/*
 * Server end of a named pipe. Create makes a listening instance in byte or message mode, and
 * WaitForConnection blocks until a client connects.
 */
using System;

public class PipeServer : PipeHandle {
    public PipeServer(IntPtr handle) : base(handle) {
    }

    public static PipeServer Create(string pipeName, NativePipe.PipeDirection direction, bool messageMode = true) {
        return new PipeServer(NativePipe.CreateNamedPipeServer(pipeName, direction, messageMode));
    }

    public void WaitForConnection() {
        NativePipe.ConnectPipe(handle);
    }
}
