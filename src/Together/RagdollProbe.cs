/*
 * Logs ragdoll diagnostics for networked player bodies. Tick writes a line when a body is first
 * seen, when it stands up or goes down, and every half second while it is down or in shock. Event
 * and Pack add one-off lines. MarkPaste and MarkWrite only count operations, which the next Tick
 * line reports and then resets. All state lives in a dictionary of Prev structs keyed by Unity
 * instance ID, so every change is made on a copy that must be written back to State.
 */
using System.Collections.Generic;
using System.Text;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together;

internal static class RagdollProbe
{
    /// <summary>
    /// Seconds between repeated "beat" lines for a body whose standing state has not changed.
    /// </summary>
    private const float Heartbeat = 0.5f;

    private static readonly Dictionary<int, Prev> State = new(16);
    /// <summary>
    /// Counter passed by ref to StaleIds.Prune whenever an unknown id is looked up.
    /// </summary>
    private static int _prunePendingAt = 8;

    /// <summary>
    /// Per-body snapshot. Have marks that a Tick line has been logged, Pos holds limb positions
    /// from the last sample, Next is the unscaled time before which no beat is logged, and
    /// LastEvent suppresses repeats of the same Event text.
    /// </summary>
    private struct Prev
    {
        internal bool Have;
        internal bool Standing;
        internal bool Reading;
        internal int Kin;
        internal Vector2[] Pos;
        internal float Next;
        internal string LastEvent;
        internal int Pastes;
        internal int Writes;
        internal Vector2 PackVel;
        internal bool HavePack;
    }

    internal static void MarkPaste(Body body)
    {
        if (body == null) return;
        var id = body.GetInstanceID();
        var p = Get(id);
        p.Pastes++;
        State[id] = p;
    }

    internal static void MarkWrite(Body body)
    {
        if (body == null) return;
        var id = body.GetInstanceID();
        var p = Get(id);
        p.Writes++;
        State[id] = p;
    }

    /// <summary>
    /// Remembers the last packed velocity so later lines can show it. It logs a sync-carried event
    /// only when a carried body is not standing, and Event drops the line while the velocity text
    /// repeats.
    /// </summary>
    internal static void Pack(Body body, bool standing, Vector2 vel, bool carried)
    {
        if (body == null) return;
        var id = body.GetInstanceID();
        var p = Get(id);
        p.PackVel = vel;
        p.HavePack = true;
        State[id] = p;

        if (carried && !standing)
        {
            Event(body, "sync-carried",
                " packVel=" + vel.x.ToString("0.00") + "," + vel.y.ToString("0.00"));
        }
    }

    /// <summary>
    /// Deduplicates per body: the same why plus extra as the previous event for that body is not
    /// logged again. Any different text is logged and becomes the new key. Event lines always
    /// report a pose delta of 0.
    /// </summary>
    internal static void Event(Body body, string why, string extra = null)
    {
        if (body == null || string.IsNullOrEmpty(why)) return;
        var id = body.GetInstanceID();
        var p = Get(id);
        var key = why + extra;
        if (p.LastEvent == key)
        {
            State[id] = p;
            return;
        }
        p.LastEvent = key;
        State[id] = p;
        Log(Line(body, why, extra, p, 0f));
    }

