using HarmonyLib;
using UnityEngine;

namespace Together;

/// <summary>
/// Destroys inactive <see cref="BuildingEntity"/> hierarchies before
/// <see cref="WorldGeneration.Clear"/> so stale buildings do not carry over into a new level.
/// </summary>
[HarmonyPatch(typeof(WorldGeneration), "Clear")]
internal static class WorldGeneration_Clear_InactiveBuildings
{
    /// <summary>
    /// FindObjectsOfType(true) also returns inactive objects. Only objects switched off themselves
    /// (activeSelf) are destroyed, not those merely under an inactive parent.
    /// </summary>
    private static void Prefix()
    {
        var buildings = UnityEngine.Object.FindObjectsOfType<BuildingEntity>(true);
        for (var i = 0; i < buildings.Length; i++)
        {
            var building = buildings[i];
            // Destroyed Unity objects compare equal to null, so these are skipped.
            if (building == null)
            {
                continue;
            }

            if (!building.gameObject.activeSelf)
            {
                UnityEngine.Object.Destroy(building.gameObject);
            }
        }
    }
}
