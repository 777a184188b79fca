namespace Together
{
    /// <summary>A setting chosen from a list, shown as a dropdown; the field holds the chosen position.</summary>
    public class SettingDeclarerThingyChoiceAttribute : SettingDeclarerThingyBaseAttribute
    {
        /// <summary>The locale keys of the choices, in the order of the values they stand for.</summary>
        public readonly string[] choices;

        public SettingDeclarerThingyChoiceAttribute(string n, string[] choices) : base(n)
        {
            this.choices = choices;
        }
    }
}
