/*
 * On the host, each frame adds septic shock to every live networked body near the crystal and
 * throttles each body's health sync; clients skip the crystal's Update.
 */
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;
using Util = CasualtiesTogetherUtils.Util;

namespace Together;

/// <summary>
/// Septic shock increase is host-owned (affects character state server-side); clients skip the tick.
/// </summary>
[HarmonyPatch(typeof(CrystalSeptic), "Update")]
internal static class CrystalSeptic_Update_MultiplayerPatch
{
	/// <summary>
	/// Next unscaled time at which each body's net id may send health again.
	/// </summary>
	private static readonly Dictionary<ushort, float> nextHealthSend = [];

	private static bool Prefix(CrystalSeptic __instance)
	{
		if (!Net.IsRunning)
		{
			return true;
		}

		if (__instance.crystal == null)
		{
			return false;
		}

		if (!Net.IsServer)
		{
			return false;
		}

		float crystalSize = __instance.crystal.crystalSize;
		// Sizes below 0.05 fall back to 1, giving a radius of 12 units; a size of 2 gives 24.
		if (crystalSize < 0.05f)
		{
			crystalSize = 1f;
		}

		float radius = 12f * crystalSize;
		// Scaled by frame time, so shock rises by 0.5 per second of game time.
		float amount = Time.deltaTime * 0.5f;
		float now = Time.unscaledTime;
		Vector2 pos = __instance.crystal.transform.position;
		foreach (NetBody netBody in NetBody.GetBodiesInRadius(pos, radius))
		{
			Body body = netBody != null ? netBody.body : null;
			if (body == null || !body.alive)
			{
				continue;
			}

			body.septicShock += amount;
			ushort nid = netBody.netId.id;
			if (nextHealthSend.TryGetValue(nid, out float t) && now < t)
			{
				continue;
			}

			// Shock rises every frame, but each body syncs health at most once every 0.5 unscaled
			// seconds.
			nextHealthSend[nid] = now + 0.5f;
			MedicalSync.Server_QueueSendCharacterHealth(netBody, includeBlood: true);
		}

		return false;
	}
}
