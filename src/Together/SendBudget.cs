using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LiteEntitySystem;
using LiteEntitySystem.Internal;
using LiteNetLib;
using UnityEngine;

namespace Together;

// Entity rate cap. Entities that aren't kept are sent to a peer on one tick in four, picked by entity id.
[HarmonyPatch(typeof(ServerEntityManager), "SendsNow")]
internal static class SendBudget
{
    // The entity library asks, for each entity and player, whether a change goes out on this tick.
    static void Postfix(InternalEntity entity, NetPlayer player, ref bool __result) => __result = __result && Allow(entity, player);

    internal static bool Allow(InternalEntity entity, NetPlayer player)
    {
        if (player == null || entity == null || Keep(entity)) return true;
        // With no manager the tick counts as 0, so only ids whose low two bits are 0 are sent.
        ushort tick = entity.EntityManager != null ? entity.EntityManager.Tick : (ushort)0;
        // Only the low two bits are compared, so each entity goes out once every four ticks. Id 6
        // (low bits 2) is sent on ticks 2, 6, 10 and so on. The ushort tick wraps from 65535 to 0,
        // and 65536 is a multiple of four, so the cadence carries on across the wrap.
        return (entity.Id & 3) == (tick & 3);
    }

    private static bool Keep(InternalEntity entity)
    {
        // Only item syncs are throttled. Anything nearby, a crystal, or carried somewhere on a body always goes out.
        if (entity is SyncInfo info)
        {
            if (info.tracker != null && (info.tracker.isNearby || info.tracker.IsCrystal())) return true;
            if (info.go != null)
            {
                Transform parent = info.go.transform.parent;
                // Checked through the whole parent chain, so an item inside a bag that a body
                // wears also counts as carried.
                if (parent != null && parent.GetComponentInParent<Body>() != null) return true;
            }
            return false;
        }

        // Anything that is not an item sync is never throttled.
        return true;
    }
}
