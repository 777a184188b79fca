/*
 * Replaces the game's recipe item lookups with CraftCommit.MatchList while a network session runs,
 * and brackets recipe list refreshes with CraftCommit.OpenPool and ClosePool. CraftSpawn carries
 * the outcome of one spawn attempt: a made item, no item, or a failure whose created objects are
 * destroyed at once.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Together;

// Outcome of one craft spawn attempt.
internal struct CraftSpawn
{
    public bool failed;
    public bool noItem;
    public Item item;
    public List<GameObject> made; // objects created by a failed attempt, to be thrown away

    public static CraftSpawn Made(Item item) => new() { item = item };
    public static CraftSpawn None() => new() { noItem = true };
    /// <summary>
    /// Discard runs before returning, so the returned failure already has made and item set to
    /// null.
    /// </summary>
    public static CraftSpawn Fail(List<GameObject> made)
    {
        var spawn = new CraftSpawn { failed = true, made = made };
        spawn.Discard();
        return spawn;
    }
    /// <summary>
    /// Because CraftSpawn is a struct, clearing made and item affects only the copy Discard is
    /// called on; a second call on that copy does nothing.
    /// </summary>
    public void Discard()
    {
        if (made == null) return;
        for (var i = 0; i < made.Count; i++) if (made[i] != null) UnityEngine.Object.Destroy(made[i]);
        made = null; item = null;
    }
}

[HarmonyPatch(typeof(Recipe), "GetItemsForRecipe")]
[HarmonyPriority(Priority.First)]
internal static class CraftCommit_GetItems
{
    /// <summary>
    /// Returning false skips the original method; when no session runs, the original runs
    /// unchanged.
    /// </summary>
    private static bool Prefix(Recipe __instance, ref List<Item> __result)
    {
        if (!Net.IsRunning) return true;
        __result = CraftCommit.MatchList(__instance, false);
        return false;
    }
}

[HarmonyPatch(typeof(Recipe), "GetItemsForRecipeThorough")]
[HarmonyPriority(Priority.First)]
internal static class CraftCommit_GetItemsThorough
{
    private static bool Prefix(Recipe __instance, ref List<Item> __result)
    {
        if (!Net.IsRunning) return true;
        __result = CraftCommit.MatchList(__instance, true);
        return false;
    }
}

[HarmonyPatch(typeof(PlayerCamera), "RefreshRecipeList")]
internal static class CraftCommit_Refresh
{
    private static void Prefix()
    {
        if (Net.IsRunning) CraftCommit.OpenPool();
    }
    /// <summary>
    /// ClosePool runs after every refresh, even when the prefix opened no pool.
    /// </summary>
    private static void Postfix() => CraftCommit.ClosePool();
}
