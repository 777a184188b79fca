/*
 * Two client-side additions are patched into the game with Harmony. SlotHold reserves a body slot
 * for about 0.2 s after PickUpItem places an item there. The FirstEmptySlot postfix steers later
 * picks away from any slot reserved for a different item, falling back to its own scan of the
 * body's slots. StateCatchUp adds a prefix to ClientEntityManager.Update: when more than two
 * received snapshots are queued, it drains the queue, commits every snapshot but the last in heap
 * order, and leaves the last as the interpolation target. StateCatchUp reaches private members by
 * reflection, resolves them on first use, and skips its work when any required member is missing.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using LiteEntitySystem;
using UnityEngine;
using DraraVan;

namespace Together
{
    // wider slot search for picking; keep hands while held
    internal static class SlotHold
    {
        /// <summary>
        /// One reservation: the instance ID of the item the slot is kept for, and the
        /// realtimeSinceStartup moment after which the reservation lapses.
        /// </summary>
        struct Row
        {
            public int Item;
            public float Until;
        }

        /// <summary>
        /// Reservations keyed by Key(body, slot). Expired rows are removed lazily by Live and in
        /// bulk by DropExpired, so an entry can outlive its time until something touches it.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<long, Row> Rows =
            new System.Collections.Generic.Dictionary<long, Row>();
        const float Seconds = 0.2f;
        /// <summary>
        /// DropExpired skips its full scan while fewer than four rows exist, leaving a small table
        /// to Live's lazy removal.
        /// </summary>
        const int ExpireScanAt = 4;

        /// <summary>
        /// Records that this slot of body is kept for item for the next Seconds. An existing row
        /// for the same body and slot is overwritten and its timer restarted. Null arguments and
        /// out-of-range slots are ignored.
        /// </summary>
        internal static void Keep(Body body, int slot, Item item)
        {
            if (body == null || item == null || body.slots == null) return;
            if (slot < 0 || slot >= body.slots.Length) return;
            DropExpired();
            Rows[Key(body, slot)] = new Row
            {
                Item = item.GetInstanceID(), Until = Time.realtimeSinceStartup + Seconds
            };
        }

        static void DropExpired()
        {
            if (Rows.Count < ExpireScanAt) return;
            float now = Time.realtimeSinceStartup;
            // Keys are gathered first and removed afterwards because a Dictionary cannot be
            // modified while it is being enumerated.
            var stale = new System.Collections.Generic.List<long>();
            foreach (var kv in Rows)
                if (kv.Value.Until < now) stale.Add(kv.Key);
            foreach (long key in stale) Rows.Remove(key);
        }

        /// <summary>
        /// Removes the first row found for this body whose item matches, whatever slot it is in and
        /// whether or not it has expired. The body ID is recovered from the key's upper 32 bits.
        /// </summary>
        internal static void Release(Body body, Item item)
        {
            if (body == null || item == null) return;
            int iid = item.GetInstanceID();
            long found = 0;
            bool any = false;
            foreach (var kv in Rows)
            {
                if (kv.Value.Item == iid && (int)(kv.Key >> 32) == body.GetInstanceID())
                { found = kv.Key; any = true; break; }
            }
            if (any) Rows.Remove(found);
        }

        /// <summary>
        /// True when the slot has a live reservation for an item other than item. With a null item,
        /// any live reservation counts; NextOpen and the FirstEmptySlot postfix use this to ask
        /// whether a slot is taken.
        /// </summary>
        internal static bool Other(Body body, int slot, Item item)
        {
            Row row;
            if (body == null || !Live(body, slot, out row)) return false;
            if (item != null && item.GetInstanceID() == row.Item) return false;
            return true;
        }

        /// <summary>
        /// True only when the slot's live reservation is for this exact item.
        /// </summary>
        internal static bool Owns(Body body, int slot, Item item)
        {
            Row row;
            if (body == null || item == null || !Live(body, slot, out row)) return false;
            return row.Item == item.GetInstanceID();
        }

        /// <summary>
        /// Returns the lowest-index slot that is empty, allows pickup and has no live reservation,
        /// or null when none qualifies or the body has no slots.
        /// </summary>
        internal static int? NextOpen(Body body)
        {
            if (body == null || body.slots == null) return null;
            for (int i = 0; i < body.slots.Length; i++)
            {
                if (body.HoldingItem(i)) continue;
                if (!body.slots[i].canPickUp) continue;
                if (Other(body, i, null)) continue;
                return i;
            }
            return null;
        }

        /// <summary>
        /// Reports whether the row for this body and slot is still within its time. An expired row
        /// is removed here, so a later Keep starts fresh.
        /// </summary>
        static bool Live(Body body, int slot, out Row row)
        {
            row = default(Row);
            if (body.slots == null || slot < 0 || slot >= body.slots.Length) return false;
            long key = Key(body, slot);
            if (!Rows.TryGetValue(key, out row)) return false;
            // Expiry is inclusive: a row whose Until equals now still counts as live.
            if (row.Until >= Time.realtimeSinceStartup) return true;
            Rows.Remove(key);
            return false;
        }

        /// <summary>
        /// Packs the body's instance ID into the upper 32 bits and the slot into the lower 32. The
        /// uint cast stops a slot from sign-extending over the ID; for example, ID 5 and slot 2
        /// give 0x0000000500000002.
        /// </summary>
        static long Key(Body body, int slot)
        {
            return ((long)body.GetInstanceID() << 32) | (uint)slot;
        }
    }

    // skip a hand the game picked if it is held for another item
    [HarmonyPatch(typeof(Body), "FirstEmptySlot")]
    internal static class Body_FirstEmptySlot_Hold
    {
        /// <summary>
        /// Keeps the game's choice when it names a slot with no reservation for another item.
        /// Otherwise, including when the game found no slot, the result is replaced with NextOpen,
        /// which may itself return null.
        /// </summary>
        static void Postfix(Body __instance, ref int? __result)
        {
            if (__instance == null || __instance.slots == null) return;
            if (__result.HasValue && !SlotHold.Other(__instance, __result.Value, null))
                return;
            __result = SlotHold.NextOpen(__instance);
        }
    }

    [HarmonyPatch(typeof(Body), "PickUpItem")]
    internal static class Body_PickUpItem_Hold
    {
        /// <summary>
        /// Reserves the slot only when the body actually holds the item after the original pickup
        /// ran, so a failed pickup leaves no row.
        /// </summary>
        static void Postfix(Body __instance, Item item, int slot)
        {
            if (__instance != null && item != null && __instance.HoldingItem(item))
                SlotHold.Keep(__instance, slot, item);
        }
    }

    // replay held snapshots the client would overwrite
    internal static class StateCatchUp
    {
        /// <summary>
        /// Trim acts only when more than this many snapshots are queued; with two or fewer, the
        /// queue is left untouched.
        /// </summary>
        const int KeepReady = 2;

        static FieldInfo _ready;
        static FieldInfo _pool;
        static FieldInfo _stateA;
        static FieldInfo _stateB;
        static FieldInfo _timer;
        static FieldInfo _total;
        static FieldInfo _lerp;
        static FieldInfo _serverTick;
        static FieldInfo _changed;
        static FieldInfo _entities;
        static MethodInfo _count;
        static MethodInfo _extract;
        static MethodInfo _enqueue;
        static MethodInfo _readDiff;
        static MethodInfo _syncCalls;
        static MethodInfo _clearChanged;
        static MethodInfo _preload;
        static MethodInfo _rpcs;
        /// <summary>
        /// Enum value passed to ExecuteRpcs, parsed once from that method's parameter type.
        /// </summary>
        static object _onNext;
        /// <summary>
        /// Shared by Before and Miss, so only the first failure of either kind is logged.
        /// </summary>
        static bool _missed;
        static float _loggedAt;

        /// <summary>
        /// Patches ClientEntityManager.Update with Before as a prefix. If Update is not found, it
        /// logs a warning and patches nothing.
        /// </summary>
        internal static void Arm(Harmony harmony)
        {
            var update = AccessTools.Method(typeof(ClientEntityManager), "Update");
            if (update == null)
            {
                OptimizerMain.Log.LogWarning("state catch-up missed ClientEntityManager.Update");
                return;
            }
            harmony.Patch(update, prefix: new HarmonyMethod(typeof(StateCatchUp), "Before"));
            OptimizerMain.Log.LogDebug("state catch-up applies extra snapshots");
        }

        static void Before(ClientEntityManager __instance)
        {
            if (__instance == null || Net.IsServer) return;
            try
            {
                Trim(__instance);
            }
            catch (Exception e)
            {
                // Only the first exception is logged; later ones are swallowed, and Trim runs
                // again on the next Update.
                if (!_missed)
                {
                    _missed = true;
                    OptimizerMain.Log.LogWarning("state catch-up " + e.GetBaseException().Message);
                }
            }
        }

        static void Trim(ClientEntityManager mgr)
        {
            if (!Ready(mgr)) return;

            object ready = _ready.GetValue(mgr);
            if (ready == null) return;
            int count = (int)_count.Invoke(ready, null);
            // Example: with five queued snapshots, all five are extracted. A pending _stateB plus
            // the first four are committed (applied = 5), and the fifth becomes the new _stateB.
            if (count <= KeepReady) return;

            // Repeated ExtractMin empties the heap in ascending order, so held follows the heap's
            // ordering and its last entry is treated as the newest.
            var held = new System.Collections.Generic.List<object>(count);
            for (int i = 0; i < count; i++)
                held.Add(_extract.Invoke(ready, null));

            int applied = 0;

            // apply the snapshot still waiting in _stateB first
            object currentB = _stateB.GetValue(mgr);
            if (currentB != null)
            {
                // This snapshot is committed without a Preload call, unlike the extracted ones
                // below.
                Commit(mgr, currentB, false);
                applied++;
            }

            int latest = held.Count - 1;
            for (int i = 0; i < latest; i++)
            {
                // Null entries are skipped and not counted in applied.
                if (held[i] == null) continue;
                Commit(mgr, held[i], true);
                applied++;
            }

            object newest = latest >= 0 ? held[latest] : null;
            if (newest != null)
            {
                // The last snapshot is preloaded but not committed; it becomes _stateB, the state
                // interpolated toward.
                Preload(mgr, newest);
                _stateB.SetValue(mgr, newest);
            }

            // restart the interpolation gap to the newest state
            float dt = StepSeconds(mgr);
            // A total of one step with timer and lerp factor at zero restarts interpolation from
            // the just-committed _stateA to the new _stateB.
            _total.SetValue(mgr, dt);
            _timer.SetValue(mgr, 0f);
            if (_lerp != null) _lerp.SetValue(mgr, 0f);

            float now = Time.realtimeSinceStartup;
            // The debug log is written at most once every two seconds.
            if (applied > 0 && now - _loggedAt > 2f)
            {
                _loggedAt = now;
                OptimizerMain.Log.LogDebug("state catch-up applied " + applied);
            }
        }

        /// <summary>
        /// Makes state the current _stateA. The previous _stateA goes back to the pool unless it is
        /// the same object, _stateB is cleared, ServerTick takes the state's tick, and the
        /// changed-entity set is emptied. Then RPCs run from the previous tick, followed by
        /// ReadDiff and ExecuteSyncCalls, in that order.
        /// </summary>
        static void Commit(ClientEntityManager mgr, object state, bool preload)
        {
            if (preload) Preload(mgr, state);

            object oldA = _stateA.GetValue(mgr);
            // With no previous _stateA, RPCs are replayed from tick 0.
            ushort prevTick = oldA != null ? TickOf(oldA) : (ushort)0;
            if (oldA != null && oldA != state) Pool(mgr, oldA);

            _stateA.SetValue(mgr, state);
            _stateB.SetValue(mgr, null);
            if (_serverTick != null) _serverTick.SetValue(mgr, TickOf(state));
            if (_clearChanged != null)
            {
                object changed = _changed.GetValue(mgr);
                if (changed != null) _clearChanged.Invoke(changed, null);
            }

            ExecuteRpcs(state, prevTick);
            _readDiff.Invoke(mgr, null);
            _syncCalls.Invoke(mgr, new object[] { state });
        }

        /// <summary>
        /// The Preload method is looked up once from the first state's type and reused, and it
        /// receives the manager's EntitiesDict.
        /// </summary>
        static void Preload(ClientEntityManager mgr, object state)
        {
            if (_preload == null)
                _preload = state.GetType().GetMethod("Preload");
            object entities = _entities.GetValue(mgr);
            _preload.Invoke(state, new object[] { entities });
        }

        static void ExecuteRpcs(object state, ushort prevTick)
        {
            if (_rpcs == null)
            {
                _rpcs = state.GetType().GetMethod("ExecuteRpcs");
                _onNext = Enum.Parse(_rpcs.GetParameters()[1].ParameterType, "OnNextState");
            }
            _rpcs.Invoke(state, new object[] { prevTick, _onNext });
        }

        static void Pool(ClientEntityManager mgr, object state)
        {
            object pool = _pool.GetValue(mgr);
            // If the pool or its Enqueue method was not found, the old state is simply dropped.
            if (pool != null && _enqueue != null)
                _enqueue.Invoke(pool, new object[] { state });
        }

        /// <summary>
        /// Prefers EntityManager.DeltaTimeF when it is a positive float. Otherwise it uses the
        /// server send rate, replacing rates below 1 with 30, which gives 1/30 ≈ 0.033 s.
        /// </summary>
        static float StepSeconds(ClientEntityManager mgr)
        {
            var prop = AccessTools.Property(typeof(EntityManager), "DeltaTimeF");
            if (prop != null)
            {
                object v = prop.GetValue(mgr, null);
                if (v is float) { float dt = (float)v; if (dt > 0f) return dt; }
            }
            float rate = Net.ServerEntitySendRate;
            if (rate < 1f) rate = 30f;
            return 1f / rate;
        }

        /// <summary>
        /// Reads the Tick field by reflection on each call and returns 0 when the type has no such
        /// field.
        /// </summary>
        static ushort TickOf(object state)
        {
            var field = state.GetType().GetField("Tick");
            return field != null ? (ushort)field.GetValue(state) : (ushort)0;
        }

        static bool Ready(ClientEntityManager mgr)
        {
            // After the first resolution only these three are rechecked; a first call that failed
            // before the heap lookup leaves _extract null, so the answer stays false. If _ready
            // itself was not found, every call repeats the lookup, but Miss logs only once.
            if (_ready != null)
                return _extract != null && _readDiff != null && _syncCalls != null;

            _ready = AccessTools.Field(typeof(ClientEntityManager), "_readyStates");
            _pool = AccessTools.Field(typeof(ClientEntityManager), "_statesPool");
            _stateA = AccessTools.Field(typeof(ClientEntityManager), "_stateA");
            _stateB = AccessTools.Field(typeof(ClientEntityManager), "_stateB");
            _timer = AccessTools.Field(typeof(ClientEntityManager), "_remoteInterpolationTimer");
            _total = AccessTools.Field(typeof(ClientEntityManager), "_remoteInterpolationTotalTime");
            _lerp = AccessTools.Field(typeof(ClientEntityManager), "_remoteLerpFactor");
            _serverTick = AccessTools.Field(typeof(ClientEntityManager), "<ServerTick>k__BackingField");
            _changed = AccessTools.Field(typeof(ClientEntityManager), "_changedEntities");
            _entities = AccessTools.Field(typeof(EntityManager), "EntitiesDict");
            _readDiff = AccessTools.Method(typeof(ClientEntityManager), "ReadDiff");
            _syncCalls = AccessTools.Method(typeof(ClientEntityManager), "ExecuteSyncCalls");

            // These members are required. _pool, _lerp, _serverTick and _changed are optional, and
            // their steps are skipped when absent.
            if (_ready == null || _stateA == null || _stateB == null || _timer == null
                || _total == null || _entities == null || _readDiff == null || _syncCalls == null)
            {
                Miss("state catch-up missed the snapshot fields");
                return false;
            }

            // _readyStates is used as a heap: Count gives its size and ExtractMin removes its
            // smallest entry.
            Type heap = _ready.FieldType;
            _count = AccessTools.PropertyGetter(heap, "Count");
            _extract = AccessTools.Method(heap, "ExtractMin");
            if (_pool != null)
                _enqueue = AccessTools.Method(_pool.FieldType, "Enqueue");
            if (_changed != null)
                _clearChanged = AccessTools.Method(_changed.FieldType, "Clear");

            if (_count == null || _extract == null)
            {
                Miss("state catch-up missed the snapshot heap");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs the message only if neither Miss nor Before has logged a warning yet.
        /// </summary>
        static void Miss(string message)
        {
            if (_missed) return;
            _missed = true;
            OptimizerMain.Log.LogWarning(message);
        }
    }
}
