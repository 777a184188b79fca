using CasualtiesTogetherUtils;
using HarmonyLib;
using Unity.VisualScripting;

namespace Together
{
[HarmonyPatch(typeof(ManualDefibMinigame), "Update")]
public static class ManualDefibMinigame_Update_MultiplayerPatch
{
	public static void Postfix(ManualDefibMinigame __instance)
	{
		if (!Net.IsRunning) return;
		// For a patient simulated on another machine, the trace is drawn from that body's ECG
		// height instead of following it live.
		if (__instance.onTorso && __instance.limb != null && !__instance.limb.IsBodyLocal())
		{
			__instance.ecg.followBody = false;
			__instance.ecg.writeHeight = __instance.limb.body.GetECGHeight(__instance.ecg.timeToUpdate - 0.028f);
		}
	}
}

[HarmonyPatch(typeof(Minigame), "PhysicsUpdate")]
public static class Minigame_PhysicsUpdate_MultiplayerPatch
{
	public static void Postfix(Minigame __instance, ref float deltaTime)
	{
		if (!Net.IsRunning) return;
		// An AED on a remote patient steps a CPRHandler pointed at that body each physics tick.
		if (__instance is AEDMinigame aed && !aed.limb.body.IsBodyLocal())
		{
			CPRHandler cpr = MinigameBase.main.GetOrAddComponent<CPRHandler>();
			cpr.pacient = aed.limb.body;
			cpr.MG_PhysicsUpdate(deltaTime);
		}
	}
}
}
