/*
 * Keeps the teammate list's unchipped state current by following the game's SetUnchipped calls on
 * player bodies and on world generation.
 */
using HarmonyLib;
using UnityEngine;

namespace Together.UI.TeammateList;

[HarmonyPatch(typeof(NetBody), "SetUnchipped")]
internal static class ChipCachePatch
{
    private static void Postfix(NetBody __instance, bool unchipped)
    {
        if (__instance == null) return;
        TeammateListHost.NoteUnchipped(__instance.plr, unchipped);
    }
}

[HarmonyPatch(typeof(WorldGeneration), "SetUnchipped")]
internal static class WorldUnchippedChipCachePatch
{
    private static void Postfix(bool unchipped)
    {
        TeammateListHost.ViewerUnchipped = unchipped;
        // The game's chip removal is the local player's body's too.
        if (NetBody.TryGetLocalNetBody(out NetBody me)) me.SetUnchipped(unchipped);
        // When Roster is null, no chip flags are resampled.
        TeammateListHost.Roster?.ResampleChipFlags();
    }
}
