/*
 * Routes use of the cargo drill pod through the server while networking runs, and takes over its
 * per-frame ready check. The OnUse prefix sends the pod's net id in a SERVER_CargoDrillPodOnUse
 * message and skips the vanilla OnUse. The server handler resolves the pod and the sender's body,
 * then calls RealOnUse. TryMarkReady is reached from both the Update prefix and RealOnUse; it sets
 * didReady once any cargo unlock is seen and records that in the shared BlueHeartMp.CargoUnlocked
 * flag. RealOnUse uses drill.started so world regeneration begins only once.
 */
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    [HarmonyPatch]
    internal static class CargoDrillPod_MultiplayerPatch
    {
        [HarmonyPatch(typeof(CargoDrillPod), "OnUse")]
        [HarmonyPrefix]
        static bool StartPrefix(CargoDrillPod __instance)
        {
            if (!Net.IsRunning) {
                return true;
            }
            var w = Net.CreateWriter(NetmsgId.SERVER_CargoDrillPodOnUse);
            w.Put(AnyObjectNetId.GetNetIdFromGameObject(__instance.gameObject));
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
            // Returning false skips the vanilla OnUse locally, so a use only takes effect when the
            // server handler runs RealOnUse.
            return false;
        }

        [HarmonyPatch(typeof(CargoDrillPod), "Update")]
        [HarmonyPrefix]
        static bool UpdatePrefix(CargoDrillPod __instance)
        {
            if (!Net.IsRunning) {
                return true;
            }
            try {
                TryMarkReady(__instance);
            } catch (System.Exception e) {
                log.warn("[CargoDrill] Update ready check failed: " + e.Message);
                // If the ready check throws partway, the pod is still marked ready whenever cargo
                // is unlocked.
                if (__instance != null && !__instance.didReady && IsCargoUnlocked()) {
                    __instance.didReady = true;
                }
            }
            // The vanilla Update never runs in multiplayer, so readiness comes only from this
            // check.
            return false;
        }

        /// <summary>
        /// Cargo counts as unlocked when the sticky flag is set, or when any body in the
        /// living-player list or in the body-to-player dictionary has cargo. TryMarkReady sets the
        /// flag, so later checks return at the first test.
        /// </summary>
        static bool IsCargoUnlocked()
        {
            if (BlueHeartMp.CargoUnlocked) {
                return true;
            }
            foreach (var plr in ScavPlayer.AllLivingPlayers) {
                if (plr != null && plr.body != null && plr.body.hasCargo) {
                    return true;
                }
            }
            foreach (var kv in ScavPlayer.BodyToPlayerDict) {
                if (kv.Key != null && kv.Key.hasCargo) {
                    return true;
                }
            }
            return false;
        }

        static void TryMarkReady(CargoDrillPod drill)
        {
            if (drill == null || drill.didReady || !IsCargoUnlocked()) {
                return;
            }
            // didReady and the shared flag are set before the cosmetic steps. Each of those steps
            // has its own try, so a failing locale lookup or effect spawn neither undoes readiness
            // nor skips the steps after it.
            drill.didReady = true;
            BlueHeartMp.CargoUnlocked = true;

            if (drill.bld == null) {
                drill.bld = drill.GetComponent<BuildingEntity>();
            }
            try {
                var usable = drill.GetComponent<UsableObject>();
                if (usable != null) {
                    usable.toggleString = Locale.GetOther("finaltravel");
                }
            } catch (System.Exception e) {
                log.warn("[CargoDrill] toggleString failed: " + e.Message);
            }
            try {
                if (drill.bld != null) {
                    drill.bld.description = Locale.GetBuilding("highpowereddrillpoddsc2");
                }
            } catch (System.Exception e) {
                log.warn("[CargoDrill] description failed: " + e.Message);
            }
            try {
                var tesla = Utils.Create("Special/Tesla", drill.transform);
                if (tesla != null) {
                    tesla.transform.localScale = Vector3.one * 2f;
                }
            } catch (System.Exception e) {
                log.warn("[CargoDrill] Tesla create failed: " + e.Message);
            }
        }

        static void RealOnUse(Body b, CargoDrillPod drill)
        {
            if (drill == null) {
                return;
            }
            try {
                TryMarkReady(drill);
            } catch (System.Exception e) {
                log.warn("[CargoDrill] RealOnUse ready failed: " + e.Message);
                if (!drill.didReady && IsCargoUnlocked()) {
                    drill.didReady = true;
                }
            }
            // While the pod is not ready, a use only makes the using body speak a line.
            if (!drill.didReady) {
                if (b != null && b.talker != null) {
                    b.talker.Talk(Locale.GetCharacter("endpodexamine"));
                }
                return;
            }
            // started stops repeated uses from regenerating the world a second time.
            if (drill.started) {
                return;
            }
            if (WorldGeneration.world == null) {
                log.warn("[CargoDrill] ready but WorldGeneration.world is null");
                return;
            }
            // started is set only after the world null check, and it is cleared again if starting
            // the coroutine or playing the sound throws, so a later use can retry.
            drill.started = true;
            try {
                WorldGeneration.world.StartCoroutine("RegenerateWorld", false);
                Sound.Play("drillpoduse", Vector2.zero, true, false, null, 1f, 1f, true, false);
            } catch (System.Exception e) {
                drill.started = false;
                log.warn("[CargoDrill] start regenerate failed: " + e);
            }
        }

        [ServerReceiver((byte)NetmsgId.SERVER_CargoDrillPodOnUse)]
        static void Server_CargoDrillPodOnUse(knetid clientId, NetDataReader reader)
        {
            reader.Get(out AnyObjectNetId pod);
            // Uses from clients that have no player body are dropped.
            if (!ScavPlayer.TryGetPlayerAndBodyFromClientId(clientId, out _, out var b) || b == null) {
                return;
            }
            CargoDrillPod drill = null;
            if (pod.TryGetGameObject(out var go) && go != null) {
                go.TryGetComponent(out drill);
            }
            // When the net id does not resolve to a pod, the first CargoDrillPod found in the
            // scene is used instead.
            if (drill == null) {
                drill = UnityEngine.Object.FindObjectOfType<CargoDrillPod>();
            }
            if (drill != null) {
                RealOnUse(b, drill);
                return;
            }
            log.warn($"[CargoDrill] use from {clientId} but no highpowereddrillpod");
        }
    }
}
