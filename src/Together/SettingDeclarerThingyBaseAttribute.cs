using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Together
{
    /// <summary>
    /// Declares a static field as a multiplayer setting: the settings tab makes a row for it, and its value is
    /// kept in mp_settings.json under its key. The value the field starts with is its default.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true)]
    public abstract class SettingDeclarerThingyBaseAttribute : Attribute
    {
        /// <summary>The locale key of the row's name, also the key it is saved under; null builds one from the field.</summary>
        public readonly string n;
        /// <summary>
        /// The values the fields started with, by setting key. Kept here rather than on the attribute, since
        /// reflection gives a new attribute object on every lookup.
        /// </summary>
        private static readonly Dictionary<string, object> defaults = new Dictionary<string, object>();

        /// <summary>The field's value before any saved value was read.</summary>
        public object default_value => n != null && defaults.TryGetValue(n, out object value) ? value : null;

        protected SettingDeclarerThingyBaseAttribute(string n)
        {
            this.n = n;
        }

        public string Key(FieldInfo field) => n ?? ("setting_" + field.DeclaringType + "_" + field.Name);

        /// <summary>Sets the field and writes the value to mp_settings.json.</summary>
        public void Save(FieldInfo field, object value)
        {
            object converted = Convert(field.FieldType, value);
            field.SetValue(null, converted);
            SettingsJsonThing.json.Set(Key(field), converted);
            SettingsJsonThing.json.Save();
        }

        /// <summary>Reads the field's saved value once, keeping the value it started with as the default.</summary>
        internal void Load(FieldInfo field)
        {
            string key = Key(field);
            if (defaults.ContainsKey(key)) return;
            defaults[key] = field.GetValue(null);
            if (SettingsJsonThing.json.TryGet(key, field.FieldType, out object saved))
                field.SetValue(null, Convert(field.FieldType, saved));
        }

        internal static object Convert(Type type, object value)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return Enum.ToObject(type, System.Convert.ToInt32(value, CultureInfo.InvariantCulture));
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
