/*
 * Syncs the shuttle door's starting position through the shared world state: the server publishes
 * its own generated position, and clients move their door to that value.
 */
using HarmonyLib;
using UnityEngine;
using CasualtiesTogetherUtils;

namespace Together
{
	[HarmonyPatch(typeof(ShuttleStartOpen), "Start")]
	static class ShuttleStartOpen_Start_MultiplayerPatch
	{
		static void Postfix(ShuttleStartOpen __instance)
		{
			if(!Net.IsRunning) return;

			// Nothing happens until the world state exists, so a client whose Start runs before
			// that keeps its own position.
			if(ClientMain.ServerWorldState != null)
			{
				// =============================================================
				// Server: Position generated locally, now set syncvar
				// =============================================================
				if(Net.IsServer)
				{
					ClientMain.ServerWorldState.shuttleDoorPosition.Value = __instance.transform.position;
				}
				// =============================================================
				// Client: Set position to syncvar
				// =============================================================
				else
				{
					__instance.transform.position = ClientMain.ServerWorldState.shuttleDoorPosition.Value;
				}
			}
		}
	}


}
