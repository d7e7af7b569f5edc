/*
 * Wraps kernel32 named-pipe calls through P/Invoke and turns failed calls into Win32Exception
 * carrying the last Win32 error code. Pipe names are prefixed with the local pipe namespace before
 * use. Servers get blocking handles in byte or message mode. Clients are opened with CreateFile,
 * retrying while the pipe reports busy. ReadBytes and WriteBytes move data on a handle from either
 * side.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

//  C# implementation of unmanaged Windows named pipes
public class NativePipe {
    /// <summary>
    /// Thrown by OpenNamedPipe when opening fails with a non-busy error, the wait fails, or the
    /// timeout runs out.
    /// </summary>
    public class PipeUnavailableException : System.Exception {
        public PipeUnavailableException() : base("Pipe server not available") { }
    }

    static bool IsInvalidHandle(System.IntPtr pointer) {
        // CreateFile and CreateNamedPipe signal failure with INVALID_HANDLE_VALUE, which is -1.
        return pointer.ToInt32() == -1;
    }

    /// <summary>
    /// These values are passed unchanged as CreateNamedPipe's open mode, so they must stay equal to
    /// the Win32 pipe access flags.
    /// </summary>
    public enum PipeDirection {
        Inbound = 0x00000001,
        Outbound = 0x00000002,
        Duplex = 0x00000003,
    }

    const UInt32 GENERIC_READ = 0x80000000;
    const UInt32 GENERIC_WRITE = 0x40000000;

    const UInt32 PIPE_TYPE_BYTE = 0x00000000;
    const UInt32 PIPE_READMODE_BYTE = 0x00000000;
    const UInt32 PIPE_TYPE_MESSAGE = 0x00000004;
    const UInt32 PIPE_READMODE_MESSAGE = 0x00000002;
    const UInt32 PIPE_UNLIMITED_INSTANCES = 255;
    const UInt32 INFINITE = 0xFFFFFFFF;
    const UInt32 OPEN_EXISTING = 3;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr CreateFile(String lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WaitNamedPipe(String lpNamedPipeName, Int32 nTimeOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr CreateNamedPipe(String pipeName, UInt32 openMode, UInt32 pipeMode, UInt32 maxInstances, UInt32 outBufferSize, UInt32 inBufferSize, UInt32 defaultTimeout, IntPtr securityAttributes);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ConnectNamedPipe(IntPtr hNamedPipe, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadFile(IntPtr hFile, Byte[] lpBuffer, UInt32 nNumberOfBytesToRead, ref UInt32 lpNumberOfBytesRead, IntPtr lpOverlapped);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteFile(IntPtr hFile, Byte[] lpBuffer, UInt32 nNumberOfBytesToWrite, ref UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeleteFile(string name);

    // The server endpoint creation
    public static IntPtr CreateNamedPipeServer(String pipeName, PipeDirection dir, bool messageMode) {
        // The \\.\pipe\ prefix addresses a pipe on the local machine.
        var name = "\\\\.\\pipe\\" + pipeName;
        // Pipe type and read mode are set as a pair, message with message and byte with byte. The
        // input buffer is 1024 bytes and the output buffer 0. No overlapped flag is passed, so
        // calls on this handle block.
        var handle = CreateNamedPipe(name,
            (uint)dir,
            messageMode ? (PIPE_TYPE_MESSAGE | PIPE_READMODE_MESSAGE) : (PIPE_TYPE_BYTE | PIPE_READMODE_BYTE),
            PIPE_UNLIMITED_INSTANCES,
            0,
            1024,
            INFINITE,
            IntPtr.Zero
        );

        if (IsInvalidHandle(handle)) {
            // The last error is readable here only because the import sets SetLastError, and it
            // must be read before any other native call.
            var errorCode = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            throw new Win32Exception(errorCode, string.Format("CreateNamedPipe failed, win32 error code {0}, pipename '{1}' ", errorCode, pipeName));
        }

        return handle;
    }
    public static IntPtr OpenNamedPipe(String pipeName, System.IO.FileAccess access, Int32 timeout) {
        var name = "\\\\.\\pipe\\" + pipeName;
        uint nativeAccess = 0;
        // FileAccess.ReadWrite has both bits set, so it requests read and write access.
        if ((access & FileAccess.Read) > 0) nativeAccess |= GENERIC_READ;
        if ((access & FileAccess.Write) > 0) nativeAccess |= GENERIC_WRITE;

        // Only ERROR_PIPE_BUSY retries, after WaitNamedPipe waits up to the remaining time for an
        // instance to free. For example, a timeout of 1000 with 300 ms gone waits at most 700 ms.
        var startTime = DateTime.Now;
        int timeElapsed;
        do {
            var handle = CreateFile(name, nativeAccess, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!IsInvalidHandle(handle)) return handle;
            if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() != ERROR_PIPE_BUSY) break;  // Handle when pipe is not busy
            timeElapsed = (int)(DateTime.Now - startTime).TotalMilliseconds;
        } while (timeElapsed < timeout && WaitNamedPipe(name, timeout - timeElapsed));
        throw new PipeUnavailableException();
    }


    public static void CloseHandle2(IntPtr handle) {
        CloseHandle(handle);
    }


    /// <summary>
    /// ERROR_PIPE_CONNECTED means a client connected before ConnectNamedPipe was called, so the
    /// pipe is ready.
    /// </summary>
    const uint ERROR_PIPE_CONNECTED = 0x00000217;
    const uint ERROR_IO_PENDING = 997;

    public static void ConnectPipe(IntPtr handle) {
        // Listens 
        if (!ConnectNamedPipe(handle, IntPtr.Zero)) {
            var errorCode = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            // Both codes are treated as success; any other error throws.
            if ((uint)errorCode == ERROR_PIPE_CONNECTED || (uint)errorCode == ERROR_IO_PENDING) {
                // Normal condition
                return;
            }
            throw new Win32Exception(errorCode, string.Format("ConnectNamedPipe failed, win32 error code {0}", errorCode));
        }
    }

    /// <summary>
    /// Returns the count WriteFile reports written; count must not exceed the length of data.
    /// </summary>
    public static UInt32 WriteBytes(IntPtr handle, Byte[] data, Int32 count) {
        UInt32 bytesWritten = 0;
        if (!WriteFile(handle, data, (UInt32)count, ref bytesWritten, IntPtr.Zero)) {
            var errorCode = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            throw new Win32Exception(errorCode, string.Format("WriteFile failed, win32 error code {0}", errorCode));
        }
        return bytesWritten;
    }
    /// <summary>
    /// In message mode, a message longer than count makes ReadFile fail with ERROR_MORE_DATA, which
    /// is thrown here like any other error.
    /// </summary>
    public static UInt32 ReadBytes(IntPtr handle, Byte[] buffer, Int32 count) {
        UInt32 bytesRead = 0;
        if (!ReadFile(handle, buffer, (UInt32)count, ref bytesRead, IntPtr.Zero)) {
            var errorCode = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            throw new Win32Exception(errorCode, string.Format("ReadFile failed, win32 error code {0}", errorCode));
        }
        return bytesRead;
    }

    public const int DefaultPipeTimeout = 109;
    const uint ERROR_PIPE_BUSY = 231;
}
