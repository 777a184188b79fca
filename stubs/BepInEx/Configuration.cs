// Stand-in for BepInEx's configuration: entries bound in a ConfigFile, saved to and read from a .cfg file
// (lines "Key = value" under "[Section]").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx rejects a section or key that contains characters such as '=', '[', ']', quotes
        /// or line breaks. This stub accepts any text.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }
        /// <summary>
        /// Unlike BepInEx, which throws ArgumentException when the list is null or empty, this stub
        /// accepts any list. With an empty list, Clamp then fails on AcceptableValues[0] for any
        /// value that is not valid.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// BepInEx throws when min is not below max. This stub stores any pair unchecked.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags argument is dropped here. BepInEx keeps it in the description's Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, ConfigDescription desc)
        { ConfigFile = file; Definition = def; SettingType = type; Description = desc ?? ConfigDescription.Empty; }
        public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = TomlTypeConverter.FromText(text, SettingType); }
            catch (Exception e) { Logging.Logger.ChainloaderLog.LogWarning($"Config value of {Definition} could not be read: {e.Message}"); }
        }
        protected object ClampValue(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc) : base(file, def, typeof(T), desc) { _value = (T)ClampValue(defaultValue); }
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public static class TomlTypeConverter
    {
        public static string ToText(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            KeyboardShortcut k => k.Serialize(),
            _ => v.ToString(),
        };
        public static object FromText(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).ToArray(); }
        public KeyCode MainKey => keys == null || keys.Length == 0 ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);
        public string Serialize() => keys == null ? "" : string.Join(" + ", keys.Select(k => k.ToString()));
        public static KeyboardShortcut Deserialize(string s)
        {
            KeyCode[] parsed = (s ?? "").Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            // BepInEx catches a failed key name here, logs it and returns Empty. In this stub
            // Enum.Parse throws, and SetSerializedValue catches it, so the entry keeps its
            // previous value.
            return parsed.Length == 0 ? Empty : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Enumerable.Reverse(keys).Select(k => k.ToString()));
        public override bool Equals(object o) => o is KeyboardShortcut k && k.Serialize() == Serialize();
        public override int GetHashCode() => Serialize().GetHashCode();
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded;
        public int Count => entries.Count;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding an existing key with another type throws ArgumentException in BepInEx. In
            // this stub the cast throws InvalidCastException instead.
            if (entries.TryGetValue(def, out ConfigEntryBase found)) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            if (orphans.TryGetValue(def, out string text)) { orphans.Remove(def); bool s = SaveOnConfigSet; SaveOnConfigSet = false; entry.SetSerializedValue(text); SaveOnConfigSet = s; }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        internal void OnSettingChanged(ConfigEntryBase e) { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int i = line.IndexOf('=');
                if (i < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, i).Trim());
                string value = line.Substring(i + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(value);
                else orphans[def] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    // Besides the description, BepInEx's Save writes comment lines giving the
                    // setting type, the default value and the acceptable values. This stub writes
                    // only the description.
                    if (!string.IsNullOrEmpty(e.Description.Description)) lines.Add("## " + e.Description.Description.Replace("\n", "\n## "));
                    lines.Add(e.Definition.Key + " = " + e.GetSerializedValue());
                }
                lines.Add("");
            }
            foreach (var o in orphans) { lines.Add("[" + o.Key.Section + "]"); lines.Add(o.Key.Key + " = " + o.Value); }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
