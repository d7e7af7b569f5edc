using System;
using System.IO;

/// <summary>
/// Reads litte-endian binary file as simple byte stream with some helper functions
/// </summary>
public class BinaryFileReader : IDisposable {
    FileStream stream;
    public BinaryFileReader(string path) {
        var fileStream = new FileStream(path, FileMode.Open);
        stream = fileStream;
    }

    public byte[] ReadBytes(int count) {
        if (count < 0 || count > stream.Length - stream.Position) throw new System.Exception("Incomplete data in binary file");
        var res = new byte[count];
        if (stream.Read(res, 0, count) != count) throw new System.Exception("Incomplete data in binary file");
        return res;
    }
    public String ReadUtf8(int length) {
        var str = System.Text.Encoding.UTF8.GetString(ReadBytes(length));
        return str;
    }
    public String ReadPrefixedString() {
        var length = ReadInt();
        var str = ReadUtf8(length);
        return str;
    }
    public int ReadInt() {
        return BitConverter.ToInt32(ReadBytes(4), 0);
    }
    public Int64 ReadLong() {
        return BitConverter.ToInt64(ReadBytes(8), 0);
    }

    public void Dispose() {
        stream.Dispose();
    }
}
