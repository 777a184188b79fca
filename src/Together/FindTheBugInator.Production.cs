/*
 * Forwards liquid pours, item decay and battery updates to DraraVan.FindTheBug through Harmony
 * postfixes, and paces world work on multiplayer clients. On a client, WorldGeneration.UpdateWorld
 * is skipped while the world is generating, except while ClientFlushWorldTilemaps sets
 * FlushingClientTilemaps to redraw every chunk itself; that flag is the only state shared between
 * the coroutine and the prefix. Terrain generation enumerators are wrapped so
 * CrystalAuthority.ClientGenThrottle hears when each one begins and ends.
 */
using HarmonyLib;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.StartLiquidTransfer))]
internal static class FindTheBug_StartPour
{
    static void Postfix(WaterContainerItem wat1, WaterContainerItem wat2)
    {
        DraraVan.FindTheBug.NotePourStart(wat1, wat2);
    }
}

[HarmonyPatch(typeof(LiquidTransfer), nameof(LiquidTransfer.Finish))]
internal static class FindTheBug_PourDone
{
    static void Postfix(LiquidTransfer __instance)
    {
        if (__instance == null) return;
        DraraVan.FindTheBug.NotePourDone(__instance.transferTo,
            __instance.transferFrom, __instance.ml);
    }
}

[HarmonyPatch(typeof(Item), "HandleDecay")]
internal static class FindTheBug_Decay
{
    static void Postfix(Item __instance)
    {
        DraraVan.FindTheBug.NoteDecay(__instance);
    }
}

[HarmonyPatch(typeof(BatteryItem), "Update")]
internal static class FindTheBug_Battery
{
    static void Postfix(BatteryItem __instance)
    {
        if (__instance == null) return;
        // Passes the Item on the battery's GameObject, which is null when that object has none.
        DraraVan.FindTheBug.NoteFlash(__instance.GetComponent<Item>(), "battery-update");
    }
}

/// <summary>
/// Redraws a client's world tilemaps chunk by chunk, and skips
/// WorldGeneration.UpdateWorld on a client while its world is still
/// generating.
/// </summary>
internal static class FrameBuckets
{
    /// <summary>
    /// True while the client flushes the world tilemaps, so UpdateWorld
    /// is let through during the flush.
    /// </summary>
    internal static bool FlushingClientTilemaps;

    static bool Generating()
    {
        // Any exception while reading the flags counts as not generating, which lets UpdateWorld
        // run.
        try
        {
            if (SharedMain.LocalWorldIsGenerating) return true;
            return WorldGeneration.world != null &&
                   WorldGeneration.world.generatingWorld;
        }
        catch { return false; }
    }

    internal static System.Collections.IEnumerator ClientFlushWorldTilemaps(WorldGeneration world)
    {
        if (world == null || world.chunks == null) yield break;
        FlushingClientTilemaps = true;
        // The finally clears the flag when the loop ends or the enumerator is disposed early, so a
        // stopped flush does not keep letting UpdateWorld through.
        try
        {
            int w = world.chunkWidth;
            int h = world.chunkHeight;
            double last = Time.realtimeSinceStartupAsDouble;
            // Chunks are redrawn column by column; once more than 0.04 seconds of real time have
            // passed since the last pause, progress is shown and a frame is yielded. In a 4 by 3
            // chunk world, chunk (1, 2) shows as 6/12, since 1*3+2+1 = 6.
            for (int cx = 0; cx < w; cx++)
                for (int cy = 0; cy < h; cy++)
                {
                    world.UpdateChunk(new Vector2Int(cx, cy));
                    if (Time.realtimeSinceStartupAsDouble - last > 0.04f)
                    {
                        if (world.loadingText != null)
                            world.loadingText.text =
                                $"Loading tiles… {cx * h + cy + 1}/{w * h}";
                        yield return null;
                        last = Time.realtimeSinceStartupAsDouble;
                    }
                }
        }
        finally { FlushingClientTilemaps = false; }
    }

    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.UpdateWorld))]
    static class SkipUpdateWorldOnClient
    {
        /// <summary>
        /// Returns false, skipping UpdateWorld, only for a running client whose world is generating
        /// and which is not inside a tilemap flush.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static bool Prefix() =>
            FlushingClientTilemaps ||
            !Net.IsRunning || !Net.IsClient || !Generating();
    }
}

[HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.WorldGenerateTerrain))]
static class FrameBuckets_TerrainGenActive_MultiplayerPatch
{
    /// <summary>
    /// Last priority lets this postfix wrap whatever enumerator earlier postfixes left in __result;
    /// depth is -1 when there is no instance.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(WorldGeneration __instance, ref System.Collections.IEnumerator __result)
    {
        if (__result == null) return;
        var inner = __result;
        __result = Gate(inner,
            __instance != null ? __instance.biomeDepth : -1);
    }

    static System.Collections.IEnumerator Gate(
        System.Collections.IEnumerator inner, int depth)
    {
        // Gate is an iterator, so this runs on the first MoveNext rather than when the postfix
        // wraps it; the finally reports the end when the inner enumerator is exhausted, throws, or
        // the wrapper is disposed.
        CrystalAuthority.ClientGenThrottle.NoteTerrainBegin(depth);
        try
        {
            while (inner != null && inner.MoveNext())
                yield return inner.Current;
        }
        finally
        {
            CrystalAuthority.ClientGenThrottle.NoteTerrainEnd(depth);
        }
    }
}
