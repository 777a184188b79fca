using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Together;

// Lets a chunk's clutter switch off once the chunk has been cold for a while and back
// on when it is hot or shown again.
public static class ChunkSleep
{
    private const int Batch = 64;
    private const int WakeBudget = 32;
    // Sleeping off a cold stretch; waking is instant.
    private const float ColdFor = 1f;
    // Delay before a far chunk is checked again.
    private const float FarRecheckSeconds = 0.1f;
    // How unevenly the re-checks are spread out in time.
    private const float FarRecheckSpreadSeconds = 0.1f;

    private static readonly List<Entry> Entries = new();
    private static readonly Dictionary<int, Entry> ById = new();
    private static readonly Dictionary<long, Slot> ByChunk = new();
    private static readonly HashSet<Type> IgnoredTypes = new();
    private static readonly HashSet<int> IgnoredIds = new();
    private static readonly HashSet<long> HotNow = new();
    private static readonly HashSet<long> HotPrev = new();

    // Manual wakes a pass may still do.
    private static int _wakeLeft;
    private static int _cursor;
    private static float _reportAt;

    // Environment-test fly state and last numbers.
    private static int _fly;
    private static float _flyAt;
    private static float _sawAt;
    private static bool _sawBody;
    private static bool _runAsked;
    private static int _awayAsleep;
    private static int _homeAsleep;
    private static int _awayBad;

    private static bool TestOn() => Environment.GetEnvironmentVariable("CASU_SLEEPTEST") == "1";

    // A type whose holder always wakes with its chunk.
    public static void Ignore(Type componentType)
    {
        if (componentType != null) IgnoredTypes.Add(componentType);
    }

    // One holder that always wakes.
    public static void Ignore(GameObject go)
    {
        if (go != null) IgnoredIds.Add(go.GetInstanceID());
    }

    internal static void Watch(Component body)
    {
        if (body == null) return;
        GameObject go = body.gameObject;
        if (go == null) return;
        int id = go.GetInstanceID();
        // Watching twice changes nothing, so a holder gets one entry and one anchor.
        if (ById.ContainsKey(id)) return;
        // Its destruction drops it from here.
        if (go.GetComponent<ChunkSleepAnchor>() == null) go.AddComponent<ChunkSleepAnchor>();
        Entry entry = new() { Id = id, Go = go };
        Entries.Add(entry);
        ById[id] = entry;
    }

    internal static void Drop(GameObject go)
    {
        if (go == null) return;
        int id = go.GetInstanceID();
        if (!ById.TryGetValue(id, out Entry entry)) return;
        ById.Remove(id);
        // An ignore by instance id ends when the holder is dropped.
        IgnoredIds.Remove(id);
        Unchunk(entry);
        // The last entry takes this one's slot; the scan resumes where it was.
        int index = Entries.IndexOf(entry);
        if (index < 0) return;
        int last = Entries.Count - 1;
        Entries[index] = Entries[last];
        Entries.RemoveAt(last);
        // _cursor stays within 0..Count; one left past the new end restarts the lap at 0.
        if (_cursor > Entries.Count) { _cursor = 0; return; }
        if (index < _cursor) _cursor--;
    }

    // Visits up to 64 holders per call, resuming where the last pass stopped.
    internal static void Tick()
    {
        // No report and no work until the local world exists.
        if (!SharedMain.LocalWorldIsGenerated) return;
        if (WorldGeneration.world == null || !WorldGeneration.world.worldExists) return;
        if (TestOn()) Report();
        if (Entries.Count == 0) return;
        EnsureRenderers();
        // One budget per Tick, shared by WakeFreshChunks and the visits.
        _wakeLeft = WakeBudget;
        WakeFreshChunks();
        // Never more visits than there are holders at the start of the Tick.
        int visits = Entries.Count < Batch ? Entries.Count : Batch;
        for (int step = 0; step < visits; step++)
        {
            if (Entries.Count == 0) break;
            if (_cursor >= Entries.Count) _cursor = 0;
            int at = _cursor;
            Entry entry = Entries[at];
            // A destroyed holder still listed is removed here, and the removal uses up one of this
            // Tick's visits.
            if (entry.Go == null) { DropAt(at); continue; }
            _cursor = at + 1;
            Visit(entry);
        }
    }

