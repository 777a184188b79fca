using HarmonyLib;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.Update))]
internal static class WorldGeneration_Update_DeadHostExitPanel
{
    private static void Postfix(WorldGeneration __instance)
    {
        // The ascent layer's exit starts the group's ascent (host) or this client's own scroller.
        ConcurrentEndings.Server_TryStartAscentCutscene();
        ConcurrentEndings.TickLocalAscent();

        if (!Net.IsRunning || __instance == null || __instance.savePanel == null)
            return;

        if (Net.IsClient)
        {
            // Acts only on a frame where the game has opened the panel on a client, and hides it
            // at once.
            if (!__instance.savePanel.activeSelf)
                return;
            // With the host dead, a player already at the exit chooses on the panel (ClientAsk).
            if (ServerMain.HostBodyIsDead() && ScavPlayer.LocalPlayer != null && ScavPlayer.LocalPlayer.finishedLayer)
                return;

            __instance.savePanel.SetActive(false);
            if (PlayerCamera.main == null || PlayerCamera.main.body == null)
                return;
            PlayerCamera.main.body.forceWalk = false;

            var plr = ScavPlayer.LocalPlayer;
            // While finishedLayer stays set, no further alert fires. Nothing is marked during
            // regeneration or before the world exists.
            if (plr == null || __instance.doingRegen || __instance.generatingWorld || !__instance.worldExists || plr.finishedLayer)
                return;

            plr.finishedLayer = true;
            if (ServerMain.HostBodyIsDead() || ServerMain.GetNumberOfPlayersRequiredToFinishLayer() == 1)
                PlayerCamera.main.DoAlert(Lang.Get("layerfinish_wait_for_host"), false);
            else
                PlayerCamera.main.DoAlert(Lang.Get("layerfinish_wait_for_friends"), false);
            return;
        }

        ApplyHostExitPanel(__instance);
    }

    internal static void ApplyHostExitPanel(WorldGeneration world)
    {
        if (world == null || world.savePanel == null)
            return;
        if (world.doingRegen || world.generatingWorld || !world.worldExists)
            return;

        // The host keeps track of who is at the exit: a body at it has finished the layer until it
        // has clearly left it again.
        foreach (ScavPlayer p in ScavPlayer.AllPlayers)
        {
            if (p == null) continue;
            if (FullgameWorldCompat.IsAtLayerExit(p.body)) p.finishedLayer = true;
            else if (FullgameWorldCompat.HasLeftLayerExit(p.body)) p.finishedLayer = false;
        }

        // Recomputed every frame, so the panel closes again if players leave the exit. It is never
        // shown on the ascent layer.
        bool shouldShow = ServerMain.CheckIfEnoughPeopleAreAtLayerFinish();
        if (FullgameWorldCompat.IsAscentLayer())
            shouldShow = false;

        // SetActive is called only on a change, not every frame.
        if (world.savePanel.activeSelf != shouldShow)
            world.savePanel.SetActive(shouldShow);

        if (shouldShow && PlayerCamera.main != null && PlayerCamera.main.body != null)
            PlayerCamera.main.body.forceWalk = false;
        // An automatic host continues the run by itself, unless a host transfer is being chosen or offered.
        if (shouldShow && Multiplayer.rules.AutoContinue && !LobbyHostTransfer.PauseAutoContinue)
            world.ContinueRun();
    }
}
