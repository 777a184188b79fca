/*
 * In a session, the shy crystal's Touched runs fully only where CrystalMpGates.HostSimOnly allows.
 * Elsewhere only a local body's first touch plays a laugh at the crystal and marks it activated.
 */
using HarmonyLib;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(CrystalShy), "Touched")]
internal static class CrystalShy_Touched_MultiplayerPatch
{
	private static bool Prefix(CrystalShy __instance, GameObject touched)
	{
		if (!Net.IsRunning)
		{
			return true;
		}

		if (CrystalMpGates.HostSimOnly(__instance))
		{
			return true;
		}

		if (CrystalMpGates.SkipOneShotFx(__instance))
		{
			return false;
		}

		if (Utils.GetBody(touched, out Body body) && CasualtiesTogetherUtils.Util.IsBodyLocal(body) && __instance.crystal != null)
		{
			Sound.Play("observerlaugh", __instance.crystal.transform.position, true);
			CrystalMpGates.MarkActivated(__instance);
		}

		return false;
	}
}
