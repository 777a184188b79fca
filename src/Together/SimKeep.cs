/*
 * Keeps the chunks around chosen objects counted as simulated for a short time. Arm attaches a
 * SimKeep and sets its deadline to 10 seconds from now, never earlier than one it already has.
 * Stamp marks each live keeper's position into the given table and drops keepers that are gone or
 * expired. Covers answers the same question for a single position without a table.
 */
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together;

public sealed class SimKeep : MonoBehaviour
{
    private const float Window = 10f;

    private static readonly List<SimKeep> Live = new(8);

    /// <summary>
    /// Time.time at which this keeper expires.
    /// </summary>
    private float Until;

    public static void Arm(GameObject go)
    {
        if (go == null) return;
        var k = go.GetComponent<SimKeep>();
        if (k == null) k = go.AddComponent<SimKeep>();
        var until = Time.time + Window;
        if (until > k.Until) k.Until = until;
        if (!Live.Contains(k)) Live.Add(k);
    }

    /// same as Arm but does nothing while the object is still armed
    public static void ArmIfIdle(GameObject go)
    {
        if (go == null) return;
        var k = go.GetComponent<SimKeep>();
        if (k != null && k.Until > Time.time) return;
        Arm(go);
    }

    private void OnDestroy()
    {
        Live.Remove(this);
    }

    internal static void Stamp(bool[,] table, WorldGeneration world)
    {
        if (table == null || world == null) return;
        var now = Time.time;
        // Iterates backwards so RemoveAt does not skip the next entry. Keepers that are already
        // destroyed are only dropped from the list, while expired ones are also destroyed.
        for (var i = Live.Count - 1; i >= 0; i--)
        {
            var k = Live[i];
            if (k == null)
            {
                Live.RemoveAt(i);
                continue;
            }
            if (now >= k.Until)
            {
                Live.RemoveAt(i);
                Destroy(k);
                continue;
            }
            DraraVan.FixSimRange.Mark(table, world, k.transform.position);
        }
    }

    internal static bool Covers(Vector2 pos)
    {
        if (Live.Count == 0) return false;
        var world = WorldGeneration.world;
        if (world == null || !world.worldExists) return false;
        var now = Time.time;
        var c = world.BlockToChunkPos(world.WorldToBlockPos(pos));
        for (var i = 0; i < Live.Count; i++)
        {
            var k = Live[i];
            if (k == null || now >= k.Until) continue;
            var d = k.transform.position;
            var o = world.BlockToChunkPos(world.WorldToBlockPos(d));
            int dx = c.x - o.x; if (dx < 0) dx = -dx;
            int dy = c.y - o.y; if (dy < 0) dy = -dy;
            // A keeper covers positions whose chunk differs by at most one in x and one in y, a
            // 3x3 block. Chunks (5,5) and (6,4) match; (5,5) and (7,5) do not.
            if (dx <= 1 && dy <= 1) return true;
        }
        return false;
    }
}
