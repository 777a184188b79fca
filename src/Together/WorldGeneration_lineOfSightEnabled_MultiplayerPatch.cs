using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together
{
    [HarmonyPatch(typeof(WorldGeneration), "lineOfSightEnabled", MethodType.Getter)]
	static class WorldGeneration_lineOfSightEnabled_MultiplayerPatch
	{
		static void Postfix(WorldGeneration __instance, ref bool __result)
		{
			// While visuals are overridden, line of sight reads as disabled and the vision mask is
			// cleared, only once the camera exists.
			if(__result && PlayerCamera_HandleScreenShaders_MultiplayerPatch.CURRENTLY_OVERRIDING_VISUALS)
			{
				__result = false;

				if(PlayerCamera.main != null) // i don't know the lifetime for this, do not call on Awake
					PlayerCamera.main.LOSHole.GetComponent<VisionMask>().ClearMask();
			}
		}
	}
}
