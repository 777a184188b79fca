/*
 * Diagnostics that look for falling objects whose motion stalls and then jumps, checked only while
 * players are more than 40 units apart. Tick drives both sides once per second. On the host,
 * SampleHost scans physics bodies around each far remote player and logs ones that are falling or
 * not dynamic. On a client, NoteClient accumulates per-object vertical motion while the local
 * player is far from the host, and Tick's call to FlushClient logs and clears it. Object kinds are
 * cached per id, and the far test is cached for half a second.
 */
namespace Together;

using System;
using System.Collections.Generic;
using UnityEngine;

// Falling-object burst-then-snap hunt.
internal static class HostPhysProbe {
    private const float Period = 1f;
    private const float Far = 40f;
    /// <summary>
    /// Squared so it can be compared with sqrMagnitude without a square root.
    /// </summary>
    private const float FarSqr = 40f * 40f;
    /// <summary>
    /// Radius of the overlap scan around each far player on the host.
    /// </summary>
    private const float Radius = 22f;
    /// <summary>
    /// Kind codes. Classify returns one of these five, and anything at or below Skip is ignored.
    /// </summary>
    private const byte Skip = 1;
    private const byte Crate = 2;
    private const byte Stalact = 3;
    private const byte Glass = 4;
    private const byte Loose = 5;
    /// <summary>
    /// Fixed buffer for OverlapCircleNonAlloc. Colliders beyond 64 in one circle are not seen.
    /// </summary>
    private static readonly Collider2D[] Hits = new Collider2D[64];
    /// <summary>
    /// The client cache is keyed by sync id and the host cache by Rigidbody2D instance id, so the
    /// two are kept apart.
    /// </summary>
    private static readonly Dictionary<int, byte> ClientKinds = new(64);
    private static readonly Dictionary<int, byte> HostKinds = new(64);
    private static readonly Dictionary<int, ClientSample> Clients = new(32);
    private static readonly Dictionary<int, HostSample> Hosts = new(32);
    /// <summary>
    /// Ids sampled in the current host pass. It stops a body near two players from being handled
    /// twice and drives pruning of Hosts.
    /// </summary>
    private static readonly HashSet<int> Seen = new();
    private static readonly List<int> Drop = new(32);
    private static float _next = -1f;
    private static float _farUntil;
    private static bool _far;
    /// <summary>
    /// int.MinValue marks that the Ground layer mask has not been looked up yet.
    /// </summary>
    private static int _groundMask = int.MinValue;

    /// <summary>
    /// Must be called regularly. The first call only arms the timer, and later calls act at most
    /// once per Period.
    /// </summary>
    internal static void Tick() {
        float now = Time.unscaledTime;
        if (_next < 0f) _next = now + Period;
        if (now < _next) return;
        _next = now + Period;
        if (!Net.IsServer) { FlushClient(now); return; }
        SampleHost(now);
    }

    // rb is purely diagnostic.
    internal static void NoteClient(SyncInfo si, Vector2 before, Vector2 applied, Rigidbody2D? rb,
        bool owned, bool pasted) {
        // Collects only on a client while the local player is more than 40 units from the host.
        if (si == null || si.go == null || Net.IsServer || !IsFar()) return;
        int id = si.syncId.id;
        byte kind = KindOf(ClientKinds, si.go, id);
        if (kind <= Skip) return;
        float now = Time.unscaledTime;
        Vector2 pos = si._position.Value;
        Clients.TryGetValue(id, out ClientSample s);
        // The first note records the Raw0 and Vis0 baselines that FlushClient uses for net
        // vertical travel.
        if (!s.Have) {
            s.Raw0 = pos;
            s.Vis0 = before;
            s.Have = true;
            s.Kind = kind;
            s.Name = si.GetItemID();
        } else if ((pos - s.Raw).sqrMagnitude > 1e-4f) {
            float rawDt = now - s.RawDt;
            if (s.RawMoves == 0 || rawDt > 0f) { s.RawDt = now; }
            s.RawMoves++;
        }
        // Rise only: downward is the intended fall.
        float visStep = applied.y - s.Vis.y;
        // Up sums only upward visible moves over 0.01 per note, skipping the first note while Vis
        // is unset. For example, y going 5.00, 5.03, 5.01, 5.06 gives Up = 0.03 + 0.05 = 0.08.
        if (s.Notes > 0 && visStep > 0.01f) s.Up += visStep;
        s.Raw = pos;
        s.Vis = applied;
        s.HostVy = si._velocity.Value.y;
        s.Gap = Vector2.Distance(pos, applied);
        s.Age = (float)(Time.realtimeSinceStartupAsDouble - si.lastPositionUpdateTime);
        s.Notes++;
        if (pasted) s.Paste++;
        if (owned) s.Own++;
        // Without a rigidbody the rb-derived fields keep their earlier values.
        if (rb != null) {
            s.RbVy = rb.velocity.y;
            s.Dyn = si.rb_dynamic.Value;
            s.Sim = rb.simulated;
            s.Body = rb.bodyType;
        }
        s.Kind = kind;
        Clients[id] = s;
    }