    private static void Visit(Entry entry)
    {
        if (Ignored(entry))
        {
            // Off the cold clock.
            entry.ColdSince = -1f;
            Wake(entry);
            return;
        }
        Vector2 pos = entry.Go.transform.position;
        long key = ChunkStamp.Pack(ChunkStamp.ChunkOf(pos));
        Place(entry, key);
        // A settled holder found inactive was switched off elsewhere. Marking it unsettled brings
        // its slot back into WakeFreshChunks' checks.
        if (entry.Settled && !entry.Go.activeSelf) MarkSettled(entry, false);
        if (Hot(pos) || Shown(pos))
        {
            entry.ColdSince = -1f;
            Wake(entry);
            return;
        }
        float now = Time.unscaledTime;
        // The first cold visit only starts the clock.
        if (entry.ColdSince < 0f) { entry.ColdSince = now; return; }
        if (entry.Asleep) return;
        // Every visit until now found the holder cold, since one hot or shown visit resets the
        // clock. Each holder is visited once every ceil(count/64) ticks, so sleep comes ColdFor or
        // later after the first cold visit: with 640 holders, a visit every 10 ticks.
        if (now - entry.ColdSince >= ColdFor) Sleep(entry);
    }

    // Whether the position must stay awake: kept by SimKeep, in the host's simulated chunks,
    // or within one chunk of the local body or camera.
    private static bool Hot(Vector2 pos)
    {
        if (SimKeep.Covers(pos)) return true;
        // The host goes by its simulated chunks alone; its own body and camera do not count.
        if (Net.IsRunning && Net.IsServer) return SharedMain.PositionIsInSimulatedChunk(pos);
        // This client's own clutter. The body and the camera keep this client awake near itself.
        WorldGeneration worldGeneration = WorldGeneration.world;
        // With no body and no camera there is nothing to measure from, so everything stays awake.
        if (worldGeneration == null || !LocalChunk(out Vector2Int origin)) return true;
        Vector2Int chunk = worldGeneration.BlockToChunkPos(worldGeneration.WorldToBlockPos(pos));
        int dx = chunk.x - origin.x;
        int dy = chunk.y - origin.y;
        if (dx < 0) dx = -dx;
        if (dy < 0) dy = -dy;
        // A 3 by 3 block of chunks around the origin. With origin (5,5), chunk (6,4) is hot and
        // (7,5) is not.
        return dx <= 1 && dy <= 1;
    }

    // The chunk the local body, or failing that the local camera, is standing in. False when
    // neither exists.
    private static bool LocalChunk(out Vector2Int chunk)
    {
        chunk = default;
        WorldGeneration worldGeneration = WorldGeneration.world;
        if (worldGeneration == null) return false;
        Vector2 origin;
        if (CasualtiesTogetherUtils.Util.TryGetLocalBody(out Body body) && body != null)
            origin = body.transform.position;
        else if (Camera.main != null) origin = Camera.main.transform.position;
        else return false;
        chunk = worldGeneration.BlockToChunkPos(worldGeneration.WorldToBlockPos(origin));
        return true;
    }

    // Never asleep, never on the cold clock. By instance id, then by any ignored type on the
    // holder or its children.
    private static bool Ignored(Entry entry)
    {
        if (IgnoredIds.Contains(entry.Id)) return true;
        if (IgnoredTypes.Count == 0) return false;
        GameObject go = entry.Go;
        foreach (Type type in IgnoredTypes)
            if (go.GetComponentInChildren(type, true) != null) return true;
        return false;
    }

    private static void Sleep(Entry entry)
    {
        if (entry.Asleep) return;
        GameObject go = entry.Go;
        if (go == null) return;
        go.SetActive(false);
        entry.Asleep = true;
        // An asleep holder counts as unsettled, which keeps its slot in WakeFreshChunks' checks so
        // it can wake when the chunk turns hot or shown.
        MarkSettled(entry, false);
    }

