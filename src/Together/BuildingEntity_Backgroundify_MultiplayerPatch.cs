/*
 * Sets a flag on a tracker component, added if absent, marking the building entity as
 * backgroundified before the game's Backgroundify runs.
 */
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;

namespace Together
{
    [HarmonyPatch(typeof(BuildingEntity), "Backgroundify")]
    public static class BuildingEntity_Backgroundify_MultiplayerPatch
    {
        private static void Prefix(BuildingEntity __instance)
        {
            __instance.GetOrAddComponent<TrackerBuildingEntityBackgroundified>().is_backgroundified = true;
        }
    }
}