    private static void FlushClient(float now) {
        if (Plugin.log == null) return;
        // When players are no longer apart, the collected samples are discarded unlogged.
        if (!IsFar()) { Clients.Clear(); return; }
        int logged = 0, moving = 0;
        Drop.Clear();
        foreach (KeyValuePair<int, ClientSample> kv in Clients) {
            ClientSample s = kv.Value;
            if (!s.Have || s.Notes == 0) { Drop.Add(kv.Key); continue; }
            float rawDy = s.Raw.y - s.Raw0.y;
            float visDy = s.Vis.y - s.Vis0.y;
            // slow: host falling, raw tracks, drawn object held back then caught up.
            // rubber: a vertical redirect the travel does not explain, either direction.
            if (Mathf.Abs(rawDy) <= 0.04f && Mathf.Abs(visDy) <= 0.04f && s.Up <= 0.02f && !(s.HostVy < -0.3f) && !(s.RbVy < -0.3f)) continue;
            moving++;
            // Hold the 849 props back so loot/debug rows are not buried.
            if (s.Kind == Loose && logged >= 4) continue;
            if (logged >= 8) continue;
            logged++;
            // For example, rawDy -1.00 with visDy -0.50 is slow, because -0.50 > -0.75. Any rise
            // above 0.04 counts as rubber.
            bool slow = rawDy < -0.35f && visDy > rawDy + 0.25f;
            bool rubber = s.Up > 0.04f;
            // lastPositionUpdateTime is the master stamp and moves on heartbeats too, so a
            // near-zero age is normal physics, not a stale repeat.
            string msg = "[fall] client id=" + kv.Key + " " + KindName(s.Kind) + " " + s.Name
                + (slow ? " slow" : "") + (rubber ? " rubber" : "")
                + " hostDist=" + HostDist(s.Vis).ToString("0")
                + " rawDy=" + rawDy.ToString("0.00") + " visDy=" + visDy.ToString("0.00") + " up=" + s.Up.ToString("0.00")
                + " hostVy=" + s.HostVy.ToString("0.00") + " rbVy=" + s.RbVy.ToString("0.00") + " paste=" + s.Paste
                + " own=" + s.Own + " rawN=" + s.RawMoves + " gap=" + s.Gap.ToString("0.00") + " age=" + s.Age.ToString("0.00")
                + " dyn=" + (s.Dyn ? 1 : 0) + " sim=" + (s.Sim ? 1 : 0) + " body=" + s.Body
                + " at=" + s.Vis.x.ToString("0") + "," + s.Vis.y.ToString("0");
            if (slow || rubber) Plugin.log.LogWarning(msg);
            else Plugin.log.LogInfo(msg);
        }
        // Dropped ids also lose their cached kind. Clients is then emptied, so each report covers
        // only notes since the previous flush.
        for (int i = 0; i < Drop.Count; i++) { Clients.Remove(Drop[i]); ClientKinds.Remove(Drop[i]); }
        Clients.Clear();
        if (logged == 0) Plugin.log.LogInfo("[fall] client idle far=1 moving=" + moving);
    }

