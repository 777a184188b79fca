using CasualtiesTogetherUtils;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LiteNetLib.Utils;
using Unity.VisualScripting;
using UnityEngine;

namespace Together;

/// Wire TraderScript.Swing. A client runs the swing against its own body,
/// and only while the trader is hostile. Afterwards it claims the first
/// limb that lost muscle. The host skips a swing aimed at a remote player.
/// Otherwise it runs vanilla, then applies the blow's damage to the
/// focused body, pushes its health, relays the swing and publishes the
/// trader.
[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.Swing))]
internal static class TraderScript_Swing_MultiplayerPatch {
    /// <summary>
    /// One slot per limb for the first 16 limbs only; -1 marks a slot with no reading. The array is
    /// shared static state, so each RememberLimbs must be followed by its own FreshHurt before
    /// another swing snapshots.
    /// </summary>
    private static readonly float[] MuscleBefore = new float[16];

    private static void RememberLimbs(Body body)
    {
        // Clear every slot first, so a limb missing now is never compared against an earlier
        // swing's reading.
        for (int i = 0; i < MuscleBefore.Length; i++)
            MuscleBefore[i] = -1f;
        if (body == null || body.limbs == null)
            return;
        int limbIndex = 0;
        foreach (Limb limb in body.limbs) {
            if (limbIndex >= MuscleBefore.Length)
                break;
            if (limb != null)
                MuscleBefore[limbIndex] = limb.muscleHealth;
            limbIndex++;
        }
    }

    /// The first limb that lost muscle since RememberLimbs, as a single
    /// bit for the trap claim.
    private static ushort FreshHurt(Body body)
    {
        if (body == null || body.limbs == null)
            return 0;
        int limbIndex = 0;
        foreach (Limb limb in body.limbs) {
            if (limbIndex >= MuscleBefore.Length)
                break;
            // Only a drop of more than 0.5 counts: 40 to 39.4 is claimed, 40 to 39.6 is not. Limb
            // 3 gives bit 8. An index below 16 always fits in a ushort.
            if (limb != null && MuscleBefore[limbIndex] >= 0f &&
                    limb.muscleHealth < MuscleBefore[limbIndex] - 0.5f)
                return (ushort)(1 << limbIndex);
            limbIndex++;
        }
        return 0;
    }

    private static bool Prefix(TraderScript __instance,
            out bool __state)
    {
        // __state tells the postfix whether the original ran; it does nothing when the swing was
        // skipped.
        __state = false;
        if (!Net.IsRunning) {
            __state = true;
            return true;
        }
        if (Net.IsClient) {
            if (__instance == null || !__instance.hostile) {
                TraderProbe.Swing(__instance, false, "client-not-hostile");
                return false;
            }
            Body local = CasualtiesTogetherUtils.Util.GetLocalBody();
            if (local == null) {
                TraderProbe.Swing(__instance, false, "client-no-body");
                return false;
            }
            // The snapshot must come before vanilla runs so the postfix sees only this swing's
            // damage.
            RememberLimbs(local);
            /// The swing runs locally against this client's own body; any
            /// limb it hurts is claimed in the postfix.
            TraderProbe.Swing(__instance, true, "client-local");
            __state = true;
            return true;
        }
        var tracker = __instance.GetOrAddComponent<TrackerTrader>();
        /// A remote player victim is left to their own client; the host
        /// runs the swing only against local or non-player bodies.
        Body target = tracker.focused_body;
        if (target != null &&
                target.TryGetNetBody(out NetBody targetNet) && targetNet.IsPlayer &&
                !CasualtiesTogetherUtils.Util.IsBodyLocal(target)) {
            TraderProbe.Swing(__instance, false, "host-remote-victim");
            return false;
        }
        TraderProbe.Swing(__instance, true, "host");
        __state = true;
        return true;
    }

    private static void Postfix(TraderScript __instance, bool __state)
    {
        if (!Net.IsRunning || !__state)
            return;
        if (Net.IsClient) {
            ushort hurt = FreshHurt(CasualtiesTogetherUtils.Util.GetLocalBody());
            if (hurt != 0)
                TrapClaim.AfterLocalTrader(__instance, hurt);
            return;
        }
        var tracker = __instance.GetOrAddComponent<TrackerTrader>();
        /// The focused body takes the swing's damage and its health is
        /// pushed out.
        Body target = tracker.focused_body;
        if (target != null && target.TryGetNetBody(out NetBody netBody)) {
            // Every host swing deals a fixed 10 damage, whatever vanilla did.
            netBody.OnDamageEvent(new BodyDamageEvent(__instance.build, netBody,
                10f));
            MedicalSync.ForceHealth(netBody);
        }
        // With no focused body the relay falls back to the trader's own position.
        Vector2 at = target != null ? target.transform.position
            : __instance.transform.position;
        TraderCommit.RelaySwing(__instance, at);
        TraderCommit.Publish(__instance);
    }

    public static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator,
            MethodBase __originalMethod)
    {
        return BodyGetterOverrider.TranspileAll(instructions, generator,
            __originalMethod.DeclaringType);
    }
}
