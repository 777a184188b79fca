/*
 * Keeps laser drone and piston simulation on the host in networked play and blocks the ceiling
 * turret's OnWillRenderObject. On the host, drone Update and FixedUpdate first point a
 * BodyGetterOverrider at the nearest body, or at the local camera's body, and then let the
 * original run, with its IL passed through BodyGetterOverrider.TranspileAll. Clients hand drones
 * and pistons to TrapClaim follow methods or skip them. FireShot on the host is replaced by
 * TrapClaim.HostCryoFire, and drone collisions are skipped whenever TrapClaim.SkipRemote returns
 * true.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using LiteEntitySystem;
using Stopwatch = System.Diagnostics.Stopwatch;
using UnityEngine;
using LiteNetLib;
using LiteNetLib.Utils;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;


namespace Together
{
    [HarmonyPatch(typeof(LaserDroneScript), "Update")]
    static class LaserDroneScript_Update_HostAuth_MultiplayerPatch
    {
        static bool Prefix(LaserDroneScript __instance)
        {
            if (!Net.IsRunning)
                return true;

            // Clients hand the drone to TrapClaim.ClientCryoFollowHost and skip the original
            // Update.
            if (Net.IsClient)
            {
                TrapClaim.ClientCryoFollowHost(__instance);
                return false;
            }

            // When no nearest body is set, the camera's body is used so the original code still
            // has a body to work with.
            var bg = Unity.VisualScripting.ComponentHolderProtocol.GetOrAddComponent<BodyGetterOverrider>(__instance);
            bg.SetNearestBody();
            if (bg.body == null && PlayerCamera.main != null)
                bg.body = PlayerCamera.main.body;

            // On the host, a hidden drone within 10 units of the chosen body is opened before the
            // original Update runs.
            if (__instance.hidden && bg.body != null &&
                Vector2.Distance(__instance.transform.position, bg.body.transform.position) < 10f)
                __instance.Open();


            return true;
        }

        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            ILGenerator generator,
            System.Reflection.MethodBase __originalMethod)
        {
            // The same IL pass is applied to every patched drone method, with the declaring type
            // passed along.
            return BodyGetterOverrider.TranspileAll(instructions, generator, __originalMethod.DeclaringType);
        }
    }

    [HarmonyPatch(typeof(LaserDroneScript), "FixedUpdate")]
    static class LaserDroneScript_FixedUpdate_HostSim_MultiplayerPatch
    {
        static bool Prefix(LaserDroneScript __instance)
        {
            if (!Net.IsRunning)
                return true;

            // Clients run no drone physics step at all.
            if (!Net.IsServer)
                return false;

            var bg = Unity.VisualScripting.ComponentHolderProtocol.GetOrAddComponent<BodyGetterOverrider>(__instance);
            bg.SetNearestBody();
            if (bg.body == null && PlayerCamera.main != null)
                bg.body = PlayerCamera.main.body;

            return true;
        }

        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            ILGenerator generator,
            System.Reflection.MethodBase __originalMethod)
        {
            return BodyGetterOverrider.TranspileAll(instructions, generator, __originalMethod.DeclaringType);
        }
    }

    [HarmonyPatch(typeof(LaserDroneScript), "FireShot")]
    static class LaserDroneScript_FireShot_TrapClaim_MultiplayerPatch
    {
        static bool Prefix(LaserDroneScript __instance)
        {
            if (!Net.IsRunning)
                return true;

            if (!Net.IsServer)
                return false;

            // On the host, HostCryoFire replaces FireShot, so the original method never runs while
            // networked.
            TrapClaim.HostCryoFire(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(LaserDroneScript), "OnWillRenderObject")]
    static class LaserDroneScript_OnWillRenderObject_Bgo_MultiplayerPatch
    {
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            ILGenerator generator,
            System.Reflection.MethodBase __originalMethod)
        {
            return BodyGetterOverrider.TranspileAll(instructions, generator, __originalMethod.DeclaringType);
        }
    }

    [HarmonyPatch(typeof(LaserDroneScript), "OnCollisionEnter2D")]
    static class LaserDroneScript_OnCollisionEnter2D_LocalOnly_MultiplayerPatch
    {
        static bool Prefix(Collision2D collision)
        {
            // A null collision passes a null collider to SkipRemote, and the original runs only
            // when SkipRemote returns false.
            return !TrapClaim.SkipRemote(collision?.collider);
        }

        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            ILGenerator generator,
            System.Reflection.MethodBase __originalMethod)
        {
            return BodyGetterOverrider.TranspileAll(instructions, generator, __originalMethod.DeclaringType);
        }
    }

    [HarmonyPatch(typeof(PistonScript), "Update")]
    static class PistonScript_Update_HostAuth_MultiplayerPatch
    {
        static bool Prefix(PistonScript __instance)
        {
            if (!Net.IsRunning)
                return true;

            if (Net.IsClient)
            {
                // Piston clients follow the host through TrapClaim and skip their own Update.
                TrapClaim.ClientPistonFollowHost(__instance);
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(CeilingTurret), "OnWillRenderObject")]
    static class CeilingTurret_OnWillRenderObject_HostSim_MultiplayerPatch
    {
        static bool Prefix()
        {
            // Skipped whenever networking is running, on host and clients alike.
            return !Net.IsRunning;
        }
    }
}
