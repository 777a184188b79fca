/*
 * Caches, per item, the chunk renderer that WorldGeneration.GetClosestChunkRenderer returns during
 * multiplayer item updates, and gathers diagnostics. The Item.Update prefix puts the current item
 * and its cache entry in static fields, the renderer prefix and postfix read and fill that entry
 * during the same Update, and the Update postfix quiets held items and clears the fields. Other
 * patches hand item updates, physics steps and the creation and destruction of synced items,
 * bodies and players to ItemUpdateInator, which keeps the latest description of each updated item
 * and logs them sorted every ten real seconds when verbose logging is on.
 */
using System;
using System.Runtime.CompilerServices;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Together;

/// <summary>
/// Caches the chunk renderer each item's update looks up. The world is
/// asked again only when the item has moved into another chunk or no
/// renderer is cached yet.
/// </summary>
[HarmonyPatch]
internal static class ItemTick
{
    /// <summary>
    /// Per-item cache of the last seen position, the cached renderer, whether the next renderer
    /// call must ask the world, and the chunk the renderer belongs to. The chunk fields start at
    /// int.MinValue so the first chunk seen always differs.
    /// </summary>
    sealed class Slot
    {
        internal float X, Y;
        internal TilemapRenderer Renderer;
        internal bool Lookup;
        internal int ChunkX = int.MinValue, ChunkY = int.MinValue;
    }
    /// <summary>
    /// A weak table, so a cache entry does not keep its item alive and goes away with it.
    /// </summary>
    static readonly ConditionalWeakTable<Item, Slot> Slots = new();

    /// <summary>
    /// Set by the Update prefix and cleared by the postfix; outside an Item.Update they are null,
    /// so the renderer patches leave GetClosestChunkRenderer alone.
    /// </summary>
    static Item _current;
    static Slot _slot;

    [HarmonyPatch(typeof(Item), "Update")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    static bool Prefix(Item __instance)
    {
        var world = WorldGeneration.world;
        // Without a world or a network session the fields stay null and the renderer call runs
        // normally.
        if (world == null || !world.worldExists || !Net.IsRunning) return true;
        var s = SlotFor(__instance);
        var p = __instance.transform.position;
        // Exact float comparison: an item that has not moved and has a cached renderer skips the
        // chunk lookup entirely.
        if (s.Renderer == null || p.x != s.X || p.y != s.Y)
        {
            s.X = p.x;
            s.Y = p.y;
            // The is var pattern only names the chunk and always matches. Moving from x 10.2 to
            // 10.5 inside one chunk updates X but leaves Lookup as it was, so the cached renderer
            // is reused; crossing into another chunk sets Lookup.
            if (ChunkStamp.ChunkOf(p) is var c &&
                (c.x != s.ChunkX || c.y != s.ChunkY || s.Renderer == null))
            {
                s.ChunkX = c.x;
                s.ChunkY = c.y;
                s.Lookup = true;
            }
        }
        _current = __instance;
        _slot = s;
        return true;
    }

    [HarmonyPatch(typeof(Item), "Update")]
    [HarmonyPostfix]
    static void Postfix()
    {
        // HeldSeat.Quiet ignores a null item, which is what it gets when the prefix returned
        // early.
        HeldSeat.Quiet(_current);
        _current = null;
        _slot = null;
    }

    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.GetClosestChunkRenderer))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    static bool RendererPrefix(ref TilemapRenderer __result)
    {
        // The original runs when no item is updating, a lookup is pending, or nothing is cached
        // yet.
        if (_slot == null || _slot.Lookup || _slot.Renderer == null)
            return true;
        __result = _slot.Renderer;
        return false;
    }

    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.GetClosestChunkRenderer))]
    [HarmonyPostfix]
    static void RendererPostfix(TilemapRenderer __result)
    {
        // Postfixes run even when the prefix skipped the original; then __result is the cached
        // renderer and storing it changes nothing. A null result is stored too, and a null
        // renderer makes the next Update set Lookup again.
        if (_slot == null) return;
        _slot.Renderer = __result;
        _slot.Lookup = false;
    }

    static Slot SlotFor(Item item)
    {
        if (!Slots.TryGetValue(item, out var slot))
        {
            slot = new Slot();
            Slots.Add(item, slot);
        }
        return slot;
    }
}

/// <summary>
/// Records each updated item for the item-update dump.
/// </summary>
[HarmonyPatch(typeof(Item), "Update")]
internal static class ItemUpdateInatorCollect
{
    static void Postfix(Item __instance)
    {
        ItemUpdateInator.Note(__instance);
    }
}

/// <summary>
/// Drives the item-update dump and the bug reports once per physics step.
/// </summary>
[HarmonyPatch(typeof(ItemSync), nameof(ItemSync.FixedUpdate))]
internal static class ItemUpdateInatorTick
{
    /// <summary>
    /// Runs after every ItemSync.FixedUpdate; each callee decides for itself whether to do
    /// anything.
    /// </summary>
    static void Postfix()
    {
        ItemUpdateInator.Tick();
        FindTheBugInator.Tick();
    }
}

