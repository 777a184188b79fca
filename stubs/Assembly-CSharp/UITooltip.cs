// Stand-in for the game's own UI helpers on its menus: the tooltip a UI element shows and the component that
// puts the game's translated text on a label.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public string localeName;
    public bool skipLocale;
    public string tipName;
    public string tipDesc;
    public string localeDesc;
}

public class UILocalizer : MonoBehaviour
{
    public string key;
}
