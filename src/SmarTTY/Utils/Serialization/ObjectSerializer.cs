/*
 * Turns an object graph into a flat byte array by reflection, writing values with no type tags, so
 * a reader must know the exact types to decode it. Serialize passes the root value's assembly to
 * Write, which recurses through arrays and public instance fields in GetFields order. Strings and
 * byte arrays carry a 4-byte length, integers use their BitConverter size, enums four bytes, and
 * booleans one byte. Nullable values, and with NullMarkers every class-typed value, are preceded
 * by a 0/1 presence byte.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

public class ObjectSerializer {
    private static void WriteUTF8(System.IO.Stream stream, String value) {
        Byte[] str = Encoding.UTF8.GetBytes(value);
        // The prefix is the UTF-8 byte count, not the character count: "é" writes a length of 2.
        IoExtensions.WriteAll(stream, BitConverter.GetBytes(str.Length));
        IoExtensions.WriteAll(stream, str);
    }
    private static void Write(System.IO.Stream stream, Object obj, Assembly asm, Type type, SerializeOptions flags) {
        // Checked first because a boxed non-null Nullable<T> has runtime type T, so the inner
        // value is written under T's own rules.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) {
            if(obj == null) {
                IoExtensions.WriteAll(stream, new byte[1]); // Zero
            } else {
                IoExtensions.WriteAll(stream, new[] { (byte) 1 });
                Write(stream, obj, asm, obj.GetType(), flags);
            }
            return;
        }
        if(type.IsClass && (flags & SerializeOptions.NullMarkers) != 0) {
            if (obj == null) {
                IoExtensions.WriteAll(stream, new byte[1]); // Zero
                return;
            } else {
                IoExtensions.WriteAll(stream, new[] { (byte)1 });
            }
        }

        // Without markers, a null string is written as "" and a null byte array as empty, so they
        // read back as empty values; any other null throws.
        if (obj == null) {
            if (type == typeof(String)) obj = "";
            else if (type == typeof(Byte[])) obj = new Byte[0];
            else throw new System.Exception("Could not obtain default value for the null field of type "+type);
        }
        if (obj is String) {
            WriteUTF8(stream, (String)obj);
            return;
        }
        if (obj is Int32) {
            var value = (Int32)obj;
            IoExtensions.WriteAll(stream, BitConverter.GetBytes(value));
            return;
        }
        if (obj is UInt32) {
            var value = (UInt32)obj;
            IoExtensions.WriteAll(stream, BitConverter.GetBytes(value));
            return;
        }
        if (obj is UInt64) {
            var value = (UInt64)obj;
            IoExtensions.WriteAll(stream, BitConverter.GetBytes(value));
            return;
        }
        if (obj is Int64) {
            var value = (Int64)obj;
            IoExtensions.WriteAll(stream, BitConverter.GetBytes(value));
            return;
        }
        if (obj is Boolean) {
            var value = (Boolean)obj;
            IoExtensions.WriteAll(stream, new[] { value ? (Byte)1 : (Byte)0 });
            return;
        }
        if(type.IsEnum) {
            // Enums are stored as Int32; Convert.ToInt32 throws OverflowException for values
            // outside that range.
            IoExtensions.WriteAll(stream, BitConverter.GetBytes(Convert.ToInt32(obj)));
            return;
        }
        if (obj is Byte[]) {
            var value = (Byte[])obj;
            Int32 length = value.Length;
            IoExtensions.WriteAll(stream, BitConverter.GetBytes(length));
            IoExtensions.WriteAll(stream, value);
            return;
        }
        if (obj is Array) {
            var value = (Array)obj;
            Int32 length = value.Length;
            var itemType = type.GetElementType();
            IoExtensions.WriteAll(stream, BitConverter.GetBytes(length));
            for(int i=0; i<length; i++) {
                Write(stream, value.GetValue(i), asm, itemType, flags);
            }
            return;
        }
        // Types from the root value's assembly, or marked [Serializable], are written as their
        // non-static public fields in GetFields order, the order BinarySerializer reads them back
        // in.
        if (type.Assembly == asm || type.GetCustomAttributes(typeof(SerializableAttribute), false).FirstOrDefault() != null) {
            foreach(var f in type.GetFields()) {
                if (!f.IsStatic) Write(stream, f.GetValue(obj), asm, f.FieldType, flags);
            }
            return;
        }
        throw new Exception("Unsupported type: "+type);
    }
    [Flags]
    public enum SerializeOptions {
        None = 0,
        NullMarkers = 0x01,
    }

    public static byte[] Serialize(Object value, SerializeOptions flags = SerializeOptions.None) {
        using (var stream = new System.IO.MemoryStream()) {
            // value must not be null, since its type and assembly are taken from it.
            Write(stream, value, value.GetType().Assembly, value.GetType(), flags);
            return stream.ToArray();
        }
    }
}
