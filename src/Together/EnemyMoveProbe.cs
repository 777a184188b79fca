/*
 * Client-only diagnostics for how remote player or creature bodies and synced objects (spiders and
 * loose items) are moved each update. The movement code calls Note or NoteObject with the position
 * it chose. Each call compares that position with the last sample for the same id, updates
 * counters and maxima for the current one-second window, and stores a new sample stamped with the
 * window number. Whichever call first finds the window expired runs Flush. Flush counts the
 * entities sampled in that window, prunes the rest, logs summaries, and resets the counters. The
 * timer, window number and scratch list are shared by both paths.
 */
namespace Together;

using System.Collections.Generic;
using UnityEngine;

// Client remote-entity move branches. verbose-gated.
internal static class EnemyMoveProbe {
    /// <summary>
    /// Branch codes passed by the caller to Note. Any value other than these first three is counted
    /// as SimOut.
    /// </summary>
    internal const int Interp = 0;
    internal const int RagdollSnap = 1;
    internal const int RagdollHold = 2;
    internal const int SimOut = 3;
    /// <summary>
    /// Length in seconds of one statistics window, measured in unscaled time.
    /// </summary>
    private const float Period = 1f;

    /// <summary>
    /// Last sample per remote body id. An entry not refreshed during a window is removed at the
    /// next Flush.
    /// </summary>
    private static readonly Dictionary<int, Sample> Prev = new(32);
    private static readonly Dictionary<int, ObjSample> Objs = new(64);
    private static readonly KindAcc SpiderAcc = new();
    private static readonly KindAcc ItemAcc = new();
    /// <summary>
    /// Scratch list of ids to remove, reused by both pruning passes in Flush so neither dictionary
    /// is changed while it is enumerated.
    /// </summary>
    private static readonly List<int> Drop = new(32);
    private const byte Spider = 1;
    private const byte LooseItem = 2;
    /// <summary>
    /// End of the current window. It stays negative until the first note arms it.
    /// </summary>
    private static float _next = -1f;
    /// <summary>
    /// Window generation. Samples stamped with the current value count as live in Flush.
    /// </summary>
    private static int _window;
    private static int _notes;
    private static int _interp;
    private static int _ragdollSnap;
    private static int _ragdollHold;
    private static int _simOut;
    private static int _flat;
    private static int _rawChanges;
    private static int _npcRaw;
    private static float _rawDtMin;
    private static float _rawDtMax;
    private static float _npcDtMin;
    private static float _npcDtMax;
    private static float _maxStep;
    private static float _maxGap;
    private static float _maxPhys;
    private static string _worst = "";

