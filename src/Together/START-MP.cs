/*
 * Decides when a piggyback carry must end during the endings, and keeps ending music at full
 * cutscene volume. Blocked is the one rule for carries: they are always free when the rules allow
 * it; otherwise, once the scientist is dead, a chipped player cannot be carried, and the carrier's
 * surgery state in MacroFleshRebuilderMp decides the rest. DropIllegal scans every net body, and
 * DropFor ends one carrier's carry.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using CasualtiesTogether;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;

namespace Together;

public static class EndingCarry
{
    public static bool Blocked(NetBody carried, NetBody carrier)
    {
        if (carried == null || carrier == null || Multiplayer.rules.AlwaysAllowCarry)
            return false;
        if (ConcurrentEndings.ScientistDead && IsChippedPlayer(carried))
            return true;
        return MacroFleshRebuilderMp.BlocksCarry(carrier);
    }

    public static void DropIllegal()
    {
        List<NetBody> bad = null;
        // Offenders are gathered first and released in a second pass, so the scan over
        // all_instances finishes before any carry changes.
        foreach (var nb in NetBody.all_instances)
        {
            if (nb == null || nb.piggybacking_on == null) continue;
            if (!Blocked(nb, nb.piggybacking_on)) continue;
            (bad ??= new List<NetBody>()).Add(nb);
        }

        if (bad == null) return;
        for (int i = 0; i < bad.Count; i++)
        {
            if (bad[i] != null && bad[i].piggybacking_on != null)
                bad[i].StopPiggyback();
        }
    }

    public static void DropFor(NetBody carrier)
    {
        if (carrier == null) return;
        var c = carrier.carrying_person;
        if (c != null && c.piggybacking_on != null)
            c.StopPiggyback();
    }

    private static bool IsChippedPlayer(NetBody nb)
    {
        // A body without a player counts as unchipped here, so the scientist rule never blocks
        // carrying it.
        if (nb == null || nb.plr == null) return false;
        return !nb.plr.IsUnchipped();
    }
}

/// <summary>
/// Keeps the music at full cutscene volume in the endings (depth 10 and beyond).
/// </summary>
[HarmonyPatch(typeof(MusicManager), nameof(MusicManager.PlaySong))]
internal static class MusicManager_PlaySong_EndingAudible
{
    private static void Postfix()
    {
        if (MusicManager.main == null || WorldGeneration.world == null)
        {
            return;
        }

        // Runs after every PlaySong, so each new song from depth 10 on has its multiplier set back
        // to 1.
        if (WorldGeneration.world.biomeDepth >= 10)
        {
            MusicManager.main.cutsceneVolMult = 1f;
        }
    }
}
