using HarmonyLib;
using UnityEngine;
using Util = CasualtiesTogetherUtils.Util;

namespace Together;

/// <summary>
/// While a dead-but-eligible body is still between attempts, periodic healing crystals can still start last stand
/// without touch.
/// </summary>
[HarmonyPatch(typeof(CrystalHealing), "Update")]
internal static class CrystalHealing_Update_DeadLastStand_MultiplayerPatch
{
	/// <summary>
	/// World units from the crystal; only ghosts within this range are candidates (nearest wins among eligible ghosts).
	/// </summary>
	private const float ReviveRange = 10f;

	/// <summary>
	/// Runs on the host only. An unused crystal picks at most one dead player and spends itself on
	/// them.
	/// </summary>
	private static void Postfix(CrystalHealing __instance)
	{
		if (!Net.IsRunning || !Net.IsServer || __instance == null || __instance.crystal == null)
		{
			return;
		}

		if (Traverse.Create(__instance).Field("activated").GetValue<bool>())
		{
			return;
		}

		if (!Multiplayer.rules.LastStandAllowed)
		{
			return;
		}

		Vector2 cp = __instance.crystal.transform.position;
		Body best = null;
		// Starting from ReviveRange drops ghosts farther than 10 units. A later ghost at an equal
		// distance replaces the earlier one.
		float bestDist = ReviveRange;
		foreach (ScavPlayer sp in ScavPlayer.AllDeadPlayers)
		{
			if (sp == null || sp.body == null)
			{
				continue;
			}

			Body b = sp.body;
			// Bodies that already rolled or tried last stand are skipped, so each body gets only
			// one attempt.
			if (b.alive || b.succesfullyRolledLastStand || b.triedRollingLastStand)
			{
				continue;
			}

			float d = Vector2.Distance(b.transform.position, cp);
			if (d > bestDist)
			{
				continue;
			}

			bestDist = d;
			best = b;
		}

		if (best == null)
		{
			return;
		}

		// activated is set before ForceLastStand, so the crystal stays spent even if that call
		// throws.
		Traverse.Create(__instance).Field("activated").SetValue(true);
		__instance.crystal.SetColor(Color.black);
		Sound.Play("crystalheal", __instance.crystal.transform.position);
		// End runs in finally, so the local effect context never outlives this call.
		CrystalLocalFx.Begin(best, __instance.crystal);
		try
		{
			Body_TryLastStand_MultiplayerPatch.ForceLastStand(best);
		}
		finally
		{
			CrystalLocalFx.End();
		}

		if (__instance.crystal.build != null)
		{
			__instance.crystal.build.SetHealth(0f, true);
		}

		CrystalAuthority.HostCaptureAndBroadcast(__instance.crystal.gameObject);
	}
}
