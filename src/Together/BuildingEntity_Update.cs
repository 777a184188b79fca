/*
 * Patches BuildingEntity's Update and CheckDamage for multiplayer and body optimization. On a
 * client, an entity with health below 0.5 plays its death effects once, and Update is skipped;
 * CheckDamage is skipped on clients at any health. Otherwise, for an entity with a Rigidbody2D not
 * flagged ignoreBodyOptimize, Update is replaced by setting the body type from world state and
 * simulation range. A shared transpiler rewrites the IL of both methods, and every Update ends
 * with ChunkSleep.Watch.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UI;

namespace Together
{
    [HarmonyPatch(typeof(BuildingEntity), "Update")]
    public static class BuildingEntity_Update_MultiplayerPatch
    {
        private static bool Prefix(BuildingEntity __instance, ref Vector3 __state)
        {
            __state = default;
            if (Net.IsRunning && Net.IsClient && BuildingEntityGetters.GetHealth(__instance) < 0.5f)
            {
                PlayDeathOnce(__instance);
                return false;
            }
            // Only entities with a Rigidbody2D and ignoreBodyOptimize unset are handled here. All
            // others fall through to the game's Update as rewritten by the transpiler.
            if (__instance != null && __instance.TryGetComponent(out Rigidbody2D rb) && !__instance.ignoreBodyOptimize)
            {
                BuildingOptimization(rb);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The marker is added before any effect is spawned. A later call on the same GameObject
        /// therefore returns at once, even if spawning failed. A destroyed entity also returns
        /// early.
        /// </summary>
        internal static void PlayDeathOnce(BuildingEntity be)
        {
            if (!be || be.GetComponent<ClientDeathFxPlayed>() != null) return;
            be.gameObject.AddComponent<ClientDeathFxPlayed>();
            if (be.TryGetComponent(out SpriteRenderer sr) && sr.sprite != null)
            {
                if (UnityEngine.Object.Instantiate(Resources.Load("BuildingBreakParticle"), be.transform.position, be.transform.rotation) is GameObject go
                    && go != null && go.TryGetComponent(out ParticleSystem ps))
                {
                    ParticleSystem.ShapeModule sh = ps.shape;
                    sh.texture = sr.sprite.texture;
                    sh.sprite = sr.sprite;
                    ps.Play();
                }
            }
            UnityEngine.Object.Instantiate(Resources.Load<GameObject>("DustBig"), be.transform.position, Quaternion.identity);
            PlayAnimalDeathFx(be);
            Sound.Play("footstep/Rock/11", be.transform.position, false, true);
        }

        /// <summary>
        /// At most one branch runs. Components are tested in the order crystal, spider, trader, and
        /// the first one found picks the effect.
        /// </summary>
        private static void PlayAnimalDeathFx(BuildingEntity be)
        {
            if (be.TryGetComponent(out CrystalEnemy crystal))
            {
                Sound.Play("crystalenemydeath", be.transform.position, false, false);
                GameObject go = Utils.Create("Special/CrystalDistort", be.transform.position, 0f);
                if (go != null) go.AddComponent<CrystalDeathAnimation>();
            }
            else if (be.TryGetComponent(out SpiderHandler spider))
            {
                Sound.Play("gore", be.transform.position, false, true);
                if (spider.doDeathExplode)
                    UnityEngine.Object.Instantiate(Resources.Load("BloodExplosion"), be.transform.position, Quaternion.identity);
            }
            else if (be.TryGetComponent(out TraderScript trader))
            {
                Vector3 pos = trader.torso != null ? trader.torso.position : be.transform.position;
                Sound.Play("gore", pos, false, true);
                UnityEngine.Object.Instantiate(Resources.Load("BloodExplosion"), pos, Quaternion.identity);
            }
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix returned false, so the entity is watched on
        /// every Update call.
        /// </summary>
        private static void Postfix(BuildingEntity __instance)
        {
            if (__instance != null) ChunkSleep.Watch(__instance);
        }

        private static void BuildingOptimization(Rigidbody2D rb)
        {
            // With no world, or a time scale above 5, the body is frozen as Static. For example,
            // at timeScale 6 a body inside the simulation range still stays Static.
            if (!WorldGeneration.world.worldExists || Time.timeScale > 5f)
            {
                if (rb.bodyType != RigidbodyType2D.Static) rb.bodyType = RigidbodyType2D.Static;
                return;
            }
            bool insideSimRange = SharedMain.WorldInSimRange(rb.position);
            // Bodies become Dynamic inside the simulation range and Static outside. This method
            // only ever switches simulated on.
            RigidbodyType2D target = insideSimRange ? RigidbodyType2D.Dynamic : RigidbodyType2D.Static;
            if (rb.bodyType != target) rb.bodyType = target;
            if (insideSimRange && !rb.simulated) rb.simulated = true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => FullgameBodyOptimizeSkipPatch.Rewrite(instructions);
    }

    [HarmonyPatch(typeof(BuildingEntity), "CheckDamage")]
    public static class BuildingEntity_CheckDamage_MultiplayerPatch
    {
        private static bool Prefix(BuildingEntity __instance)
        {
            // On clients the game's CheckDamage never runs; only the death effects can play here.
            if (Net.IsRunning && Net.IsClient)
            {
                if (BuildingEntityGetters.GetHealth(__instance) < 0.5f)
                    BuildingEntity_Update_MultiplayerPatch.PlayDeathOnce(__instance);
                return false;
            }
            return true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => FullgameBodyOptimizeSkipPatch.Rewrite(instructions);
    }

    internal static class FullgameBodyOptimizeSkipPatch
    {
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions)
        {
            // Each search that fails returns the code unchanged. A method without the sound
            // string, a later stloc.1 or a preceding ldarg.0 keeps its original IL.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int soundIdx = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Ldstr && code[i].operand as string == "footstep/Rock/11") { soundIdx = i; break; }
            }
            if (soundIdx < 0) return code;
            int endIdx = -1;
            for (int j = soundIdx; j < code.Count; j++)
            {
                if (code[j].opcode == OpCodes.Stloc_1) { endIdx = j; break; }
            }
            if (endIdx < 0) return code;
            int loadArg0 = endIdx;
            while (loadArg0 >= 0 && code[loadArg0].opcode != OpCodes.Ldarg_0) loadArg0--;
            if (loadArg0 < 0) return code;
            int ibodyIdx = -1;
            for (int k = 0; k < code.Count; k++)
            {
                if (code[k].opcode == OpCodes.Ldfld && code[k].operand != null
                    && code[k].operand.ToString().Contains("ignoreBodyOptimize")) { ibodyIdx = k; break; }
            }
            // The ldarg.0 becomes ldc.i4.1, and everything between it and the stloc.1 is removed,
            // so local 1 is stored as 1. For example, loadArg0 10 and endIdx 14 remove the three
            // instructions at 11 to 13, leaving ldc.i4.1 at 10 and stloc.1 at 11.
            code[loadArg0].opcode = OpCodes.Ldc_I4_1;
            code.RemoveRange(loadArg0 + 1, endIdx - 1 - loadArg0);
            // A load after the removed range moved back with it; one inside it is gone.
            if (ibodyIdx > loadArg0) ibodyIdx = ibodyIdx < endIdx ? -1 : ibodyIdx - (endIdx - 1 - loadArg0);
            // When the flag load is followed by brtrue, the instructions between the branch and
            // its forward target are removed. The fall-through taken when ignoreBodyOptimize is
            // false then reaches that same target.
            if (ibodyIdx >= 0 && ibodyIdx + 1 < code.Count &&
                (code[ibodyIdx + 1].opcode == OpCodes.Brtrue || code[ibodyIdx + 1].opcode == OpCodes.Brtrue_S))
            {
                int brIdx = ibodyIdx + 1;
                // Harmony's labels are read as a plain list: its net472 Label type is not the one this build sees.
                object target = code[brIdx].operand;
                int after = -1;
                for (int k = brIdx + 1; k < code.Count; k++)
                {
                    if (Traverse.Create(code[k]).Field("labels").GetValue<System.Collections.IList>().Contains(target)) { after = k; break; }
                }
                if (after > brIdx) code.RemoveRange(brIdx + 1, after - brIdx - 1);
            }
            return code;
        }
    }

    /// <summary>
    /// Its presence on a GameObject means that object's client death effects have already played.
    /// </summary>
    internal sealed class ClientDeathFxPlayed : MonoBehaviour {}
}
