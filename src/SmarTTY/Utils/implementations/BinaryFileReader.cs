/*
 * Reads values in the same layout the writer produces: 4-byte and 8-byte integers via
 * BitConverter, and strings as a 4-byte byte count followed by UTF-8 bytes.
 */
using System;
using System.IO;

/// <summary>
/// Reads litte-endian binary file as simple byte stream with some helper functions
/// </summary>
public class BinaryFileReader : IDisposable {
    FileStream stream;
    public BinaryFileReader(string path) {
        stream = new FileStream(path, FileMode.Open);
    }

    public byte[] ReadBytes(int count) {
        // The request is checked against the bytes left before allocating, so a corrupt negative
        // or oversized length fails without a large buffer; a short read also throws.
        if (count < 0 || count > stream.Length - stream.Position) throw new System.Exception("Incomplete data in binary file");
        var res = new byte[count];
        if (stream.Read(res, 0, count) != count) throw new System.Exception("Incomplete data in binary file");
        return res;
    }
    public String ReadUtf8(int length) {
        return System.Text.Encoding.UTF8.GetString(ReadBytes(length));
    }
    public String ReadPrefixedString() {
        var length = ReadInt();
        return ReadUtf8(length);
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