    // Wakes the holder unless BagSleep leaves it asleep or its chunk's renderer is not ready.
    private static void Wake(Entry entry)
    {
        if (entry.Go == null) return;
        if (BagSleep.LeaveAsleep(entry.Go)) return;
        // An awake holder only gets marked settled.
        if (!entry.Asleep && entry.Go.activeSelf)
        {
            MarkSettled(entry, true);
            return;
        }
        // Manual wakes stop when the pass budget is spent.
        if (!RendererReady(entry.Go.transform.position)) return;
        // A holder marked asleep but already active only needs its flags cleared and spends no
        // budget.
        if (!entry.Go.activeSelf)
        {
            // Once 32 activations are spent in this Tick the holder stays asleep and unsettled, so
            // its slot is tried again next Tick.
            if (_wakeLeft <= 0) return;
            _wakeLeft--;
            entry.Go.SetActive(true);
        }
        entry.Asleep = false;
        entry.ColdSince = -1f;
        MarkSettled(entry, true);
    }

    private static void MarkSettled(Entry entry, bool settled)
    {
        if (entry.Settled == settled) return;
        entry.Settled = settled;
        // Slot.Unsettled always equals the number of its entries with Settled false. Place and
        // Unchunk adjust it by the same flag, so Settled changes only through here.
        if (entry.Slot != null) entry.Slot.Unsettled += settled ? -1 : 1;
    }

    // Lets the world refresh which chunk renderers are on.
    private static void EnsureRenderers()
    {
        WorldGeneration worldGeneration = WorldGeneration.world;
        if (worldGeneration == null) return;
        if (worldGeneration.generatingWorld || !worldGeneration.worldExists) return;
        if (worldGeneration.mainCam == null) return;
        // Runs before WakeFreshChunks and the visits, which read the renderers' enabled flags.
        worldGeneration.UpdateChunkVisibility();
    }

    // Whether the holder's chunk has a visible tile layer, or is simulated on the host.
    private static bool RendererReady(Vector2 pos)
    {
        WorldGeneration worldGeneration = WorldGeneration.world;
        // Without a world the renderer is not waited for.
        if (worldGeneration == null || !worldGeneration.worldExists) return true;
        TilemapRenderer tileRenderer =
            worldGeneration.GetClosestChunkRenderer(worldGeneration.WorldToBlockPos(pos));
        if (tileRenderer != null && tileRenderer.enabled) return true;
        // On the host a simulated chunk is ready even with its tile layer off.
        if (Net.IsRunning && Net.IsServer && SharedMain.PositionIsInSimulatedChunk(pos)) return true;
        return false;
    }

    // Wakes the holders of chunks that just turned hot or are shown; far chunks are
    // re-checked after a spread-out delay.
    private static void WakeFreshChunks()
    {
        HotNow.Clear();
        WorldGeneration worldGeneration = WorldGeneration.world;
        float now = Time.unscaledTime;
        // Wake only changes slot counts and flags. Anything that adds or removes a ByChunk entry
        // in this loop, such as Place or Unchunk, would make the enumeration throw.
        foreach (KeyValuePair<long, Slot> pair in ByChunk)
        {
            Slot slot = pair.Value;
            if (slot.Unsettled <= 0) continue;
            if (!slot.Near && now < slot.NextCheck) continue;
            long key = pair.Key;
            // Hot and Shown only; the cold clock lives in Visit.
            bool hot = ChunkIsHot(worldGeneration, slot, key);
            bool shown = ChunkShown(worldGeneration, slot, key);
            slot.Near = hot || shown;
            if (!slot.Near)
            {
                // The spread lies in [0, 1), so a far chunk waits between 0.1 and 0.2 seconds; a
                // spread of 0.5 gives 0.15. It is fixed per key, so far chunks do not all come due
                // on the same tick.
                slot.NextCheck = now + FarRecheckSeconds + FarRecheckSpreadSeconds * SpreadOf(key);
                continue;
            }
            if (hot) HotNow.Add(key);
            // A body arrived, the camera moved in, or the chunk returned from the cold.
            if (!shown && HotPrev.Contains(key)) continue;
            WakeSlot(slot);
        }
        HotPrev.Clear();
        foreach (long key in HotNow) HotPrev.Add(key);
    }

