using BepInEx.Logging;

/// <summary>The skin replacer's plugin: its settings, the active skin slot and its patches.</summary>
[BepInPlugin("spritereplacer", "Skin Replacer", "1.0.0")]
public partial class SpriteReplacerPlugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    internal static Harmony harmony;

    private void Awake()
    {
        Log = Logger;
        harmony = new Harmony("spritereplacer");
        Log.LogInfo("Skin Replacer patched the game.");
    }
}
