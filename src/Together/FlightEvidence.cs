/*
 * Follows loose items for up to eight seconds after they are thrown, dropped, unloaded or come
 * loose from a container, and writes per-frame verbose log lines about their motion. Harmony
 * postfixes call Arm, which registers at most eight watches keyed by instance id; the LateUpdate
 * postfix drives Tick, which samples every watch and ends it when the item is destroyed, gets a
 * parent again or its window expires. Each sample compares transform, rigidbody and synced packet
 * state, and flags a halt when physics reports speed while the item barely moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together;

// Watches thrown, dropped and unloaded items for a few seconds and logs how they move.
internal static class FlightEvidence
{
    private const float Window = 8f;
    private const int MaxWatches = 8;
    /// <summary>
    /// Distances are world units and HaltSpeed is rigidbody speed; Sample uses them for halt
    /// detection.
    /// </summary>
    private const float HaltStep = 0.02f, MoveStep = 0.05f, HaltSpeed = 0.4f;

    private sealed class Watch
    {
        internal int Id;
        internal Item Item;
        internal string How;
        internal float Until;
        internal int N;
        internal bool Have;
        internal Vector2 Prev, PktPrev;
        internal bool HavePkt;
        internal float PrevFixed;
        internal Vector2 Start;
        internal float Path, PktPath, MaxStep;
        /// <summary>
        /// Counts of samples where the body was not simulated, was asleep, or sat in the local
        /// body's own chunk.
        /// </summary>
        internal int SimOff, Sleeps, Same;
        /// <summary>
        /// FrozenRun is the current streak of stalled physics steps and FrozenBest the longest
        /// streak seen.
        /// </summary>
        internal int FrozenRun, FrozenBest;
        internal bool Halted;
    }

    private static readonly List<Watch> Live = new(MaxWatches);

    internal static void Arm(Item item, string how)
    {
        // Watches exist only during a network session; a second Arm for an already-watched item is
        // ignored.
        if (!Net.IsRunning || item == null) return;
        var id = item.GetInstanceID();
        for (var i = 0; i < Live.Count; i++) if (Live[i].Id == id) return;
        // When all eight slots are taken the request is only logged, not queued.
        if (Live.Count >= MaxWatches) { Line("full how=" + how + " " + Who(item)); return; }
        Live.Add(new Watch { Id = id, Item = item, How = how, Until = Time.unscaledTime + Window });
        Line("arm side=" + Side() + " how=" + how + " " + Who(item) + " " + Place(item));
    }

    internal static void Tick()
    {
        if (Live.Count == 0) return;
        var now = Time.unscaledTime;
        // Runs backwards so RemoveAt does not skip the next watch.
        for (var i = Live.Count - 1; i >= 0; i--)
        {
            var w = Live[i];
            if (w.Item == null)
            {
                Live.RemoveAt(i); Line("stop side=" + Side() + " how=" + w.How + " why=dead n=" + w.N); continue;
            }
            // Parenting is read before sampling, and since Sample increments N, a reparented item
            // is stopped on its second sample at the earliest.
            var handHeld = w.Item.transform.parent != null;
            Sample(w);
            if (handHeld && w.N > 1)
            {
                Live.RemoveAt(i); Line("stop " + Summary(w, "held")); continue;
            }
            if (now >= w.Until)
            {
                Live.RemoveAt(i); Line("stop " + Summary(w, "window")); continue;
            }
        }
    }

    // Arms a watch when an item becomes loose, catching throws and drops the patches miss.
    internal static void NoteLoose(Item item)
    {
        if (item == null) return;
        var id = item.GetInstanceID();
        var loose = item.transform.parent == null;
        // The first sighting of an id only records its state, so items already loose when first
        // seen are not armed.
        if (!SeenLoose.TryGetValue(id, out var was))
        {
            // Clearing past 4000 ids bounds the dictionary; afterwards every item starts unseen
            // again.
            if (SeenLoose.Count > 4000) SeenLoose.Clear();
            SeenLoose[id] = loose;
            return;
        }
        SeenLoose[id] = loose;
        if (!was && loose) Arm(item, "loose");
    }

    private static readonly Dictionary<int, bool> SeenLoose = new();

    private static void Sample(Watch w)
    {
        var item = w.Item;
        var tr = item.transform;
        var pos = (Vector2)tr.position;
        var fixedNow = Time.fixedTime;
        // Time.fixedTime changes only when a physics step has run, so phys=1 marks samples taken
        // after new physics; the first sample always counts.
        var fixedStep = !w.Have || fixedNow != w.PrevFixed;
        var d = 0f;
        if (w.Have) d = Vector2.Distance(pos, w.Prev);
        if (!w.Have) w.Start = pos;
        w.Have = true; w.Prev = pos; w.PrevFixed = fixedNow;
        w.N++; w.Path += d;
        if (d > w.MaxStep) w.MaxStep = d;
        var rb = item.rb;
        var sim = rb != null && rb.simulated;
        var asleep = rb != null && rb.IsSleeping();
        var speed = rb != null ? rb.velocity.magnitude : 0f;
        if (!sim) w.SimOff++;
        if (asleep) w.Sleeps++;
        var chunk = "na";
        if (TryChunk(pos, out var cx, out var cy))
        {
            chunk = cx.ToString() + "," + cy.ToString();
            if (cx == 0 && cy == 0) w.Same++;
        }
        // A stall is a physics step where the item moved under 0.02 units while the body reports
        // over 0.4 units per second and is simulated; example: d=0.01 with speed 3.0 extends the
        // streak.
        if (fixedStep && d < HaltStep && speed > HaltSpeed && sim)
        {
            w.FrozenRun++;
            if (w.FrozenRun > w.FrozenBest) w.FrozenBest = w.FrozenRun;
            // The halt line is written once per stall, when the streak reaches three; Halted
            // resets only after a physics step that moves more than 0.05 units.
            if (w.FrozenRun == 3 && !w.Halted)
            {
                w.Halted = true;
                Line("halt side=" + Side() + " how=" + w.How + " " + Who(item) + " " + Place(item) + " n=" + w.N);
            }
        }
        else if (fixedStep && d > MoveStep) { w.FrozenRun = 0; w.Halted = false; }

        var pktPos = "na"; var pktVel = "na"; var ignore = 0;
        // 255 and 0 are what the log shows when the item has no tracked SyncInfo.
        byte csByte = 255; ushort csNet = 0;
        if (item.TryGetComponent<SyncInfoGameObjectTracker>(out var track) && track.syncInfo != null)
        {
            var si = track.syncInfo;
            csByte = si.container_data1.Value;
            csNet = si.container_netId.Value.id;
            var p = (Vector2)si._position.Value;
            var v = (Vector2)si._velocity.Value;
            pktPos = P(p); pktVel = P(v);
            ignore = si.IsIgnored() ? 1 : 0;
            // PktPath sums distance between successive synced positions, to compare with Path from
            // the transform.
            if (w.HavePkt) w.PktPath += Vector2.Distance(p, w.PktPrev);
            w.PktPrev = p; w.HavePkt = true;
        }
        var rbType = "none"; var linVel = "0.00,0.00"; var ang = F(tr.eulerAngles.z); var angVel = "0.00";
        if (rb != null) { rbType = rb.bodyType.ToString(); linVel = P(rb.velocity); angVel = F(rb.angularVelocity); }
        var simRange = false; var in3x3 = false;
        // Range queries are skipped without a generated world, and any exception leaves both flags
        // false.
        try
        {
            if (WorldGeneration.world != null)
            {
                simRange = SharedMain.WorldInSimRange(pos);
                in3x3 = SharedMain.PositionIsInSimulatedChunk(pos);
            }
        }
        catch (Exception) { }
        // age is seconds since Arm, derived from the deadline minus Window.
        Line(string.Concat("side=", Side(), " how=", w.How, " ", Who(item),
            " n=", w.N.ToString(), " age=", F(Window - (w.Until - Time.unscaledTime)),
            " dt=", F(Time.unscaledDeltaTime),
            " phys=", fixedStep ? "1" : "0",
            " pos=", P(pos), " d=", F(d),
            " vel=", linVel, " ang=", ang, " avel=", angVel,
            " sim=", sim ? "1" : "0", " sleep=", asleep ? "1" : "0",
            " rb=", rbType,
            " parent=", Parent(tr),
            " byte=", csByte.ToString(), " cnet=", csNet.ToString(),
            " pkt=", pktPos, " pvel=", pktVel, " dist=", Dist(pos),
            " chunk=", chunk,
            " simrange=", simRange ? "1" : "0", " in3x3=", in3x3 ? "1" : "0",
            " act=", item.gameObject.activeInHierarchy ? "1" : "0",
            " en=", item.enabled ? "1" : "0",
            " ignore=", ignore.ToString()));
    }

    private static string Summary(Watch w, string why)
    {
        // Falls back to the last sampled position once the item is destroyed.
        var end = w.Item != null ? (Vector2)w.Item.transform.position : w.Prev;
        return string.Concat("side=", Side(), " how=", w.How, " why=", why, " ", Who(w.Item),
            " n=", w.N.ToString(), " path=", F(w.Path), " pktpath=", F(w.PktPath), " maxstep=", F(w.MaxStep),
            " frozen=", w.FrozenBest.ToString(), " simoff=", w.SimOff.ToString(), " sleep=", w.Sleeps.ToString(), " same=", w.Same.ToString(),
            " start=", P(w.Start), " end=", P(end));
    }

    private static string Who(Item item)
    {
        if (item == null) return "sync=0 item=null";
        ushort id = 0;
        if (item.TryGetComponent<SyncInfoGameObjectTracker>(out var t) && t.syncInfo != null) id = t.syncInfo.syncId.id;
        var name = string.IsNullOrEmpty(item.id) ? item.name : item.id;
        return "sync=" + id + " item=" + name;
    }

    private static string Place(Item item)
    {
        if (item == null) return "pos=0.00,0.00";
        return "pos=" + P((Vector2)item.transform.position) + " parent=" + Parent(item.transform);
    }

    private static string Parent(Transform trans)
    {
        if (trans == null || trans.parent == null) return "none";
        var name = trans.parent.name;
        if (string.IsNullOrEmpty(name)) return "held";
        // Spaces become underscores so each key=value field in a line stays one token.
        return name.Replace(' ', '_');
    }

    private static string Dist(Vector2 pos)
    {
        if (!Util.TryGetLocalBody(out var me) || me == null) return "na";
        return F(Vector2.Distance(pos, (Vector2)me.transform.position));
    }

    /// <summary>
    /// Gives the item's chunk offset from the local body's chunk, so 0,0 means the same chunk;
    /// returns false when there is no world or local body.
    /// </summary>
    private static bool TryChunk(Vector2 pos, out int dx, out int dy)
    {
        dx = 0; dy = 0;
        var wg = WorldGeneration.world;
        if (wg == null || !Util.TryGetLocalBody(out var me) || me == null) return false;
        var c = wg.BlockToChunkPos(wg.WorldToBlockPos(pos));
        var mine = wg.BlockToChunkPos(wg.WorldToBlockPos((Vector2)me.transform.position));
        dx = c.x - mine.x; dy = c.y - mine.y;
        return true;
    }

    private static string Side() => Net.IsServer ? "host" : "client";

    /// <summary>
    /// Invariant culture keeps the decimal point a dot, so it cannot clash with the comma between x
    /// and y in P.
    /// </summary>
    private static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    private static string P(Vector2 v) => F(v.x) + "," + F(v.y);

    private static void Line(string message)
    {
        if (!log.verbose) return;
        // Exceptions from logging are swallowed so they do not reach the caller.
        try { Plugin.log.LogInfo("[evidencebag] " + message); } catch (Exception) { }
    }
}

[HarmonyPatch(typeof(Body), nameof(Body.ThrowItem))]
internal static class EvidenceBagThrow
{
    private static Item _item;
    /// <summary>
    /// The hand slot's item is read before ThrowItem runs and kept in a static field for the
    /// postfix.
    /// </summary>
    private static void Prefix(Body __instance)
    {
        _item = null;
        try { if (__instance != null) _item = __instance.GetItem(__instance.handSlot); }
        catch (Exception) { }
    }
    private static void Postfix()
    {
        var item = _item; _item = null;
        // Only items left without a parent after the call are watched.
        if (item != null && item.transform.parent == null) FlightEvidence.Arm(item, "throw");
    }
}

[HarmonyPatch(typeof(Body), nameof(Body.DropItem), new[] { typeof(Item) })]
internal static class EvidenceBagDrop
{
    private static void Postfix(Item item)
    {
        if (item != null && item.transform.parent == null) FlightEvidence.Arm(item, "drop");
    }
}

[HarmonyPatch(typeof(Body), nameof(Body.DropItem), new[] { typeof(int) })]
internal static class EvidenceBagDropSlot
{
    // Harmony passes __state from prefix to postfix, carrying the item that was in the slot before
    // the drop.
    private static void Prefix(Body __instance, int slot, out Item __state)
    {
        __state = null;
        try { if (__instance != null) __state = __instance.GetItem(slot); }
        catch (Exception) { }
    }
    private static void Postfix(Item __state)
    {
        if (__state != null && __state.transform.parent == null) FlightEvidence.Arm(__state, "drop");
    }
}

[HarmonyPatch(typeof(Container), nameof(Container.UnloadItem))]
internal static class EvidenceBagUnload
{
    private static void Postfix(Item item)
    {
        if (item != null && item.transform.parent == null) FlightEvidence.Arm(item, "unload");
    }
}

[HarmonyPatch(typeof(SyncInfo), "UpdateItemContainer")]
internal static class EvidenceBagLoose
{
    private static void Postfix(SyncInfo __instance)
    {
        // Every container update feeds NoteLoose, which arms only on a change from parented to
        // loose.
        if (__instance != null) FlightEvidence.NoteLoose(__instance.item);
    }
}

[HarmonyPatch(typeof(Together.Plugin), "LateUpdate")]
internal static class EvidenceBagTick
{
    /// <summary>
    /// Watches are sampled once per frame after the plugin's LateUpdate.
    /// </summary>
    private static void Postfix() => FlightEvidence.Tick();
}
