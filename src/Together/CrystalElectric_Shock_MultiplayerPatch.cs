/*
 * Harmony patch on CrystalElectric.Shock: the transpiler applies BodyGetterOverrider.TranspileAll
 * and then PatchShakers, and under multiplayer the prefix substitutes the overrider's stored body
 * for the body argument.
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
    // CrystalElectric.Shock's body parameter is replaced by the body stored on the crystal's
    // BodyGetterOverrider when one is set.
    [HarmonyPatch(typeof(CrystalElectric), "Shock")]
    internal static class CrystalElectric_Shock_MultiplayerPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
        {
            return TranspilerHelpers.PatchShakers(BodyGetterOverrider.TranspileAll(instructions, generator, __originalMethod.DeclaringType), generator, __originalMethod);
        }

        private static bool Prefix(CrystalElectric __instance, ref Body body)
        {
            if (!Net.IsRunning || __instance.crystal == null) return true;

            // The overrider sits on the crystal, not the effect, so every effect on one crystal
            // sees the same body set by the touch or hit handling.
            var compHolder = __instance.crystal.GetOrAddComponent<BodyGetterOverrider>();
            if (compHolder.body != null) body = compHolder.body;

            // The original Shock always runs; with no stored body the caller's argument is used
            // unchanged.
            return true;
        }
    }
}
