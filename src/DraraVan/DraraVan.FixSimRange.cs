using UnityEngine;

namespace DraraVan
{
    // Keeps the chunks around an armed object simulated: the 3x3 chunks around the position are marked.
    internal static class FixSimRange
    {
        internal static void Mark(bool[,] table, WorldGeneration world, Vector2 pos)
        {
            if (table == null || world == null) return;
            Vector2Int c = world.BlockToChunkPos(world.WorldToBlockPos(pos));
            for (int x = c.x - 1; x <= c.x + 1; x++)
                for (int y = c.y - 1; y <= c.y + 1; y++)
                    if (x >= 0 && y >= 0 && x < table.GetLength(0) && y < table.GetLength(1)) table[x, y] = true;
        }
    }
}
