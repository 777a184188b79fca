/*
 * Adjusts the sleep cycle speed of living networked player bodies only for the duration of each
 * HandleBody call, restoring the saved value afterwards, and keeps piggybacking bodies at high
 * sleep quality.
 */
using HarmonyLib;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(Body), "HandleBody")]
static class Body_HandleBody_MpSleepSpeed
{
	static void Prefix(Body __instance, out float __state)
	{
		__state = __instance.sleepCycleSpeed;

		if (!Net.IsRunning || __instance == null || !__instance.alive)
			return;

		if (!__instance.TryGetNetBody(out NetBody nb) || !nb.IsPlayer)
			return;

		float factor = 1f;

		if (ServerMain.TryGetLivingEnergyMedian(out float medianEnergy))
		{
			// Example: energy 70 against median 50 gives diff 0.2, so the factor is 1.2 while
			// conscious and 0.8 while unconscious, clamped to 0.01 through 3.
			float diff = (__instance.energy - medianEnergy) * 0.01f;
			if (!__instance.conscious)
				diff = -diff;
			factor *= Mathf.Clamp(1f + diff, 0.01f, 3f);
		}

		if (!Multiplayer.rules.DisableSleep && __instance.sleeping && !__instance.conscious)
		{
			if (!ServerMain.CheckIfEveryoneIsSleeping())
			{
				float t = 0f;
				if (nb.soloSleepBonusStart < 0f)
					nb.soloSleepBonusStart = Time.realtimeSinceStartup;
				if (nb.soloSleepBonusStart >= 0f)
					t = Mathf.Clamp01((Time.realtimeSinceStartup - nb.soloSleepBonusStart) / 10f);
				factor *= Mathf.Lerp(1f, 3f, t);
			}
		}
		else
			nb.soloSleepBonusStart = -1f;

		if (factor != 1f)
			__instance.sleepCycleSpeed = __state * factor;
	}

	static void Postfix(Body __instance, float __state)
	{
		if (__instance != null)
			__instance.sleepCycleSpeed = __state;
	}
}

[HarmonyPatch(typeof(Body), "HandleGroundedState")]
static class Body_HandleGroundedState_PiggySleep
{
	static void Postfix(Body __instance)
	{
		if (!Net.IsRunning || __instance == null || !__instance.alive)
			return;

		if (__instance.TryGetNetBody(out NetBody nb) && nb.piggybacking_on != null)
		{
			__instance.curSleep = Body.SleepQuality.High;
		}
	}
}
