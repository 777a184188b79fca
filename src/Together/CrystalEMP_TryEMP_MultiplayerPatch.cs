/*
 * Harmony patch on CrystalEMP.TryEMP that, under multiplayer, picks the body the EMP acts on
 * before the original runs and has the host broadcast the crystal's state after it. The transpiler
 * first rewrites the IL with BodyGetterOverrider.TranspileAll for the declaring type, then runs
 * PatchShakers on that result. The prefix stores the chosen body on the crystal's overrider so the
 * rewritten method reads it.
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
    // CrystalEMP.TryEMP reads the body from the crystal's BodyGetterOverrider. MP fills that from the
    // triggering body or the stored caster; the host broadcasts the crystal state afterwards.
    [HarmonyPatch(typeof(CrystalEMP), "TryEMP")]
    internal static class CrystalEMP_TryEMP_MultiplayerPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
        {
            return TranspilerHelpers.PatchShakers(BodyGetterOverrider.TranspileAll(instructions, generator, __originalMethod.DeclaringType), generator, __originalMethod);
        }

        private static bool Prefix(CrystalEMP __instance)
        {
            if (!Net.IsRunning || __instance.crystal == null) return true;
            // An effect whose activated field is already true is skipped, so the one-shot EMP
            // cannot fire again.
            if (CrystalMpGates.SkipOneShotFx(__instance)) return false;

            var compHolder = __instance.crystal.GetOrAddComponent<BodyGetterOverrider>();
            // CrystalLocalFx.TriggerBody, set while a touch or hit is being handled, wins over the
            // stored body; with neither, the original is skipped.
            Body body = CrystalLocalFx.TriggerBody ?? compHolder.body;
            if (body == null) return false;
            compHolder.body = body;
            return true;
        }

        private static void Postfix(CrystalEMP __instance)
        {
            if (!Net.IsRunning || !Net.IsServer || __instance == null || __instance.crystal == null) return;
            // Harmony still runs this postfix when the prefix returned false, so the host
            // broadcasts even when the EMP was skipped.
            CrystalAuthority.HostCaptureAndBroadcast(__instance.crystal.gameObject);
        }
    }
}
