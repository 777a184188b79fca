using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together;

/// <summary>
/// Impact damage of a limb: each body takes it where it is owned (its player's own game), so the host's
/// physics copy of a remote body does not hurt it twice. <see cref="Force"/> applies it regardless.
/// </summary>
[HarmonyPatch(typeof(Limb), nameof(Limb.ImpactDamage))]
public static class Limb_ImpactDamage_MultiplayerPatch
{
    private static bool _force;

    private static bool Prefix(Limb __instance)
    {
        if (!Net.IsRunning || _force || __instance == null || __instance.body == null)
        {
            return true;
        }
        return Util.IsBodyLocal(__instance.body);
    }

    public static void Force(Limb limb, float force, Vector2 direction)
    {
        if (limb == null)
        {
            return;
        }
        _force = true;
        try
        {
            limb.ImpactDamage(force, direction);
        }
        finally
        {
            _force = false;
        }
    }
}