    internal static void Tick(Body body)
    {
        if (!Net.IsRunning || body == null) return;
        bool player;
        try
        {
            // A NetBody lookup that throws is treated as not a player and skipped.
            player = body.TryGetNetBody(out var nb) && nb != null && nb.IsPlayer;
        }
        catch
        {
            return;
        }
        if (!player) return;

        var id = body.GetInstanceID();
        var prev = Get(id);

        // A body that is standing, has shock of at most 1 and was already logged as standing
        // produces nothing and leaves its state untouched.
        if (body.standing && body.shock <= 1f && prev.Standing && prev.Have) return;

        // Sampled before the throttle check, so the stored positions follow the body even on
        // frames that log nothing.
        var moved = PoseDelta(body, ref prev);

        var now = Time.unscaledTime;
        // First sight and any change in standing are logged at once; other frames wait for Next.
        // For example, a fall logged at 10.0 s followed by lying still gives beats at about 10.5
        // s, 11.0 s and so on.
        var stampEdge = !prev.Have || prev.Standing != body.standing;
        if (!stampEdge && now < prev.Next)
        {
            State[id] = prev;
            return;
        }

        var why = !prev.Have ? "see"
                : stampEdge ? (body.standing ? "up" : "down")
                : "beat";
        Log(Line(body, why, null, prev, moved));

        prev.Have = true;
        prev.Standing = body.standing;
        // Paste and write counts restart after each logged line, so each line covers one interval.
        prev.Pastes = 0;
        prev.Writes = 0;
        prev.Next = now + Heartbeat;
        State[id] = prev;
    }

    private static Prev Get(int id)
    {
        // A missing id starts from default, with Have false. Pruning is attempted only on this
        // path.
        if (!State.TryGetValue(id, out var p))
        {
            StaleIds.Prune<Body, Prev>(State, ref _prunePendingAt);
            p = default;
        }
        return p;
    }

    /// <summary>
    /// Returns the largest distance any limb moved since the previous sample; limbs moving 0.1 and
    /// 0.4 give 0.4. On a body's first sample Have is false, so positions are only stored and 0 is
    /// returned. Null limbs are skipped and keep their old slot.
    /// </summary>
    private static float PoseDelta(Body body, ref Prev prev)
    {
        var limbs = body.limbs;
        if (limbs == null) return 0f;
        if (prev.Pos == null || prev.Pos.Length != limbs.Length)
            prev.Pos = new Vector2[limbs.Length];
        float worst = 0f;
        for (var i = 0; i < limbs.Length; i++)
        {
            var l = limbs[i];
            if (l == null) continue;
            var pos = (Vector2)l.transform.position;
            if (prev.Have)
            {
                var d = Vector2.Distance(pos, prev.Pos[i]);
                if (d > worst) worst = d;
            }
            prev.Pos[i] = pos;
        }
        return worst;
    }

