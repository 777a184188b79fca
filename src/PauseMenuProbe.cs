/// <summary>
/// Reports whether the pause menu is open by reflecting on PauseHandler. IsOpen needs the static
/// main instance to be alive and its pauseContainer GameObject to be active in the hierarchy. It
/// then defers to a paused flag: the static property paused if it exists, otherwise the instance
/// field isPaused. If neither exists, the active container alone means open. Lookups run once, so a
/// missing main or container field makes it return false for the rest of the session.
/// </summary>
internal static class PauseMenuProbe
{
    private static bool _resolved;
    private static FieldInfo _mainField;
    private static FieldInfo _pauseContainerField;
    private static PropertyInfo _pausedProperty;
    private static FieldInfo _pausedField;

    internal static bool IsOpen()
    {
        Resolve();
        if (_mainField == null || _pauseContainerField == null) return false;

        object main = _mainField.GetValue(null);
        if (!IsAlive(main)) return false;

        GameObject pauseContainer = _pauseContainerField.GetValue(main) as GameObject;
        // A destroyed or inactive container, including one under an inactive parent, means the
        // menu is closed, whatever the paused flag says.
        if (pauseContainer == null || !pauseContainer.activeInHierarchy) return false;

        if (_pausedProperty != null)
        {
            // Passing true to GetGetMethod also returns a non-public getter. A static getter is
            // called with a null target and any other getter is called on main.
            MethodInfo get = _pausedProperty.GetGetMethod(true);
            object value = get != null && get.IsStatic ? _pausedProperty.GetValue(null, null) : _pausedProperty.GetValue(main, null);
            // A value that is not a bool counts as not paused.
            return value is bool b && b;
        }
        if (_pausedField != null)
        {
            object value = _pausedField.GetValue(main);
            return value is bool b && b;
        }

        return true;
    }

    private static void Resolve()
    {
        if (_resolved) return;
        _resolved = true;

        Type type = typeof(Limb).Assembly.GetType("PauseHandler");
        if (type == null)
        {
            SpriteReplacerPlugin.Log.LogWarning("Could not find PauseHandler via reflection");
            return;
        }

        _mainField          = type.GetField("main", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        _pauseContainerField = type.GetField("pauseContainer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // The property is searched among static members and the field among instance members;
        // IsOpen prefers the property when both exist.
        _pausedProperty     = type.GetProperty("paused", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        _pausedField        = type.GetField("isPaused", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        if (_mainField == null)         SpriteReplacerPlugin.Log.LogWarning("Could not find PauseHandler.main via reflection");
        if (_pauseContainerField == null) SpriteReplacerPlugin.Log.LogWarning("Could not find PauseHandler.pauseContainer via reflection");
        // A warning is logged only when both paused members are missing, since either one is
        // enough.
        if (_pausedProperty == null && _pausedField == null) SpriteReplacerPlugin.Log.LogWarning("Could not find PauseHandler.paused via reflection");
    }

    // Unity's destroyed-object check.
    private static bool IsAlive(object value)
    {
        UnityEngine.Object unityObject = value as UnityEngine.Object;
        return !ReferenceEquals(unityObject, null) ? unityObject != null : value != null;
    }
}
