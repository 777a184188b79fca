/*
 * Harmony patch on TraderScript.OnWillRenderObject, plus helpers for the host-side hostility climb
 * and stage publishing. The Prefix records the frame the method ran in, saves reputation and
 * hostility, and points the tracker's body at the nearest living body on the host or at the local
 * body on a client. The transpiler sends the method's body lookups through BodyGetterOverrider.
 * The Postfix restores reputation on clients. On the host it clears a stale currentTrader, puts
 * back any climb that EnsureClimb made this frame, and publishes stage changes. EnsureClimb and
 * PublishStage use ClimbedFrame, ClimbedValue and HostilityStage, all keyed by instance ID.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CasualtiesTogetherUtils;
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;

namespace Together
{
    [HarmonyPatch(typeof(TraderScript), nameof(TraderScript.OnWillRenderObject))]
    internal static class TraderScript_OnWillRender_PinLog
    {
        internal static bool RanThisFrame(TraderScript trader)
        {
            if (trader == null)
            {
                return false;
            }

            // True only if the Prefix stored the current Time.frameCount for this trader.
            return RanFrame.TryGetValue(trader.GetInstanceID(), out int frame) && frame == Time.frameCount;
        }

        /// <summary>
        /// Last published stage per trader, used so that only stage changes are published.
        /// </summary>
        private static readonly Dictionary<int, int> HostilityStage = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> RanFrame = new Dictionary<int, int>();
        private static int _stagePruneAt = 8;
        private static int _framePruneAt = 8;

        // Thresholds from vanilla hostile lines.
        private static int StageOf(float hostility, float reputation)
        {
            if (hostility >= 100f)
            {
                return 3;
            }

            if (hostility > 55f)
            {
                return 2;
            }

            if (hostility > 30f)
            {
                return 1;
            }

            if (reputation < 30f)
            {
                return 0;
            }

            return -1;
        }

        // Start hostile lines locally.
        internal static void EnsureClimb(TraderScript trader)
        {
            // Runs only on the host, and only for a trader whose BuildingEntity health is above
            // 200, which is either hostile or has reputation below 30, with a living body within
            // 12 units.
            if (!Net.IsServer || trader == null)
            {
                return;
            }

            BuildingEntity build = trader.GetComponent<BuildingEntity>();
            if (build == null || BuildingEntityGetters.GetHealth(build) <= 200f)
            {
                return;
            }

            if (!trader.hostile && trader.reputation >= 30f)
            {
                return;
            }

            Body dan = TrackerTrader.ClosestLiving(trader.transform.position);
            if (dan == null || Vector2.Distance(trader.transform.position, dan.transform.position) >= 12f)
            {
                return;
            }

            int id = trader.GetInstanceID();
            // Hostility rises by 5 per second toward 100. At about 60 frames per second each call
            // adds about 0.083, so going from 30 to 55 takes about 5 seconds.
            float climb = Mathf.MoveTowards(trader.hostility, 100f, Time.deltaTime * 5f);
            trader.hostility = climb;
            // hostileLineTime records which lines have already been spoken, so each threshold (30,
            // 55, 100) speaks its line at most once.
            if (climb > 30f && trader.hostileLineTime < 1)
            {
                trader.hostileLineTime = 1;
                trader.sitTime = Time.time;
                trader.standTarget = 1f;
                if (trader.talker != null)
                {
                    trader.talker.Talk(Locale.GetCharacter("traderwarning", trader.character), null, false);
                }
            }

            if (climb > 55f && trader.hostileLineTime < 2)
            {
                trader.hostileLineTime = 2;
                if (trader.talker != null)
                {
                    trader.talker.Talk(Locale.GetCharacter("traderwarning", trader.character), null, false);
                }
            }

            if (climb >= 100f && trader.hostileLineTime < 3)
            {
                trader.hostileLineTime = 3;
                if (trader.talker != null)
                {
                    trader.talker.Talk(Locale.GetCharacter("tradercombat", trader.character), null, false);
                }
            }

            // The climbed value is recorded for HoldClimb, which puts it back later in the same
            // frame.
            ClimbedFrame[id] = Time.frameCount;
            ClimbedValue[id] = trader.hostility;
            PublishStage(trader);
        }

        private static readonly Dictionary<int, int> ClimbedFrame = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> ClimbedValue = new Dictionary<int, float>();

        // Keep the local hostile climb for this frame.
        internal static void HoldClimb(TraderScript trader)
        {
            if (trader == null)
            {
                return;
            }

            // Only a climb from the current frame is put back. A value from an earlier frame is
            // ignored.
            if (!ClimbedFrame.TryGetValue(trader.GetInstanceID(), out int frame) || frame != Time.frameCount)
            {
                return;
            }

            if (ClimbedValue.TryGetValue(trader.GetInstanceID(), out float value))
            {
                trader.hostility = value;
            }
        }

        // Publish only stage changes.
        internal static void PublishStage(TraderScript trader)
        {
            if (!Net.IsServer || trader == null)
            {
                return;
            }

            int id = trader.GetInstanceID();
            // Prune is called with a threshold passed by reference and is called on every call
            // here, before the lookup.
            StaleIds.Prune<TraderScript, int>(HostilityStage, ref _stagePruneAt);
            int current = StageOf(trader.hostility, trader.reputation);
            bool had = HostilityStage.TryGetValue(id, out int last);
            if (had && last == current)
            {
                return;
            }

            // The new stage is stored even when it is not published, so a later rise above it is
            // still detected.
            HostilityStage[id] = current;
            if (current < 0)
            {
                return; // Calm trader.
            }

            // Example: a trader whose last stage is 2 and who drops to 1 is stored without
            // publishing, and a return to 2 publishes again. A first sighting at stage 0 or higher
            // publishes.
            if (had && current <= last)
            {
                return; // Only worsening stages.
            }

            TraderCommit.Publish(trader);
        }

        private static void Prefix(TraderScript __instance, out (float rep, float hostility) __state)
        {
            if (Net.IsClient)
            {
                TraderWindup.Before(__instance);
            }

            // Reputation and hostility before the original runs, passed to the Postfix. A default
            // value is used when the instance is null.
            __state = __instance != null ? (__instance.reputation, __instance.hostility) : default;
            if (__instance != null)
            {
                StaleIds.Prune<TraderScript, int>(RanFrame, ref _framePruneAt);
                // Recorded for RanThisFrame.
                RanFrame[__instance.GetInstanceID()] = Time.frameCount;
                TrackerTrader tracker = __instance.GetComponent<TrackerTrader>();
                if (tracker != null)
                {
                    tracker.ClaimDeathGuilt();
                }
            }

            // The body is not reassigned while TraderCommit.Actor is set.
            if (!Net.IsRunning || __instance == null || TraderCommit.Actor != null)
            {
                return;
            }

            TrackerTrader current = __instance.GetOrAddComponent<TrackerTrader>();
            if (Net.IsServer)
            {
                Body dan = TrackerTrader.ClosestLiving(__instance.transform.position);
                if (dan != null)
                {
                    // On the host, the trader's logic is aimed at the nearest living body. On a
                    // client, it is aimed at the local player's body.
                    current.bgo.body = dan;
                }
            }
            else
            {
                Body me = Util.GetLocalBody();
                if (me != null)
                {
                    current.bgo.body = me;
                }
            }
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            ILGenerator generator,
            MethodBase __originalMethod)
        {
            // Rewrites the method's body lookups through BodyGetterOverrider for the trader's
            // declaring type.
            return BodyGetterOverrider.TranspileAll(instructions, generator, __originalMethod.DeclaringType);
        }

        private static void Postfix(TraderScript __instance, (float rep, float hostility) __state)
        {
            if (Net.IsRunning && Net.IsClient && __instance != null)
            {
                // Only reputation is restored on clients. Hostility changes from the local run are
                // kept.
                __instance.reputation = __state.rep;
                TraderWindup.After(__instance);
            }

            if (Net.IsRunning && Net.IsServer && __instance != null)
            {
                if (PlayerCamera.main != null && PlayerCamera.main.currentTrader == __instance && !Util.IsInTradingMenu())
                {
                    Body me = Util.GetLocalBody();
                    // The host drops currentTrader when it is outside the trading menu and the
                    // local body is missing or at least 6 units away.
                    if (me == null || Vector2.Distance(__instance.transform.position, me.transform.position) >= 6f)
                    {
                        PlayerCamera.main.currentTrader = null;
                    }
                }

                // Keep the host's hostile lines local.
                HoldClimb(__instance);
                // HoldClimb comes first, so the published stage reflects the climbed hostility and
                // not the value left by the original method.
                PublishStage(__instance);
            }

            // Pin logging runs on every call, with or without a session.
            TraderPinLog.AfterWillRender(__instance);
            TraderPinLog.Hold(PlayerCamera.main);
        }
    }
}
