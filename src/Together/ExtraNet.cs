/*
 * Sends objects over LiteNetLib by reading their instance fields with reflection, writing each
 * value with PutAny and reading it back with GetAny in the same field order. Each type's field
 * list is built once and cached. No field names or counts are written, so the reading side must
 * use the same type, or the same field sequence for the overloads that take a list.
 */
using LiteNetLib.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CasualtiesTogetherUtils;

namespace Together {
    public static class ExtraNet {
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> _fieldCache = new();
        private static readonly BindingFlags _flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        /// <summary>
        /// Keeps only fields whose type passes IsSimpleType. Within one process, writer and reader
        /// share the same cached array for a type, so field order matches.
        /// </summary>
        private static FieldInfo[] GetCachedFields(Type type) {
            return _fieldCache.GetOrAdd(type, t => [.. t.GetFields(_flags).Where(x => x.FieldType.IsSimpleType())]);
        }
        public static void PutReflected<T>(this NetDataWriter writer, T obj) {
            foreach (var field in GetCachedFields(typeof(T))) {
                writer.PutAny(field.GetValue(obj));
            }
        }
        public static void PutReflected(this NetDataWriter writer, object obj, IEnumerable<FieldInfo> fields) {
            foreach (var field in fields) {
                writer.PutAny(field.GetValue(obj));
            }
        }
        public static T GetReflected<T>(this NetDataReader reader) where T : new() {
            // Boxed as object so that SetValue also works when T is a struct: the writes land in
            // the box, and the final cast copies them out.
            object ins = new T();
            foreach (var field in GetCachedFields(typeof(T))) {
                reader.GetAny(out var value, field.FieldType);
                field.SetValue(ins, value);
            }
            return (T)ins;
        }
        public static void GetReflected<T>(this NetDataReader reader, out T obj) where T : new() {
            obj = reader.GetReflected<T>();
        }
        /// <summary>
        /// The caller's field list must be in the same order as the list given to the PutReflected
        /// overload that wrote the data.
        /// </summary>
        public static void GetReflected<T>(this NetDataReader reader, T obj, IEnumerable<FieldInfo> fields) {
            foreach (var field in fields) {
                reader.GetAny(out var value, field.FieldType);
                field.SetValue(obj, value);
            }
        }
    }
}
