using BepInEx.Logging;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CasualtiesTogetherUtils;

namespace Together;

/// <summary>
/// The multiplayer mod's plugin: applies the mod's Harmony patches unless the player switched the mod off
/// from its settings tab before a restart.
/// </summary>
[BepInPlugin("together.multiplayer", "Together", MOD_VERSION)]
public class Plugin : BaseUnityPlugin
{
    public const string MOD_VERSION = "1.0.0";
    internal const string ForceDisableKey = "CasualtiesMP_FORCE_DISABLE_MP_MOD";

    public static Plugin main;
    public static ManualLogSource log;
    public static Harmony harmony;

    private void Awake()
    {
        main = this;
        log = Logger;
        // One switch for the extra detail of both logs (Together.log's and the session's).
        var verbose = Config.Bind("Debug", "Verbose", false, "Extra detail in the log: entity events, item and sleep reports, the evidence loggers.");
        Together.log.verbose = Multiplayer.verbose = verbose.Value;
        verbose.SettingChanged += (_, __) => Together.log.verbose = Multiplayer.verbose = verbose.Value;

        // Switching the mod off lasts for one start: the flag is cleared as it is read.
        if (PlayerPrefsExtended.GetBool(ForceDisableKey, false))
        {
            PlayerPrefsExtended.SetBool(ForceDisableKey, false);
            PlayerPrefs.Save();
            log.LogWarning("The multiplayer mod was switched off for this start; it loads again next time.");
            return;
        }

        harmony = new Harmony("together.multiplayer");
        int patched = PatchNamespace(harmony, ns => ns == "Together" || ns.StartsWith("Together.") || ns == "CasualtiesTogetherUtils", log);
        log.LogInfo($"Together {MOD_VERSION} patched the game ({patched} patch classes).");
        Multiplayer.Init();
        // The chat's, voice chat's and carry (fall catch) key binds, and the teammate list.
        Chat.RegisterKeybind();
        Voicechat.RegisterKeybind();
        Settings_DefaultSettings_Patch.AddCustomBind("casualtiestogether_carry", UnityEngine.KeyCode.C);
        UI.TeammateList.TeammateListHost.Create(gameObject, Config, Logger);
        // The mod's own launcher on the main menu and the names over the other players in a world.
        gameObject.AddComponent<CulMpMenu>();
        gameObject.AddComponent<CulMpOverlay>();
    }

    /// <summary>
    /// Applies the attribute patches of this assembly whose namespace the filter accepts: the three plugins
    /// share the assembly, so each patches only its own classes. A failed class is logged and skipped.
    /// </summary>
    internal static int PatchNamespace(Harmony h, System.Func<string, bool> filter, ManualLogSource logTo)
    {
        int n = 0;
        foreach (System.Type t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            if (t.Namespace == null || !filter(t.Namespace) || !t.GetCustomAttributes(typeof(HarmonyPatch), true).Any()) continue;
            try { h.CreateClassProcessor(t).Patch(); n++; }
            catch (System.Exception e) { logTo.LogError($"Patch {t.FullName} failed: {e.InnerException?.Message ?? e.Message}"); }
        }
        return n;
    }

    /// <summary>Starts the game again (used after the mod was switched off) and quits this instance.</summary>
    public static void RestartGame()
    {
        try
        {
            if (File.Exists(Paths.ExecutablePath)) Process.Start(Paths.ExecutablePath);
        }
        catch (System.Exception e) { log?.LogError("Restart failed: " + e.Message); }
        Application.Quit();
    }

    /// <summary>The mod's per-frame parts that belong to no object of their own.</summary>
    private void LateUpdate()
    {
        using (FindTheBugInator.Time(FindTheBugInator.Late))
        {
            FallCatch.Tick();
            Voicechat.Tick();
        }
        using (FindTheBugInator.Time(FindTheBugInator.Crystals)) CrystalAuthority.ClientTickBlankResync();
    }
}
