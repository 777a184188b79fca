/*
 * Routes healing crystal touches through the host in a session. Prefix drops crystals already
 * marked activated or already dark, then marks this one activated. For the local player's own body
 * it plays a flash and sound, and a client also sends healing_touch with the crystal's sync id. On
 * the host, Prefix heals the body, turns the crystal black, queues a health sync and calls
 * HostCaptureAndBroadcast. The command handler repeats those host steps for the sender once it has
 * checked the distance, the same spent checks and that the sender is alive.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteEntitySystem;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using Util = CasualtiesTogetherUtils.Util;

namespace Together;

/// <summary>
/// Healing is applied by the host; a client touching the crystal asks the host through <c>healing_touch</c>.
/// </summary>
[HarmonyPatch(typeof(CrystalHealing), "Touched")]
internal static class CrystalHealing_Touched_MultiplayerPatch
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

	private static bool Prefix(CrystalHealing __instance, GameObject touched)
	{
		if (!Net.IsRunning)
		{
			return true;
		}
		// A crystal whose sprite is already near black counts as used even if this machine never
		// marked it activated.
		if (CrystalMpGates.SkipOneShotFx(__instance) || CrystalLooksSpent(__instance))
		{
			return false;
		}
		if (__instance.crystal == null || !Utils.GetBody(touched, out Body body) || body == null || !body.alive)
		{
			return false;
		}

		// Marked on host and client alike once a live body touches, so the gate above stops any
		// later touch on this machine.
		CrystalMpGates.MarkActivated(__instance);
		// Feedback and the client request happen only for the local player's own body; on a
		// client, a touch by any other body does nothing more.
		if (PlayerCamera.main != null && body == PlayerCamera.main.body)
		{
			PlayerCamera.main.StartCoroutine("FlashBrief");
			Sound.Play("crystalheal", __instance.crystal.transform.position, true);
			if (!Net.IsServer && NetObjectRegistry.TryGetSyncInfo(__instance.crystal.gameObject, out var sync) && sync != null)
			{
				NetDataWriter writer = Multiplayer.CreateNamedWriter("CustomCommand");
				writer.Put("healing_touch " + sync.syncId.id);
				DeliveryMethod method = DeliveryMethod.ReliableUnordered;
				Net.Client_Send(in method, in writer);
			}
		}

		// Only the host changes health values; a client applies no healing itself.
		if (Net.IsServer)
		{
			ApplyHeal(body);
			__instance.crystal.SetColor(Color.black);
			if (Util_MPExtensions.TryGetNetBody(body, out NetBody netBody) && netBody != null)
			{
				MedicalSync.Server_QueueSendCharacterHealth(netBody, includeBlood: true);
			}
			CrystalAuthority.HostCaptureAndBroadcast(__instance.crystal.gameObject);
		}

		return false;
	}

	[CTPostInit]
	private static void Init()
	{
		ServerMain.ServerCustomCommandsDict["healing_touch"] = (plr, cmd, args) =>
		{
			// Requests are dropped without a reply on bad arguments, an unknown id, missing
			// effects, or a sender more than 8 units away.
			if (!Net.IsServer || plr == null || plr.body == null || args == null || args.Length < 2)
			{
				return;
			}
			if (!ushort.TryParse(args[1], out ushort crystalNetId))
			{
				return;
			}
			if (!NetObjectRegistry.TryGetSyncInfo((knetid)crystalNetId, out SyncInfo sync) || sync == null || sync.go == null)
			{
				return;
			}
			if (!sync.go.TryGetComponent<CrystalBehaviour>(out CrystalBehaviour cb) || cb.effects == null)
			{
				return;
			}
			if (Vector2.Distance(plr.body.transform.position, cb.transform.position) > 8f)
			{
				return;
			}
			for (int i = 0; i < cb.effects.Count; i++)
			{
				if (cb.effects[i] is not CrystalHealing healing)
				{
					continue;
				}
				// Same gates as Prefix, so a request that arrives after the crystal was used does
				// nothing.
				if (CrystalMpGates.SkipOneShotFx(healing) || CrystalLooksSpent(healing))
				{
					return;
				}
				if (!plr.body.alive)
				{
					return;
				}
				ApplyHeal(plr.body);
				if (healing.crystal != null)
				{
					healing.crystal.SetColor(Color.black);
				}
				CrystalMpGates.MarkActivated(healing);
				if (Util_MPExtensions.TryGetNetBody(plr.body, out NetBody netBody) && netBody != null)
				{
					MedicalSync.Server_QueueSendCharacterHealth(netBody, includeBlood: true);
				}
				CrystalAuthority.HostCaptureAndBroadcast(cb.gameObject);
				return;
			}
		};
	}

	/// <summary>
	/// Returns false when the crystal or sprite is missing, so such a crystal is never treated as
	/// spent.
	/// </summary>
	private static bool CrystalLooksSpent(CrystalHealing healing)
	{
		if (healing?.crystal == null || healing.crystal.sprite == null)
		{
			return false;
		}

		Color c = healing.crystal.sprite.color;
		// All three channels must be below 0.08: (0.05, 0.05, 0.05) is spent, while (0.1, 0, 0) is
		// not.
		return c.r < 0.08f && c.g < 0.08f && c.b < 0.08f;
	}

	/// <summary>
	/// Lerp moves a value part of the way toward a target: brainHealth 40 becomes 40 + (100 − 40) ×
	/// 0.1 = 46, and thirst 25 becomes 25 + 100 × 0.25 = 50. Multipliers remove a share of a
	/// condition, while temperature, pain and fibrillation are set outright.
	/// </summary>
	private static void ApplyHeal(Body body)
	{
		if (body.talker != null)
		{
			body.talker.Talk(Locale.GetCharacter("magicheal"));
		}

		body.brainHealth = Mathf.Lerp(body.brainHealth, 100f, 0.1f);

		if (body.limbs != null)
		{
			// Each non-null limb gets the same fixed changes, and its pain is cleared.
			foreach (Limb limb in body.limbs)
			{
				if (limb == null)
				{
					continue;
				}
				limb.bleedAmount -= 10f;
				limb.muscleHealth += 25f;
				limb.skinHealth += 25f;
				limb.infectionAmount -= 40f;
				limb.pain = 0f;
			}
		}

		body.happiness += 2f;
		body.internalBleeding *= 0.5f;
		body.septicShock *= 0.5f;
		body.sicknessAmount *= 0.66f;
		body.strokeAmount *= 0.1f;
		body.temperature = 37f;
		body.thirst = Mathf.Lerp(body.thirst, 125f, 0.25f);
		body.hunger = Mathf.Lerp(body.hunger, 125f, 0.25f);
		body.radiationSickness *= 0.75f;
		body.fibrillationProgress = 0f;
		body.bloodVolume = Mathf.Lerp(body.bloodVolume, 100f, 0.1f);
	}
}
