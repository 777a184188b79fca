/*
 * Destroys the shuttle start doors and this component once the local player has been out of range
 * for more than five seconds.
 */
using HarmonyLib;
using UnityEngine;
using CasualtiesTogetherUtils;

namespace Together
{
	[HarmonyPatch(typeof(ShuttleStartOpen), "Update")]
	static class ShuttleStartOpen_Update_MultiplayerPatch
	{
		// State
		static float timer = 0;

		static void Postfix(ShuttleStartOpen __instance)
		{
			if(Util.IsWorldGenerated()
			   && Util.TryGetLocalBody(out Body localbody)
			   )
			{
				// Check if local player is too far
				if(!KM.DistanceCheck(__instance.transform.position, localbody.transform.position, 12f))
				{
					// Unscaled time keeps the grace period in real seconds even when the time
					// scale changes, and the static timer is one count for all instances.
					timer += Time.unscaledDeltaTime; // Track 
					if(timer > 5f) // grace period
					{
						if(log.verbose)
							log.l("ShuttleStartOpen Auto-deleted because local player is too far.");
						
						foreach(var door in __instance.doors) 
							GameObject.Destroy(door); 
						
						GameObject.Destroy(__instance); 
						timer = 0f;
					}
				}
				else
				{
					// Coming back in range restarts the count.
					timer = 0f;
				}
			}
			else // reset state
			{
				timer = 0f;
			}
		}
	}
}
