/// <summary>Prefix of Settings.ApplyAll: the key binds are recovered before the game applies its settings.</summary>
internal static class SettingsApplyAllPatch
{
    private static void Prefix()
    {
        KeybindRecovery.Apply();
    }
}
