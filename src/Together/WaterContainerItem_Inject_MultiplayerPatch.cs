/*
 * During multiplayer, WaterContainerItem.Inject runs with the target limb's CoUtils instance
 * selected as the multiplayer override, and the postfix clears that override. The prefix also adds
 * the amount to listen_to_limb_amount when the limb matches listen_to_limb, and sets a 0.3-second
 * round-trip ignore on the container's sync info. It always returns true, so the original method
 * runs.
 */
using HarmonyLib;
using LiteNetLib.Utils;
using BepInEx;
using UnityEngine;
using CasualtiesTogetherUtils;

namespace Together
{
    [HarmonyPatch(typeof(WaterContainerItem), nameof(WaterContainerItem.Inject))]
    public static class WaterContainerItem_Inject_MultiplayerPatch
    {
        public static Limb listen_to_limb;
        public static float listen_to_limb_amount;

        static bool Prefix(WaterContainerItem __instance, Limb limb, float amount)
        {
            if (!Net.IsRunning)
                return true;

            Together.CoUtilsMultiplayer.SelectForMPOverride(Together.CoUtilsMultiplayer.GetCoUtilsInstance(limb));

            if (limb == listen_to_limb)
            {
                listen_to_limb_amount += amount;
            }

            if (NetObjectRegistry.TryGetSyncInfo(__instance.gameObject, out var sync))
            {
                sync.SetIgnoreTimeForRoundTrip(0.3f);
            }

            return true;
        }

        static void Postfix() => Together.CoUtilsMultiplayer.DeselectMPOverride();
    }
}
