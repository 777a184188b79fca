/*
 * Harmony patches that change three minigames: the defibrillator estimation range comes from the
 * local body's INT, the keypad check is skipped outright, and, while networking runs, the
 * lockpicking minigame is boosted when the player carries a "lockpickingkit" item. The lockpicking
 * path goes Postfix, ApplyKit, FindKit, Scan, reading the shared Minigame.game body and possibly
 * filling its currentItem.
 */
using BepInEx;
using HarmonyLib;
using LiteEntitySystem;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using CasualtiesTogetherUtils;
using Steamworks;
using UnityEngine.UI;

namespace Together;

[HarmonyPatch(typeof(ManualDefibMinigame), nameof(ManualDefibMinigame.GetEstimationRange))]
static class ManualDefibMinigame_GetEstimationRange_MultiplayerPatch
{
    static bool Prefix(ManualDefibMinigame __instance, ref float __result)
    {
        // Example: INTFrom10 of 4 gives 70 - 20 = 50; from 13 up the value would reach 5 or less,
        // so it is clamped to 5.
        float v = 70.0f - Util.GetLocalBody().skills.INTFrom10 * 5.0f;
        if (v < 5.0f) v = 5.0f;
        __result = v;
        // Returning false skips the original method, so the __result set here is what callers get.
        return false;
    }
}
[HarmonyPatch(typeof(KeypadMinigame), nameof(KeypadMinigame.CheckForMegalovania))]
static class KeypadMinigame_CheckForMegalovania_Patch
{
    static bool Prefix(KeypadMinigame __instance)
    {
        // False on every call means the original check never runs.
        return false;
    }
}

[HarmonyPatch(typeof(LockpingMinigame), "Start")]
public static class LockpingMinigame_Start_MultiplayerPatch
{
    static void Postfix(LockpingMinigame __instance)
    {
        if (!Net.IsRunning || __instance == null) return;
        ApplyKit(__instance);
    }

    internal static void ApplyKit(LockpingMinigame game)
    {
        if (game == null || Minigame.game == null) return;

        Body body = Minigame.game.body;
        // Requires INT of at least 10, which also keeps the level below from going negative.
        if (body == null || body.skills == null || body.skills.INT < 10) return;

        Item kit = FindKit(body);
        if (kit == null) return;

        // Example: INT 13 gives level 3; pickLevel is only raised, never lowered.
        int level = body.skills.INT - 10;
        if (game.pickLevel < level)
            game.pickLevel = level;

        // Fills currentItem only when empty, so an item already in use is kept.
        if (Minigame.game.currentItem == null)
            Minigame.game.currentItem = kit;
    }

    internal static Item FindKit(Body body)
    {
        if (body == null) return null;

        if (body.slots != null)
        {
            // Slots are searched before wearables, and the first match wins.
            for (int i = 0; i < body.slots.Length; i++)
            {
                Item found = Scan(body.GetItem(i));
                if (found != null) return found;
            }
        }

        foreach (Item worn in body.GetAllWearables())
        {
            Item found = Scan(worn);
            if (found != null) return found;
        }

        return null;
    }

    private static Item Scan(Item item)
    {
        if (item == null) return null;
        if (item.id == "lockpickingkit") return item;

        Container container;
        // Only containers are searched inside; passing true includes inactive children.
        if (!item.TryGetComponent(out container)) return null;

        Item[] children = item.GetComponentsInChildren<Item>(true);
        for (int c = 0; c < children.Length; c++)
        {
            if (children[c] != null && children[c].id == "lockpickingkit")
                return children[c];
        }

        return null;
    }
}
