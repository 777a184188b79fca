/*
 * Adjusts CryoActivate for several players. The transpiler passes the method's IL through
 * BodyGetterOverrider.TranspileAll together with the declaring type. Only when networking runs,
 * the prefix attaches or reuses a BodyGetterOverrider on the instance and calls SetNearestBody
 * before the original method runs.
 */
using System.Collections.Generic;
using MonoMod.Cil;
using LiteNetLib.Utils;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.VisualScripting;
using System.Collections;
using TMPro;

namespace Together
{
	[HarmonyPatch(typeof(CustomItemBehaviour), "CryoActivate")]
	public static class CustomItemBehaviour_CryoActivate_MultiplayerPatch
    {
		private static float last_zoomtime;
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, System.Reflection.MethodBase __originalMethod)
		{
			return BodyGetterOverrider.TranspileAll(instructions, generator, __originalMethod.DeclaringType);
		}
		private static void Prefix(CustomItemBehaviour __instance)
		{
			if (!Net.IsRunning)
				return;
            __instance.GetOrAddComponent<BodyGetterOverrider>().SetNearestBody();
        }
    }
}