    // A fixed spread between 0 and 1 per chunk key.
    private static float SpreadOf(long key) =>
        (int)(((key * 2654435761L) >>> 16) & 0xFFFF) / 65536f;

    // Cold clock restarts here.
    private static void WakeSlot(Slot slot)
    {
        List<Entry> list = slot.List;
        for (int index = 0; index < list.Count; index++)
        {
            Entry entry = list[index];
            entry.ColdSince = -1f;
            Wake(entry);
        }
    }

    // Whether the chunk's centre is hot.
    private static bool ChunkIsHot(WorldGeneration world, Slot slot, long key)
    {
        // Without a world or a usable chunk size the chunk counts as hot, so its holders are woken
        // rather than left asleep.
        if (world == null) return true;
        if (WorldGeneration.CHUNKSIZE < 1) return true;
        FillSlot(world, slot, key);
        return Hot(slot.Center);
    }

    // The world's own verdict: whether its tile layer is switched on.
    private static bool ChunkShown(WorldGeneration world, Slot slot, long key)
    {
        if (world == null || !world.worldExists) return false;
        FillSlot(world, slot, key);
        return slot.Renderer != null && slot.Renderer.enabled;
    }

    // The slot's centre and closest renderer, kept while they last; a new world resets them.
    private static void FillSlot(WorldGeneration world, Slot slot, long key)
    {
        if (slot.World != world)
        {
            slot.World = world;
            // The centre depends only on the key and the world, so it is worked out once per
            // world.
            slot.Center = CenterOf(key);
            slot.Renderer = null;
        }
        // Unity's null check is also true for a destroyed renderer, so one destroyed since caching
        // is looked up again.
        if (slot.Renderer == null)
            slot.Renderer = world.GetClosestChunkRenderer(
                world.WorldToBlockPos(slot.Center));
    }

    // Whether the tile layer at the position is switched on.
    private static bool Shown(Vector2 pos)
    {
        WorldGeneration worldGeneration = WorldGeneration.world;
        if (worldGeneration == null || !worldGeneration.worldExists) return false;
        TilemapRenderer tileRenderer =
            worldGeneration.GetClosestChunkRenderer(worldGeneration.WorldToBlockPos(pos));
        return tileRenderer != null && tileRenderer.enabled;
    }

    // The chunk's middle block in world units, not the corner.
    private static Vector2 CenterOf(long key)
    {
        WorldGeneration worldGeneration = WorldGeneration.world;
        int size = WorldGeneration.CHUNKSIZE;
        if (worldGeneration == null || size < 1) return default;
        int chunkX = (int)(key >> 32);
        // The low 32 bits cast to int give back a negative y.
        int chunkY = (int)key;
        // With CHUNKSIZE 16, chunk (2, -1) has its middle block at (40, -8), before the shift by
        // halfWidth and halfHeight.
        int blockX = chunkX * size + size / 2;
        int blockY = chunkY * size + size / 2;
        return new(blockX - worldGeneration.halfWidth, blockY - worldGeneration.halfHeight);
    }

    // A holder's chunk moved: take it off the old slot and put it on the new one. The count
    // follows the settled flag.
    private static void Place(Entry entry, long key)
    {
        // Most visits find the holder still in its chunk and change nothing.
        if (entry.Placed && entry.Chunk == key) return;
        Unchunk(entry);
        entry.Placed = true;
        entry.Chunk = key;
        if (!ByChunk.TryGetValue(key, out Slot slot)) ByChunk[key] = slot = new();
        slot.List.Add(entry);
        entry.Slot = slot;
        // A holder that is not settled adds to its new slot's count.
        if (!entry.Settled) slot.Unsettled++;
    }

    private static void Unchunk(Entry entry)
    {
        if (!entry.Placed) return;
        Slot slot = entry.Slot;
        if (slot != null)
        {
            slot.List.Remove(entry);
            if (!entry.Settled) slot.Unsettled--;
            // An emptied slot leaves ByChunk and loses Near and NextCheck. A slot made later for
            // that chunk starts at NextCheck 0 and is checked on its first pass.
            if (slot.List.Count == 0) ByChunk.Remove(entry.Chunk);
            entry.Slot = null;
        }
        entry.Placed = false;
    }

