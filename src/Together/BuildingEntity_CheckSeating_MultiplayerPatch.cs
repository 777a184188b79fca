using HarmonyLib;
using UnityEngine;

namespace Together
{
    // Skip entirely on clients; seating is handled by the host.
    [HarmonyPatch(typeof(BuildingEntity), "CheckSeating")]
    internal static class BuildingEntity_CheckSeating_MultiplayerPatch
    {
        /// <summary>
        /// Returning false skips the game's check, so only offline sessions or the host run it.
        /// </summary>
        private static bool Prefix() => !Net.IsRunning || !Net.IsClient;
    }
}
