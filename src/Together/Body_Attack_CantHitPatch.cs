using CasualtiesTogetherUtils;
using HarmonyLib;
using Newtonsoft.Json;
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
     * for a call to Body_Attack_CantHitPatch.CantHitForSwing.
     */
    [HarmonyPatch(typeof(Body), nameof(Body.Attack))]
    public static class Body_Attack_CantHitPatch
    {
        /// <summary>The body whose Attack runs (or ran last).</summary>
        public static Body LastAttacker;
        /// <summary>One-shot flag for the next Attack; cleared once an Attack has run or been skipped.</summary>
        public static bool ForceOnlyRetrieveAttackInfo;

        /// <summary>Which body's swing set a building's cantHit.</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BuildingEntity, Body> hitBy = new();

        /// <summary>
        /// The shared rule: in a session several bodies swing at the same buildings, and a building's
        /// cantHit only stops the swing of the body that hit it, not another player's.
        /// </summary>
        public static bool CantHitForSwing(BuildingEntity building)
        {
            // A swing that only gathers its attack info hits nothing.
            if (ForceOnlyRetrieveAttackInfo) return true;
            if (!building.cantHit)
            {
                // This swing is about to hit it and set the flag: remember whose swing it is.
                hitBy.Remove(building);
                if (LastAttacker != null) hitBy.Add(building, LastAttacker);
                return false;
            }
            if (!Net.IsRunning || LastAttacker == null) return true;
            if (hitBy.TryGetValue(building, out Body by) && by != null && by != LastAttacker)
            {
                hitBy.Remove(building);
                hitBy.Add(building, LastAttacker);
                return false;
            }
            return true;
        }

        private static void Prefix(Body __instance)
        {
            LastAttacker = __instance;
            if (Net.IsClient && __instance.IsBodyLocal()) BlockDamageAuthority.BeginLocalSwing();
        }

        // A client's own swing goes to the host, with the block damage it dealt here.
        private static void Postfix(Body __instance, bool __runOriginal)
        {
            if (__runOriginal && !ForceOnlyRetrieveAttackInfo && Net.IsClient && __instance.IsBodyLocal()) BlockDamageAuthority.SendLocalSwing(__instance);
            ForceOnlyRetrieveAttackInfo = false;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Each matching ldfld operand must be this exact field handle.
            var fCantHit = AccessTools.Field(typeof(BuildingEntity), "cantHit");
            var mSwing = AccessTools.Method(typeof(Body_Attack_CantHitPatch), nameof(CantHitForSwing));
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