    internal static void Note(SyncBody sb, int branch, Vector2 applied) {
        // Only clients sample, and only bodies driven from the network. A locally owned body
        // returns before any state changes.
        if (Net.IsServer || sb == null || sb.nb == null || sb.nb.body == null || sb.nb.IsBodyLocal()) return;
        float now = Time.unscaledTime;
        // A note arriving past the deadline flushes the previous window first, so the note itself
        // is counted in the new window.
        if (_next < 0f) _next = now + Period;
        if (now >= _next) Flush(now);
        Vector2 raw = sb._position.Value;
        Vector2 phys = sb.nb.body.transform.position;
        int id = sb.Id;
        float step = 0f;
        float gap = 0f;
        float rawDt = -1f;
        bool npc = !sb.nb.IsPlayer;
        // step is how far the applied position moved since the last note, and gap is how far the
        // physics body sits from that last applied point. A raw change counts only past 0.01 units
        // (sqrMagnitude 1e-4). rawDt is the time since the previous change, so changes at 10.00
        // and 10.15 give 0.15.
        if (Prev.TryGetValue(id, out Sample p) && p.Have) {
            step = Vector2.Distance(applied, p.Applied);
            gap = Vector2.Distance(phys, p.Applied);
            if ((raw - p.Raw).sqrMagnitude > 1e-4f) {
                _rawChanges++;
                rawDt = now - p.RawTime;
                // The first change in a window seeds the minimum, because the reset to 0 would
                // otherwise pin it there.
                if (_rawChanges == 1 || rawDt < _rawDtMin) { _rawDtMin = rawDt; }
                if (rawDt > _rawDtMax) _rawDtMax = rawDt;
                if (npc) {
                    _npcRaw++;
                    if (_npcRaw == 1 || rawDt < _npcDtMin) { _npcDtMin = rawDt; }
                    if (rawDt > _npcDtMax) _npcDtMax = rawDt;
                }
            }
        }
        // flat is the distance between the network position and the applied one. Below 0.02 the
        // body counts as sitting on the raw value. The worst string labels flat as gap and gap as
        // phys.
        float flat = Vector2.Distance(raw, applied);
        if (flat < 0.02f) _flat++;
        if (flat > _maxGap) _maxGap = flat;
        _notes++;
        if (branch == Interp) _interp++;
        else if (branch == RagdollSnap) _ragdollSnap++;
        else if (branch == RagdollHold) _ragdollHold++;
        else _simOut++;
        if (gap > _maxPhys) _maxPhys = gap;
        if (step > _maxStep) {
            _maxStep = step;
            _worst = sb.nb?.ToString() + " " + BranchName(branch) + " step=" + step.ToString("0.00")
                + " gap=" + flat.ToString("0.00") + " phys=" + gap.ToString("0.00")
                + (rawDt >= 0f ? " rawDt=" + rawDt.ToString("0.00") : "");
        }
        // The previous sample is copied so Raw and RawTime survive notes where raw did not change.
        // That makes rawDt measure time since the last change rather than since the last note.
        Sample s = p;
        s.Applied = applied;
        s.Gen = _window;
        s.Have = true;
        s.Npc = npc;
        if (rawDt >= 0f || !p.Have) {
            s.Raw = raw;
            s.RawTime = now;
        }
        Prev[id] = s;
    }

    /// <summary>
    /// before is the object's position prior to this update, compared with the last applied point.
    /// stale comes from the caller and is only counted.
    /// </summary>
    internal static void NoteObject(SyncInfo si, Vector2 applied, Vector2 before, bool stale) {
        if (Net.IsServer || si == null || si.go == null) return;
        byte kind;
        // Objects that are neither spider nor item return here, before they can arm or trigger a
        // flush.
        if (si.spider != null) kind = Spider;
        else if (si.item != null) kind = LooseItem;
        else return;
        float now = Time.unscaledTime;
        if (_next < 0f) _next = now + Period;
        if (now >= _next) Flush(now);
        KindAcc acc = kind == Spider ? SpiderAcc : ItemAcc;
        Vector2 raw = si._position.Value;
        int id = si.Id;
        float step = 0f;
        float phys = 0f;
        float rawDt = -1f;
        // A missing id yields a default sample with Have false.
        Objs.TryGetValue(id, out ObjSample o);
        // An id that reappears with a different kind is treated as new, with no step and a fresh
        // raw baseline.
        bool same = o.Have && o.Kind == kind;
        if (same) {
            step = Vector2.Distance(applied, o.Applied);
            phys = Vector2.Distance(before, o.Applied);
            if ((raw - o.Raw).sqrMagnitude > 1e-4f) {
                rawDt = now - o.RawTime;
                acc.Raw++;
                if (acc.Raw == 1 || rawDt < acc.DtMin) { acc.DtMin = rawDt; }
                if (rawDt > acc.DtMax) acc.DtMax = rawDt;
            }
        }
        float flat = Vector2.Distance(raw, applied);
        if (flat < 0.02f) acc.Flat++;
        if (flat > acc.MaxGap) acc.MaxGap = flat;
        acc.Notes++;
        if (stale) acc.Stale++;
        if (si.tracker != null && !si.tracker.isVisible) acc.Hidden++;
        // Age uses realtimeSinceStartupAsDouble against the SyncInfo stamp, a different clock from
        // the unscaled time used for windows.
        float age = (float)(Time.realtimeSinceStartupAsDouble - si.lastPositionUpdateTime);
        if (age > acc.MaxAge) acc.MaxAge = age;
        if (phys > acc.MaxPhys) acc.MaxPhys = phys;
        if (step > acc.MaxStep) {
            acc.MaxStep = step;
            acc.Worst = Label(si, kind) + " step=" + step.ToString("0.00") + " gap=" + flat.ToString("0.00")
                + " phys=" + phys.ToString("0.00") + (stale ? " stale" : "")
                + (rawDt >= 0f ? " rawDt=" + rawDt.ToString("0.00") : "");
        }
        ObjSample s = o;
        s.Applied = applied;
        s.Kind = kind;
        s.Gen = _window;
        s.Have = true;
        // Moved carries over only within one window: a sample from an earlier window clears it,
        // and any raw change sets it.
        s.Moved = same && o.Gen == _window && o.Moved;
        if (rawDt >= 0f) s.Moved = true;
        if (rawDt >= 0f || !same) {
            s.Raw = raw;
            s.RawTime = now;
        }
        Objs[id] = s;
    }

