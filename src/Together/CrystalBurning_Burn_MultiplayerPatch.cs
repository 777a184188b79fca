/*
 * Harmony patch on CrystalBurning.Burn: under multiplayer the prefix may swap the incoming body
 * argument, and the transpiler passes the method's IL only through TranspilerHelpers.PatchShakers.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;
using CasualtiesTogetherUtils;

namespace Together
{
    // CrystalBurning.Burn's body parameter is replaced by the body stored on the crystal's
    // BodyGetterOverrider when one is set.
    [HarmonyPatch(typeof(CrystalBurning), "Burn")]
    internal static class CrystalBurning_Burn_MultiplayerPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
        {
            return TranspilerHelpers.PatchShakers(instructions, generator, __originalMethod);
        }

        private static bool Prefix(CrystalBurning __instance, ref Body body)
        {
            if (!Net.IsRunning || __instance.crystal == null) return true;

            // GetOrAddComponent creates the overrider on first use, so its body stays null until a
            // collision or hit sets it, and the caller's body is then kept.
            var getter = __instance.crystal.GetOrAddComponent<BodyGetterOverrider>();
            if (getter.body != null) body = getter.body;

            // Always true, so the original Burn runs in every case, with the possibly replaced
            // body.
            return true;
        }
    }
}
