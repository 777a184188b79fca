using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;

namespace Together;

/// <summary>
/// A talker picking one of several lines: a remote player's body says what its owner's game picked
/// (the line comes over the network), so its own random pick is left out here unless forced.
/// </summary>
[HarmonyPatch(typeof(Talker), nameof(Talker.Talk), new[] { typeof(List<string>), typeof(Limb), typeof(bool), typeof(bool) })]
public static class Talker_Talk_MultiplayerPatch
{
    private static bool _force;

    private static bool Prefix(Talker __instance)
    {
        if (!Net.IsRunning || _force || __instance == null || __instance.body == null)
        {
            return true;
        }
        return !__instance.body.TryGetNetPlayer(out ScavPlayer player) || player.IsLocal;
    }

    /// <summary>Says one of the lines on this talker whoever's body it is.</summary>
    public static void Force(Talker talker, List<string> lines, Limb limb, bool important, bool force)
    {
        if (talker == null || lines == null)
        {
            return;
        }
        _force = true;
        try
        {
            talker.Talk(lines, limb, important, force);
        }
        finally
        {
            _force = false;
        }
    }
}
