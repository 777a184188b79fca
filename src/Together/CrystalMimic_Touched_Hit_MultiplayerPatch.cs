/*
 * In a session, the mimic crystal's Touched and Hit run fully only where
 * CrystalMpGates.HostSimOnly allows. Elsewhere both are skipped and play a non-positional laugh
 * once for a local body, which MarkActivated records so that SkipOneShotFx drops later calls.
 */
using HarmonyLib;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(CrystalMimic), "Touched")]
internal static class CrystalMimic_Touched_MultiplayerPatch
{
	private static bool Prefix(CrystalMimic __instance, GameObject touched)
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

		if (Utils.GetBody(touched, out Body body) && CasualtiesTogetherUtils.Util.IsBodyLocal(body))
		{
			Sound.Play("observerlaugh", Vector2.zero, true, false, null, 1f, 1f, true, true);
			CrystalMpGates.MarkActivated(__instance);
		}

		return false;
	}
}

[HarmonyPatch(typeof(CrystalMimic), "Hit")]
internal static class CrystalMimic_Hit_MultiplayerPatch
{
	private static bool Prefix(CrystalMimic __instance, AttackInfo atk)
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

		// Hit gets no touched object, so the body is taken from CrystalLocalFx.TriggerBody, or
		// else from the last attacker recorded by Body_Attack_CantHitPatch.
		Body victim = CrystalLocalFx.TriggerBody ?? Body_Attack_CantHitPatch.LastAttacker;
		if (victim != null && CasualtiesTogetherUtils.Util.IsBodyLocal(victim))
		{
			Sound.Play("observerlaugh", Vector2.zero, true, false, null, 1f, 1f, true, true);
			CrystalMpGates.MarkActivated(__instance);
		}

		return false;
	}
}
