/// <summary>
/// Reports whether a gameplay overlay is showing on the player camera by reading fields of the
/// PlayerCamera type through reflection. The type is looked up by name in the assembly that defines
/// Limb. IsOpen first resolves the field handles, then reads the static main instance. It returns
/// true if the woundView, craftingPanel or tradeMenu GameObject is active in the hierarchy, or if
/// the radialOpen flag is true. A missing type, a missing main field or a dead camera makes it
/// return false, and each missing overlay field simply counts as closed. MenuGate uses this result
/// so that an overlay is not mistaken for the pause menu.
/// </summary>
internal static class GameplayOverlayProbe
{
    private static bool _resolved;
    private static FieldInfo _mainField;
    private static FieldInfo _woundViewField;
    private static FieldInfo _craftingPanelField;
    private static FieldInfo _tradeMenuField;
    private static FieldInfo _radialOpenField;

    internal static bool IsOpen()
    {
        Resolve();
        if (_mainField == null) return false;

        object cameraInstance = _mainField.GetValue(null);
        if (!IsAlive(cameraInstance)) return false;

        if (IsActive(_woundViewField, cameraInstance)) return true;
        if (IsActive(_craftingPanelField, cameraInstance)) return true;
        if (IsActive(_tradeMenuField, cameraInstance)) return true;

        if (_radialOpenField != null)
        {
            object value = _radialOpenField.GetValue(cameraInstance);
            // A radialOpen value that is not a bool fails the pattern and counts as closed.
            if (value is bool open && open) return true;
        }

        return false;
    }

    private static void Resolve()
    {
        if (_resolved) return;
        // The flag is set before the lookups, so a failed lookup is not retried and its warning is
        // logged only once.
        _resolved = true;

        // Assembly.GetType with a bare name matches only a type with that full name, so this finds
        // PlayerCamera only if it has no namespace; otherwise it returns null.
        Type type = typeof(Limb).Assembly.GetType("PlayerCamera");
        if (type == null)
        {
            SpriteReplacerPlugin.Log.LogWarning("Could not find PlayerCamera via reflection");
            return;
        }

        _mainField          = type.GetField("main", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        _woundViewField     = type.GetField("woundView", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        _craftingPanelField = type.GetField("craftingPanel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        _tradeMenuField     = type.GetField("tradeMenu", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        _radialOpenField    = type.GetField("radialOpen", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        // Only a missing main field is logged; the other fields being null just makes their checks
        // return false.
        if (_mainField == null) SpriteReplacerPlugin.Log.LogWarning("Could not find PlayerCamera.main via reflection");
    }

    private static bool IsActive(FieldInfo field, object instance)
    {
        if (field == null) return false;
        GameObject go = field.GetValue(instance) as GameObject;
        // The Unity null check also treats a destroyed object as inactive, and activeInHierarchy
        // is false if any parent is inactive.
        return go != null && go.activeInHierarchy;
    }

    private static bool IsAlive(object value)
    {
        UnityEngine.Object unityObject = value as UnityEngine.Object;
        // ReferenceEquals skips Unity's overloaded operator so that non-Unity objects can be told
        // apart; for Unity objects the overloaded != then reports a destroyed object as dead.
        return !ReferenceEquals(unityObject, null) ? unityObject != null : value != null;
    }
}
