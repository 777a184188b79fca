/*
 * Harmony patches that adapt TraderScript to multiplayer. On a client, Start is skipped so that
 * the local standing loop and local inventory never start. The Postfix still runs: it always
 * attaches a TrackerTrader and, during a session, forces the render-driven update and sets
 * farEnoughToMove, and the host then publishes the trader through TraderCommit. Clients also skip
 * DropInventory. OnUse records the used trader and, on a client outside the trading menu, asks the
 * host through TraderCommit.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using CasualtiesTogetherUtils;
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;

namespace Together
{
    [HarmonyPatch(typeof(TraderScript), nameof(TraderScript.Start))]
    internal static class TraderScript_Start_MultiplayerPatch
    {
        private static bool Prefix(TraderScript __instance)
        {
            if (!Net.IsRunning || !Net.IsClient)
            {
                // The original Start runs when there is no session or on the host.
                return true;
            }

            // Avoid the local standing loop.
            __instance.standAmount = 0.0f;
            if (__instance.items == null)
            {
                // The original Start is skipped here, so items is set to an empty list when it is
                // null.
                __instance.items = new List<TraderItem>();
            }

            // Avoid random local inventory.
            return false;
        }

        private static void Postfix(TraderScript __instance)
        {
            __instance.GetOrAddComponent<TrackerTrader>();
            if (!Net.IsRunning)
            {
                return;
            }

            // Traders act (hostility, swings) while a player is near, seen or not.
            __instance.GetOrAddComponent<OnWillRenderObject_ForceForMPComponent>().target = __instance;
            // Keep the server state authoritative.
            __instance.farEnoughToMove = true;
            if (!Net.IsClient)
            {
                // The host clears didMove before publishing its starting state.
                __instance.didMove = false;
                TraderCommit.Publish(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(TraderScript), nameof(TraderScript.DropInventory))]
    internal static class TraderScript_DropInventory_MultiplayerPatch
    {
        private static bool Prefix(TraderScript __instance)
        {
            // The host drops inventory.
            if (Net.IsRunning && Net.IsClient)
            {
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(TraderScript), nameof(TraderScript.OnUse))]
    internal static class TraderScript_OnUse_MultiplayerPatch
    {
        private static bool Prefix(TraderScript __instance)
        {
            PlayerCamera.main.currentTrader = __instance;
            TrackerTrader.currentTrader = __instance;
            TraderPinLog.Sample("use");
            // Resolve the panel trader on the host.
            if (Net.IsRunning && Net.IsClient && !Util.IsInTradingMenu())
            {
                TraderCommit.Ask(__instance.GetOrAddComponent<TrackerTrader>());
            }

            // The original OnUse still runs on both sides after this prefix.
            return true;
        }
    }
}
