/*
 * Moves guard spawning to the host while networking runs. The vanilla Start still runs, but a
 * tracker component is attached first, and the vanilla Update is skipped so the tracker's Update
 * drives the spawner instead. On the host, the tracker advances openProgress during the lab
 * escape. It calls CreateGuard when the nearest player is within the spawn distance range, guards
 * remain, and openProgress has reached minTimeBetweenSpawn. On clients, it keeps openProgress at
 * zero and disables every child collider during the escape.
 */
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;

namespace Together
{
    [HarmonyPatch]
    internal static class GuardSpawner_MultiplayerPatch
    {
        [HarmonyPatch(typeof(GuardSpawner), "Start")]
        [HarmonyPrefix]
        static bool StartPrefix(GuardSpawner __instance)
        {
            if (!Net.IsRunning) {
                return true;
            }
            __instance.GetOrAddComponent<TrackerGuardSpawner>();            
            return true;
        }

        [HarmonyPatch(typeof(GuardSpawner), "Update")]
        [HarmonyPrefix]
        static bool UpdatePrefix(GuardSpawner __instance)
        {
            if (!Net.IsRunning) {
                return true;
            }
            return false;
        }

        class TrackerGuardSpawner : BaseComponentTracker<GuardSpawner>
        {
            protected override void TrackerAwake()
            {
            }
            void Update()
            {
                var guardSpawner = og;
                // On a client the tracker only disables the spawner during the escape and never
                // calls CreateGuard.
                if (Net.IsClient) {
                    if (EndLabScript.instance && EndLabScript.instance.doingEscape) {
                        guardSpawner.openProgress = 0;
                        var colliders = guardSpawner.GetComponentsInChildren<Collider2D>(true);
                        for (int i = 0; i < colliders.Length; i++) {
                            if (colliders[i] != null) {
                                colliders[i].enabled = false;
                            }
                        }
                    }
                    return;
                }
                if (EndLabScript.instance && EndLabScript.instance.doingEscape) {
                    guardSpawner.openProgress += Time.deltaTime;
                }
                // The square root is applied to Item2 before it is compared against the minimum
                // and maximum spawn distances.
                float distance = Mathf.Sqrt(NetBody.GetNearestBody(guardSpawner.transform.position, true, false).Item2);
                if (distance >= guardSpawner.minDistanceToSpawn && distance <= guardSpawner.maxDistanceToSpawn && guardSpawner.guardsToSpawn > 0 && guardSpawner.openProgress >= guardSpawner.minTimeBetweenSpawn) {
                    guardSpawner.CreateGuard();
                }
            }
        }
    }
}
