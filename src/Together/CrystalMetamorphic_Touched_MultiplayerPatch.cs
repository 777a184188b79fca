/*
 * In a session, the metamorphic crystal's Touched runs only where CrystalMpGates.HostSimOnly
 * allows it. Elsewhere the call is skipped, and only a local body's first touch gives a flash and
 * a laugh, after which MarkActivated makes SkipOneShotFx drop later touches.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(CrystalMetamorphic), "Touched")]
internal static class CrystalMetamorphic_Touched_MultiplayerPatch
{
	private static IEnumerable<CodeInstruction> Transpiler(
		IEnumerable<CodeInstruction> instructions,
		ILGenerator generator,
		MethodBase __originalMethod)
	{
		return TranspilerHelpers.PatchCoroutines(
			instructions,
			__originalMethod,
			emitBlocked: null,
			injectedCoroutines: []);
	}

	private static bool Prefix(CrystalMetamorphic __instance, GameObject touched)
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

		// Bodies belonging to other players give no feedback on this machine.
		if (Utils.GetBody(touched, out Body body) && CasualtiesTogetherUtils.Util.IsBodyLocal(body) && __instance.crystal != null)
		{
			PlayerCamera.main.StartCoroutine("FlashBrief");
			Sound.Play("crystalenemylaugh", __instance.crystal.transform.position, true);
			CrystalMpGates.MarkActivated(__instance);
		}

		return false;
	}
}
