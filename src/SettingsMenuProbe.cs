/// <summary>
/// Reports the settings menu as open whenever the static SettingsMenu.instance field holds a live
/// object. The field is resolved once through reflection, and if the type or field is missing, a
/// warning is logged once and IsOpen returns false.
/// </summary>
internal static class SettingsMenuProbe
{
    private static bool _resolved;
    private static FieldInfo _instanceField;

    internal static bool IsOpen()
    {
        Resolve();
        if (_instanceField == null) return false;

        object instance = _instanceField.GetValue(null);
        UnityEngine.Object unityObject = instance as UnityEngine.Object;
        // A destroyed Unity object that is still referenced counts as closed through Unity's
        // overloaded !=, and ReferenceEquals keeps that overload out of the type test.
        return !ReferenceEquals(unityObject, null) ? unityObject != null : instance != null;
    }

    private static void Resolve()
    {
        if (_resolved) return;
        _resolved = true;

        Type type = typeof(Limb).Assembly.GetType("SettingsMenu");
        if (type == null)
        {
            SpriteReplacerPlugin.Log.LogWarning("Could not find SettingsMenu via reflection");
            return;
        }

        _instanceField = type.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        if (_instanceField == null) SpriteReplacerPlugin.Log.LogWarning("Could not find SettingsMenu.instance via reflection");
    }
}