    /// <summary>
    /// hz is notes per remote body. For example, 120 notes across 2 bodies logs 60.0.
    /// </summary>
    private static void Flush(float now) {
        int remote = 0;
        int npc = 0;
        Drop.Clear();
        foreach (var kv in Prev) {
            // A body with no note in this window is dropped, so one that returns later starts
            // without a previous sample.
            if (kv.Value.Gen == _window && kv.Value.Have) {
                remote++;
                if (kv.Value.Npc) npc++;
            } else Drop.Add(kv.Key);
        }
        for (int i = 0; i < Drop.Count; i++) Prev.Remove(Drop[i]);
        // When there were no notes nothing is logged, but the window still advances and resets
        // below.
        if (_notes > 0 && Plugin.log != null) {
            float hz = remote > 0 ? _notes / (float)remote : 0f;
            if (log.verbose) {
                Plugin.log.LogDebug("[enemy move] remote=" + remote + " hz=" + hz.ToString("0.0")
                    + " interp=" + _interp + " ragdollSnap=" + _ragdollSnap + " ragdollHold=" + _ragdollHold
                    + " simOut=" + _simOut + " flat=" + _flat + " rawChanges=" + _rawChanges
                    + " rawDt=" + (_rawChanges > 0 ? _rawDtMin.ToString("0.00") + ".." + _rawDtMax.ToString("0.00") : "-")
                    + (npc > 0 ? " npc=" + npc + " npcRaw=" + _npcRaw
                        + " npcRawDt=" + (_npcRaw > 0 ? _npcDtMin.ToString("0.00") + ".." + _npcDtMax.ToString("0.00") : "-") : "")
                    + " maxStep=" + _maxStep.ToString("0.00") + " maxGap=" + _maxGap.ToString("0.00")
                    + " maxPhys=" + _maxPhys.ToString("0.00") + " worst=" + _worst);
            }
        }

        int spiders = 0, spiderMoving = 0, items = 0, itemMoving = 0;
        Drop.Clear();
        foreach (var kv in Objs) {
            if (kv.Value.Gen == _window && kv.Value.Have) {
                if (kv.Value.Kind == Spider) {
                    spiders++;
                    if (kv.Value.Moved) spiderMoving++;
                } else {
                    items++;
                    if (kv.Value.Moved) itemMoving++;
                }
            } else Drop.Add(kv.Key);
        }
        for (int i = 0; i < Drop.Count; i++) Objs.Remove(Drop[i]);
        SpiderAcc.Log("spider", spiders, spiderMoving);
        ItemAcc.Log("item", items, itemMoving);

        // The next deadline counts from now, not from the old deadline, so a long pause causes one
        // flush rather than a run of them.
        _next = now + Period;
        _window++;
        _notes = _interp = _ragdollSnap = _ragdollHold = _simOut = _flat = _rawChanges = _npcRaw = 0;
        _rawDtMin = _rawDtMax = _npcDtMin = _npcDtMax = _maxStep = _maxGap = _maxPhys = 0f;
        _worst = "";
        SpiderAcc.Clear();
        ItemAcc.Clear();
    }