// Creation and destruction of synced items, bodies and players.
[HarmonyPatch(typeof(SyncInfo), "OnConstructed")]
internal static class ItemUpdateInatorSyncCreate
{
    static void Postfix(SyncInfo __instance) => ItemUpdateInator.SyncCreate(__instance);
}

[HarmonyPatch(typeof(SyncInfo), "OnDestroy")]
internal static class ItemUpdateInatorSyncDestroy
{
    /// <summary>
    /// Destruction is noted in a prefix so the object is still intact when recorded.
    /// </summary>
    static void Prefix(SyncInfo __instance) => ItemUpdateInator.SyncDestroy(__instance);
}

[HarmonyPatch(typeof(SyncBody), "OnConstructed")]
internal static class ItemUpdateInatorBodyCreate
{
    static void Postfix(SyncBody __instance) => ItemUpdateInator.BodyCreate(__instance);
}

[HarmonyPatch(typeof(SyncBody), "OnDestroy")]
internal static class ItemUpdateInatorBodyDestroy
{
    static void Prefix(SyncBody __instance) => ItemUpdateInator.BodyDestroy(__instance);
}

[HarmonyPatch(typeof(BasePlayer), "OnConstructed")]
internal static class ItemUpdateInatorPlayerCreate
{
    static void Postfix(BasePlayer __instance) => ItemUpdateInator.PlayerCreate(__instance);
}

[HarmonyPatch(typeof(BasePlayer), "OnDestroy")]
internal static class ItemUpdateInatorPlayerDestroy
{
    static void Prefix(BasePlayer __instance) => ItemUpdateInator.PlayerDestroy(__instance);
}

internal static class ItemUpdateInator
{
    const bool ForceVerbose = false;

    // Once per this window, and only when verbose is on. Seconds are
    // real seconds, taken from the unscaled clock.
    const float DumpSeconds = 10f;

    /// <summary>
    /// Starts at zero, so the first Tick after the world is generated dumps at once.
    /// </summary>
    static float _nextDump;

    internal static void Note(Item item)
    {
        if (!Multiplayer.verbose || item == null) return;
        try
        {
            // Keyed by instance id, so an item updated many times in one window keeps only its
            // latest line.
            int key = item.GetInstanceID();
            string line = Describe(item);
            lock (Gate) Seen[key] = line;
        }
        catch (Exception ex) { Line("note-failed " + ex.Message); }
    }

    internal static void Tick()
    {
        if (!Multiplayer.verbose) return;
        // Nothing to inspect before the world exists.
        if (!CasualtiesTogetherUtils.Util.IsWorldGenerated()) return;
        if (UnityEngine.Time.unscaledTime < _nextDump) return;
        _nextDump = UnityEngine.Time.unscaledTime + DumpSeconds;

        System.Collections.Generic.List<string> flush;
        // Lines are copied and the table cleared under the lock; sorting and logging happen after
        // it is released.
        lock (Gate)
        {
            if (Seen.Count == 0)
            {
                Line("dump empty side=" + Side() + " window=" + DumpSeconds + "s " + SchedulerSummary());
                return;
            }
            flush = new System.Collections.Generic.List<string>(Seen.Values);
            Seen.Clear();
        }
        // Ordinal sort groups lines by item id, since each one starts with item=.
        flush.Sort(System.StringComparer.Ordinal);
        Line("dump begin count=" + flush.Count + " side=" + Side() +
             " window=" + DumpSeconds + "s " + SchedulerSummary());
        for (int i = 0; i < flush.Count; i++) Line("tick " + flush[i]);
        Line("dump end count=" + flush.Count + " side=" + Side());
    }

    /// <summary>
    /// Counts enabled and disabled items.
    /// </summary>
    static string SchedulerSummary()
    {
        try
        {
            var all = Item.allItems;
            if (all == null) return "scheduler=off hot=0 cold=0 total=0";
            int hot = 0;
            int cold = 0;
            // Null entries are skipped and not counted: five entries with three enabled, one
            // disabled and one null give hot=3 cold=1 total=4.
            for (int i = 0; i < all.Count; i++)
            {
                var item = all[i];
                if (item == null) continue;
                if (item.enabled) hot++;
                else cold++;
            }
            return "scheduler=off hot=" + hot + " cold=" + cold + " total=" + (hot + cold);
        }
        catch (Exception ex)
        {
            return "scheduler=error " + ex.Message;
        }
    }

    internal static void SyncCreate(SyncInfo si) => FindTheBugInator.NoteSyncCreate(si);
    internal static void SyncDestroy(SyncInfo si) => FindTheBugInator.NoteSyncDestroy(si);
    internal static void BodyCreate(SyncBody body) => FindTheBugInator.NoteBodyCreate(body);
    internal static void BodyDestroy(SyncBody body) => FindTheBugInator.NoteBodyDestroy(body);
    internal static void PlayerCreate(BasePlayer player) => FindTheBugInator.NotePlayerCreate(player);
    internal static void PlayerDestroy(BasePlayer player) => FindTheBugInator.NotePlayerDestroy(player);

