/*
 * Decodes the untagged layout produced by ObjectSerializer, walking a byte array with an offset
 * passed by reference so that each read advances it for the next. Deserialize<T> builds the root
 * with a parameterless constructor and fills public instance fields in GetFields order. ReadValue
 * dispatches on the declared type, recursing into arrays and nested objects. The flags must match
 * those used when writing, since NullMarkers adds a presence byte before every class-typed value.
 * Short data raises CorruptBlockException.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

public static class BinarySerializer {
    public class CorruptBlockException : Exception {
        public CorruptBlockException() : base("Raw block corrupt") { }
    }

    static public T Deserialize<T>(byte[] buffer, Int32 offset = 0, ObjectSerializer.SerializeOptions flags = ObjectSerializer.SerializeOptions.None) {
        return (T)Read(buffer, typeof(T), ref offset, flags);
    }
    public static string ReadString(byte[] buffer, ref Int32 offset) {
        if (offset + 4 > buffer.Length) throw new CorruptBlockException();
        Int32 bufferLength = BitConverter.ToInt32(buffer, offset);
        offset += 4;

        // With a 10-byte buffer and offset 4 after the prefix, a declared length of 7 exceeds the
        // 6 remaining bytes and is rejected, as is any negative length.
        if (bufferLength < 0 || bufferLength > buffer.Length - offset) throw new CorruptBlockException();
        var s = Encoding.UTF8.GetString(buffer, offset, bufferLength);
        offset += bufferLength;
        return s;
    }
    public static Int32 ReadInt(Byte[] buffer, ref Int32 offset) {
        if (offset + 4 > buffer.Length) throw new CorruptBlockException();
        Int32 value = BitConverter.ToInt32(buffer, offset);
        offset += 4;
        return value;
    }
    public static Int64 ReadLong(Byte[] buffer, ref Int32 offset) {
        if (offset + 8 > buffer.Length) throw new CorruptBlockException();
        Int64 value = BitConverter.ToInt64(buffer, offset);
        offset += 8;
        return value;

    }
    static Object Read(Byte[] buffer, Type t, ref Int32 offset, ObjectSerializer.SerializeOptions flags) {
        if(t.IsArray) {
            return ReadValue(buffer, t, ref offset, t.Assembly, flags);
        }
        // Construct structure
        Object obj = Activator.CreateInstance(t);
        var fields = t.GetFields();
        foreach (var f in fields) {
            if (!f.IsStatic) f.SetValue(obj, ReadValue(buffer, f.FieldType, ref offset, t.Assembly, flags)); // Non-static values only
        }
        return obj;
    }
    static Object ReadValue(Byte[] buffer, Type t, ref Int32 offset, Assembly asm, ObjectSerializer.SerializeOptions flags) {
        // A Nullable<T> carries its own presence byte whatever the flags; a nonzero byte is
        // followed by a plain T.
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) {
            if(offset >= buffer.Length) throw new CorruptBlockException();
            var isNull = buffer[offset++] == 0;
            if (isNull) return null;
            return ReadValue(buffer, Nullable.GetUnderlyingType(t), ref offset, asm, flags);
        }
        if(t.IsClass && (flags & ObjectSerializer.SerializeOptions.NullMarkers) != 0) {
            if (offset >= buffer.Length) throw new CorruptBlockException();
            var isNull = buffer[offset++] == 0;
            if (isNull) return null;
        }
        if(t == typeof(String)) {
            return ReadString(buffer, ref offset);
        };
        if (t == typeof(Int32)) {
            return ReadInt(buffer, ref offset);
        };
        if (t == typeof(UInt32)) {
            // The same four bytes are read as an Int32 and converted, so under the default
            // unchecked conversion a stored 4294967295 passes through -1.
            return (UInt32)ReadInt(buffer, ref offset);
        };
        if (t == typeof(UInt64)) {
            return (UInt64)ReadLong(buffer, ref offset);
        };
        if (t == typeof(Int64)) {
            return ReadLong(buffer, ref offset);
        };

        if (t == typeof(Boolean)) {
            if (offset >= buffer.Length) throw new CorruptBlockException();
            return buffer[offset++] != 0;
        };
        if (t == typeof(Byte)) {
            if (offset >= buffer.Length) throw new CorruptBlockException();
            return buffer[offset++];
        }

        if (t.IsEnum) {
            return ReadInt(buffer, ref offset);
        }
        if (t.IsArray) {
            Int32 length = ReadInt(buffer, ref offset);
            // A count larger than the remaining bytes is rejected before the array is allocated,
            // so a corrupt length cannot request more elements than the buffer has bytes.
            if (length < 0 || length > buffer.Length - offset) throw new CorruptBlockException();
            var array = (Array)t.GetConstructor(new[] { typeof(Int32) }).Invoke(new Object[] { length });
            if (t == typeof(byte[])) {
                Array.Copy(buffer, offset, array, 0, length);
                offset += length;
            } else {
                for (int i = 0; i < length; i++) {
                    var value = ReadValue(buffer, t.GetElementType(), ref offset, asm, flags);
                    array.SetValue(value, i);
                }
            }
            return array;
        }
        // Nested objects are accepted when their type is in the assembly of the type being read,
        // or marked [Serializable], and are built through Read.
        if (t.Assembly == asm || t.GetCustomAttributes(typeof(SerializableAttribute), false).FirstOrDefault() != null) {
            return Read(buffer, t, ref offset, flags);
        }

        throw new Exception("Unsupported type: "+t);
    }
}
