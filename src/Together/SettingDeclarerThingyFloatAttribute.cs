using System;
using System.Globalization;
using System.Reflection;

namespace Together
{
    /// <summary>A number setting shown as a slider from min to max.</summary>
    public class SettingDeclarerThingyFloatAttribute : SettingDeclarerThingyBaseAttribute
    {
        public readonly float min;
        public readonly float max;

        public SettingDeclarerThingyFloatAttribute(string n, float min, float max) : base(n)
        {
            this.min = min;
            this.max = max;
        }

        /// <summary>The value as the row shows it, e.g. 0.75 as "0.75".</summary>
        public string GetDisplayString(FieldInfo field) =>
            System.Convert.ToSingle(field.GetValue(null), CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture);
    }
}
