/// <summary>
/// Decides whether the button should be shown. It is shown when the MP_MENU_BUTTON object of
/// Together.UIManager is active, on the main menu of the PreGen scene, or on the pause menu when no
/// gameplay overlay or settings menu is in front of it. The main-menu state is read once through
/// reflection from PreRunScript.didIntro and ScrollableText.textObj.
/// </summary>
internal static class MenuGate
{
        private static bool _resolved;
        private static FieldInfo _didIntroField;
        private static FieldInfo _textObjField;

    internal static bool ShouldShowButton()
    {
        // Because this is checked first, an active MP_MENU_BUTTON shows the button whatever the
        // scene or pause state.
        if (MpMenuButtonVisible()) return true;

        // The scene name comparison is exact and case-sensitive.
        bool preGame = SceneManager.GetActiveScene().name == "PreGen" && IsMainMenuVisible();
        // The pause menu stays active behind the settings menu and gameplay overlays,
        // so those are excluded.
        bool paused = PauseMenuProbe.IsOpen() && !GameplayOverlayProbe.IsOpen() && !SettingsMenuProbe.IsOpen();
        return preGame || paused;
    }

    private static bool MpMenuButtonVisible()
    {
        GameObject button = Together.UIManager.MP_MENU_BUTTON;
        return button != null && button.activeInHierarchy;
    }

    internal static bool IsMainMenuVisible()
    {
        Resolve();
        if (_didIntroField == null) return false;

        bool didIntro = (bool)_didIntroField.GetValue(null);
        if (!didIntro) return false;

        // Without the textObj field, a finished intro alone counts as the main menu being visible.
        if (_textObjField == null) return true;
        object textObj = _textObjField.GetValue(null);
        UnityEngine.Object unityObject = textObj as UnityEngine.Object;
        // The main menu counts as visible only while textObj is null or destroyed; the Unity
        // operator is used for Unity objects so that a destroyed one counts as gone.
        return !ReferenceEquals(unityObject, null) ? unityObject == null : textObj == null;
    }

    private static void Resolve()
    {
        if (_resolved) return;
        // Set first, so fields that cannot be found stay null for the rest of the session and each
        // warning is logged once.
        _resolved = true;

        Type preRunType = typeof(Limb).Assembly.GetType("PreRunScript");
        if (preRunType != null)
        {
            _didIntroField = preRunType.GetField("didIntro", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        }
        if (_didIntroField == null) SpriteReplacerPlugin.Log.LogWarning("Could not find PreRunScript.didIntro via reflection");

        Type textType = typeof(Limb).Assembly.GetType("ScrollableText");
        if (textType != null)
        {
            _textObjField = textType.GetField("textObj", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        }
        if (_textObjField == null) SpriteReplacerPlugin.Log.LogWarning("Could not find ScrollableText.textObj via reflection");
    }

}
