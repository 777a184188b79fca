using BloodLoss;
using CasualtiesTogetherUtils;
using HarmonyLib;
using Newtonsoft.Json;
using SharedScripts.network;
using System.Collections.Generic;
using System.Reflection.Emit;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.SceneManagement;
using static Together.Multiplayer;

namespace Together
{
    /*
     * Body.Attack reads the private cantHit field. The transpiler swaps each of those reads
     * for a call to Body_Attack_MultiplayerPatch.CantHitForSwing.
     */
    [HarmonyPatch(typeof(Body), nameof(Body.Attack))]
    public static class Body_Attack_CantHitPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Each matching ldfld operand must be this exact field handle.
            var fCantHit = AccessTools.Field(typeof(BuildingEntity), "cantHit");
            var mSwing = AccessTools.Method(typeof(Body_Attack_MultiplayerPatch), nameof(Body_Attack_MultiplayerPatch.CantHitForSwing));
            var list = new List<CodeInstruction>(instructions);
            int swapped = 0;
            // Instructions are edited in place, so labels and exception blocks attached to them
            // stay.
            foreach (var ins in list)
            {
                if (ins.opcode == OpCodes.Ldfld && Equals(ins.operand, fCantHit))
                {
                    // ldfld pops the instance and pushes the value. CantHitForSwing must take that
                    // instance and return the field's type.
                    ins.opcode = OpCodes.Call;
                    ins.operand = mSwing;
                    swapped++;
                }
            }
            // With nothing swapped, Attack keeps reading the field and ignores the shared rule.
            if (swapped == 0) log.warn("Body.Attack cantHit TRANSPILER: no cantHit read found, leaving stock IL");
            else if (log.verbose) log.l($"Body.Attack cantHit TRANSPILER replaced {swapped} reads");
            return list;
        }
    }
}
