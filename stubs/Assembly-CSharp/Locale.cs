// Stand-in for the game's own Locale: the game's text tables of the language the player chose.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Locale
{
    public static string currentLangName = "EN";
    public static Locale currentLang = new Locale();

    public Dictionary<string, string> other = new Dictionary<string, string>();
    public Dictionary<string, string> characters = new Dictionary<string, string>();
    public Dictionary<string, string> buildings = new Dictionary<string, string>();

    /// <summary>The game's text for a key, or the key itself when the table has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetOther(string str) => currentLang != null && currentLang.other.TryGetValue(str, out string s) ? s : str;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetCharacter(string str) => currentLang != null && currentLang.characters.TryGetValue(str, out string s) ? s : str;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetBuilding(string str) => currentLang != null && currentLang.buildings.TryGetValue(str, out string s) ? s : str;

    /// <summary>The lines of a key for one species (the key's text when the table has no list).</summary>
    /// <summary>A character line's variants for one species (0 Experiment, 1 Milky, 2 Dune).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<string> GetCharacter(string str, int charType) => new List<string> { GetCharacter(str) };
}