    /// <summary>
    /// Builds one log line of space-separated key=value fields. Limb counts skip limbs without a
    /// Rigidbody. If reading net or player data throws, the defaults stay (name "?", net 0).
    /// camDist prints "-" when there is no local body, and the root fields are left out when there
    /// is no root Rigidbody.
    /// </summary>
    private static string Line(Body body, string why, string extra, Prev prev, float moved)
    {
        int kin = 0, total = 0, unsim = 0;
        float speed = 0f;
        var limbs = body.limbs;
        if (limbs != null)
        {
            for (var i = 0; i < limbs.Length; i++)
            {
                var l = limbs[i];
                if (l == null || l.rb == null) continue;
                total++;
                if (l.rb.isKinematic) kin++;
                if (!l.rb.simulated) unsim++;
                var s = l.rb.velocity.magnitude;
                if (s > speed) speed = s;
            }
        }

        var root = body.rb;
        var readRagdoll = false;
        int synced = 0;
        string role = "?";
        bool piggyback = false;
        try
        {
            if (body.TryGetNetBody(out var nb) && nb != null)
            {
                piggyback = nb.IsPiggybacking();
                var syncBody = nb.syncBody;
                if (syncBody != null)
                {
                    synced = syncBody.Id;
                    readRagdoll = syncBody.readingRagdollData;
                }
            }
            if (ScavPlayer.BodyToPlayerDict != null &&
                ScavPlayer.BodyToPlayerDict.TryGetValue(body, out var sp) && sp != null)
                role = sp.playerName;
        }
        catch { }

        float camDist = -1f;
        var lb = Util.GetLocalBody();
        if (lb != null) camDist = Vector2.Distance(body.transform.position, lb.transform.position);

        bool inSim = false;
        try { inSim = SharedMain.PositionIsInSimulatedChunk(body.transform.position); } catch { inSim = false; }

        var anim = AnimText(body);

        var sb = new StringBuilder(256);
        sb.Append("[ragdoll] ").Append(why);
        sb.Append(" name=").Append(role);
        sb.Append(" net=").Append(synced);
        sb.Append(" side=").Append(Net.IsServer ? "host" : "client");
        sb.Append(" local=").Append(body.IsBodyLocal() ? 1 : 0);
        sb.Append(" stand=").Append(body.standing ? 1 : 0);
        sb.Append(" shock=").Append(body.shock.ToString("0.0"));
        sb.Append(" conscious=").Append(body.conscious ? 1 : 0);
        sb.Append(" alive=").Append(body.alive ? 1 : 0);
        sb.Append(" sleep=").Append(body.sleeping ? 1 : 0);
        sb.Append(" piggy=").Append(piggyback ? 1 : 0);
        sb.Append(" sim=").Append(inSim ? 1 : 0);
        sb.Append(" read=").Append(readRagdoll ? 1 : 0);
        sb.Append(" kin=").Append(kin).Append('/').Append(total);
        sb.Append(" unsim=").Append(unsim);
        sb.Append(" maxSpd=").Append(speed.ToString("0.00"));
        sb.Append(" poseDt=").Append(moved.ToString("0.000"));
        sb.Append(" paste=").Append(prev.Pastes);
        sb.Append(" write=").Append(prev.Writes);
        if (root != null)
        {
            sb.Append(" rootKin=").Append(root.isKinematic ? 1 : 0);
            sb.Append(" rootSim=").Append(root.simulated ? 1 : 0);
            sb.Append(" grav=").Append(root.gravityScale.ToString("0.00"));
            sb.Append(" rootVel=").Append(root.velocity.x.ToString("0.00")).Append(',')
               .Append(root.velocity.y.ToString("0.00"));
            sb.Append(" body=").Append(root.bodyType);
        }
        if (prev.HavePack)
        {
            sb.Append(" packVel=").Append(prev.PackVel.x.ToString("0.00")).Append(',')
               .Append(prev.PackVel.y.ToString("0.00"));
        }
        sb.Append(" camDist=").Append(camDist < 0f ? "-" : camDist.ToString("0.0"));
        sb.Append(' ');
        sb.Append(anim);
        if (!string.IsNullOrEmpty(extra)) sb.Append(extra);
        return sb.ToString();
    }

    /// <summary>
    /// Reports the first clip on animator layer 0 along with the speeds. The clip stays "-" when
    /// the animator has no controller or is inactive, and becomes "err" if reading it throws.
    /// </summary>
    private static string AnimText(Body body)
    {
        var ba = body.bodyAnimator;
        if (ba == null) return "anim=none";
        string clip = "-";
        float stateSpeed = 0f;
        try
        {
            if (ba.runtimeAnimatorController != null && ba.isActiveAndEnabled)
            {
                var infos = ba.GetCurrentAnimatorClipInfo(0);
                if (infos != null && infos.Length > 0 && infos[0].clip != null)
                    clip = infos[0].clip.name;
                stateSpeed = ba.GetCurrentAnimatorStateInfo(0).speed;
            }
        }
        catch { clip = "err"; }

        float armsSpeed = 0f;
        if (body.armsAnimator != null) armsSpeed = body.armsAnimator.speed;

        return "anim=" + clip
             + " animOn=" + (ba.enabled ? 1 : 0)
             + " animSpd=" + ba.speed.ToString("0.00")
             + " stateSpd=" + stateSpeed.ToString("0.00")
             + " add=" + body.bodyAnimationSpeedAdd.ToString("0.00")
             + " arms=" + armsSpeed.ToString("0.00")
             + " cull=" + ba.cullingMode;
    }

    private static void Log(string line)
    {
        // The line is dropped silently when the plugin logger is not set.
        if (Plugin.log != null && !string.IsNullOrEmpty(line)) Plugin.log.LogInfo(line);
    }
}