    private static void DropAt(int index)
    {
        Entry entry = Entries[index];
        ById.Remove(entry.Id);
        Unchunk(entry);
        // Swap with the last entry; the cursor stays, so the moved one is visited next.
        int last = Entries.Count - 1;
        Entries[index] = Entries[last];
        Entries.RemoveAt(last);
        if (_cursor > Entries.Count) _cursor = 0;
    }

    // Test run: waits twelve seconds after the local body appears, flies away and counts,
    // then flies back and counts again.
    internal static void LateFly()
    {
        if (!TestOn()) return;
        MaybeStartRun();
        if (!SharedMain.LocalWorldIsGenerated) return;
        if (!CasualtiesTogetherUtils.Util.TryGetLocalBody(out Body body) || body == null) return;
        float now = Time.unscaledTime;
        // _flyAt is set again when phase 1 starts, so walked times each phase from its own start.
        if (!_sawBody) { _sawBody = true; _sawAt = now; _flyAt = now; }
        // The second client has to be in before moving, or one client out there proves nothing.
        if (_fly == 0)
        {
            // Phase 0 waits 12 seconds after the body is first seen.
            if (now - _sawAt < 12f) return;
            _fly = 1; _flyAt = now;
            Note("fly away");
        }
        float walked = now - _flyAt;
        if (_fly == 1)
        {
            // Phase 1 moves right for 5 seconds at 100 units per second, about 500 units.
            Nudge(body, Vector2.right);
            if (walked > 5f) { _fly = 2; _flyAt = now; return; }
        }
        else if (_fly == 2)
        {
            Nudge(body, Vector2.zero);
            if (walked > 4f)
            {
                // The 4 seconds held still are longer than ColdFor, so cold holders have had time
                // to go to sleep before the count.
                Count(out _awayAsleep, out _awayBad, out int n, out int badHot, out int badCold, out int ignSleep);
                _fly = 3; _flyAt = now;
                Note("away n=" + n + " asleep=" + _awayAsleep + " bad=" + _awayBad
                    + " hot=" + badHot + " cold=" + badCold + " ignSleep=" + ignSleep
                    + " pos=" + (Vector2)body.transform.position);
                return;
            }
        }
        else if (_fly == 3)
        {
            Nudge(body, Vector2.left);
            if (walked > 5f) { _fly = 4; _flyAt = now; return; }
        }
        else if (_fly == 4)
        {
            Nudge(body, Vector2.zero);
            if (walked > 4f)
            {
                Count(out _homeAsleep, out int bad, out int n, out int badHot, out int badCold, out int ignSleep);
                _fly = 5;
                // Passes with more than 20 holders, more than 10 asleep away, no bad holder at
                // either stop, no ignored holder asleep, and fewer asleep at home than away.
                bool ok = n > 20 && _awayAsleep > 10 && _awayBad == 0 && bad == 0 && ignSleep == 0
                    && _homeAsleep < _awayAsleep;
                Note("home n=" + n + " asleep=" + _homeAsleep + " bad=" + bad
                    + " hot=" + badHot + " cold=" + badCold + " ignSleep=" + ignSleep
                    + " " + (ok ? "SLEEP_OK" : "SLEEP_BAD"));
                return;
            }
        }
        else Nudge(body, Vector2.zero);
    }

    // On a test host, starts the run once a client has joined.
    private static void MaybeStartRun()
    {
        if (_runAsked) return;
        if (!Net.IsServer) return;
        // An unset variable reads as empty and never matches.
        if ((Environment.GetEnvironmentVariable("CASU_ROLE") ?? "") != "host") return;
        // A world that is already generated needs no start.
        if (SharedMain.LocalWorldIsGenerated) { _runAsked = true; return; }
        // The host waits for at least one other client before starting.
        if (ServerMain.AllClientIdsExceptHost.Count < 1) return;
        if (PreRunScript.instance == null) return;
        _runAsked = true;
        Note("start run, client is in");
        PreRunScript.instance.StartRun();
    }

