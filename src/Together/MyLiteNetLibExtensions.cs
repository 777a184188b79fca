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
        foreach (byte b in MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1))) writer.Put(b);
    }

    public static void Get<T>(this NetDataReader reader, out T value) where T : unmanaged, INetSerializeByMemcpy
    {
        value = default;
        Span<byte> bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
        for (int i = 0; i < bytes.Length; i++) bytes[i] = reader.GetByte();
    }

    public static void Get(this NetDataReader reader, out knetid value) => value = reader.GetUShort();

    public static void Put(this NetDataWriter writer, Vector2 value)
    {
        writer.Put(value.x);
        writer.Put(value.y);
    }

    public static void Get(this NetDataReader reader, out Vector2 value) => value = new Vector2(reader.GetFloat(), reader.GetFloat());

    /// <summary>A string; large ones (large = true) carry an int length, so they are not cut at LiteNetLib's limit.</summary>
    public static void Put(this NetDataWriter writer, string value, bool large)
    {
        if (!large) { writer.Put(value); return; }
        writer.PutBytesWithLength(Encoding.UTF8.GetBytes(value ?? ""));
    }

    public static void Get(this NetDataReader reader, out string value, bool large)
    {
        value = large ? Encoding.UTF8.GetString(reader.GetBytesWithLength()) : reader.GetString();
    }

    /// <summary>Empties the writer but keeps its first byte, the message id.</summary>
    public static void ResetKeepMsgId(this NetDataWriter writer) => writer.SetPosition(1);
}