    /// <summary>
    /// Per-kind counters for object notes, filled by NoteObject and emptied after each Flush.
    /// </summary>
    private sealed class KindAcc {
        internal int Notes;
        internal int Raw;
        internal int Flat;
        internal int Stale;
        internal int Hidden;
        internal float DtMin;
        internal float DtMax;
        internal float MaxStep;
        internal float MaxGap;
        internal float MaxPhys;
        internal float MaxAge;
        internal string Worst = "";
        internal void Clear() {
            Notes = Raw = Flat = Stale = Hidden = 0;
            DtMin = DtMax = MaxStep = MaxGap = MaxPhys = MaxAge = 0f;
            Worst = "";
        }
        /// <summary>
        /// hz is notes per object seen and rawHz is raw changes per moving object. For example, Raw
        /// 30 over 3 movers gives 10.0.
        /// </summary>
        internal void Log(string kind, int n, int moving) {
            if (Notes == 0 || Plugin.log == null) return;
            float hz = n > 0 ? Notes / (float)n : 0f;
            float rawHz = moving > 0 ? Raw / (float)moving : 0f;
            if (log.verbose) {
                Plugin.log.LogDebug("[object move] " + kind + " n=" + n + " moving=" + moving
                    + " hz=" + hz.ToString("0.0") + " rawHz=" + rawHz.ToString("0.0")
                    + " rawDt=" + (Raw > 0 ? DtMin.ToString("0.00") + ".." + DtMax.ToString("0.00") : "-")
                    + " stale=" + Stale + " flat=" + Flat + " hidden=" + Hidden + " age=" + MaxAge.ToString("0.00")
                    + " maxStep=" + MaxStep.ToString("0.00") + " maxGap=" + MaxGap.ToString("0.00")
                    + " maxPhys=" + MaxPhys.ToString("0.00") + " worst=" + Worst);
            }
        }
    }

    /// <summary>
    /// Uses the item id for loose items, otherwise a building id, otherwise the kind name, then
    /// appends the sync id.
    /// </summary>
    private static string Label(SyncInfo si, byte kind) {
        string label = kind == Spider ? "spider" : "item";
        GameObject? g = si.go;
        if (g != null) {
            if (kind == LooseItem && g.TryGetComponent(out Item? item) && !string.IsNullOrEmpty(item.id)) label = item.id!;
            else if (g.TryGetComponent(out BuildingEntity? b) && !string.IsNullOrEmpty(b.id)) label = b.id!;
        }
        return label + " #" + si.Id;
    }

    private static string BranchName(int branch) {
        return branch == Interp ? "interp" : branch == RagdollSnap ? "ragdollSnap" : branch == RagdollHold
            ? "ragdollHold" : "simOut";
    }

    /// <summary>
    /// Last note for one remote body. Raw and RawTime mark the latest raw change, not the latest
    /// note.
    /// </summary>
    private struct Sample {
        internal Vector2 Raw;
        internal Vector2 Applied;
        internal float RawTime;
        internal int Gen;
        internal bool Have;
        internal bool Npc;
    }

    /// <summary>
    /// Last note for one synced object. Moved records whether raw changed during the window given
    /// by Gen.
    /// </summary>
    private struct ObjSample {
        internal Vector2 Raw;
        internal Vector2 Applied;
        internal float RawTime;
        internal int Gen;
        internal byte Kind;
        internal bool Have;
        internal bool Moved;
    }
}
