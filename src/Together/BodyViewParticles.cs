/*
 * Holds two helpers for multiplayer player bodies. BodyViewParticles visits one body per Tick call
 * in round-robin order: particle systems on bodies more than one chunk away from the local body
 * are stopped and cleared, and on nearer bodies they play or stop depending on whether they still
 * emit. CarryProbe keeps per-body limb-position snapshots and counters and writes "[carry]"
 * diagnostic log lines for piggyback carrying. Save records the snapshot, Measure later returns
 * the largest limb displacement since then, and Write reports and resets the skip count gathered
 * by MarkSkip. The patch on Limb.OnCollisionEnter2D feeds collisions to Hit.
 */
using System;
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together;

internal static class BodyViewParticles
{
    /// <summary>
    /// Particle systems found on one body, rescanned at most every 2 seconds of unscaled time.
    /// Refresh starts at -1 so the first Apply always scans.
    /// </summary>
    private sealed class Slot
    {
        internal ParticleSystem[] Systems = Array.Empty<ParticleSystem>();
        internal float Refresh = -1f;
    }

    private static readonly Dictionary<int, Slot> Slots = new(8);
    private static readonly List<Body> Order = new(8);
    /// <summary>
    /// Cursor into Order; once it passes the end, the next Tick rebuilds Order from the player
    /// dictionary.
    /// </summary>
    private static int _index;
    private static int _prunePendingAt = 8;

    /// <summary>
    /// Each call handles a single body, so with four players each body is updated every fourth
    /// call. Bodies that join mid-cycle wait for the next Refill, and a null entry still uses up
    /// its call.
    /// </summary>
    internal static void Tick()
    {
        if (!Net.IsRunning)
        {
            return;
        }

        if (_index >= Order.Count)
        {
            Refill();
        }

        if (Order.Count == 0)
        {
            return;
        }

        Body body = Order[_index];
        _index++;
        if (body == null)
        {
            return;
        }

        Body local = LocalBody();
        if (local == null || WorldGeneration.world == null || !WorldGeneration.world.worldExists)
        {
            return;
        }

        Vector2Int source = ChunkStamp.ChunkOf(local.transform.position);
        // The local body always keeps its particles.
        bool keep = body == local || Near(source, ChunkStamp.ChunkOf(body.transform.position));
        Apply(body, keep);
    }

    private static void Refill()
    {
        Order.Clear();
        foreach (KeyValuePair<Body, ScavPlayer> pair in ScavPlayer.BodyToPlayerDict)
        {
            if (pair.Key != null)
            {
                Order.Add(pair.Key);
            }
        }

        _index = 0;
    }

    /// <summary>
    /// Chebyshev distance of at most 1, a 3x3 block of chunks. Example: origin (5,5) against (6,4)
    /// gives dx 1 and dy 1, so true; against (7,5) dx is 2, so false.
    /// </summary>
    private static bool Near(Vector2Int origin, Vector2Int chunk)
    {
        int dx = origin.x - chunk.x;
        int dy = origin.y - chunk.y;
        if (dx < 0)
        {
            dx = -dx;
        }

        if (dy < 0)
        {
            dy = -dy;
        }

        return dx <= 1 && dy <= 1;
    }

