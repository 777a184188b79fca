/*
 * Runs after the game's DrinkLiquid and sends the server a drink message, but only in a networked
 * session and only when the drinking body is local and alive.
 */
using HarmonyLib;
using UnityEngine;
using CasualtiesTogetherUtils;

namespace Together
{

	[HarmonyPatch(typeof(FluidManager), "DrinkLiquid")]
	static class FluidManagerDrinkLiquidPatch
	{
		static void Postfix(FluidManager __instance, Vector2Int pos, Body body)
		{
			if(Net.IsRunning && body.IsBodyLocal() && body.alive)
			{
				// Only draws a marker when net event visualisation is turned on.
				if(DebugHelp._DEV_VISUALISE_NET_EVENTS)
				{
					DebugHelp.OnNetEvent(body.transform.position, "C: PlayerDrinkLiquid");
				}
				
				Multiplayer.Client_SendSimpleMessageToServer((byte)NetmsgId.SERVER_DrinkLiquid);
			}
		}
	}
}
