using System;
using System.IO;
using System.Text;

/// <summary>
/// Writes to litte-endian binary file as simple byte stream with some helper functions.
/// </summary>
public class BinaryFileWriter : IDisposable {
    readonly FileStream stream;
    public BinaryFileWriter(string path) {
        // FileMode.Create truncates an existing file.
        stream = new FileStream(path, FileMode.Create);
    }
    public void Dispose() {
        stream.Dispose();
    }

    /// <summary>
    /// No length prefix is written, so the reader must know the byte count from elsewhere.
    /// </summary>
    public void WriteRaw(string s) {
        var data = Encoding.UTF8.GetBytes(s);
        stream.Write(data, 0, data.Length);
    }
    public void WriteInt(Int32 val) {
        stream.Write(BitConverter.GetBytes(val), 0, 4);
    }
    public void WriteLong(Int64 val) {
        stream.Write(BitConverter.GetBytes(val), 0, 8);
    }

    // String, length first
    public void WritePrefixedString(string s) {
        // Null is written as an empty string and reads back as "", not null.
        var data = Encoding.UTF8.GetBytes(s ?? "");
        WriteInt(data.Length);
        stream.Write(data, 0, data.Length);
    }
}
