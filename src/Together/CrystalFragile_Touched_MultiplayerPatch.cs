/*
 * Lets a crystal with a fragile effect break only once in a session. On the host, Prefix lets the
 * game's Touched run when an item or body touches it, records the crystal's instance id so repeat
 * touches are dropped, and sets ran so that Postfix announces the glass sound to the other
 * clients. A client reacts only to items or its own bodies, and then sends fragile_break with the
 * crystal's sync id. The host handler checks that the sender is within 8 units and uses the same
 * once-only set, then plays the sound and sets the building's health to zero.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Together;

/// <summary>
/// Host destroys the crystal; clients request via <c>fragile_break</c> and play shared effects through <c>Server_AnnounceSound</c>.
/// </summary>
[HarmonyPatch(typeof(CrystalFragile), "Touched")]
internal static class CrystalFragile_Touched_MultiplayerPatch
{
	/// <summary>
	/// Instance ids of crystals already broken on the host. Prefix and the command handler share
	/// this set, so a touch and a request cannot break the same crystal twice. Prefix clears it
	/// completely once it holds more than 256 ids, after which those ids are accepted again.
	/// </summary>
	private static readonly HashSet<int> broke = new();

	/// <summary>
	/// True only when the host let the game's Touched run on this call; Postfix reads it so the
	/// sound is announced for that call alone.
	/// </summary>
	private static bool ran;

	[CTPostInit]
	private static void Init()
	{
		ServerMain.ServerCustomCommandsDict["fragile_break"] = (plr, cmd, args) =>
		{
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

			// The sender's body must be within 8 world units of the crystal; a request from 8.5
			// units away is dropped without a reply.
			if (Vector2.Distance(plr.body.transform.position, cb.transform.position) > 8f)
			{
				return;
			}

			for (int i = 0; i < cb.effects.Count; i++)
			{
				if (cb.effects[i] is not CrystalFragile)
				{
					continue;
				}

				if (!broke.Add(cb.gameObject.GetInstanceID()))
				{
					return;
				}

				Sound.Play("glass", cb.transform.position, false, true);
				ServerMain.Server_AnnounceSound(cb.transform.position, "glass", ServerMain.AllClientIdsExceptHost);
				cb.build.health = 0f;
				return;
			}
		};
	}

	private static bool Prefix(CrystalFragile __instance, GameObject touched)
	{
		// Reset before any early return so a skipped or client-side call never leaves a true value
		// from an earlier call for Postfix.
		ran = false;
		if (!Net.IsRunning)
		{
			return true;
		}

		if (__instance == null || __instance.crystal == null || !Breaker(touched))
		{
			return false;
		}

		if (Net.IsServer)
		{
			if (!broke.Add(__instance.crystal.gameObject.GetInstanceID()))
			{
				return false;
			}

			if (broke.Count > 256)
			{
				broke.Clear();
			}

			ran = true;
			return true;
		}

		// A client requests a break only for an item or one of its own bodies; another player's
		// body touching the crystal here leads to nothing.
		if (!LocalBreaker(touched))
		{
			return false;
		}

		if (NetObjectRegistry.TryGetSyncInfo(__instance.crystal.gameObject, out SyncInfo sync) && sync != null)
		{
			LiteNetLib.Utils.NetDataWriter writer = Multiplayer.CreateNamedWriter("CustomCommand");
			writer.Put("fragile_break " + sync.syncId.id);
			LiteNetLib.DeliveryMethod method = LiteNetLib.DeliveryMethod.ReliableUnordered;
			Net.Client_Send(in method, in writer);
		}

		return false;
	}

	private static void Postfix(CrystalFragile __instance)
	{
		if (!ran || !Net.IsServer || __instance == null || __instance.crystal == null)
		{
			return;
		}

		ServerMain.Server_AnnounceSound(__instance.crystal.transform.position, "glass", ServerMain.AllClientIdsExceptHost);
	}

	private static bool Breaker(GameObject touched)
	{
		if (touched == null)
		{
			return false;
		}

		return touched.GetComponent<Item>() != null || touched.GetComponent<Body>() != null;
	}

	private static bool LocalBreaker(GameObject touched)
	{
		if (touched == null)
		{
			return false;
		}

		if (touched.GetComponent<Item>() != null)
		{
			return true;
		}

		Body b = touched.GetComponent<Body>();
		return b != null && CasualtiesTogetherUtils.Util.IsBodyLocal(b);
	}
}
