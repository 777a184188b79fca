/*
 * Registers wall-hole objects as they are instantiated and toggles their active state by position.
 * The Instantiate postfix passes each result to Note. Note keeps only children of a Tilemap whose
 * name contains "wallholes", registers each object once by instance ID, and gives it a 64-unit
 * square zone centred on its spawn point. Tick redoes the overlap test only when a new hole was
 * noted or the local chunk changed, and it drops destroyed holes along the way.
 */
using System;
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Together;

/// Keeps a registry of spawned wall-hole objects and only activates those whose zone overlaps
/// the 3x3 chunk window around the local player (or the camera).
public static class WallholeZones
{
    private const float Zone = 64f;

    private struct Hole
    {
        public int Id;
        public GameObject Go;
        public float MinX;
        public float MinY;
        public float MaxX;
        public float MaxY;
        /// <summary>
        /// Last active state set or seen, so SetActive is called only when the state changes.
        /// </summary>
        public bool On;
    }

    private static readonly List<Hole> Holes = new(128);
    private static readonly HashSet<int> Ids = new();

    private static int _chunkX;
    private static int _chunkY;
    private static bool _haveChunk;
    /// <summary>
    /// Set by Note so the next Tick rescans even if the chunk has not changed.
    /// </summary>
    private static bool _dirty;

    internal static void Note(GameObject go)
    {
        if (go == null) return;
        var parent = go.transform.parent;
        if (parent == null || parent.GetComponent<Tilemap>() == null) return;
        var name = go.name;
        if (string.IsNullOrEmpty(name)) return;
        if (name.IndexOf("wallholes", StringComparison.OrdinalIgnoreCase) < 0) return;
        var id = go.GetInstanceID();
        if (!Ids.Add(id)) return;
        var p = go.transform.position;
        const float half = Zone / 2f;
        Holes.Add(new Hole
        {
            Id = id,
            Go = go,
            MinX = p.x - half,
            MinY = p.y - half,
            MaxX = p.x + half,
            MaxY = p.y + half,
            On = go.activeSelf
        });
        _dirty = true;
    }

    internal static void Tick()
    {
        if (Holes.Count == 0) return;
        if (!Window(out var minX, out var minY, out var maxX, out var maxY, out var cx, out var cy))
        {
            // Without a world or a viewpoint the cached chunk is forgotten, which forces a full
            // pass once both are available again.
            _haveChunk = false;
            return;
        }
        if (!_dirty && _haveChunk && _chunkX == cx && _chunkY == cy) return;
        _dirty = false;
        _haveChunk = true;
        _chunkX = cx;
        _chunkY = cy;

        for (var i = Holes.Count - 1; i >= 0; i--)
        {
            var h = Holes[i];
            if (h.Go == null)
            {
                Ids.Remove(h.Id);
                // Swap-remove: the last entry moved into slot i has already been visited by this
                // backward loop.
                var last = Holes.Count - 1;
                Holes[i] = Holes[last];
                Holes.RemoveAt(last);
                continue;
            }
            // The comparisons are strict, so a zone that only touches the window edge stays off.
            var want = h.MaxX > minX && h.MinX < maxX && h.MaxY > minY && h.MinY < maxY;
            if (h.On != want)
            {
                h.Go.SetActive(want);
                h.On = want;
                Holes[i] = h;
            }
        }
    }

    /// <summary>
    /// The window spans from chunk-1 up to chunk+2, which is three chunks, in block units. It is
    /// then shifted into world space by half the world size. With size 64, chunk x 10 and halfWidth
    /// 500: minX = 9*64-500 = 76 and maxX = 12*64-500 = 268. The local body is preferred over the
    /// camera as the viewpoint.
    /// </summary>
    private static bool Window(out float minX, out float minY, out float maxX, out float maxY,
        out int cx, out int cy)
    {
        minX = minY = maxX = maxY = 0f;
        cx = cy = 0;
        var world = WorldGeneration.world;
        if (world == null || !world.worldExists) return false;
        Vector2 pos;
        if (Util.TryGetLocalBody(out var body) && body != null) pos = body.transform.position;
        else if (Camera.main != null) pos = Camera.main.transform.position;
        else return false;

        var chunk = world.BlockToChunkPos(world.WorldToBlockPos(pos));
        cx = chunk.x;
        cy = chunk.y;
        int size = WorldGeneration.CHUNKSIZE;
        // A chunk size below 1 falls back to 64.
        if (size < 1) size = 64;
        int loX = (chunk.x - 1) * size;
        int loY = (chunk.y - 1) * size;
        int hiX = (chunk.x + 2) * size;
        int hiY = (chunk.y + 2) * size;
        minX = loX - world.halfWidth;
        minY = loY - world.halfHeight;
        maxX = hiX - world.halfWidth;
        maxY = hiY - world.halfHeight;
        return true;
    }
}

[HarmonyPatch(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Instantiate),
    new[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion), typeof(Transform) })]
internal static class WallholeSpawn_Note
{
    // Patches only the Instantiate overload that takes an original, a position, a rotation and a
    // parent. Results that are not GameObjects reach Note as null and are ignored.
    private static void Postfix(UnityEngine.Object __result)
    {
        WallholeZones.Note(__result as GameObject);
    }
}
