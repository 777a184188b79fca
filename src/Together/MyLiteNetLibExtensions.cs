/*
 * Extends LiteNetLib's NetDataWriter and NetDataReader with paired writes and reads for the mod's
 * wire types: raw-memory structs, knetid, Vector2, long strings, and boxed values whose type is
 * known only at run time. Each Put has a matching Get that must consume exactly the bytes it
 * wrote, in the same order; otherwise every later field of the message is misread. PutAny and
 * GetAny handle values known only as object, and for types they do not list they fall back through
 * reflection to the generic struct pair.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together;

/// <summary>Reads and writes of the mod's own wire types on LiteNetLib's readers and writers.</summary>
public static class MyLiteNetLibExtensions
{
    /// <summary>Writes a plain struct as its bytes.</summary>
    public static void Put<T>(this NetDataWriter writer, T value) where T : unmanaged, INetSerializeByMemcpy
    {
        // Copies the value's in-memory bytes, padding included, in the machine's native byte
        // order. Both ends must share that layout for Get<T> to rebuild the value.
        foreach (byte b in MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1))) writer.Put(b);
    }

    public static void Get<T>(this NetDataReader reader, out T value) where T : unmanaged, INetSerializeByMemcpy
    {
        value = default;
        Span<byte> bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
        // Reads exactly sizeof(T) bytes, overwriting the zeroed value byte by byte in the order
        // Put<T> wrote them.
        for (int i = 0; i < bytes.Length; i++) bytes[i] = reader.GetByte();
    }

    /// <summary>
    /// Mirrors PutAny, which writes a knetid as its ushort id.
    /// </summary>
    public static void Get(this NetDataReader reader, out knetid value) => value = reader.GetUShort();

    public static void Put(this NetDataWriter writer, Vector2 value)
    {
        writer.Put(value.x);
        writer.Put(value.y);
    }

    /// <summary>
    /// C# evaluates arguments left to right, so x is read before y, matching the order Put writes
    /// them.
    /// </summary>
    public static void Get(this NetDataReader reader, out Vector2 value) => value = new Vector2(reader.GetFloat(), reader.GetFloat());

    /// <summary>A string; large ones (large = true) carry an int length, so they are not cut at LiteNetLib's limit.</summary>
    public static void Put(this NetDataWriter writer, string value, bool large)
    {
        if (!large) { writer.Put(value); return; }
        // Writes the UTF-8 byte count as an int before the bytes, and sends null as an empty
        // string. The reader must pass the same large flag, because the two forms are framed
        // differently.
        writer.PutBytesWithLength(Encoding.UTF8.GetBytes(value ?? ""));
    }

    public static void Get(this NetDataReader reader, out string value, bool large)
    {
        value = large ? Encoding.UTF8.GetString(reader.GetBytesWithLength()) : reader.GetString();
    }

    /// <summary>Empties the writer but keeps its first byte, the message id.</summary>
    public static void ResetKeepMsgId(this NetDataWriter writer) => writer.SetPosition(1);
    /// <summary>Writes one value of a simple type (see Util_MPExtensions.IsSimpleType), as GetAny reads it back.</summary>
    public static void PutAny(this NetDataWriter writer, object value)
    {
        switch (value)
        {
            case bool v: writer.Put(v); break;
            case byte v: writer.Put(v); break;
            case sbyte v: writer.Put(v); break;
            case short v: writer.Put(v); break;
            case ushort v: writer.Put(v); break;
            case int v: writer.Put(v); break;
            case uint v: writer.Put(v); break;
            case long v: writer.Put(v); break;
            case ulong v: writer.Put(v); break;
            case float v: writer.Put(v); break;
            case double v: writer.Put(v); break;
            case char v: writer.Put(v); break;
            // Sent as a double, so a decimal comes back through GetAny rounded to double
            // precision.
            case decimal v: writer.Put(decimal.ToDouble(v)); break;
            case string v: writer.Put(v); break;
            // Type patterns never match null, so null reaches this case and is sent as an empty
            // string. GetAny for string then yields "" rather than null.
            case null: writer.Put(""); break;
            case knetid v: writer.Put(v.id); break;
            case Vector2 v: writer.Put(v.x); writer.Put(v.y); break;
            case Vector3 v: writer.Put(v.x); writer.Put(v.y); writer.Put(v.z); break;
            // An enum is written as its underlying integer, so a byte-based enum takes one byte.
            // GetAny reverses this with Enum.ToObject.
            case Enum e: writer.PutAny(Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()))); break;
            // Every other type goes to PutBoxed<T>. MakeGenericMethod throws when the type does
            // not meet its unmanaged INetSerializeByMemcpy constraint.
            default: PutBoxedFor(value.GetType()).Invoke(null, new object[] { writer, value }); break;
        }
    }

    /// <summary>Reads one value of type t written by PutAny.</summary>
    public static void GetAny(this NetDataReader reader, out object value, Type t)
    {
        // Checked before the type list, because an enum type is not equal to any of the listed
        // types.
        if (t.IsEnum) { reader.GetAny(out object raw, Enum.GetUnderlyingType(t)); value = Enum.ToObject(t, raw); return; }
        if (t == typeof(bool)) value = reader.GetBool();
        else if (t == typeof(byte)) value = reader.GetByte();
        else if (t == typeof(sbyte)) value = reader.GetSByte();
        else if (t == typeof(short)) value = reader.GetShort();
        else if (t == typeof(ushort)) value = reader.GetUShort();
        else if (t == typeof(int)) value = reader.GetInt();
        else if (t == typeof(uint)) value = reader.GetUInt();
        else if (t == typeof(long)) value = reader.GetLong();
        else if (t == typeof(ulong)) value = reader.GetULong();
        else if (t == typeof(float)) value = reader.GetFloat();
        else if (t == typeof(double)) value = reader.GetDouble();
        else if (t == typeof(char)) value = reader.GetChar();
        else if (t == typeof(decimal)) value = (decimal)reader.GetDouble();
        else if (t == typeof(string)) value = reader.GetString();
        else if (t == typeof(knetid)) value = new knetid(reader.GetUShort());
        else if (t == typeof(Vector2)) value = new Vector2(reader.GetFloat(), reader.GetFloat());
        else if (t == typeof(Vector3)) value = new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
        else
        {
            var args = new object[] { reader, null };
            typeof(MyLiteNetLibExtensions).GetMethod(nameof(GetBoxed), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).MakeGenericMethod(t).Invoke(null, args);
            // Reflection copies the out parameter back into the args array, so the read value is
            // taken from there.
            value = args[1];
        }
    }

    private static System.Reflection.MethodInfo PutBoxedFor(Type t)
        => typeof(MyLiteNetLibExtensions).GetMethod(nameof(PutBoxed), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).MakeGenericMethod(t);

    private static void PutBoxed<T>(NetDataWriter writer, object value) where T : unmanaged, INetSerializeByMemcpy => writer.Put((T)value);

    private static void GetBoxed<T>(NetDataReader reader, out object value) where T : unmanaged, INetSerializeByMemcpy
    {
        reader.Get(out T v);
        value = v;
    }
}
