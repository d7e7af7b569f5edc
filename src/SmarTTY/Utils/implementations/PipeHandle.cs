/*
 * Owns a native pipe handle, forwards reads and writes to NativePipe and returns the counts as
 * int.
 */
using System;

public class PipeHandle : IDisposable {
    protected IntPtr handle;

    public PipeHandle(IntPtr handle) {
        this.handle = handle;
    }

    public int Write(byte[] data, int count) {
        return (int)NativePipe.WriteBytes(handle, data, count);
    }
    public int Read(byte[] buffer, int count) {
        return (int)NativePipe.ReadBytes(handle, buffer, count);
    }
    public void Close() {
        if (handle == IntPtr.Zero) return;
        NativePipe.CloseHandle2(handle);
        // Zeroing the handle makes any later Close or Dispose do nothing.
        handle = IntPtr.Zero;
    }

    public void Dispose() {
        Close();
    }
}
