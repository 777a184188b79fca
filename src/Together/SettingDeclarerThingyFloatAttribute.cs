using System;
using System.Globalization;
using System.Reflection;

namespace Together
{
    /// <summary>A number setting shown as a slider from mi to ma.</summary>
    public class SettingDeclarerThingyFloatAttribute : SettingDeclarerThingyBaseAttribute
    {
        public readonly float mi;
        public readonly float ma;

        public SettingDeclarerThingyFloatAttribute(string n, float mi, float ma) : base(n)
        {
            this.mi = mi;
            this.ma = ma;
        }

        /// <summary>The value as the row shows it, e.g. 0.75 as "0.75".</summary>
        public string GetDisplayString(FieldInfo field) =>
            System.Convert.ToSingle(field.GetValue(null), CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture);
    }
}
