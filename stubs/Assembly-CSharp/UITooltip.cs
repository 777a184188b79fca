// Stand-in for the game's own classes (Assembly-CSharp): the hover tooltip of a menu element and the
// component that translates a text.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public bool skipLocale;
    public string tipName = "", localeName = "", tipDesc = "", localeDesc = "";
}

public class UILocalizer : MonoBehaviour
{
    public string key = "";
}
