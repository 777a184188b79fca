using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;
using Util = CasualtiesTogetherUtils.Util;

namespace Together;

/// <summary>
/// Kinetic crystal knockback runs on the host, and on a client only when the touching body is its own.
/// </summary>
[HarmonyPatch(typeof(CrystalKinetic), "Touched")]
internal static class CrystalKinetic_Touched_MultiplayerPatch
{
	private static IEnumerable<CodeInstruction> Transpiler(
		IEnumerable<CodeInstruction> instructions,
		ILGenerator generator,
		MethodBase __originalMethod)
	{
		// Body lookups and shakers in Touched are rewritten before the original runs.
		return TranspilerHelpers.PatchShakers(
			BodyGetterOverrider.TranspileAll(instructions, generator, __originalMethod.DeclaringType),
			generator, __originalMethod);
	}

	/// <summary>
	/// The host and offline play run the original. A client runs it only for its own body, so
	/// knockback on other players comes from the host.
	/// </summary>
	private static bool Prefix(CrystalKinetic __instance, GameObject touched)
	{
		CrystalBehaviour crystal = __instance.crystal;
		if (!Net.IsRunning || crystal == null)
		{
			return true;
		}

		if (Net.IsServer)
		{
			return true;
		}

		// Client: only run the touch event if the touched object's body belongs to us.
		if (Utils.GetBody(touched, out Body body) && Util.IsBodyLocal(body))
		{
			return true;
		}

		return false;
	}
}