    /// <summary>
    /// Distances are measured from the local player's body. Without it, every player is scanned and
    /// hostDist is logged as -1.
    /// </summary>
    private static void SampleHost(float now) {
        WorldGeneration world = WorldGeneration.world;
        if (world == null || !world.worldExists || Plugin.log == null) return;
        Vector2 host = Vector2.zero;
        bool anchor = false;
        if (ScavPlayer.LocalPlayer != null && ScavPlayer.LocalPlayer.body != null) {
            host = ScavPlayer.LocalPlayer.body.transform.position;
            anchor = true;
        }
        int logged = 0, checkedN = 0;
        Seen.Clear();
        Dictionary<Body, ScavPlayer> players = ScavPlayer.BodyToPlayerDict;
        if (players == null) return;
        foreach (KeyValuePair<Body, ScavPlayer> kv in players) {
            ScavPlayer sp = kv.Value;
            Body body = kv.Key;
            // When anchored, the local player and anyone within 40 units of it are skipped.
            if (sp == null || body == null || (anchor && sp.IsLocal)) continue;
            Vector2 bp = body.transform.position;
            if (anchor && (bp - host).sqrMagnitude < FarSqr) continue;
            checkedN++;
            int n = Physics2D.OverlapCircleNonAlloc(bp, Radius, Hits, ~0);
            for (int i = 0; i < n; i++) {
                Collider2D c = Hits[i];
                if (c == null) continue;
                Rigidbody2D? rb = c.attachedRigidbody;
                // Rigidbodies under a Body, such as players and creatures, are excluded.
                if (rb == null || rb.GetComponentInParent<Body>() != null) continue;
                int id = rb.GetInstanceID();
                byte kind = KindOf(HostKinds, rb.gameObject, id);
                if (kind <= Skip || !Seen.Add(id)) continue;
                // Dormant shatter items are frozen; only moving ones can fall.
                if (kind == Loose && rb.bodyType != RigidbodyType2D.Dynamic
                    && rb.velocity.sqrMagnitude < 0.04f) continue;
                Vector2 pos = rb.position;
                float dy = 0f;
                // dy compares with the position from the previous pass, about one second earlier.
                // The new position is stored before the filters below, so skipped bodies still get
                // a baseline.
                if (Hosts.TryGetValue(id, out HostSample prev) && prev.Have) dy = pos.y - prev.Pos.y;
                Hosts[id] = new HostSample { Pos = pos, Time = now, Have = true };
                // A body counts as falling if it moved more than 0.04 vertically since the last
                // pass or has vy below -0.3. Non-dynamic bodies are logged even when still.
                bool falling = Mathf.Abs(dy) > 0.04f || rb.velocity.y < -0.3f;
                bool live = rb.bodyType != RigidbodyType2D.Dynamic;
                if (!falling && !live) continue;
                // Static crates still log when a player is near.
                if (!falling && logged >= 3) continue;
                // Hold the 849 persistent props back so the 20 hole drops still surface.
                if (kind == Loose && logged >= 4) continue;
                if (logged >= 8) continue;
                logged++;
                int syncId = 0;
                string name = NameOf(rb.gameObject);
                if (NetObjectRegistry.TryGetSyncInfo(rb.gameObject, out SyncInfo? si) && si != null) {
                    syncId = si.syncId.id;
                    string itemId = si.GetItemID();
                    if (!string.IsNullOrEmpty(itemId)) name = itemId;
                }
                bool inSim = SharedMain.WorldInSimRange(pos);
                // slow means a dynamic, gravity-driven body with no ground within 1.2 below that
                // dropped less than 0.35 since the last pass and has vy above -1. For example, dy
                // -0.10 with vy -0.50 in the air qualifies.
                bool slow = rb.bodyType == RigidbodyType2D.Dynamic && rb.gravityScale > 0.2f
                    && Air(pos) && dy > -0.35f && rb.velocity.y > -1f && prev.Have;
                string msg = "[fall] host id=" + syncId + " " + KindName(kind) + " " + name
                    + (slow ? " slow" : "")
                    + " hostDist=" + (anchor ? Vector2.Distance(pos, host).ToString("0") : "-1")
                    + " plrDist=" + Vector2.Distance(pos, bp).ToString("0.0")
                    + " dy=" + dy.ToString("0.00") + " vy=" + rb.velocity.y.ToString("0.00")
                    + " grav=" + rb.gravityScale.ToString("0.00") + " inSim=" + (inSim ? 1 : 0)
                    + " stamp=" + (SharedMain.PositionIsInSimulatedChunk(pos) ? 1 : 0)
                    + " sim=" + (rb.simulated ? 1 : 0) + " sleep=" + (rb.IsSleeping() ? 1 : 0)
                    + " body=" + rb.bodyType
                    + " at=" + pos.x.ToString("0") + "," + pos.y.ToString("0");
                // Slow, out-of-simulation-range and non-dynamic bodies are logged as warnings.
                if (slow || !inSim || rb.bodyType != RigidbodyType2D.Dynamic) Plugin.log.LogWarning(msg);
                else Plugin.log.LogInfo(msg);
            }
        }
        // Bodies not seen in this pass lose their position sample and cached kind.
        Drop.Clear();
        foreach (KeyValuePair<int, HostSample> kv in Hosts) {
            if (!Seen.Contains(kv.Key)) Drop.Add(kv.Key);
        }
        for (int i = 0; i < Drop.Count; i++) { Hosts.Remove(Drop[i]); HostKinds.Remove(Drop[i]); }
        if (checkedN > 0 && logged == 0) Plugin.log.LogInfo("[fall] host idle far=" + checkedN);
    }

