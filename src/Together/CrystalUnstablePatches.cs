/*
 * Harmony patches that keep crystal simulation on the host during a networked session. Clients
 * skip the original unstable-crystal hit and update logic and the dripping update, except for a
 * local tick sound on hit. The host keeps unstable crystals from falling below size 0.2 and ticks
 * crystals inside simulated chunks whose renderer is off. Outside a session, every prefix lets the
 * original run.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CasualtiesTogetherUtils;
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(CrystalUnstable), nameof(CrystalUnstable.Hit))]
internal static class CrystalUnstable_Hit_HostSim_MultiplayerPatch
{
	private static IEnumerable<CodeInstruction> Transpiler(
		IEnumerable<CodeInstruction> instructions,
		ILGenerator generator,
		MethodBase __originalMethod)
	{
		// Three rewrites are chained: body getters first, then shakers, and the result goes
		// through coroutine patching.
		return TranspilerHelpers.PatchCoroutines(
			TranspilerHelpers.PatchShakers(BodyGetterOverrider.TranspileAll(instructions, generator, __originalMethod.DeclaringType), generator, __originalMethod),
			__originalMethod, null, new HashSet<string>());
	}

	private static bool Prefix(CrystalUnstable __instance)
	{
		if (!Net.IsRunning)
			return true;
		// When this gate returns true, the original Hit runs; otherwise it is skipped.
		if (CrystalMpGates.HostSimOnly(__instance))
			return true;
		// The trigger body takes priority over the last attacker, and only the client owning that
		// body hears the sound.
		Body body = CrystalLocalFx.TriggerBody ?? Body_Attack_CantHitPatch.LastAttacker;
		if (body != null && Util.IsBodyLocal(body) && __instance.crystal != null)
			Sound.Play("crystaltick", __instance.crystal.transform.position, true, false, __instance.crystal.transform, 1f, 1f, false, false);
		return false;
	}
}

[HarmonyPatch(typeof(CrystalUnstable), nameof(CrystalUnstable.Update))]
internal static class CrystalUnstable_Update_HostSim_MultiplayerPatch
{
	private static bool Prefix(CrystalUnstable __instance)
	{
		// On the host, a size such as 0.15 is reset to 1 before the original Update runs.
		if (Net.IsRunning && Net.IsServer && __instance != null && __instance.crystal != null && __instance.crystal.crystalSize < 0.2f)
			__instance.crystal.crystalSize = 1f;
		return !Net.IsRunning || Net.IsServer;
	}
}

[HarmonyPatch(typeof(CrystalDripping), nameof(CrystalDripping.Update))]
internal static class CrystalDripping_Update_HostSim_MultiplayerPatch
{
	private static bool Prefix()
	{
		return !Net.IsRunning || Net.IsServer;
	}
}

[HarmonyPatch(typeof(CrystalTemperature), "Start")]
public static class CrystalTemperature_Start_MultiplayerPatch
{
	private static void Postfix(CrystalTemperature __instance)
	{
		if (!Net.IsRunning)
			return;
		if (__instance == null)
			return;
		if (__instance.crystal != null)
			__instance.crystal.gameObject.GetOrAddComponent<HeaterMultiplayerRewrite>();
	}
}

[HarmonyPatch(typeof(ChunkScript), nameof(ChunkScript.Update))]
internal static class ChunkScript_Update_CrystalSim_MultiplayerPatch
{
	private static void Postfix(ChunkScript __instance)
	{
		if (!Net.IsRunning || !Net.IsServer || __instance == null)
			return;
		// Chunks with an enabled renderer return here, so only hidden or renderer-less chunks tick
		// their crystals.
		if (__instance.renderer != null && __instance.renderer.enabled)
			return;
		List<ISimEntity> contained = __instance.containedEntities;
		if (contained == null || contained.Count == 0)
			return;
		WorldGeneration world = WorldGeneration.world;
		if (world == null || !world.worldExists || world.generatingWorld)
			return;
		int cs = WorldGeneration.CHUNKSIZE;
		if (cs < 1)
			return;
		// This is the chunk centre in block coordinates: with CHUNKSIZE 16 and pos (2,3) it gives
		// (40,56).
		Vector2Int representative = new Vector2Int(__instance.pos.x * cs + cs / 2, __instance.pos.y * cs + cs / 2);
		if (!SharedMain.PositionIsInSimulatedChunk_BlockPos(representative))
			return;

		// Iterating backwards keeps indices valid if ChunkUpdate removes entries; non-crystals and
		// destroyed objects are skipped.
		for (int i = contained.Count - 1; i >= 0; i--)
		{
			if (contained[i] is not CrystalBehaviour crystal || crystal == null)
				continue;
			crystal.ChunkUpdate();
		}
	}
}
