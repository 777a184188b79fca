/*
 * Replaces the physics step for remote player bodies that are down but conscious during a network
 * session, applying gravity and standing them up once they settle. Every other body runs the
 * original step.
 */
using HarmonyLib;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(Body), "FixedUpdate")]
public static class Body_FixedUpdate_RemoteRagdoll
{
    private static bool Prefix(Body __instance)
    {
        // Diagnostics before any early return.
        RagdollProbe.Tick(__instance);

        // Bodies outside a session, and local, standing or unconscious bodies, keep the original
        // FixedUpdate.
        if (!Net.IsRunning || __instance.standing || !__instance.conscious || __instance.IsBodyLocal())
        {
            return true;
        }

        // Determine if this is a remote player
        if (!__instance.TryGetNetBody(out var nBody) || !nBody.IsPlayer)
        {
            return true;
        }

        if (nBody.piggybacking_on != null)
        {
            CarryProbe.MarkSkip(__instance);
        }

        // Set velocity and gravity
        if (__instance.rb != null)
        {
            __instance.rb.gravityScale = 1f;
            __instance.lastTimeStepVelocity = __instance.rb.velocity;

            if (__instance.grounded || __instance.bodyAffect.wasWater)
            {
                if (__instance.shock < 10f)
                {
                    // For example, with maxSpeed 10 the body stands only while its speed is below
                    // 1.
                    if (__instance.rb.velocity.magnitude < __instance.maxSpeed * 0.1f)
                    {
                        RagdollProbe.Event(__instance, "getup",
                            (" grounded=" + (__instance.grounded ? 1 : 0)) + (" water=" + (__instance.bodyAffect.wasWater ? 1 : 0) + " vel=" + (__instance.rb.velocity.magnitude).ToString("0.00")));

                        __instance.Stand(false);
                    }
                }
            }
        }

        // Returning false skips the original FixedUpdate for this body, including on the step
        // where it gets up.
        return false;
    }
}
