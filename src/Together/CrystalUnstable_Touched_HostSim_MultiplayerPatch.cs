/*
 * Splits the unstable crystal's arming between host and clients. The host runs the game's Touched,
 * and Postfix calls HostBroadcastUnstableArm after every host touch. A client never runs the
 * countdown: for its own body it shows a scare, a spoken line and the arm effect with a tick, then
 * sends unstable_arm with the crystal's sync id. The host handler checks that the sender is within
 * 8 units and that the timer has not started, then arms the crystal without a tick and broadcasts.
 */
using HarmonyLib;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(CrystalUnstable), "Touched")]
internal static class CrystalUnstable_Touched_HostSim_MultiplayerPatch
{
	private static bool Prefix(CrystalUnstable __instance, GameObject touched)
	{
		if (!Net.IsRunning)
		{
			return true;
		}

		if (Net.IsServer)
		{
			// Host still runs vanilla Touched (same as other CrystalEffect types).
			return true;
		}

		// Client: do not run the countdown; host is authoritative.
		if (Utils.GetBody(touched, out Body body) && CasualtiesTogetherUtils.Util.IsBodyLocal(body) && __instance.crystal != null)
		{
			// Local feedback only; the countdown itself is left to the host.
			body.eyeScareTime = 3f;
			if (body.talker != null)
			{
				body.talker.Talk("..!");
			}

			CrystalDelayedFx.OnUnstableArmed(__instance, playTick: true);

			if (NetObjectRegistry.TryGetSyncInfo(__instance.crystal.gameObject, out SyncInfo sync) && sync != null)
			{
				LiteNetLib.Utils.NetDataWriter writer = Multiplayer.CreateNamedWriter("CustomCommand");
				writer.Put("unstable_arm " + sync.syncId.id);
				LiteNetLib.DeliveryMethod method = LiteNetLib.DeliveryMethod.ReliableUnordered;
				Net.Client_Send(in method, in writer);
			}
		}

		return false;
	}

	[CTPostInit]
	private static void Init()
	{
		ServerMain.ServerCustomCommandsDict["unstable_arm"] = (plr, cmd, args) =>
		{
			if (!Net.IsServer || args == null || args.Length < 2 || plr == null || plr.body == null)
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
				if (cb.effects[i] is not CrystalUnstable unstable)
				{
					continue;
				}

				// Once the crystal's private timerStarted flag is set, for example by the host's
				// own Touched, further requests are ignored.
				if (Traverse.Create(unstable).Field("timerStarted").GetValue<bool>())
				{
					return;
				}

				CrystalDelayedFx.OnUnstableArmed(unstable, playTick: false);
				CrystalDelayedFx.HostBroadcastUnstableArm(unstable);
				return;
			}
		};
	}

	private static void Postfix(CrystalUnstable __instance)
	{
		if (Net.IsRunning && Net.IsServer)
		{
			// Called after every host Touched, including touches that did not start the timer.
			CrystalDelayedFx.HostBroadcastUnstableArm(__instance);
		}
	}
}
