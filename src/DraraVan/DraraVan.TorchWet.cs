using UnityEngine;

namespace DraraVan
{
    // A torch standing in liquid is going out: the client never lets the host raise its condition meanwhile.
    internal static class TorchWet
    {
        internal static bool InWetLiquid(Item item)
        {
            if (item == null || FluidManager.main == null || WorldGeneration.world == null) return false;
            Vector2Int block = WorldGeneration.world.WorldToBlockPos(item.transform.position);
            return FluidManager.main.GetLiquid(block) != 0;
        }
    }
}
