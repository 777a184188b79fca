/*
 * Keeps fan breakage and speed simulated on the host and mirrors them on clients through two
 * synced values. specialdata1 holds a byte with blade state and speedMult; specialdata2 holds a
 * float with both spin speeds. The host pushes on Start, after each Update and render, and with
 * force after BreakFan. Clients pull before Update and before drawing, replay blade breaks with
 * particles and sound, and animate the blades themselves. Blade strikes on clients affect only
 * bodies local to that game.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together;

// The host alone simulates breakage (speedMult); clients only draw the wire state.
internal sealed class FanClientFollow : MonoBehaviour
{
    /// <summary>
    /// Set once the dead-fan description has been applied, so it is written only once.
    /// </summary>
    public bool NotedDead = false;
    /// <summary>
    /// Last host spin applied; -1 means none yet, which also silences break sounds on that first
    /// apply.
    /// </summary>
    public float HostSpin = -1f;
}

// Clients draw the fan from the host's published state; the host publishes it after each render.
[HarmonyPatch(typeof(FanTrap), nameof(FanTrap.OnWillRenderObject))]
internal static class FanTrap_OnWillRenderObject_HostSim_MultiplayerPatch
{
    private static bool Prefix(FanTrap __instance)
    {
        if(!Net.IsRunning || Net.IsServer) return true;
        DrawBlades(__instance);
        return false;
    }

    private static void Postfix(FanTrap __instance)
    {
        if(Net.IsServer && __instance != null) Push(__instance);
    }

    internal static void Write(FanTrap fan, SyncInfo si, bool force = false)
    {
        if(fan == null || si == null) return;
        byte raw = 0;
        // Bits 0 and 1 mark fan1 and fan2 as broken (inactive). Bits 2 to 7 hold speedMult * 50
        // clamped to 0..63. SpeedMult 1 with fan2 broken gives 50 << 2 | 2 = 202.
        if(fan.fan1 != null && !fan.fan1.gameObject.activeSelf) raw |= 1;
        if(fan.fan2 != null && !fan.fan2.gameObject.activeSelf) raw |= 2;
        int mult = Mathf.Clamp(Mathf.RoundToInt(fan.speedMult * 50f), 0, 63);
        raw = (byte)(raw | mult << 2);

        // Both spins in one float (24-bit mantissa), so neither needs a message of its own.
        float packed = PackSpeeds(fan.spinSpeed, fan.desiredSpinSpeed);

        // Unless forced, the byte is rewritten only on change and the float only when it moves by
        // more than 4, which is 0.04 of spin. A change in desired speed shifts the float by at
        // least 4096, so it always publishes.
        if(force || si.specialdata1.Value != raw) si.specialdata1.Value = raw;
        if(force || Mathf.Abs(si.specialdata2.Value - packed) > 4f) si.specialdata2.Value = packed;
    }

    internal static void Push(FanTrap fan, bool force = false)
    {
        if(fan == null || !Net.IsServer) return;
        if(!NetObjectRegistry.TryGetSyncInfo(fan.gameObject, out var si) || si == null) return;
        Write(fan, si, force);
    }

    // Applies the host's published state on a client.
    internal static bool Pull(FanTrap fan)
    {
        if(fan == null || Net.IsServer) return false;
        if(!NetObjectRegistry.TryGetSyncInfo(fan.gameObject, out var si) || si == null) return false;
        return Apply(fan, si.specialdata1.Value, si.specialdata2.Value);
    }

    private static float PackSpeeds(float spin, float desired)
    {
        // Each speed becomes hundredths clamped to 0..2000. Spin 1.5 and desired 2 give 150 + 200
        // * 4096 = 819350. The largest value, 8194000, is below 2^24, so the float holds it
        // exactly.
        int s = Mathf.Clamp(Mathf.RoundToInt(spin * 100f), 0, 2000);
        int d = Mathf.Clamp(Mathf.RoundToInt(desired * 100f), 0, 2000);
        return s + d * 4096f;
    }

    private static void UnpackSpeeds(float packed, out float spin, out float desired)
    {
        // Reverses PackSpeeds: 819350 / 4096 floors to 200, leaving 150, so desired is 2 and spin
        // is 1.5.
        int d = Mathf.FloorToInt(packed / 4096f);
        int s = Mathf.RoundToInt(packed - d * 4096f);
        if(s < 0) s = 0;
        spin = s / 100f;
        desired = d / 100f;
    }

    internal static bool Apply(FanTrap fan, byte raw, float packed)
    {
        if(fan == null) return false;
        int blade = raw & 3;
        int mult = raw >> 2 & 63;

        // An all-zero state counts as nothing published yet; the fan is left untouched and false
        // is returned.
        if(mult == 0 && blade == 0 && packed < 1f) return false;
        UnpackSpeeds(packed, out float spin, out float desired);
        fan.speedMult = mult / 50f;
        fan.desiredSpinSpeed = desired;

        var follow = fan.GetComponent<FanClientFollow>();
        if(follow == null) follow = fan.gameObject.AddComponent<FanClientFollow>();
        // Blades already broken at the first apply disappear silently, so a late joiner hears no
        // snaps for old damage.
        bool announce = follow.HostSpin >= 0f;

        // Spin is overwritten only when the host value moves more than 0.04 from the last one
        // applied, so local spin keeps running between small updates.
        if(follow.HostSpin < 0f || Mathf.Abs(follow.HostSpin - spin) > 0.04f)
        {
            fan.spinSpeed = spin;
            follow.HostSpin = spin;
        }
        Mirror(fan.fan1, (blade & 1) != 0, fan.transform.position, announce);
        Mirror(fan.fan2, (blade & 2) != 0, fan.transform.position, announce);

        if(fan.speedMult <= 0f && !follow.NotedDead)
        {
            follow.NotedDead = true;
            var be = fan.GetComponent<BuildingEntity>();
            if(be != null) be.description = Locale.GetBuilding("fandsc2");
        }
        return true;
    }

    private static void Mirror(SpriteRenderer blade, bool broken, Vector3 pos, bool announce)
    {
        if(blade == null) return;
        if(broken)
        {
            // Hidden blades are skipped, so particles and sound fire only on the intact-to-broken
            // transition.
            if(!blade.gameObject.activeSelf) return;
            BuildingEntity.CreateBreakParticle(blade);
            blade.gameObject.SetActive(false);

            if(announce) Sound.Play("fansnap", pos, false);
            return;
        }
        if(!blade.gameObject.activeSelf) blade.gameObject.SetActive(true);
    }

    private static void DrawBlades(FanTrap fan)
    {
        if(fan == null) return;
        // Pulls first so speedMult and blade visibility are current for this frame.
        Pull(fan);
        if(fan.speedMult <= 0f)
        {
            if(fan.src != null) fan.src.Stop();
            return;
        }

        var blades = new[] { fan.fan1, fan.fan2 };
        for(int i = 0; i < blades.Length; i++)
        {
            var blade = blades[i];
            if(blade == null || !blade.gameObject.activeSelf) continue;
            // The two blades are half a turn apart (i / 2).
            float prog = fan.fanProgress + (i / (float)blades.Length);
            float sin = fan.SinForSpin(prog);
            float depth = fan.DepthForSpin(prog);

            blade.transform.localPosition = Vector3.right * (3.5f - 0.125f) * sin;
            // Width keeps its sign but is held at magnitude 0.07 or more, so an edge-on blade
            // never collapses to zero scale.
            float sx = Mathf.Abs(sin) <= 0.07f ? Mathf.Sign(sin) * 0.07f : sin;
            blade.transform.localScale = new Vector3(sx, 1f + depth * 0.25f);
            blade.sortingOrder = depth > 0f ? 500 : -500;
            // Brightness runs from 0.4 at depth -1 to 1 at depth 1, giving 0.7 at depth 0.
            float bright = Mathf.Lerp(0.4f, 1f, Mathf.InverseLerp(-1f, 1f, depth));
            blade.color = new Color(bright, bright, bright);
            blade.flipY = sin < 0f;

            bool wasFront = fan.front != null && i < fan.front.Length && fan.front[i];
            bool isFront = depth > 0f;
            if(fan.front != null && i < fan.front.Length) fan.front[i] = isFront;
            // Each time a blade passes between front and back it strikes along its direction.
            if(wasFront != isFront) ShoveLocal(fan, blade);
        }

        if(fan.src != null)
        {
            // Spin 2 at speedMult 1 gives pitch 1.24 and volume 0.5 * 0.66 = 0.33.
            fan.src.pitch = fan.spinSpeed * 0.62f * fan.speedMult;
            fan.src.volume = Mathf.Clamp01(fan.spinSpeed * 0.25f) * 0.66f;
        }
    }

    private static void ShoveLocal(FanTrap fan, SpriteRenderer blade)
    {
        // The direction is the blade's right axis scaled by its x scale, so it flips with the
        // blade's side.
        Vector2 dir = (Vector2)(blade.transform.right.normalized * blade.transform.localScale.x);
        if(dir == Vector2.zero) dir = Vector2.right;
        foreach(var hit in Physics2D.RaycastAll(fan.transform.position, dir, 6.5f, LayerMask.GetMask("Body", "Limb")))
        {
            if(hit.collider == null) continue;
            if(!Utils.GetBody(hit.collider.gameObject, out Body body) || !Util_BodyExtensions.IsBodyLocal(body)) continue;
            body.DoGoreSound();

            // Fast enough to cut ragdolls the body; otherwise it is flung.
            if(fan.spinSpeed >= CUT_SPEED) body.Ragdoll();
            else
            {
                body.crouchAmount += 0.3f;
                body.SetVelocity(dir * fan.spinSpeed * 7.5f);
                body.liquidSlipTime += 0.35f;
            }

            Limb hitLimb = body.GetClosestLimb(hit.point);
            if(hitLimb != null && hitLimb.rb != null)
            {
                // The struck limb and its connected limbs are set to 5 times spin along dir, then
                // every limb gets another 2.5 times spin added.
                hitLimb.rb.velocity = dir * fan.spinSpeed * 5f;
                if(hitLimb.connectedLimbs != null)
                    for(int j = 0; j < hitLimb.connectedLimbs.Length; j++)
                        if(hitLimb.connectedLimbs[j] != null && hitLimb.connectedLimbs[j].rb != null) hitLimb.connectedLimbs[j].rb.velocity = dir * fan.spinSpeed * 5f;
                if(body.limbs != null)
                    for(int l = 0; l < body.limbs.Length; l++)
                        if(body.limbs[l] != null && body.limbs[l].rb != null) body.limbs[l].rb.velocity += dir * fan.spinSpeed * 2.5f;
            }

            // Either way the loop ends after the first local body; the stab sound plays only above
            // spin 2.25.
            if(fan.spinSpeed <= 2.25f) break;

            Sound.Play("loudstab", hit.point, false, true);
            break;
        }
    }

    private const float CUT_SPEED = 2f;
}

[HarmonyPatch(typeof(FanTrap), nameof(FanTrap.Start))]
internal static class FanTrap_Start_PublishSpeed_MultiplayerPatch
{
    private static void Postfix(FanTrap __instance)
    {
        if(!Net.IsRunning || __instance == null) return;
        if(Net.IsServer)
        {
            // Forced so the synced values are filled in right away.
            FanTrap_OnWillRenderObject_HostSim_MultiplayerPatch.Push(__instance, true);
            return;
        }
        if(!FanTrap_OnWillRenderObject_HostSim_MultiplayerPatch.Pull(__instance))
        {
            // Nothing published yet: start still until the host's state arrives.
            __instance.spinSpeed = 0f;
            __instance.desiredSpinSpeed = 0f;
        }
    }
}

// Clients pull the host's state before Update; the host pushes after it.
[HarmonyPatch(typeof(FanTrap), nameof(FanTrap.Update))]
internal static class FanTrap_Update_SpeedFollow_MultiplayerPatch
{
    private static void Prefix(FanTrap __instance)
    {
        if(!Net.IsRunning || Net.IsServer || __instance == null) return;
        FanTrap_OnWillRenderObject_HostSim_MultiplayerPatch.Pull(__instance);
    }

    private static void Postfix(FanTrap __instance)
    {
        if(!Net.IsServer || __instance == null) return;
        FanTrap_OnWillRenderObject_HostSim_MultiplayerPatch.Push(__instance);
    }
}

[HarmonyPatch(typeof(FanTrap), nameof(FanTrap.BreakFan))]
internal static class FanTrap_BreakFan_Publish_MultiplayerPatch
{
    private static void Postfix(FanTrap __instance)
    {
        if(!Net.IsServer || __instance == null) return;
        // Forced so both values are rewritten right after the break rather than at the next
        // Update.
        FanTrap_OnWillRenderObject_HostSim_MultiplayerPatch.Push(__instance, true);
    }
}