    /// <summary>Writes an ItemUpdateInator line when verbose logging is on.</summary>
    static void Line(string detail)
    {
        if (Multiplayer.verbose)
            Plugin.log.LogInfo("[ItemUpdateInator] " + detail);
    }

    static string Side()
    {
        // Server is checked first, so a session that is both server and client reads as host.
        if (Net.IsServer) return "host";
        if (Net.IsClient) return "client";
        return "offline";
    }

    static readonly object Gate = new object();
    static readonly System.Collections.Generic.Dictionary<int, string> Seen =
        new System.Collections.Generic.Dictionary<int, string>();

    static string Describe(Item item)
    {
        var sb = new System.Text.StringBuilder(256);
        string id = "?";
        string name = "null";
        string stats = "?";
        try
        {
            if (!string.IsNullOrEmpty(item.id)) id = item.id;
            if (item.gameObject != null) name = item.gameObject.name;
            // Stats can throw - keep the two failures apart.
            try
            {
                if (item.Stats != null && !string.IsNullOrEmpty(item.Stats.fullName))
                    stats = item.Stats.fullName;
            }
            catch (Exception) { stats = id; }
        }
        catch (Exception) { /* logging must never throw */ }
        sb.Append("item=").Append(id);
        // name= shows the stats full name, or the id when reading Stats throws; go= shows the
        // GameObject name.
        sb.Append(" name=").Append(stats);
        sb.Append(" go=").Append(name);
        sb.Append(" iid=").Append(item.GetInstanceID());

        ushort synced = 0;
        byte slot = 0; ushort cnet = 0; bool have = false;
        try
        {
            if (ItemSync.TryGetSyncInfo(item, out SyncInfo info) && info != null)
            {
                have = true;
                // Each field is read in its own try, so one failing read leaves that value at 0
                // while the others still appear.
                try { synced = (ushort)info.syncId; } catch (Exception) { }
                try { slot = info.container_data1.Value; } catch (Exception) { }
                try { cnet = info.container_netId.Value.id; } catch (Exception) { }
            }
        }
        catch (Exception) { }
        if (have) sb.Append(" sync=").Append(synced).Append(" byte=").Append(slot).Append(" cnet=").Append(cnet);
        else sb.Append(" sync=none");

        UnityEngine.Transform parent = null;
        try { parent = item.transform.parent; } catch (Exception) { }
        sb.Append(" parent=").Append(ParentKind(parent));
        sb.Append(' ').Append(BodyLine(parent));
        sb.Append(" side=").Append(Side());
        return sb.ToString();
    }

    static string ParentKind(UnityEngine.Transform parent)
    {
        if (parent == null) return "world";
        try
        {
            // The first match wins, in the order slot, container, limb, body, building, other. A
            // container item under a dead Body gives bag:id:corpse; a container item with no Body
            // above it gives chest:id.
            if (parent.TryGetComponent(out InventorySlot slot))
                return (slot.isHand ? "hand:" : "belt:") + slot.slot;
            if (parent.GetComponent<Container>() != null)
            {
                var body = parent.GetComponentInParent<Body>();
                if (body != null)
                {
                    var bagItem = parent.GetComponent<Item>();
                    string bag = bagItem != null && !string.IsNullOrEmpty(bagItem.id) ? bagItem.id : parent.name;
                    return "bag:" + bag + ":" + (body.alive ? "alive" : "corpse");
                }
                var item = parent.GetComponent<Item>();
                if (item != null)
                    return "chest:" + (string.IsNullOrEmpty(item.id) ? parent.name : item.id);
                return "container:" + parent.name;
            }
            if (parent.GetComponent<Limb>() != null)
            {
                var body = parent.GetComponentInParent<Body>();
                return (body != null && !body.alive ? "corpse" : "worn") + ":limb:" + parent.name;
            }
            if (parent.GetComponent<Body>() != null)
            {
                var body = parent.GetComponent<Body>();
                return (body != null && !body.alive ? "corpse" : "body") + ":" + parent.name;
            }
            if (parent.GetComponent<BuildingEntity>() != null) return "building:" + parent.name;
            return "other:" + parent.name;
        }
        catch (Exception) { return "other"; }
    }

    static string BodyLine(UnityEngine.Transform parent)
    {
        if (parent == null) return "body=none";
        try
        {
            // Searches from the parent upward, so an item in a bag on a body still finds that
            // body; a net id appears only when TryGetNetBody finds one.
            var body = parent.GetComponentInParent<Body>();
            if (body == null) return "body=none";
            string who = body.IsBodyLocal() ? "local" : "remote";
            string alive = body.alive ? "alive" : "dead";
            if (Util_MPExtensions.TryGetNetBody(body, out var nb))
                return "bodyNet=" + nb.netId.id + " body=" + who + " " + alive;
            return "bodyNet=none body=" + who + " " + alive;
        }
        catch (Exception) { return "body=error"; }
    }
}