    // Noclip so no tile stops the walk, with the rigidbody's simulation off so it does not
    // fight the moves.
    private static void Nudge(Body body, Vector2 dir)
    {
        ConsoleScript console = ConsoleScript.instance;
        if (console == null) return;
        console.noClip = true;
        if (body.rb != null) body.rb.simulated = false;
        if (dir.sqrMagnitude > 0f)
            body.transform.position += (Vector3)dir * Time.unscaledDeltaTime * 100f;
        console.noClipPos = body.transform.position;
        body.moveDir = Vector2.zero;
    }

    // A status line every two seconds.
    private static void Report()
    {
        float now = Time.unscaledTime;
        if (now < _reportAt) return;
        _reportAt = now + 2f;
        // Count walks every holder, which is why this runs at most once every 2 seconds.
        Count(out int asleep, out int bad, out int n, out int badHot,
            out int badCold, out int ignSleep);
        string role = !Net.IsRunning ? "off" : Net.IsServer ? "host" : "client";
        Note(role + " n=" + n + " asleep=" + asleep + " bad=" + bad
            + " hot=" + badHot + " cold=" + badCold + " ignSleep=" + ignSleep
            + " fly=" + _fly);
    }

    // bad is the sum of the three by-cause counts.
    private static void Count(out int asleep, out int bad, out int n,
        out int badHot, out int badCold, out int ignSleep)
    {
        asleep = 0; bad = 0; n = 0; badHot = 0; badCold = 0; ignSleep = 0;
        float now = Time.unscaledTime;
        for (int i = 0; i < Entries.Count; i++)
        {
            Entry entry = Entries[i];
            if (entry.Go == null) continue;
            n++;
            bool ignored = Ignored(entry);
            if (entry.Asleep) asleep++;
            if (ignored && entry.Asleep) ignSleep++;
            bool refused = entry.Asleep && Hot(entry.Go.transform.position);
            if (refused) badHot++;
            // Awake, not ignored, and cold for more than 1.5 seconds (ColdFor times 1.5) counts as
            // late to sleep.
            if (!entry.Asleep && !ignored && entry.ColdSince >= 0f && now - entry.ColdSince > ColdFor * 1.5f)
                badCold++;
        }
        // An ignored holder asleep in a hot spot counts in both badHot and ignSleep.
        bad = badHot + badCold + ignSleep;
    }

    private static void Note(string line)
    {
        if (!log.verbose) return;
        string stamp = DateTime.UtcNow.ToString("HH:mm:ss") + " " + line;
        // Failures are swallowed so logging never throws out of a Tick. Only the file lines carry
        // the time stamp.
        try { Plugin.log.LogInfo("[sleep] " + line); } catch { }
        try
        {
            // One file per process, beside this assembly, so a host and a client on one machine
            // write to separate files.
            File.AppendAllText(Path.Combine(
                Path.GetDirectoryName(typeof(ChunkSleep).Assembly.Location),
                "sleep-test-" + Process.GetCurrentProcess().Id + ".txt"), stamp + Environment.NewLine);
        }
        catch { }
    }

    private sealed class Entry
    {
        public int Id;
        public GameObject Go;
        /// <summary>
        /// -1 means off the cold clock; otherwise the unscaled time the current cold stretch began.
        /// </summary>
        public float ColdSince = -1f;
        public bool Placed;
        /// <summary>
        /// Meaningful only while Placed.
        /// </summary>
        public long Chunk;
        public bool Asleep;
        /// <summary>
        /// Slot.Unsettled counts the entries where this is false.
        /// </summary>
        public bool Settled;
        public Slot Slot;
    }

    // One chunk's holders. Unsettled counts those not settled, so WakeFreshChunks skips
    // settled chunks without further checks.
    private sealed class Slot
    {
        public readonly List<Entry> List = new(4);
        public int Unsettled;
        // Whether the chunk was hot or shown at its last check.
        public bool Near;
        /// <summary>
        /// Unscaled time before which a far slot is not checked again.
        /// </summary>
        public float NextCheck;
        // The closest chunk renderer, cached per world.
        public WorldGeneration World;
        public Vector2 Center;
        public TilemapRenderer Renderer;
    }
}

