using System.Linq;
using UnityEngine;

namespace Together;

/// <summary>What host and clients both track of the world: whether it is generated, cutscenes, and which places are simulated.</summary>
public static class SharedMain
{
    public static bool LocalWorldIsGenerated;
    public static bool LocalWorldIsGenerating;
    public static double LastWorldgenFinishTime;
    public static bool IsInCutscene;

    /// <summary>How far players may reach to use, give or pat something of another player.</summary>
    public static float max_player_interaction_distance = 12f;

    /// <summary>How far from a player the world is simulated.</summary>
    public static float SIM_RANGE = 96f;

    /// <summary>A place is simulated while a player's body is within SIM_RANGE of it (or when there are no players).</summary>
    public static bool WorldInSimRange(Vector2 pos)
    {
        bool any = false;
        foreach (ScavPlayer p in ScavPlayer.AllPlayers)
        {
            if (p == null || p.body == null) continue;
            any = true;
            if (((Vector2)p.body.transform.position - pos).sqrMagnitude <= SIM_RANGE * SIM_RANGE) return true;
        }
        return !any;
    }

    /// <summary>The host's simulated chunks: the 3x3 chunks around each player's body and each kept object (SimKeep).</summary>
    private static bool[,] simulatedChunks;

    /// <summary>The host stamps its simulated chunks afresh (each physics step); expired keeps go.</summary>
    internal static void StampSimulatedChunks()
    {
        WorldGeneration world = WorldGeneration.world;
        if (world == null) return;
        if (simulatedChunks == null || simulatedChunks.GetLength(0) != world.chunkWidth || simulatedChunks.GetLength(1) != world.chunkHeight)
            simulatedChunks = new bool[world.chunkWidth, world.chunkHeight];
        else System.Array.Clear(simulatedChunks, 0, simulatedChunks.Length);
        bool any = false;
        foreach (ScavPlayer p in ScavPlayer.AllPlayers)
            if (p != null && p.body != null) { any = true; DraraVan.FixSimRange.Mark(simulatedChunks, world, p.body.transform.position); }
        SimKeep.Stamp(simulatedChunks, world);
        // With no players everything is simulated, as in WorldInSimRange.
        if (!any) simulatedChunks = null;
    }

    /// <summary>On the host, whether the place lies in a simulated chunk; a client, which has no such chunks, goes by the range.</summary>
    public static bool PositionIsInSimulatedChunk(Vector2 pos)
        => Net.IsServer && WorldGeneration.world != null ? PositionIsInSimulatedChunk_BlockPos(WorldGeneration.world.WorldToBlockPos(pos)) : WorldInSimRange(pos);

    /// <summary>Before the first stamp, and while no player has a body, every chunk counts as simulated.</summary>
    public static bool PositionIsInSimulatedChunk_BlockPos(Vector2Int blockPos)
    {
        bool[,] t = simulatedChunks;
        if (t == null || WorldGeneration.world == null) return true;
        Vector2Int c = WorldGeneration.world.BlockToChunkPos(blockPos);
        return c.x >= 0 && c.y >= 0 && c.x < t.GetLength(0) && c.y < t.GetLength(1) && t[c.x, c.y];
    }
}
