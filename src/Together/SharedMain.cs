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

    public static bool PositionIsInSimulatedChunk(Vector2 pos) => WorldInSimRange(pos);

    public static bool PositionIsInSimulatedChunk_BlockPos(Vector2Int blockPos) => WorldInSimRange(new Vector2(blockPos.x, blockPos.y));
}
