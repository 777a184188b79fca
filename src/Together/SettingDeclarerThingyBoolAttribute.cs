namespace Together
{
    /// <summary>An on/off setting shown as a toggle.</summary>
    public class SettingDeclarerThingyBoolAttribute : SettingDeclarerThingyBaseAttribute
    {
        public SettingDeclarerThingyBoolAttribute(string n) : base(n)
        {
        }
    }
}