    private static bool Air(Vector2 pos) {
        if (_groundMask == int.MinValue) _groundMask = LayerMask.GetMask("Ground");
        // Reports airborne when no Ground-layer collider lies within 1.2 units straight down.
        return Physics2D.Raycast(pos, Vector2.down, 1.2f, _groundMask).collider == null;
    }

    /// <summary>
    /// Returns -1 when the host or local player cannot be found.
    /// </summary>
    private static float HostDist(Vector2 pos) {
        return Players(out Vector2 host, out _) ? Vector2.Distance(pos, host) : -1f;
    }

    private static bool IsFar() {
        float now = Time.unscaledTime;
        // NoteClient calls this for every note, so the player scan runs at most twice a second.
        if (now < _farUntil) return _far;
        _farUntil = now + 0.5f;
        _far = Players(out Vector2 host, out Vector2 local) && (local - host).sqrMagnitude > FarSqr;
        return _far;
    }

    /// <summary>
    /// True only when both a host and a local player body are found. If several match, the last one
    /// enumerated wins. On the host both are the same body, so the distance is zero.
    /// </summary>
    private static bool Players(out Vector2 host, out Vector2 local) {
        host = Vector2.zero;
        local = Vector2.zero;
        bool h = false;
        bool l = false;
        Dictionary<Body, ScavPlayer> players = ScavPlayer.BodyToPlayerDict;
        if (players == null) return false;
        foreach (KeyValuePair<Body, ScavPlayer> kv in players) {
            if (kv.Key == null || kv.Value == null) continue;
            if (kv.Value.IsHost) { host = kv.Key.transform.position; h = true; }
            if (kv.Value.IsLocal) { local = kv.Key.transform.position; l = true; }
        }
        return h && l;
    }

    private static byte KindOf(Dictionary<int, byte> cache, GameObject go, int id) {
        if (cache.TryGetValue(id, out byte cached)) return cached;
        byte kind = Classify(go);
        cache[id] = kind;
        return kind;
    }

    /// <summary>
    /// Checks run in order: GroundGlass, then name matches for stalac, crate and glass, then
    /// DamagingCrate, then a dynamic BuildingEntity as Loose. A name such as "glass_crate"
    /// therefore classifies as Crate.
    /// </summary>
    private static byte Classify(GameObject go) {
        if (go.GetComponent<GroundGlass>() != null) return Glass;
        BuildingEntity? b = go.GetComponent<BuildingEntity>();
        string? id = b != null ? b.id : null;
        if (string.IsNullOrEmpty(id)) id = go.name;
        if (!string.IsNullOrEmpty(id)) {
            if (id.IndexOf("stalac", StringComparison.OrdinalIgnoreCase) >= 0) return Stalact;
            if (id.IndexOf("crate", StringComparison.OrdinalIgnoreCase) >= 0) return Crate;
            if (id.IndexOf("glass", StringComparison.OrdinalIgnoreCase) >= 0) return Glass;
        }
        if (go.GetComponent<DamagingCrate>() != null) return Stalact;
        if (b != null && go.TryGetComponent(out Rigidbody2D rb) && rb.bodyType == RigidbodyType2D.Dynamic) return Loose;
        return Skip;
    }

    private static string NameOf(GameObject go) {
        string? itemId = SyncInfo.GetItemID(go);
        return !string.IsNullOrEmpty(itemId) ? itemId! : go.name;
    }

    /// <summary>
    /// Any code not matched, Skip included, prints as "loose".
    /// </summary>
    private static string KindName(byte kind) {
        return kind == Crate ? "crate" : kind == Stalact ? "stalact" : kind == Glass ? "glass" : "loose";
    }

    /// <summary>
    /// Client state for one sync id, kept from its first note until the next FlushClient.
    /// </summary>
    private struct ClientSample {
        internal Vector2 Raw0;
        internal Vector2 Vis0;
        internal Vector2 Raw;
        internal Vector2 Vis;
        internal float HostVy;
        internal float RbVy;
        internal float Up;
        internal float Gap;
        internal float Age;
        internal float RawDt;
        internal int Paste;
        internal int Own;
        internal int RawMoves;
        internal int Notes;
        internal byte Kind;
        internal bool Dyn;
        internal bool Sim;
        internal bool Have;
        internal RigidbodyType2D Body;
        internal string? Name;
    }

    /// <summary>
    /// Host position from the previous pass, used to compute dy.
    /// </summary>
    private struct HostSample {
        internal Vector2 Pos;
        internal float Time;
        internal bool Have;
    }
}