// One harmless component is the destroy and scene-exit hook a holder's own type may not have.
internal sealed class ChunkSleepAnchor : MonoBehaviour
{
    private void OnDestroy() => ChunkSleep.Drop(gameObject);
}

// Chunk unions around the living players, visited a batch at a time per fixed step, and
// the players' own chunks.
internal static class ChunkStamp
{
    // The union is walked in at most this many fixed steps.
    private const int MaxStepsPerPass = 12;

    private static readonly HashSet<long> Union = new();
    private static readonly HashSet<long> DueNow = new();
    private static readonly Dictionary<int, Vector2Int> PlayerChunk = new();
    private static readonly HashSet<long> Exact = new();
    private static long[] _order = Array.Empty<long>();
    private static int _cursor;
    private static float _fixed = -1f;
    private static int _frame = -1;
    private static int _living;

    internal static Vector2Int ChunkOf(Vector2 pos)
    {
        WorldGeneration worldGeneration = WorldGeneration.world;
        if (worldGeneration == null || !worldGeneration.worldExists) return default;
        return worldGeneration.BlockToChunkPos(worldGeneration.WorldToBlockPos(pos));
    }

    /// <summary>
    /// y goes through uint so a negative y does not sign-extend over x: (1, -1) packs to
    /// 0x00000001FFFFFFFF. CenterOf reverses this.
    /// </summary>
    internal static long Pack(Vector2Int chunk) => ((long)chunk.x << 32) | (uint)chunk.y;

    // Whether the holder's chunk is in the current visiting step's union. Only that
    // step's chunks get a full pass, the rest retry after one cheap recheck.
    internal static bool Due(Vector2 pos, out bool inUnion)
    {
        Step();
        long key = Pack(ChunkOf(pos));
        inUnion = Union.Contains(key);
        // Outside the union a holder is never due.
        return inUnion && DueNow.Contains(key);
    }

    // Whether the holder's chunk is exactly one of the players' own chunk keys; true while
    // no player chunk is known.
    internal static bool NearPlayer(Vector2 pos)
    {
        EnsurePlayers();
        // With no living player, every position counts as near.
        if (Exact.Count == 0) return true;
        return Exact.Contains(Pack(ChunkOf(pos)));
    }

    // Advances one batch step the first time a sweep asks this fixed step.
    private static void Step()
    {
        // Many holders ask in each fixed step; only the first call advances.
        if (Time.fixedTime == _fixed) return;
        _fixed = Time.fixedTime;
        bool moved = PlayersMoved();
        // A player move or an empty order rebuilds the union; the cursor keeps its index across
        // the rebuild.
        if (_order.Length == 0 | moved) { Rebuild(); return; }
        _cursor += Batch();
        // After the last batch the walk wraps to 0 and rebuilds.
        if (_cursor >= _order.Length) { _cursor = 0; Rebuild(); return; }
        MarkDue();
    }

    // Chunks per step, so the whole sorted union is walked in at most MaxStepsPerPass steps.
    private static int Batch()
    {
        int count = _order.Length;
        if (count <= MaxStepsPerPass) return 1;
        // Ceiling of count / 12: 30 chunks give 3 per step over 10 steps, 13 give 2 per step over
        // 7 steps, and 12 or fewer give 1 per step.
        return (count + MaxStepsPerPass - 1) / MaxStepsPerPass;
    }

    private static void MarkDue()
    {
        DueNow.Clear();
        int count = _order.Length;
        if (count == 0) return;
        int end = _cursor + Batch();
        if (end > count) end = count;
        for (int i = _cursor; i < end; i++) DueNow.Add(_order[i]);
    }

    // Whether any living player has crossed into another chunk, or the player count
    // changed, since the last probe.
    private static bool PlayersMoved()
    {
        int living = 0;
        bool moved = false;
        foreach (ScavPlayer player in ScavPlayer.AllLivingPlayers)
        {
            if (player == null || player.body == null) continue;
            living++;
            int id = player.body.GetInstanceID();
            Vector2Int chunk = ChunkOf(player.body.transform.position);
            if (!PlayerChunk.TryGetValue(id, out Vector2Int old) || old != chunk)
            {
                PlayerChunk[id] = chunk;
                moved = true;
            }
        }
        // A player who died or left leaves a stale id behind, so a count mismatch rebuilds the
        // map.
        if (living != PlayerChunk.Count)
        {
            PlayerChunk.Clear();
            foreach (ScavPlayer player in ScavPlayer.AllLivingPlayers)
                if (player != null && player.body != null)
                    PlayerChunk[player.body.GetInstanceID()] = ChunkOf(player.body.transform.position);
            moved = true;
        }
        return moved;
    }

