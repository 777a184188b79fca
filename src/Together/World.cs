/*
 * Harmony patches that make environment hazards behave in multiplayer: radiation, the Xaloris
 * aura, jump pads, coils, bear traps, spike stabbers and mines. Damage from traps is reported
 * through NetBody.OnDamageEvent, and the host or TrapClaim decides which game acts on a hit.
 * Several prefixes save the camera shaker's position and velocity in a ShakerState, and the
 * matching postfix writes it back when the hit did not concern this game's own body, so remote
 * hits never shake the local camera. Prefixes that return false skip the game's original method.
 */
using System;
using System.Linq;
using CasualtiesTogether;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    #region env
    
    [HarmonyPatch(typeof(RadioactiveObject), "Update")]
    internal static class RadioactiveObject_Update_MultiplayerPatch
    {
        /// <summary>
        /// Offline the original Update runs unchanged. Once networking runs, this prefix always
        /// returns false and replaces it.
        /// </summary>
        private static bool Prefix(RadioactiveObject __instance)
        {
            if (!Net.IsRunning)
            {
                return true;
            }

            // Only the host adds radiation sickness. Clients only drive their own camera effect.
            if (Net.IsServer)
            {
                // the host doses every body and hands the irradiation effect to its owner
                foreach (NetBody nb in NetBody.all_instances)
                {
                    Body b = nb.body;
                    if (b == null)
                    {
                        continue;
                    }

                    // Worked example: a body 10 units away gives distance01 = 3, so the divisor is
                    // 9 and intensity = radAtZero / 9. Within about 3.33 units the divisor is
                    // clamped at 1 and the full radAtZero applies.
                    float distance01 = Vector2.Distance(__instance.transform.position, b.transform.position) * 0.3f;
                    float intensity = __instance.radAtZero * (1f / Mathf.Max(distance01 * distance01, 1f));
                    // Doses at or below 0.1 are ignored. The sickness added is scaled by
                    // Time.deltaTime, so intensity acts as a per-second rate.
                    if (intensity > 0.1f)
                    {
                        b.radiationSickness += intensity * Time.deltaTime;
                        // A player's own game keeps its body's health: the dose is sent to it.
                        if (!nb.IsBodyLocal()) MedicalSync.Server_QueueSendCharacterHealth(nb, true);
                        // The camera effect uses half the dose intensity, the same factor as on
                        // the client branch.
                        PlayerCamera_SetIrradiateIntensity_MultiplayerPatch.RealSetIrradiateIntensity(nb, intensity * 0.5f);
                    }
                }

                return false;
            }

            // a client only ever sees its own dose, on its own camera
            if (ScavPlayer.TryGetLocalNetBody(out NetBody local) && local.body != null)
            {
                // The client repeats the host's falloff for its own body only. It adds no sickness
                // itself, because its dose comes from the host.
                float distance01 = Vector2.Distance(__instance.transform.position, local.body.transform.position) * 0.3f;
                float intensity = __instance.radAtZero * (1f / Mathf.Max(distance01 * distance01, 1f));

                if (intensity > 0.1f)
                {
                    PlayerCamera_SetIrradiateIntensity_MultiplayerPatch.RealSetIrradiateIntensity(local, intensity * 0.5f);
                }
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(XalorisScript), nameof(XalorisScript.OnWillRenderObject))]
    public static class XalorisScript_OnWillRenderObject_MultiplayerPatch
    {
        /// <summary>
        /// While networking runs, the render callback does nothing except make sure the override
        /// component exists. The aura is then applied on a timer in that component instead.
        /// </summary>
        private static bool Prefix(XalorisScript __instance)
        {
            if (Net.IsRunning)
            {
                _ = Unity.VisualScripting.ComponentHolderProtocol.GetOrAddComponent<Lanrorex_XalorisScript_OverrideComponent>(__instance);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Every 0.5 seconds of scaled time, this adds 0.074 septicShock to each player body within
        /// 5.5 units. For example, a body standing in range for 2 seconds takes about four ticks,
        /// roughly 0.296.
        /// </summary>
        public class Lanrorex_XalorisScript_OverrideComponent : MonoBehaviour
        {
            private float lastTime;

            private void Update()
            {
                // Clients return here, so only the host or an offline game applies the aura.
                if (Net.IsRunning && !Net.IsServer)
                {
                    return;
                }

                if (Time.time - lastTime > 0.5f)
                {
                    lastTime = Time.time;
                    foreach (NetBody body in ScavPlayer.GetPlayerBodiesInRadius((Vector2)transform.position, 5.5f))
                    {
                        if (body == null || body.body == null)
                        {
                            continue;
                        }

                        body.body.septicShock += 0.074f;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(XalorisScript), nameof(XalorisScript.Start))]
    internal static class XalorisScript_Start_MultiplayerPatch
    {
        /// <summary>
        /// The component is added at Start so the aura works even if OnWillRenderObject is never
        /// called for this object.
        /// </summary>
        private static void Postfix(XalorisScript __instance)
        {
            if (Net.IsRunning && __instance != null)
            {
                _ = Unity.VisualScripting.ComponentHolderProtocol.GetOrAddComponent<XalorisScript_OnWillRenderObject_MultiplayerPatch.Lanrorex_XalorisScript_OverrideComponent>(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(SpikeStabberScript), nameof(SpikeStabberScript.Stab))]
    internal static class SpikeStabberScript_Stab_MultiplayerPatch
    {
        /// <summary>
        /// The animator speed is set back to 1 after every stab. Lookup or registration of the sync
        /// info happens on the host too; only clients then call SetIgnoreTimeForRoundTrip with 0.3
        /// s.
        /// </summary>
        private static void Postfix(SpikeStabberScript __instance)
        {
            __instance.GetComponent<Animator>().speed = 1f;

            if (Net.IsRunning && NetObjectRegistry.TryGetSyncInfoOrRegister(__instance, out SyncInfo si) && !Net.IsServer)
            {
                si.SetIgnoreTimeForRoundTrip(0.3f);
            }
        }
    }

    [HarmonyPatch(typeof(JumpPadScript), nameof(JumpPadScript.OnCollisionEnter2D))]
    internal static class JumpPadScript_OnCollisionEnter2D_MultiplayerPatch
    {
        /// <summary>
        /// Carries the pad's cooldown from the prefix to the postfix. Being static, it holds only
        /// the most recent call's value.
        /// </summary>
        private static float cooldownBefore;

        /// <summary>
        /// A damage event is raised only when the pad is enabled and off cooldown, and the
        /// colliding body is non-kinematic and has a NetBody. Errors are logged so the original
        /// still gets a chance to run.
        /// </summary>
        private static bool Prefix(JumpPadScript __instance, Collision2D collision, ref ShakerState __state)
        {
            cooldownBefore = __instance.cooldown;

            __state = new ShakerState(PlayerCamera.main.shaker);

            try
            {
                if (!__instance.disabled
                    && __instance.cooldown <= 0f
                    && collision.rigidbody
                    && !collision.rigidbody.isKinematic
                    && Util.TryGetBodyFromObject(collision.gameObject, out Body body)
                    && body.TryGetNetBody(out NetBody nb))
                {
                    nb.OnDamageEvent(new BodyDamageEvent(
                        evil: __instance.GetComponent<BuildingEntity>(),
                        target: nb,
                        dmg: 1f));
                }
            }
            catch (Exception e)
            {
                log.error(e);
            }

            // The original is skipped when TrapClaim.SkipRemote rejects the collider.
            return !TrapClaim.SkipRemote(collision.collider);
        }

        private static void Postfix(JumpPadScript __instance, Collision2D collision, ref ShakerState __state)
        {
            // JumpFired receives the cooldown from before the original ran, so it can be compared
            // with the value after.
            TrapClaim.JumpFired(__instance, cooldownBefore);

            // a remote limb must not shake this camera
            if (collision.gameObject.TryGetComponent(out Limb limb) && !limb.IsBodyLocal())
            {
                __state.Apply(PlayerCamera.main.shaker);
            }
        }

        /// <summary>
        /// A snapshot of the shaker's position and velocity. Apply writes both back, undoing any
        /// shake added between the prefix and the postfix.
        /// </summary>
        internal class ShakerState
        {
            internal Vector2 pos;
            internal Vector2 vel;

            internal ShakerState(Shaker s)
            {
                pos = s.pos;
                vel = s.velocity;
            }

            internal void Apply(Shaker s)
            {
                s.pos = pos;
                s.velocity = vel;
            }
        }
    }

    [HarmonyPatch(typeof(CoilScript), nameof(CoilScript.Shock))]
    internal static class CoilScript_Shock_MultiplayerPatch
    {
        /// <summary>
        /// A limb rejected by SkipRemote skips both the damage event and the original shock.
        /// </summary>
        private static bool Prefix(CoilScript __instance, Limb limb, ref JumpPadScript_OnCollisionEnter2D_MultiplayerPatch.ShakerState __state)
        {
            __state = new JumpPadScript_OnCollisionEnter2D_MultiplayerPatch.ShakerState(PlayerCamera.main.shaker);

            if (TrapClaim.SkipRemote(limb))
            {
                return false;
            }

            try
            {
                if (__instance.cooldown <= 0f && limb.TryGetNetBody(out NetBody nb))
                {
                    nb.OnDamageEvent(new BodyDamageEvent(
                        evil: __instance.GetComponent<BuildingEntity>(),
                        target: nb,
                        dmg: 1f));
                }
            }
            catch (Exception e)
            {
                log.error(e);
            }

            // The coil is armed only for a local limb, and only while the cooldown shows the shock
            // can fire.
            if (__instance.cooldown <= 0f && limb.IsBodyLocal())
            {
                TrapClaim.ArmCoil(__instance);
            }

            return true;
        }

        private static void Postfix(CoilScript __instance, Limb limb, ref JumpPadScript_OnCollisionEnter2D_MultiplayerPatch.ShakerState __state)
        {
            // FinishCoil is called for every limb that reaches the postfix, local or not.
            TrapClaim.FinishCoil(__instance, limb);

            if (!limb.IsBodyLocal())
            {
                __state.Apply(PlayerCamera.main.shaker);
            }
        }
    }

    [HarmonyPatch(typeof(BearTrap), "OnTriggerEnter2D")]
    internal static class BearTrap_OnCollisionEnter2D_MultiplayerPatch
    {
        /// <summary>
        /// Holds the instance id of a trap that was unactivated before the original ran. 0 means no
        /// trap was ready this call.
        /// </summary>
        private static int sprangId;

        private static bool Prefix(BearTrap __instance, Collider2D other, ref JumpPadScript_OnCollisionEnter2D_MultiplayerPatch.ShakerState __state)
        {
            sprangId = 0;
            __state = new JumpPadScript_OnCollisionEnter2D_MultiplayerPatch.ShakerState(PlayerCamera.main.shaker);

            if (TrapClaim.SkipRemote(other))
            {
                return false;
            }

            if (!__instance.activated)
            {
                sprangId = __instance.GetInstanceID();
            }

            try
            {
                if (!__instance.activated
                    && other.TryGetComponent<Limb>(out Limb limb)
                    && limb.TryGetNetBody(out NetBody nb))
                {
                    nb.OnDamageEvent(new BodyDamageEvent(
                        evil: __instance.GetComponent<BuildingEntity>(),
                        target: nb,
                        dmg: 1f));
                }
            }
            catch (Exception e)
            {
                log.error(e);
            }

            return true;
        }

        private static void Postfix(BearTrap __instance, Collider2D other, ref JumpPadScript_OnCollisionEnter2D_MultiplayerPatch.ShakerState __state)
        {
            if (other != null && other.TryGetComponent<Limb>(out Limb limb))
            {
                // AfterLocalBear fires only when this same trap went from unactivated to activated
                // during this call, on a local limb.
                if (sprangId == __instance.GetInstanceID() && limb.IsBodyLocal() && __instance.activated)
                {
                    TrapClaim.AfterLocalBear(__instance, limb);
                }

                if (!limb.IsBodyLocal())
                {
                    __state.Apply(PlayerCamera.main.shaker);
                }
            }
        }
    }

    [HarmonyPatch(typeof(SpikeStabberScript), nameof(SpikeStabberScript.CheckStab))]
    internal static class SpikeStabberScript_CheckStab_MultiplayerPatch
    {
        /// <summary>
        /// While networking runs, the check is replaced by TrapClaim.SpikeFromAnim. Offline, each
        /// distinct NetBody hit by a 6-unit ray along transform.up takes one damage event.
        /// ToHashSet stops a body with several limbs in the ray from being hit more than once.
        /// </summary>
        private static bool Prefix(SpikeStabberScript __instance, ref JumpPadScript_OnCollisionEnter2D_MultiplayerPatch.ShakerState __state)
        {
            __state = new JumpPadScript_OnCollisionEnter2D_MultiplayerPatch.ShakerState(PlayerCamera.main.shaker);

            if (Net.IsRunning)
            {
                try
                {
                    TrapClaim.SpikeFromAnim(__instance);
                }
                catch (Exception e)
                {
                    log.error(e);
                }

                return false;
            }

            try
            {
                foreach (var l in Physics2D.RaycastAll(__instance.transform.position, __instance.transform.up, 6f)
                                            .Select(x => x.transform.GetComponent<Limb>())
                                            .Where(x => x != null)
                                            .Select(x => x.GetNetBody())
                                            .Where(x => x != null)
                                            .ToHashSet())
                {
                    l.OnDamageEvent(new BodyDamageEvent(
                        evil: __instance.GetComponent<BuildingEntity>(),
                        target: l,
                        dmg: 1f));
                }
            }
            catch (Exception e)
            {
                log.error(e);
            }

            return true;
        }

        private static void Postfix(SpikeStabberScript __instance, ref JumpPadScript_OnCollisionEnter2D_MultiplayerPatch.ShakerState __state)
        {
            Vector2 stabberPos = __instance.transform.position;
            Vector2 cameraPos = Camera.main.transform.position;
            // The shake is undone when the distance check between stabber and camera at 10 units
            // fails, so distant stabs leave the camera still.
            if (!KM.DistanceCheck(in stabberPos, in cameraPos, 10f))
            {
                __state.Apply(PlayerCamera.main.shaker);
            }
        }
    }

    [HarmonyPatch(typeof(MineScript), nameof(MineScript.OnCollisionEnter2D))]
    internal static class MineScript_OnCollisionEnter2D_MultiplayerPatch
    {
        private static bool Prefix(MineScript __instance, Collision2D collision)
        {
            // A pressed mine ignores further collisions.
            if (__instance.pressed)
            {
                return false;
            }

            if (Net.IsRunning)
            {
                // Clients pass the collider to TrapClaim.ArmMine and then fall through to return
                // true, so the original still runs for them.
                if (Net.IsClient)
                {
                    TrapClaim.ArmMine(__instance, collision.collider);
                }
                else
                {
                    // 4096 is a squared distance: the nearest living body must be within 64 units.
                    // For example, a body 50 units away gives 2500, so the mine presses.
                    if (collision.collider.attachedRigidbody
                        && !collision.collider.attachedRigidbody.isKinematic
                        && NetBody.GetNearestBody(__instance.transform.position, alive_only: true).sqr_real_dist < 4096f)
                    {
                        __instance.pressed = true;
                        Sound.Play("mine", __instance.transform.position);

                        __instance.GetComponent<SpriteRenderer>().sprite = __instance.pressedSprite;

                        // The mine's position is sent unreliably to every client except the host,
                        // so they can match the pressed mine.
                        NetDataWriter writer = Net.CreateWriter(NetmsgId.CLIENT_MineStepped);
                        writer.Put((Vector2)__instance.transform.position);
                        Net.Server_SendToClients(LiteNetLib.DeliveryMethod.Unreliable, writer, ServerMain.AllClientIdsExceptHost);
                    }

                    return false;
                }
            }

            return true;
        }
    }

    #endregion env
}
