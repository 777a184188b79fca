/*
 * Works out which item ids can amputate by scanning the IL of each item's useLimbAction for a call
 * to Item.DoAmputate, caching hits in a shared set. SeedAmputateToolsFromGlobalItems fills the set
 * in advance, IsAmputateTool checks on demand, and the DoAmputate prefix adds every item that
 * actually amputates. In multiplayer the prefix also decides whether amputation runs here, becomes
 * an amputation minigame, or is skipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(Item), nameof(Item.DoAmputate))]
public static class Item_DoAmputate_MultiplayerPatch
{
    /// <summary>
    /// Entries are only added in this code and never removed.
    /// </summary>
    public static readonly HashSet<string> ItemsThatCanAmputate = new();

    public static bool IsAmputateTool(Item item)
    {
        if (item == null || string.IsNullOrEmpty(item.id))
            return false;

        if (ItemsThatCanAmputate.Contains(item.id))
            return true;

        // An exception here is treated as "not a tool" and nothing is cached, so the next call
        // scans again.
        try
        {
            var action = item.Stats?.useLimbAction;
            if (action?.Method == null)
                return false;

            if (MethodCallsDoAmputate(action.Method))
            {
                ItemsThatCanAmputate.Add(item.id);
                return true;
            }
        }
        catch
        {
            // ignored
        }

        return false;
    }

    private static bool MethodCallsDoAmputate(MethodInfo method)
    {
        if (method == null)
            return false;

        var body = method.GetMethodBody();
        if (body == null)
            return false;

        var il = body.GetILAsByteArray();

        // A call needs one opcode byte plus a four-byte token, so fewer than 5 bytes cannot hold
        // one.
        if (il == null || il.Length < 5)
            return false;

        var module = method.Module;
        // call / callvirt opcodes: 0x28 / 0x6F.
        for (var i = 0; i < il.Length - 4; i++)
        {
            // Every byte position is tried instead of decoding instructions, so operand bytes are
            // checked too; tokens that do not resolve land in the catch below.
            if (il[i] != 0x28 && il[i] != 0x6F)
                continue;

            // The token is little-endian: bytes 01 00 00 0A give 0x0A000001.
            var token = il[i + 1]
                | (il[i + 2] << 8)
                | (il[i + 3] << 16)
                | (il[i + 4] << 24);
            try
            {
                var resolved = module.ResolveMethod(token);
                if (resolved != null
                    && resolved.Name == nameof(Item.DoAmputate)
                    && resolved.DeclaringType == typeof(Item))
                {
                    return true;
                }
            }
            catch
            {
                // ignored
            }
        }

        return false;
    }

    public static void SeedAmputateToolsFromGlobalItems()
    {
        if (Item.GlobalItems == null)
            return;

        foreach (var pair in Item.GlobalItems)
        {
            var info = pair.Value;
            if (info?.useLimbAction?.Method == null)
                continue;
            if (MethodCallsDoAmputate(info.useLimbAction.Method))
                ItemsThatCanAmputate.Add(pair.Key);
        }
    }

    private static bool Prefix(Item item, Limb limb)
    {
        // The id is recorded even offline.
        ItemsThatCanAmputate.Add(item.id);
        if (!Net.IsRunning)
            return true;

        // Prosthetic limbs are amputated only on the server.
        if (limb != null && limb.HasProsthetic())
            return Net.IsServer;

        if (PlayerCamera_ApplyWoundItem_MultiplayerPatch.last_wounditem_user != null
            && PlayerCamera_ApplyWoundItem_MultiplayerPatch.last_wounditem_user.IsBodyLocal())
        {
            // When the local user works on another body's limb, an amputation minigame starts and
            // the original call is skipped.
            if (limb.body != PlayerCamera_ApplyWoundItem_MultiplayerPatch.last_wounditem_user
                && MinigameBase_EndMinigame_MultiplayerPatch.CanAmputate(limb))
            {
                MinigameBase.main.StartMinigame(new AmputationMinigame(limb), item);
                return false;
            }

            return true;
        }

        // Reached when there is no last user or that user's body is not local.
        return false;
    }
}
