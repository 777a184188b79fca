/*
 * Keeps a lazily created shared settings object, a generic string-keyed store that saves values of
 * T as indented JSON, and two compact 2D vector types for sending over the network. The store
 * loads its file once when constructed, keeps every change in memory, and writes to disk only when
 * Save is called. The vector types store each component as a signed integer scaled by the type's
 * MaxValue. They convert to UnityEngine.Vector2 implicitly, and back explicitly with rounding.
 */
using LiteNetLib.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;


namespace Together
{
    public static class SettingsJsonThing
    {
        static JsonConfigThingy thing;
        /// <summary>
        /// The object is created on the first read with the file name mp_settings.json, and every
        /// later read reuses it.
        /// </summary>
        public static JsonConfigThingy json
        {
            get
            {
                if (thing == null)
                {
                    thing = new JsonConfigThingy("mp_settings.json");
                }
                return thing;
            }
        }
    }

    public class JsonPresetsSaver<T>
    {
        private string filePath;

        [Serializable]
        private class PrefData
        {
            // Use string keys for JSON serialization
            public Dictionary<string, T> data = new Dictionary<string, T>();
        }

        /// <summary>
        /// Each Load replaces this object as a whole, so in-memory changes not yet saved are lost
        /// if Load runs again.
        /// </summary>
        private PrefData prefs = new PrefData();

        public JsonPresetsSaver(string filename)
        {
            // The path is resolved only once. If no file exists there yet, Load starts with an
            // empty store and Save creates the file.
            filePath = Path.Combine(UnityEngine.Application.persistentDataPath, filename);
            Load();
        }

        /// <summary>
        /// Returns the dictionary's live key view, so adding or removing keys while enumerating it
        /// throws.
        /// </summary>
        public IEnumerable<string> GetPresets()
        {
            return prefs.data.Keys;
        }

        /// <summary>
        /// Adds or overwrites the value in memory only; nothing reaches disk until Save.
        /// </summary>
        public void SetData(string key, T value)
        {
            prefs.data[key] = value;
        }

        public T GetData(string key)
        {
            return GetData(key, default(T));
        }

        /// <summary>
        /// A missing key yields defaultValue. The one-argument overload passes default(T), which is
        /// null for reference types or 0 for int.
        /// </summary>
        public T GetData(string key, in T defaultValue)
        {
            return prefs.data.TryGetValue(key, out T value) ? value : defaultValue;
        }

        public bool HasKey(string key)
        {
            return prefs.data.ContainsKey(key);
        }

        public void DeleteKey(string key)
        {
            prefs.data.Remove(key);
        }

        public void DeleteAll()
        {
            prefs.data.Clear();
        }

        /// <summary>
        /// Errors such as an unwritable path are logged and swallowed, so callers get no sign that
        /// the file was not written.
        /// </summary>
        public void Save()
        {
            try
            {
                string json = JsonConvert.SerializeObject(prefs, Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception e)
            {
                log.error($"JsonSimpleClassSave \"{typeof(T).Name}\" Save failed: " + e.ToString());
            }
        }

        public void Load()
        {
            try
            {
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    // A file containing only the JSON literal null deserializes to null, and the
                    // fallback turns that into an empty store.
                    prefs = JsonConvert.DeserializeObject<PrefData>(json) ?? new PrefData();
                }
                else
                {
                    prefs = new PrefData();
                }
            }
            catch (Exception e)
            {
                log.error($"JsonSimpleClassSave \"{typeof(T).Name}\" Load failed: " + e.ToString());
                // An unreadable or malformed file also leaves an empty store, and the next Save
                // overwrites that file with it.
                prefs = new PrefData();
            }
        }
    }

    /// <summary>
    /// The two sbyte fields are the whole payload, two bytes per vector.
    /// </summary>
    public struct SByteScalarVec2 : INetSerializeByMemcpy
    {
        public sbyte x;
        public sbyte y;

        public SByteScalarVec2(sbyte x, sbyte y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator UnityEngine.Vector2(SByteScalarVec2 compressed)
        {
            // Decoding divides by 127, so 127 maps to 1.0, while -128 maps to about -1.008,
            // slightly below -1.
            return new UnityEngine.Vector2(compressed.x / (float)sbyte.MaxValue, compressed.y / (float)sbyte.MaxValue);
        }

        public static explicit operator SByteScalarVec2(UnityEngine.Vector2 vec)
        {
            // Math.Round uses banker's rounding. A component that reaches the multiply as 0.5
            // gives 63.5, which rounds to the even 64 and decodes back as about 0.504.
            sbyte x = (sbyte)Math.Round(KM.Clamp11(vec.x) * sbyte.MaxValue);
            sbyte y = (sbyte)Math.Round(KM.Clamp11(vec.y) * sbyte.MaxValue);
            return new SByteScalarVec2(x, y);
        }

        public static bool operator ==(SByteScalarVec2 a, SByteScalarVec2 b)
        {
            return a.x == b.x && a.y == b.y;
        }

        public static bool operator !=(SByteScalarVec2 a, SByteScalarVec2 b)
        {
            return a.x != b.x || a.y != b.y;
        }

        public override bool Equals(object other)
        {
            if (!(other is SByteScalarVec2))
            {
                return false;
            }
            SByteScalarVec2 vec = (SByteScalarVec2)other;
            return x == vec.x && y == vec.y;
        }

        public override string ToString()
        {
            // Prints the decoded float values rather than the raw integers.
            return ((UnityEngine.Vector2)this).ToString();
        }
    }

    public struct ShortScalarVec2 : INetSerializeByMemcpy
    {
        public short x;
        public short y;

        public ShortScalarVec2(short x, short y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator UnityEngine.Vector2(ShortScalarVec2 compressed)
        {
            // Uses the same scaling with 32767 as the divisor, giving steps of about 0.00003
            // instead of about 0.008 for the sbyte form.
            return new UnityEngine.Vector2(compressed.x / (float)short.MaxValue, compressed.y / (float)short.MaxValue);
        }

        public static explicit operator ShortScalarVec2(UnityEngine.Vector2 vec)
        {
            // Rounds the same way as the sbyte form: 0.5 becomes 16383.5, which rounds to the even
            // 16384.
            short x = (short)Math.Round(KM.Clamp11(vec.x) * short.MaxValue);
            short y = (short)Math.Round(KM.Clamp11(vec.y) * short.MaxValue);
            return new ShortScalarVec2(x, y);
        }

        public static bool operator ==(ShortScalarVec2 a, ShortScalarVec2 b)
        {
            return a.x == b.x && a.y == b.y;
        }

        public static bool operator !=(ShortScalarVec2 a, ShortScalarVec2 b)
        {
            return a.x != b.x || a.y != b.y;
        }

        public override bool Equals(object other)
        {
            if (!(other is ShortScalarVec2))
            {
                return false;
            }
            ShortScalarVec2 vec = (ShortScalarVec2)other;
            return x == vec.x && y == vec.y;
        }

        public override string ToString()
        {
            return ((UnityEngine.Vector2)this).ToString();
        }
    }

}