    /// <summary>
    /// Far bodies have every system stopped and cleared. On near bodies a system plays while it
    /// emits or still has live particles, and is stopped and cleared otherwise.
    /// </summary>
    private static void Apply(Body body, bool keep)
    {
        int id = body.GetInstanceID();
        if (!Slots.TryGetValue(id, out Slot slot))
        {
            slot = new Slot();
            // Prunes the dictionary before the new id is inserted.
            StaleIds.Prune<Body, Slot>(Slots, ref _prunePendingAt);
            Slots[id] = slot;
        }

        if (Time.unscaledTime >= slot.Refresh)
        {
            slot.Systems = body.GetComponentsInChildren<ParticleSystem>(true);
            slot.Refresh = Time.unscaledTime + 2f;
        }

        for (int i = 0; i < slot.Systems.Length; i++)
        {
            ParticleSystem system = slot.Systems[i];
            if (system == null)
            {
                continue;
            }

            if (!keep)
            {
                if (!system.isStopped)
                {
                    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }

                continue;
            }

            if (EmissionOn(system) || system.particleCount > 0)
            {
                if (!system.isPlaying)
                {
                    system.Play(false);
                }

                continue;
            }

            if (!system.isStopped)
            {
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
    }

    private static bool EmissionOn(ParticleSystem system)
    {
        ParticleSystem.EmissionModule emission = system.emission;
        if (!emission.enabled)
        {
            return false;
        }

        if (RateOn(emission.rateOverTime))
        {
            return true;
        }

        return RateOn(emission.rateOverDistance);
    }

    /// <summary>
    /// A rate counts as on above 0.001. Constant mode checks constant, TwoConstants checks
    /// constantMax, and every other mode passes if either scalar field is above the threshold.
    /// </summary>
    private static bool RateOn(ParticleSystem.MinMaxCurve curve)
    {
        switch (curve.mode)
        {
            case ParticleSystemCurveMode.Constant:
                return curve.constant > 0.001f;
            case ParticleSystemCurveMode.TwoConstants:
                return curve.constantMax > 0.001f;
            default:
                return curve.constant > 0.001f || curve.constantMax > 0.001f;
        }
    }

    /// <summary>
    /// Prefers the local ScavPlayer's body and falls back to the main camera's body.
    /// </summary>
    private static Body LocalBody()
    {
        if (ScavPlayer.LocalPlayer != null && ScavPlayer.LocalPlayer.body != null)
        {
            return ScavPlayer.LocalPlayer.body;
        }

        if (PlayerCamera.main != null)
        {
            return PlayerCamera.main.body;
        }

        return null;
    }
}

internal static class CarryProbe
{
    /// <summary>
    /// Have becomes true after the first Save; Last is the time of the last Write for this body;
    /// Skips counts MarkSkip calls since that Write.
    /// </summary>
    private struct Prev
    {
        internal bool Have;
        internal Vector2[] Pos;
        internal float Last;
        internal int Skips;
    }

    private static readonly Dictionary<int, Prev> State = new(8);
    private static int _statePruneAt = 8;
    private static int _hitPruneAt = 8;

    /// <summary>
    /// A missing id yields a default value without storing it; the caller stores it, and pruning
    /// runs before that store.
    /// </summary>
    private static Prev Get(int id)
    {
        if (!State.TryGetValue(id, out Prev p))
        {
            StaleIds.Prune<Body, Prev>(State, ref _statePruneAt);
            p = default;
        }

        return p;
    }

    /// <summary>
    /// Returns the largest distance any limb has moved since Save, or 0 before the first Save. Only
    /// the first min(limbs, snapshot) entries are compared.
    /// </summary>
    internal static float Measure(Body body)
    {
        if (body == null || body.limbs == null)
        {
            return 0f;
        }

        int id = body.GetInstanceID();
        Prev p = Get(id);
        float worst = 0f;
        Limb[] limbs = body.limbs;
        if (p.Have && p.Pos != null)
        {
            int n = limbs.Length < p.Pos.Length ? limbs.Length : p.Pos.Length;
            for (int i = 0; i < n; i++)
            {
                Limb l = limbs[i];
                if (l == null)
                {
                    continue;
                }

                float d = Vector2.Distance(l.transform.position, p.Pos[i]);
                if (d > worst)
                {
                    worst = d;
                }
            }
        }

        State[id] = p;
        return worst;
    }

    /// <summary>
    /// The array is reallocated only when the limb count changes; null limbs are stored as zero.
    /// </summary>
    internal static void Save(Body body)
    {
        if (body == null || body.limbs == null)
        {
            return;
        }

        int id = body.GetInstanceID();
        Prev p = Get(id);
        Limb[] limbs = body.limbs;
        if (p.Pos == null || p.Pos.Length != limbs.Length)
        {
            p.Pos = new Vector2[limbs.Length];
        }

        for (int i = 0; i < limbs.Length; i++)
        {
            Limb l = limbs[i];
            p.Pos[i] = l != null ? (Vector2)l.transform.position : Vector2.zero;
        }

        p.Have = true;
        State[id] = p;
    }

    internal static void MarkSkip(Body body)
    {
        if (body == null)
        {
            return;
        }

        int id = body.GetInstanceID();
        Prev p = Get(id);
        p.Skips++;
        State[id] = p;
    }

    /// <summary>
    /// rel is the largest limb speed relative to carrierVel, hot is that limb's index, and ang is
    /// the largest absolute angular velocity. Example: limbs moving (3,0) and (0,1) with carrier
    /// (1,0) give differences 2 and about 1.41, so rel is 2 and hot is 0. hot stays -1 if no limb
    /// has a rigidbody.
    /// </summary>
    internal static void Rel(Body body, Vector2 carrierVel, out float rel, out float ang, out int hot)
    {
        rel = 0f;
        ang = 0f;
        hot = -1;
        if (body == null || body.limbs == null)
        {
            return;
        }

        Limb[] limbs = body.limbs;
        for (int i = 0; i < limbs.Length; i++)
        {
            Limb l = limbs[i];
            if (l == null || l.rb == null)
            {
                continue;
            }

            float d = (l.rb.velocity - carrierVel).magnitude;
            if (d > rel)
            {
                rel = d;
                hot = i;
            }

            float a = Mathf.Abs(l.rb.angularVelocity);
            if (a > ang)
            {
                ang = a;
            }
        }
    }

    internal static void Write(Body body, string phase, float step, float chestErr, float relIn, float relOut,
        float ang, int hot)
    {
        if (body == null || Plugin.log == null)
        {
            return;
        }

        int id = body.GetInstanceID();
        Prev p = Get(id);
        float now = Time.unscaledTime;
        // dt is the time since this body's previous Write and is 0 on the first one; the skip
        // count is reported and then reset to 0.
        float dt = p.Last > 0f ? now - p.Last : 0f;
        p.Last = now;
        int skip = p.Skips;
        p.Skips = 0;
        State[id] = p;

        Rigidbody2D hotRb = null;
        if (hot >= 0 && body.limbs != null && hot < body.limbs.Length && body.limbs[hot] != null)
        {
            hotRb = body.limbs[hot].rb;
        }

        string name = "?";
        string on = "-";
        // Failures in the lookups are swallowed, so name stays "?" and on stays "-".
        try
        {
            if (ScavPlayer.BodyToPlayerDict != null && ScavPlayer.BodyToPlayerDict.TryGetValue(body, out ScavPlayer p2) &&
                p2 != null)
            {
                name = p2.playerName;
            }

            if (Util_MPExtensions.TryGetNetBody(body, out NetBody net) && net != null
                && net.piggybacking_on != null && net.piggybacking_on.plr != null)
            {
                on = net.piggybacking_on.plr.playerName;
            }
        }
        catch
        {
        }

        System.Text.StringBuilder sb = new(240);
        sb.Append("[carry] ").Append(phase);
        sb.Append(" name=").Append(name);
        sb.Append(" side=").Append(Net.IsServer ? "host" : "client");
        sb.Append(" local=").Append(body.IsBodyLocal() ? 1 : 0);
        sb.Append(" alive=").Append(body.alive ? 1 : 0);
        sb.Append(" stand=").Append(body.standing ? 1 : 0);
        sb.Append(" on=").Append(on);
        sb.Append(" dt=").Append(dt.ToString("0.000"));
        sb.Append(" scale=").Append(Time.timeScale.ToString("0.00"));
        sb.Append(" fdt=").Append(Time.fixedDeltaTime.ToString("0.000"));
        sb.Append(" step=").Append(step.ToString("0.000"));
        sb.Append(" chestErr=").Append(chestErr.ToString("0.000"));
        sb.Append(" relIn=").Append(relIn.ToString("0.00"));
        sb.Append(" relOut=").Append(relOut.ToString("0.00"));
        sb.Append(" ang=").Append(ang.ToString("0.0"));
        sb.Append(" hot=").Append(hot);
        sb.Append(" skip=").Append(skip);
        if (hotRb != null)
        {
            sb.Append(" kin=").Append(hotRb.isKinematic ? 1 : 0);
            sb.Append(" sim=").Append(hotRb.simulated ? 1 : 0);
            sb.Append(" interp=").Append(hotRb.interpolation);
            sb.Append(" mass=").Append(hotRb.mass.ToString("0.00"));
            sb.Append(" drag=").Append(hotRb.drag.ToString("0.00"));
            sb.Append(" grav=").Append(hotRb.gravityScale.ToString("0.00"));
        }

        if (body.rb != null)
        {
            sb.Append(" rootMass=").Append(body.rb.mass.ToString("0.00"));
            sb.Append(" rootGrav=").Append(body.rb.gravityScale.ToString("0.00"));
            sb.Append(" rootDrag=").Append(body.rb.drag.ToString("0.00"));
        }

        Plugin.log.LogInfo(sb.ToString());
    }

    /// <summary>
    /// The earliest time each limb may log another "stay" event, 0.25 seconds after the last one;
    /// other kinds are never throttled.
    /// </summary>
    private static readonly Dictionary<int, float> HitNext = new(16);

    /// <summary>
    /// Logs only for bodies whose NetBody is currently piggybacking on someone.
    /// </summary>
    internal static void Hit(Limb limb, Collision2D col, string kind)
    {
        if (limb == null || limb.body == null || col == null || Plugin.log == null)
        {
            return;
        }

        if (!Util_MPExtensions.TryGetNetBody(limb.body, out NetBody net) || net == null || net.piggybacking_on == null)
        {
            return;
        }

        int id = limb.GetInstanceID();
        float now = Time.unscaledTime;
        if (kind == "stay" && HitNext.TryGetValue(id, out float next) && now < next)
        {
            return;
        }

        if (kind == "stay")
        {
            StaleIds.Prune<Limb, float>(HitNext, ref _hitPruneAt);
            HitNext[id] = now + 0.25f;
        }

        // Stays -1 when the limb is not in its body's limbs array.
        int index = -1;
        Limb[] limbs = limb.body.limbs;
        if (limbs != null)
        {
            for (int i = 0; i < limbs.Length; i++)
            {
                if (limbs[i] == limb)
                {
                    index = i;
                    break;
                }
            }
        }

        string other = col.collider != null ? col.collider.name : "-";
        string name = "?";
        try
        {
            if (ScavPlayer.BodyToPlayerDict != null && ScavPlayer.BodyToPlayerDict.TryGetValue(limb.body, out ScavPlayer p) &&
                p != null)
            {
                name = p.playerName;
            }
        }
        catch
        {
        }

        Plugin.log.LogInfo("[carry] " + kind + " name=" + name + " side=" + (Net.IsServer ? "host" : "client") +
                           " limb=" + index + " other=" + other +
                           " rel=" + col.relativeVelocity.magnitude.ToString("0.00") +
                           " n=" + col.contactCount);
    }
}

[HarmonyPatch(typeof(Limb), "OnCollisionEnter2D")]
internal static class Limb_OnCollisionEnter2D_CarryProbe
{
    private static void Postfix(Limb __instance, Collision2D col)
    {
        CarryProbe.Hit(__instance, col, "hit");
    }
}
