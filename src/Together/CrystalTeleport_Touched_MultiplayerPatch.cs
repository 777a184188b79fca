/*
 * Replaces teleport crystal touches in a session. The host moves the touching body to a random
 * open spot near the crystal, and the machine that owns the body plays a flash and a laugh. The
 * game's own Touched is skipped whenever a crystal is present.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(CrystalTeleport), "Touched")]
internal static class CrystalTeleport_Touched_MultiplayerPatch
{
	private static bool Prefix(CrystalTeleport __instance, GameObject touched)
	{
		if (!Net.IsRunning || __instance.crystal == null)
		{
			return true;
		}

		// Touches by anything other than a body are ignored entirely in a session.
		if (!Utils.GetBody(touched, out Body body) || body == null)
		{
			return false;
		}

		if (Net.IsServer)
		{
			HostTeleportBody(__instance.crystal, body);
		}

		if (CasualtiesTogetherUtils.Util.IsBodyLocal(body))
		{
			if (PlayerCamera.main != null)
			{
				PlayerCamera.main.StartCoroutine("FlashBrief");
			}

			Sound.Play("observerlaugh", Vector2.zero, true, false, null, 1f, 1f, true, true);
		}

		return false;
	}

	private static void HostTeleportBody(CrystalBehaviour crystal, Body body)
	{
		if (crystal == null || body == null || WorldGeneration.world == null)
		{
			return;
		}

		int halfWidth = (int)WorldGeneration.world.halfWidth;
		int groundMask = LayerMask.GetMask("Ground");
		// Up to 1000 tries; if no candidate passes, the body stays where it was and its
		// consciousness and shock are left unchanged.
		for (int attempt = 0; attempt < 1000; attempt++)
		{
			// Candidates fall within 64 units of the crystal, with x clamped to 10 units inside
			// the world edges; with halfWidth 200, x stays within −190 to 190.
			Vector2 candidate = (Vector2)crystal.transform.position + UnityEngine.Random.insideUnitCircle * 64f;
			if (candidate.x < -halfWidth + 10f)
			{
				candidate.x = -halfWidth + 10f;
			}
			if (candidate.x > halfWidth - 10f)
			{
				candidate.x = halfWidth - 10f;
			}

			// A point inside ground is rejected; otherwise the ground below within 999 units is
			// found and the body is placed 3 units above it.
			if (Physics2D.OverlapPoint(candidate, groundMask))
			{
				continue;
			}

			RaycastHit2D hit = Physics2D.Raycast(candidate, Vector2.down, 999f, groundMask);
			if (!hit)
			{
				continue;
			}

			Vector2 destination = hit.point + Vector2.up * 3f;
			body.consciousness = 100f;
			body.shock = 0f;
			if (body.rb != null)
			{
				body.rb.velocity = Vector2.zero;
			}

			body.Stand(skipAnimation: false);
			// Networked bodies are moved through SetBodyPosition, and the host then resends the
			// current state unless the body is its own. Bodies without a net body just have their
			// transform moved.
			if (Util_MPExtensions.TryGetNetBody(body, out NetBody netBody) && netBody != null)
			{
				netBody.SetBodyPosition(destination);
				if (body.rb != null)
				{
					body.rb.velocity = Vector2.zero;
				}

				if (netBody.IsBodyLocal())
				{
					break;
				}

				netBody.Server_RemindPlayersCurrentState(true);
				break;
			}

			body.transform.position = destination;
			break;
		}
	}
}
