/*
 * In a session, save-and-exit clears forced walking; the host then saves as usual, while a client
 * sends the request through ClientAsk or closes the panel and waits for the host.
 */
using HarmonyLib;

namespace Together;

[HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.SaveAndExit))]
public static class WorldGenerationSaveAndExitPatch
{
    public static bool Prefix(WorldGeneration __instance)
    {
        if (!Net.IsRunning)
            return true;
        PlayerCamera.main.body.forceWalk = false;
        if (!Net.IsClient)
            return true;
        if (LayerExitWhenHostDead.ClientAsk(__instance, true))
            return false;
        __instance.savePanel.SetActive(false);
        PlayerCamera.main.DoAlert(Lang.Get("wait_for_host"), false);
        return false;
    }
}
