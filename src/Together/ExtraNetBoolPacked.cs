/*
 * Writes an object's fields to a LiteNetLib writer and reads them back. Every non-bool field goes
 * out one at a time through PutAny, then all bool fields follow as one packed bit block. GetCached
 * splits a type's fields once, so the generic Put and Get overloads walk the same field order. The
 * overloads that take a field list split that list again on each call. Nothing in the stream marks
 * counts or boundaries, so the reader must use the same type or field list as the writer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using CasualtiesTogetherUtils;
using LiteNetLib.Utils;
using static Together.MyLiteNetLibExtensions;

namespace Together {
public static class ExtraNetBoolPacked
{
    private struct FieldSet {
        public FieldInfo[] BoolFields;
        public FieldInfo[] OtherFields;
    }

    /// <summary>
    /// Keyed by type so the reflection scan runs once per type. Under contention GetOrAdd may run
    /// the factory more than once, but only one result is stored.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, FieldSet> _cache = new();
    private static readonly BindingFlags _flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private static FieldSet GetCached(Type type) {
        return _cache.GetOrAdd(type, t => {
            var all = t.GetFields(_flags);
            var bools = new List<FieldInfo>();
            var others = new List<FieldInfo>();

            foreach (var f in all) {
                // Fields whose type fails IsSimpleType go into neither list, so they are never
                // written or read.
                if (!f.FieldType.IsSimpleType()) continue;
                if (f.FieldType == typeof(bool)) bools.Add(f);
                else others.Add(f);
            }

            return new FieldSet {
                BoolFields  = bools.ToArray(),
                OtherFields = others.ToArray(),
            };
        });
    }

    public static void PutReflected<T>(NetDataWriter writer, T obj) {
        var fs = GetCached(typeof(T));

        // Non-bool values are written in cached order, and GetReflected<T> reads them back in that
        // same order.
        foreach (var fieldInfo in fs.OtherFields)
            writer.PutAny(fieldInfo.GetValue(obj));

        if (fs.BoolFields.Length > 0)
            PutPackedBits(writer, fs.BoolFields, obj);
    }

    /// <summary>
    /// Unlike the generic overload, these fields are not filtered by IsSimpleType.
    /// </summary>
    public static void PutReflected(NetDataWriter writer, object obj, IEnumerable<FieldInfo> fields)
    {
        var bools = new List<FieldInfo>();
        var others = new List<FieldInfo>();

        foreach (var f in fields) {
            if (f.FieldType == typeof(bool)) bools.Add(f);
            else others.Add(f);
        }

        foreach (var fieldInfo in others)
            writer.PutAny(fieldInfo.GetValue(obj));

        if (bools.Count > 0)
            PutPackedBits(writer, bools, obj);
    }

    public static T GetReflected<T>(NetDataReader reader) where T : new() {
        // The object is held as object so that, for a struct T, every SetValue changes one boxed
        // copy, which the final cast then unboxes.
        object obj = new T();
        var fs = GetCached(typeof(T));

        foreach (var fieldInfo in fs.OtherFields) {
            reader.GetAny(out var value, fieldInfo.FieldType);
            fieldInfo.SetValue(obj, value);
        }

        if (fs.BoolFields.Length > 0)
            GetPackedBits(reader, fs.BoolFields, obj);

        return (T)obj;
    }

    public static void GetReflected<T>(NetDataReader reader, out T obj) where T : new() {
        obj = GetReflected<T>(reader);
    }

    /// <summary>
    /// Must be given the same fields, in the same order, as the matching PutReflected call.
    /// </summary>
    public static void GetReflected<T>(NetDataReader reader, T obj, IEnumerable<FieldInfo> fields) {
        var bools  = new List<FieldInfo>();
        var others = new List<FieldInfo>();

        foreach (var f in fields) {
            if (f.FieldType == typeof(bool)) bools.Add(f);
            else others.Add(f);
        }

        foreach (var fieldInfo in others) {
            reader.GetAny(out var value, fieldInfo.FieldType);
            fieldInfo.SetValue(obj, value);
        }

        if (bools.Count > 0)
            GetPackedBits(reader, bools, obj);
    }

    private static void PutPackedBits(NetDataWriter writer, List<FieldInfo> boolFields, object obj) {
        var bitCount = boolFields.Count;
        // Rounds up to whole bytes: 10 bools need (10+7)/8 = 2 bytes, and bits 10 to 15 stay zero.
        var byteCount = (bitCount + 7) / 8;
        var packed = new byte[byteCount];

        for (var i = 0; i < bitCount; i++)
            if ((bool)boolFields[i].GetValue(obj))
                packed[i >> 3] |= (byte)(1 << (i % 8));

        writer.Put(packed);
    }

    private static void PutPackedBits(NetDataWriter writer, FieldInfo[] boolFields, object obj) {
        var bitCount = boolFields.Length;
        var byteCount = (bitCount + 7) / 8;
        var packed = new byte[byteCount];

        for (var i = 0; i < bitCount; i++)
            if ((bool)boolFields[i].GetValue(obj))
                packed[i >> 3] |= (byte)(1 << (i % 8));

        writer.Put(packed);
    }

    private static void GetPackedBits(NetDataReader reader, FieldInfo[] boolFields, object obj) {
        var bitCount = boolFields.Length;
        var byteCount = (bitCount + 7) / 8;
        // The byte count is recomputed from the field count rather than read from the stream, so
        // reader and writer must agree on how many bools there are.
        var packed = new byte[byteCount];

        reader.GetBytes(packed, byteCount);

        for (var i = 0; i < bitCount; i++) {
            bool value = (packed[i >> 3] & (1 << (i % 8))) != 0;
            boolFields[i].SetValue(obj, value);
        }
    }

    private static void GetPackedBits(NetDataReader reader, List<FieldInfo> boolFields, object obj) {
        var bitCount  = boolFields.Count;
        var byteCount = (bitCount + 7) / 8;
        var packed    = new byte[byteCount];

        reader.GetBytes(packed, byteCount);

        for (var i = 0; i < bitCount; i++) {
            var value = (packed[i >> 3] & (1 << (i % 8))) != 0;
            boolFields[i].SetValue(obj, value);
        }
    }
}
}