    // Rebuilt when players moved, the order is empty, or the walk wrapped around. The sorted
    // order lets the union be walked in batches instead of visiting every chunk every step.
    private static void Rebuild()
    {
        Union.Clear();
        WorldGeneration worldGeneration = WorldGeneration.world;
        if (worldGeneration != null && worldGeneration.worldExists)
        {
            foreach (ScavPlayer player in ScavPlayer.AllLivingPlayers)
            {
                if (player == null || player.body == null) continue;
                AddFour(worldGeneration, player.body.transform.position);
            }
        }
        if (Union.Count == 0) { _order = Array.Empty<long>(); _cursor = 0; DueNow.Clear(); return; }
        _order = new long[Union.Count];
        Union.CopyTo(_order);
        // Sorting keeps the same union in the same order from one rebuild to the next.
        Array.Sort(_order);
        if (_cursor >= _order.Length) _cursor = 0;
        MarkDue();
    }

    // The player's own chunk and the three neighbours toward the half of the chunk it
    // stands in.
    private static void AddFour(WorldGeneration world, Vector2 pos)
    {
        Vector2Int block = world.WorldToBlockPos(pos);
        int size = WorldGeneration.CHUNKSIZE;
        if (size < 1) return;
        Vector2Int own = world.BlockToChunkPos(block);
        int dx = block.x - own.x * size;
        int dy = block.y - own.y * size;
        // A block 5 into a chunk of 16 is below the middle, 8, so the lower neighbour is taken; at
        // 8 or more the upper one.
        int ox = dx >= size / 2 ? 1 : -1;
        int oy = dy >= size / 2 ? 1 : -1;
        // At most four keys per player; the set merges chunks shared by players.
        Add(world, own.x, own.y);
        Add(world, own.x + ox, own.y);
        Add(world, own.x, own.y + oy);
        Add(world, own.x + ox, own.y + oy);
    }

    private static void Add(WorldGeneration world, int chunkX, int chunkY)
    {
        // The chunk's corner block, turned back into its chunk.
        int size = WorldGeneration.CHUNKSIZE;
        // The key comes from the world's own block-to-chunk mapping, the step ChunkOf ends with,
        // so keys match those from ChunkOf.
        Vector2Int chunk = world.BlockToChunkPos(new(chunkX * size, chunkY * size));
        Union.Add(Pack(chunk));
    }

    // Refreshes the exact player chunks once per frame, rebuilt only when a player crossed
    // into another chunk or the living count changed.
    private static void EnsurePlayers()
    {
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        int living = 0;
        bool moved = false;
        foreach (ScavPlayer player in ScavPlayer.AllLivingPlayers)
        {
            if (player == null || player.body == null) continue;
            living++;
            int id = player.body.GetInstanceID();
            Vector2Int chunk = ChunkOf(player.body.transform.position);
            if (!PlayerChunk.TryGetValue(id, out Vector2Int old) || old != chunk)
            {
                PlayerChunk[id] = chunk;
                moved = true;
            }
        }
        if (living != _living || living != PlayerChunk.Count)
        {
            _living = living;
            PlayerChunk.Clear();
            foreach (ScavPlayer player in ScavPlayer.AllLivingPlayers)
                if (player != null && player.body != null)
                    PlayerChunk[player.body.GetInstanceID()] = ChunkOf(player.body.transform.position);
            moved = true;
        }
        // Exact is rebuilt when a player changed chunk or when it holds a different number of keys
        // than there are living players.
        if (!moved && Exact.Count == living) return;
        Exact.Clear();
        foreach (KeyValuePair<int, Vector2Int> pair in PlayerChunk) Exact.Add(Pack(pair.Value));
    }
}
