/*
 * Reworks the crystal enemy's lunge for multiplayer. Outside a session the game's own Lunge runs,
 * and on a client it is skipped. On the host the patch performs the lunge itself: it sets private
 * fields through Traverse, raycasts along the enemy's up direction, lets TrapClaim hurt the first
 * body hit, and lodges the enemy at the first hit on layer 6. The id of the body hit, or a default
 * id if there was none, goes to TrapClaim.HostManifestLunged. In a session, Awake adds a
 * BodyGetterOverrider, and the camera's FlashBrief is allowed or blocked by frame windows and a
 * feedback check held in CrystalLocalFx.
 */
using System.Security.Cryptography;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteEntitySystem;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(CrystalEnemy), "Lunge")]
internal static class CrystalEnemy_Lunge_VictimAuth_MultiplayerPatch
{
	/// <summary>
	/// Returning true lets the game's Lunge run and false skips it, so in a session only the host's
	/// version below takes effect.
	/// </summary>
	private static bool Prefix(CrystalEnemy __instance)
	{
		if (!Net.IsRunning)
		{
			return true;
		}
		if (!Net.IsServer)
		{
			return false;
		}
		Traverse stuck = Traverse.Create(__instance).Field("stuck");
		Traverse attackWarning = Traverse.Create(__instance).Field("didAttackWarning");
		LineRenderer rend = Traverse.Create(__instance).Field("rend").GetValue<LineRenderer>();
		Rigidbody2D rb = Traverse.Create(__instance).Field("rb").GetValue<Rigidbody2D>();
		Traverse.Create(__instance).Field("build").GetValue<BuildingEntity>();
		stuck.SetValue(value: true);
		attackWarning.SetValue(value: false);
		if (rend != null)
		{
			rend.endColor = rend.startColor;
			rend.startColor = Color.clear;
		}
		bool hadHit = false;
		knetid victimId = default(knetid);
		// No distance is given, so the whole ray is checked; Physics2D.RaycastAll returns hits
		// sorted nearest first.
		RaycastHit2D[] hits = Physics2D.RaycastAll(__instance.transform.position, __instance.transform.up);
		foreach (RaycastHit2D hit in hits)
		{
			if (hit.transform == null)
			{
				continue;
			}
			if (Utils.GetBody(hit.transform.gameObject, out var body))
			{
				// Only the first body along the ray counts: its net id becomes the victim and only
				// it may be hurt, while later bodies are passed over.
				if (!hadHit)
				{
					hadHit = true;
					if (Util_MPExtensions.TryGetNetBody(body, out var nb))
					{
						victimId = nb.netId;
					}
					if (TrapClaim.ManifestMayHurt(__instance, body))
					{
						TrapClaim.ManifestHurtLocal(__instance, body);
					}
				}
			}
			// A hit on layer 6 ends the lunge. The enemy is moved to the hit point and frozen
			// there, and the loop stops, so anything further along the ray is never checked.
			if (hit.transform.gameObject.layer == 6)
			{
				__instance.transform.position = hit.point;
				if (rb != null)
				{
					rb.MovePosition(hit.point);
					rb.velocity = Vector2.zero;
					rb.constraints = RigidbodyConstraints2D.FreezeAll;
				}
				Sound.Play("crystalenemylodge", __instance.transform.position);
				break;
			}
		}
		// Called even when nothing was hit, in which case victimId is still the default value.
		TrapClaim.HostManifestLunged(__instance, victimId);
		return false;
	}
}

[HarmonyPatch(typeof(CrystalEnemy), "Awake")]
internal static class CrystalEnemy_Awake_MultiplayerPatch
{
	private static void Postfix(CrystalEnemy __instance)
	{
		if (Net.IsRunning)
		{
			Unity.VisualScripting.ComponentHolderProtocol.GetOrAddComponent<BodyGetterOverrider>(__instance).SetNearestBody();
		}
	}
}

[HarmonyPatch(typeof(PlayerCamera), "FlashBrief")]
internal static class PlayerCamera_FlashBrief_CrystalLocal_MultiplayerPatch
{
	private static bool Prefix()
	{
		if (!Net.IsRunning)
		{
			return true;
		}
		// The allow window is checked first, so it wins where both windows cover a frame. For
		// example, with AllowFlashFrame 100 and BlockFlashFrame 105, frame 100 flashes, frame 103
		// is blocked, and frame 106 falls through to SuppressNonLocalFeedback.
		if (Time.frameCount <= CrystalLocalFx.AllowFlashFrame)
		{
			return true;
		}
		if (Time.frameCount <= CrystalLocalFx.BlockFlashFrame)
		{
			return false;
		}
		return !CrystalLocalFx.SuppressNonLocalFeedback();
	}
}
