using HarmonyLib;
using UnityEngine;
using Unity.VisualScripting;

namespace Together;

/// <summary>
/// Host-side auto-register for ceiling turret, blood sucker den and blue heart
/// buildings. No-op for non-hosts and for anything already registered.
/// </summary>
internal static class LayerBuildingStream
{
    internal static void HostRegister()
    {
        if (!Net.IsServer) return;
        var world = WorldGeneration.world;
        // Nothing to scan until the world exists.
        if (world == null || !world.worldExists) return;

        // Give ceiling turrets without an ID one before registering them.
        foreach (var turret in UnityEngine.Object.FindObjectsOfType<CeilingTurret>(true))
        {
            if (turret == null) continue;
            var belt = turret.GetComponent<BuildingEntity>();
            // Try skips buildings with an empty id, so unnamed turrets would never be registered
            // without this.
            if (belt != null && string.IsNullOrEmpty(belt.id)) belt.id = "ceilingturret";
            Try(belt, true);
        }

        foreach (var den in UnityEngine.Object.FindObjectsOfType<BloodSuckerScript>(true))
        {
            var build = BuildingOf(den);
            if (build != null && string.IsNullOrEmpty(build.id)) build.id = "bloodsuckerden";
            Try(build, true);
        }
        // Blue hearts are not near-only: they are marked for joiners and registered wherever they
        // are.
        foreach (var heart in UnityEngine.Object.FindObjectsOfType<BlueHeart>(true))
            Try(BuildingOf(heart), false);
    }

    private static BuildingEntity BuildingOf(Component part)
    {
        if (part == null) return null;
        var b = part.GetComponent<BuildingEntity>();
        // Looks on the part itself first, then up its parents.
        return b != null ? b : part.GetComponentInParent<BuildingEntity>();
    }

    private static void Try(BuildingEntity build, bool nearOnly)
    {
        if (build == null || build.gameObject == null) return;
        if (string.IsNullOrEmpty(build.id)) return;
        if (NetObjectRegistry.ObjectShouldNotBeSynced(build.gameObject)) return;

        // Marked so late joiners keep it.
        if (!nearOnly)
            ComponentHolderProtocol.GetOrAddComponent<KeepForJoiners>(build.gameObject);

        // Checked after marking so buildings already registered still get the joiner marker.
        if (NetObjectRegistry.IsRegistered(build.gameObject)) return;

        // Near-only buildings are registered only once they are in simulation range.
        if (nearOnly && !SharedMain.WorldInSimRange(build.transform.position))
            return;
        NetObjectRegistry.NewGO(build.gameObject);
    }
}
