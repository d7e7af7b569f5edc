/*
 * Client end of a named pipe, opened through NativePipe with a timeout in milliseconds.
 */
using System;
using System.IO;

public class PipeClient : PipeHandle {
    public PipeClient(IntPtr handle) : base(handle) {
    }

    public static PipeClient Connect(string pipeName, FileAccess access, int timeout = 1000) {
        return new PipeClient(NativePipe.OpenNamedPipe(pipeName, access, timeout));
    }
}
