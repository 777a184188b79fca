/*
 * Runs crafting as a request and receipt exchange between clients and the server. A client matches
 * a recipe against nearby synced items and turns the match into claims: whole items, condition
 * costs or liquid amounts per serial. It holds those claims locally so later matches see less, and
 * sends the attempt, resending it every two seconds until a receipt arrives. The server, or the
 * host directly, re-checks the items, spends them, spawns the result and stores one receipt per
 * attempt, replying to the requester and broadcasting accepted receipts to the other clients.
 * Clients apply the spends and open gates that filter item updates still showing the pre-craft
 * state, while tombstones hide serials that a denied craft found taken.
 */
using System;
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;
using DraraVan;
using LiteEntitySystem;
using LiteEntitySystem.Internal;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    public static class CraftCommit
    {
        /// <summary>
        /// Result of one Request poll: Pending stays true until the receipt for the open attempt
        /// arrives, then Accepted and Reason carry the verdict.
        /// </summary>
        public struct CraftStep
        {
            public bool Pending;
            public bool Accepted;
            public CraftReason Reason;
        }
        /// <summary>
        /// Search scopes that TryClaim widens to explain a failure. SyncedReachable keeps only
        /// reachable items with sync info, AnyReachable also keeps reachable unsynced items, and
        /// Wide also keeps overlap-circle items that fail the reach check.
        /// </summary>
        private enum PoolMode { SyncedReachable, AnyReachable, Wide }
        /// <summary>
        /// Real-time seconds a client waits for a receipt before sending the same attempt again.
        /// </summary>
        private const float ResendSeconds = 2f;
        /// <summary>
        /// Game-time seconds a serial stays hidden from matching after a Taken denial.
        /// </summary>
        private const float TombstoneSeconds = 2f;
        /// <summary>
        /// Cap on remembered receipt ids, used both per player on the server and for the client's
        /// Seen set; the oldest id is dropped first.
        /// </summary>
        private const int Remember = 64;
        /// <summary>
        /// Server ticks a gate lives before ExpireGates drops it: 60 * 4 = 240.
        /// </summary>
        private const int GateTicks = 60 * 4;
        /// <summary>
        /// Server ticks after a receipt during which a liquid update that has not caught up is
        /// still skipped.
        /// </summary>
        private const int LiquidTrustTicks = 45;
        /// <summary>
        /// Next attempt id; it starts at 1 and skips 0 when it wraps.
        /// </summary>
        private static uint _next = 1u;
        /// <summary>
        /// Random nonzero session id, assigned lazily; a receipt carrying another session answers
        /// someone else's attempt.
        /// </summary>
        private static uint _session;
        /// <summary>
        /// Whether the last Tick saw networking running, so ClearAll runs once on the change to
        /// stopped.
        /// </summary>
        private static bool _running;
        /// <summary>
        /// Nesting depth of MatchList, used to refuse re-entry.
        /// </summary>
        private static int _depth;
        /// <summary>
        /// Guards Collect against re-entry; a nested call gets an empty list.
        /// </summary>
        private static bool _collecting;
        /// <summary>
        /// Frame in which OpenPool was called, or -1; the pool is cached only during that frame.
        /// </summary>
        private static int _poolFrame = -1;
        /// <summary>
        /// Cached SyncedReachable pool for _poolFrame, or null until the first Pool call of that
        /// frame.
        /// </summary>
        private static List<Item> _pool;
        /// <summary>
        /// Client attempts sent but not yet answered, keyed by attempt id; their claims stay folded
        /// into the hold tables until Release.
        /// </summary>
        private static readonly Dictionary<uint, Attempt> Attempts = new Dictionary<uint, Attempt>();
        /// <summary>
        /// Request's polled step: _stepOpen means a Request attempt is in flight, _stepDone that
        /// its receipt arrived, _stepAttempt which attempt it is, and _stepResult the verdict
        /// returned on the next poll.
        /// </summary>
        private static bool _stepOpen;
        private static bool _stepDone;
        private static uint _stepAttempt;
        private static CraftStep _stepResult;
        /// <summary>
        /// Serials claimed whole by pending attempts; reserve matches drop them.
        /// </summary>
        private static readonly HashSet<ushort> Exclusive = new HashSet<ushort>();
        /// <summary>
        /// Summed condition owed per serial by pending attempts.
        /// </summary>
        private static readonly Dictionary<ushort, float> ConditionHold = new Dictionary<ushort, float>();
        /// <summary>
        /// Summed liquid owed per serial and liquid id by pending attempts.
        /// </summary>
        private static readonly Dictionary<ushort, Dictionary<string, float>> LiquidHold = new Dictionary<ushort, Dictionary<string, float>>();
        /// <summary>
        /// Serial mapped to the Time.time until which it stays hidden from matching.
        /// </summary>
        private static readonly Dictionary<ushort, float> Tombstones = new Dictionary<ushort, float>();
        /// <summary>
        /// Original values of items that SaveAndReduce lowered; Restore puts them back at the end
        /// of each Evaluate.
        /// </summary>
        private static readonly List<Saved> SavedItems = new List<Saved>();
        /// <summary>
        /// Server record of each player's session and recent receipts.
        /// </summary>
        private static readonly Dictionary<knetid, PlayerCrafts> ServerCrafts = new Dictionary<knetid, PlayerCrafts>();
        /// <summary>
        /// Client gates per serial, opened by applied receipts.
        /// </summary>
        private static readonly Dictionary<ushort, Gate> Gates = new Dictionary<ushort, Gate>();
        /// <summary>
        /// Serial mapped to the version it had when it was set aside; Silenced matches updates of
        /// exactly that version.
        /// </summary>
        private static readonly Dictionary<ushort, byte> Silent = new Dictionary<ushort, byte>();
        /// <summary>
        /// Instance id of each set-aside item mapped to the inventory slot it left, or -1 when it
        /// was not in a slot.
        /// </summary>
        private static readonly Dictionary<int, int> YieldedFrom = new Dictionary<int, int>();
        /// <summary>
        /// Attempt ids of this session's receipts already handled; SeenOrder keeps them in arrival
        /// order for trimming.
        /// </summary>
        private static readonly HashSet<uint> Seen = new HashSet<uint>();
        private static readonly Queue<uint> SeenOrder = new Queue<uint>();
        /// <summary>
        /// Liquid parts of the update being checked, filled by ClearSeenLiquids and SeeLiquid; the
        /// two lists run in parallel, index for index.
        /// </summary>
        private static readonly List<byte> SeenLiquidId = new List<byte>();
        private static readonly List<ushort> SeenLiquidMl = new List<ushort>();
        /// <summary>
        /// Scratch list of keys to remove after a dictionary scan, shared by ExpireTombstones and
        /// ExpireGates.
        /// </summary>
        private static readonly List<ushort> _drop = new List<ushort>();
        /// <summary>
        /// Item values taken before SaveAndReduce lowered them; liquid says whether ids and amounts
        /// hold the container's stack.
        /// </summary>
        private struct Saved
        {
            public Item item;
            public float condition;
            public bool liquid;
            public List<string> ids;
            public List<float> amounts;
        }
        /// <summary>
        /// The same values as Saved, taken by the server before an ingredient is used so that a
        /// failed spend can be undone.
        /// </summary>
        private struct Snap
        {
            public Item item;
            public float condition;
            public bool liquid;
            public List<string> ids;
            public List<float> amounts;
        }
        /// <summary>
        /// Where a destroyed ingredient sat before StepAside took it out, so PutBack can return it.
        /// </summary>
        private struct Held
        {
            public Item item;
            public InventorySlot slot;
            public Container container;
            public bool wearing;
            public Body body;
        }
        /// <summary>
        /// What one attempt reserves on one serial: the whole item, a condition amount, or an
        /// amount of one liquid.
        /// </summary>
        private sealed class Claim
        {
            public ushort syncId;
            public bool exclusive;
            public float condition;
            public string liquidId;
            public float liquid;
        }
        /// <summary>
        /// One pending client attempt: its session and id, the recipe index, the distinct serials
        /// sent to the server, and the claims held for it.
        /// </summary>
        private sealed class Attempt
        {
            public uint session;
            public uint id;
            public ushort recipe;
            public ushort[] ids;
            public List<Claim> claims;
            /// <summary>
            /// Real time of the last send, which Tick compares with ResendSeconds.
            /// </summary>
            public float sentAt;
        }
        /// <summary>
        /// One liquid part on the wire: a registry byte id and a packed amount.
        /// </summary>
        private sealed class Liq
        {
            public byte id;
            public ushort ml;
        }
        /// <summary>
        /// The server's account of one ingredient after the craft: serial, version at craft time,
        /// whether it is gone, and its remaining condition and liquids.
        /// </summary>
        private sealed class Spend
        {
            public ushort syncId;
            public byte version;
            public bool destroyed;
            public float condition;
            public List<Liq> liquids;
        }
        /// <summary>
        /// Verdict for one attempt, stored on the server and replayed to clients.
        /// </summary>
        private sealed class Receipt
        {
            public uint session;
            public uint attempt;
            public bool accepted;
            public CraftReason reason;
            /// <summary>
            /// Server tick of the verdict; gates measure their age from it.
            /// </summary>
            public ushort tick;
            /// <summary>
            /// Serial of the spawned result, or 0 when it has none.
            /// </summary>
            public ushort resultId;
            public List<Spend> spends;
        }
        /// <summary>
        /// receipts and order form a bounded cache of the last Remember receipts, so a resent
        /// attempt gets its stored receipt instead of a second craft.
        /// </summary>
        private sealed class PlayerCrafts
        {
            public uint session;
            public readonly Dictionary<uint, Receipt> receipts = new Dictionary<uint, Receipt>();
            public readonly Queue<uint> order = new Queue<uint>();
        }
        /// <summary>
        /// Filters updates for one serial after a receipt. A destroyed gate consumes the item when
        /// it shows up. Condition and liquid holds block values above the receipt's until a
        /// matching value arrives, which opens that part.
        /// </summary>
        private sealed class Gate
        {
            public ushort tick;
            public byte version;
            public bool destroyed;
            public bool holdCondition;
            public bool conditionOpen;
            public float condition;
            public bool holdLiquid;
            public bool liquidOpen;
            public List<Liq> liquids;
        }
        /// <summary>
        /// Per-update housekeeping: clears everything once networking stops, assigns the session,
        /// resends client attempts older than ResendSeconds, and expires tombstones and gates.
        /// </summary>
        internal static void Tick()
        {
            if (!Net.IsRunning)
            {
                if (_running)
                {
                    ClearAll();
                }
                _running = false;
                return;
            }
            _running = true;
            if (_session == 0)
            {
                _session = (uint)UnityEngine.Random.Range(1, int.MaxValue);
            }
            // Only clients resend; on the server an attempt is committed within the call that made
            // it.
            if (!Net.IsServer)
            {
                float now = Time.realtimeSinceStartup;
                // SendAttempt only stamps sentAt, so the dictionary does not change during this
                // loop.
                foreach (KeyValuePair<uint, Attempt> pair in Attempts)
                {
                    Attempt attempt = pair.Value;
                    if (now - attempt.sentAt >= ResendSeconds)
                    {
                        SendAttempt(attempt);
                    }
                }
            }
            ExpireTombstones();
            ExpireGates();
        }
        /// <summary>
        /// One-shot craft of the selected recipe. It checks body and recipe, claims the
        /// ingredients, then either commits at once on the server or sends the attempt and leaves
        /// it pending; each failure shows an alert and refreshes the list.
        /// </summary>
        internal static void TryClick(PlayerCamera cam)
        {
            if (cam == null)
            {
                return;
            }
            Body body = CasualtiesTogetherUtils.Util.GetLocalBody();
            // A missing body or a selection that is negative or past the end counts as BadRecipe.
            if (body == null || cam.selectedRecipe < 0 || cam.selectedRecipe >= Recipes.recipes.Count)
            {
                FailLocal(cam, CraftReason.BadRecipe);
                return;
            }
            if (!body.conscious)
            {
                FailLocal(cam, CraftReason.Unconscious);
                return;
            }
            Recipe recipe = Recipes.recipes[cam.selectedRecipe];
            List<Claim> claims;
            ushort[] ids;
            CraftReason reason;
            if (!TryClaim(body, recipe, out claims, out ids, out reason))
            {
                FailLocal(cam, reason);
                return;
            }
            // A click can come before the first Tick, so the session is assigned here too.
            if (_session == 0)
            {
                _session = (uint)UnityEngine.Random.Range(1, int.MaxValue);
            }
            // After the post-increment, a wrap to 0 is reset to 1, so 0 is never handed out as an
            // id.
            uint attemptId = _next++;
            if (_next == 0)
            {
                _next = 1u;
            }
            Attempt attempt = new Attempt { session = _session, id = attemptId, recipe = (ushort)recipe.index, ids = ids, claims = claims, sentAt = Time.realtimeSinceStartup };
            // Holding before committing keeps the claims visible to any matching done meanwhile;
            // FinishLocal or OnReceipt releases them.
            Hold(attempt);
            if (Net.IsServer)
            {
                NetBody nb;
                if (!Util_MPExtensions.TryGetNetBody(body, out nb))
                {
                    // Release undoes the Hold just made, since nothing was committed.
                    Release(attemptId);
                    FailLocal(cam, CraftReason.BadRecipe);
                    return;
                }
                // The host commits in place with its own session, so the receipt comes back within
                // this call.
                Receipt receipt = Commit(nb, _session, attemptId, recipe, ids);
                FinishLocal(cam, recipe, receipt);
                return;
            }
            SendAttempt(attempt);
            // The refresh lets the recipe list reflect the claims now held.
            cam.RefreshRecipeList();
        }
        /// <summary>
        /// Polled variant of TryClick. While an attempt started here is open, each call returns
        /// Pending until OnReceipt fills the result, then returns that result once and closes the
        /// step; the arguments are ignored meanwhile. Otherwise it starts a new attempt: host
        /// crafts finish at once, and client crafts open the step.
        /// </summary>
        public static CraftStep Request(PlayerCamera cam, Recipe recipe)
        {
            if (_stepOpen)
            {
                if (!_stepDone)
                {
                    return new CraftStep { Pending = true, Accepted = false, Reason = CraftReason.Ok };
                }
                CraftStep result = _stepResult;
                _stepOpen = false;
                _stepDone = false;
                return result;
            }
            if (cam == null || recipe == null || !Net.IsRunning)
            {
                return new CraftStep { Pending = false, Accepted = false, Reason = CraftReason.BadRecipe };
            }
            // The recipe handed in may be stale, so it is looked up again by its index.
            int index = recipe.index;
            if (Recipes.recipes == null || index < 0 || index >= Recipes.recipes.Count)
            {
                FailLocal(cam, CraftReason.BadRecipe);
                return new CraftStep { Pending = false, Accepted = false, Reason = CraftReason.BadRecipe };
            }
            recipe = Recipes.recipes[index];
            // The camera's selection follows the recipe that was asked for.
            cam.selectedRecipe = index;
            Body body = CasualtiesTogetherUtils.Util.GetLocalBody();
            if (body == null)
            {
                FailLocal(cam, CraftReason.BadRecipe);
                return new CraftStep { Pending = false, Accepted = false, Reason = CraftReason.BadRecipe };
            }
            if (!body.conscious)
            {
                FailLocal(cam, CraftReason.Unconscious);
                return new CraftStep { Pending = false, Accepted = false, Reason = CraftReason.Unconscious };
            }
            List<Claim> claims;
            ushort[] ids;
            CraftReason reason;
            if (!TryClaim(body, recipe, out claims, out ids, out reason))
            {
                FailLocal(cam, reason);
                return new CraftStep { Pending = false, Accepted = false, Reason = reason };
            }
            if (_session == 0)
            {
                _session = (uint)UnityEngine.Random.Range(1, int.MaxValue);
            }
            uint attemptId = _next++;
            if (_next == 0)
            {
                _next = 1u;
            }
            Attempt attempt = new Attempt { session = _session, id = attemptId, recipe = (ushort)recipe.index, ids = ids, claims = claims, sentAt = Time.realtimeSinceStartup };
            Hold(attempt);
            if (Net.IsServer)
            {
                NetBody nb;
                if (!Util_MPExtensions.TryGetNetBody(body, out nb))
                {
                    Release(attemptId);
                    FailLocal(cam, CraftReason.BadRecipe);
                    return new CraftStep { Pending = false, Accepted = false, Reason = CraftReason.BadRecipe };
                }
                Receipt receipt = Commit(nb, _session, attemptId, recipe, ids);
                FinishLocal(cam, recipe, receipt);
                return new CraftStep { Pending = false, Accepted = receipt.accepted, Reason = receipt.reason };
            }
            SendAttempt(attempt);
            cam.RefreshRecipeList();
            // Only client attempts open a step; host attempts already returned their verdict
            // above.
            _stepOpen = true;
            _stepDone = false;
            _stepAttempt = attemptId;
            return new CraftStep { Pending = true, Accepted = false, Reason = CraftReason.Ok };
        }
        /// <summary>
        /// Server entry point for a client's attempt. A resent attempt that was already decided
        /// gets its stored receipt again. Consciousness and the recipe index are checked before
        /// Commit, and here the receipt goes only to the requester.
        /// </summary>
        internal static void HandleServer(knetid clientId, uint session, uint attempt, ushort recipeIndex, ushort[] ids)
        {
            if (ids == null)
            {
                // A missing array is treated as empty, so Commit has no serials to check.
                ids = System.Array.Empty<ushort>();
            }
            ScavPlayer plr;
            NetBody pb;
            if (!ScavPlayer.TryGetPlayerAndNetBodyFromClientId(clientId, out plr, out pb) || plr == null || pb == null)
            {
                // No receipt is sent when the client has no player or body.
                return;
            }
            PlayerCrafts crafts = CraftsFor(clientId, session);
            Receipt earlier;
            if (crafts.receipts.TryGetValue(attempt, out earlier))
            {
                SendReceipt(plr.playerId, earlier);
                return;
            }
            if (plr.body == null || !plr.body.conscious)
            {
                // The denial is stored, so a resend gets the same answer.
                DenyAndSend(plr, pb, crafts, session, attempt, null, CraftReason.Unconscious, ids);
                return;
            }
            // recipeIndex is unsigned, so only the upper bound needs checking.
            if (recipeIndex >= Recipes.recipes.Count)
            {
                DenyAndSend(plr, pb, crafts, session, attempt, null, CraftReason.BadRecipe, ids);
                return;
            }
            Recipe recipe = Recipes.recipes[recipeIndex];
            Receipt receipt = Commit(pb, session, attempt, recipe, ids);
            SendReceipt(plr.playerId, receipt);
        }
        /// <summary>
        /// Client handling of a receipt. Receipts of this session are deduplicated by attempt id,
        /// because the requester may get both the direct reply and the broadcast. Accepted spends
        /// are applied whatever the session, while holds, the step result, alerts and tombstones
        /// are handled only for this session's own attempts.
        /// </summary>
        internal static void OnReceipt(NetDataReader reader)
        {
            Receipt receipt = ReadReceipt(reader);
            bool fresh = receipt.session == _session;
            // An attempt of this session that was already handled returns here, before its spends
            // are applied again.
            if (fresh && !Seen.Add(receipt.attempt))
            {
                return;
            }
            if (fresh)
            {
                SeenOrder.Enqueue(receipt.attempt);
                // Seen keeps only the latest Remember ids, oldest out first.
                while (SeenOrder.Count > Remember)
                {
                    Seen.Remove(SeenOrder.Dequeue());
                }
            }
            if (receipt.accepted)
            {
                // Spends are applied for any session, so other players' crafts update this
                // client's items too.
                ApplySpend(receipt);
            }
            // A receipt from another session stops here, since its attempt is not in Attempts.
            if (!fresh)
            {
                return;
            }
            if (receipt.accepted)
            {
                // NoteMade reads the recipe from Attempts, so it must run before Release removes
                // the attempt.
                NoteMade(receipt);
            }
            else if (receipt.reason == CraftReason.Taken)
            {
                // A Taken denial hides its serials for TombstoneSeconds, so the next match does
                // not pick the same items.
                Tombstone(receipt);
            }
            // Release drops this attempt's holds, so its items count again in matching.
            Release(receipt.attempt);
            if (_stepOpen && receipt.attempt == _stepAttempt)
            {
                _stepDone = true;
                _stepResult = new CraftStep { Pending = false, Accepted = receipt.accepted, Reason = receipt.reason };
            }
            if (!receipt.accepted)
            {
                string txt = ReasonText(receipt.reason);
                bool red = false;
                CasualtiesTogetherUtils.Util.DoAlert(in txt, in red);
            }
            RefreshIfOpen();
        }
        /// <summary>
        /// Matches a recipe against the local body's synced, reachable items with pending holds
        /// subtracted. When thorough, it returns one entry per ingredient with null for misses;
        /// otherwise it returns null on the first miss.
        /// </summary>
        internal static List<Item> MatchList(Recipe recipe, bool thorough)
        {
            // A nested call while matching gets no pool of its own.
            if (_depth > 0)
            {
                // On re-entry the result is empty or null, according to thorough.
                return thorough ? new List<Item>() : null;
            }
            _depth++;
            try
            {
                List<Item> pool = Pool(PoolMode.SyncedReachable);
                List<Claim> ignored;
                return Evaluate(recipe, pool, reserve: true, thorough: thorough, capture: false, out ignored);
            }
            finally
            {
                _depth--;
            }
        }
        /// <summary>
        /// Starts caching the pool for the current frame, and the first Pool call rebuilds it.
        /// Example: after OpenPool at frame 100, two MatchList calls in frame 100 collect once;
        /// calls in frame 101 collect each time until OpenPool runs again.
        /// </summary>
        internal static void OpenPool()
        {
            _poolFrame = Time.frameCount;
            _pool = null;
        }
        /// <summary>
        /// Stops caching, so every Pool call collects fresh.
        /// </summary>
        internal static void ClosePool()
        {
            _poolFrame = -1;
            _pool = null;
        }
        // A craft has destroyed this item, so the same serial of the same version is removed here.
        internal static bool EatDestroyed(SyncInfo si)
        {
            if (si == null || si.item == null)
            {
                return false;
            }
            ushort id = (ushort)si.syncId;
            Gate gate;
            if (!Gates.TryGetValue(id, out gate) || !gate.destroyed)
            {
                return false;
            }
            // A different version means the serial now names another item, which is left alone.
            if (si.Version != gate.version)
            {
                return false;
            }
            Consume(si.item);
            return true;
        }
        // Takes the item out of play. The Silent entry keeps its updates quiet until it is finished.
        internal static void StepAside(Item item)
        {
            if (item == null)
            {
                return;
            }
            int key = item.GetInstanceID();
            int slot = -1;
            ItemSync.ItemsContainerInfo info = ItemSync.ItemGetContainerInfo(item);
            if (info.inv_slot != null)
            {
                slot = info.inv_slot.slot;
            }
            SyncInfo si;
            if (ItemSync.TryGetSyncInfo(item, out si) && si != null)
            {
                // Silent is set before unloading, so updates raised during the unload are already
                // matched by Silenced.
                Silent[(ushort)si.syncId] = (byte)si.Version;
            }
            // Move applying and container writes are suppressed around the unload; the finally
            // block undoes both even if unloading throws.
            MoveCommit.PushApply();
            ItemSync.SuppressContainerWrite++;
            try
            {
                ItemSync.SafeUnloadItem(item);
                Freeze(item);
            }
            finally
            {
                ItemSync.SuppressContainerWrite--;
                MoveCommit.PopApply();
            }
            // The slot is recorded after the unload; -1 means the item was not in an inventory
            // slot, and ReleaseIfLeaving never releases such an item.
            YieldedFrom[key] = slot;
        }
        /// <summary>
        /// Ends a set-aside: drops the slot record and the Silent entry, and turns physics back on
        /// only when the item had been set aside and now lies loose with no parent.
        /// </summary>
        internal static void FinishAside(Item item)
        {
            if (item == null)
            {
                return;
            }
            int key = item.GetInstanceID();
            bool had = YieldedFrom.ContainsKey(key);
            ushort id = 0;
            SyncInfo si;
            // The serial is read here because Silent is keyed by it.
            bool present = ItemSync.TryGetSyncInfo(item, out si) && si != null;
            if (present)
            {
                id = (ushort)si.syncId;
            }
            YieldedFrom.Remove(key);
            if (present)
            {
                Silent.Remove(id);
            }
            if (had && item.rb != null && item.transform.parent == null)
            {
                item.rb.simulated = true;
            }
        }
        // An item set aside is released once it turns up in another slot.
        internal static void ReleaseIfLeaving(Item item, int slot)
        {
            int from;
            if (item == null || !YieldedFrom.TryGetValue(item.GetInstanceID(), out from))
            {
                return;
            }
            // Example: an item set aside from slot 2 is released when seen in slot 5, and stays
            // aside when seen in slot 2 again.
            if (from >= 0 && from != slot)
            {
                FinishAside(item);
            }
        }
        /// <summary>
        /// Destroys an item as a craft does: sets it aside first so the unload is silenced,
        /// destroys its object, then drops its records.
        /// </summary>
        internal static void Consume(Item item)
        {
            if (item == null)
            {
                return;
            }
            // The instance id and serial are read before the item is destroyed, so its records can
            // be removed afterwards.
            int key = item.GetInstanceID();
            ushort id = 0;
            SyncInfo si;
            bool present = ItemSync.TryGetSyncInfo(item, out si) && si != null;
            if (present)
            {
                id = (ushort)si.syncId;
            }
            StepAside(item);
            if (item != null)
            {
                UnityEngine.Object.Destroy(item.gameObject);
            }
            YieldedFrom.Remove(key);
            if (present)
            {
                Silent.Remove(id);
            }
        }
        /// <summary>
        /// True while an item is set aside and has been neither finished nor consumed.
        /// </summary>
        internal static bool Yielded(Item item)
        {
            return item != null && YieldedFrom.ContainsKey(item.GetInstanceID());
        }
        /// <summary>
        /// True only when the update's version is the one recorded when the item was set aside.
        /// </summary>
        internal static bool Silenced(SyncInfo si)
        {
            if (si == null)
            {
                return false;
            }
            byte version;
            return Silent.TryGetValue((ushort)si.syncId, out version) && version == si.Version;
        }
        /// <summary>
        /// Stops a set-aside item and turns its simulation off so it stays put; FinishAside turns
        /// simulation back on.
        /// </summary>
        private static void Freeze(Item item)
        {
            if (item == null || item.rb == null)
            {
                return;
            }
            item.rb.velocity = Vector2.zero;
            item.rb.angularVelocity = 0f;
            item.rb.simulated = false;
        }
        // True when the incoming condition is above what the craft left for this serial.
        internal static bool BlockCondition(knetid syncId, float incoming)
        {
            ushort id = (ushort)syncId;
            Gate gate;
            // No gate, a destroyed gate, no condition hold, or a hold already opened lets the
            // update through.
            if (!Gates.TryGetValue(id, out gate) || gate.destroyed || !gate.holdCondition || gate.conditionOpen)
            {
                return false;
            }
            // When the serial now has another version, the gate does not apply.
            if (OtherGen(id, gate))
            {
                return false;
            }
            // A value no more than 0.0001 above the receipt's shows the sender has caught up, so
            // the hold opens for good. Example: with a receipt of 0.5, an update of 0.8 is blocked
            // and an update of 0.5 opens the hold.
            if (incoming <= gate.condition + 0.0001f)
            {
                gate.conditionOpen = true;
                // Relax drops the gate once no part is left holding.
                Relax(id, gate);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Resets the parts collected for the next update; SeeLiquid then adds each part before
        /// SkipSeenLiquids judges them.
        /// </summary>
        internal static void ClearSeenLiquids()
        {
            SeenLiquidId.Clear();
            SeenLiquidMl.Clear();
        }
        internal static void SeeLiquid(byte id, ushort ml)
        {
            SeenLiquidId.Add(id);
            SeenLiquidMl.Add(ml);
        }
        // True skips a liquid update that would refill a container the craft drained.
        internal static bool SkipSeenLiquids(knetid syncId)
        {
            ushort id = (ushort)syncId;
            Gate gate;
            if (!Gates.TryGetValue(id, out gate) || gate.destroyed || !gate.holdLiquid || gate.liquidOpen)
            {
                return false;
            }
            if (OtherGen(id, gate))
            {
                return false;
            }
            // A seen part above the receipt's amount for its id is an older state, so it is
            // skipped however late it comes. Example: with a receipt of water 30, an update
            // showing water 100 is skipped.
            if (LiquidsLookStale(gate))
            {
                return true;
            }
            // An update that lacks a remaining part is skipped only within LiquidTrustTicks of the
            // receipt; after that it is accepted and the hold opens.
            if (!LiquidsCaughtUp(gate) && LiteEntitySystem.Utils.SequenceDiff(Net.ServerTick, gate.tick) < LiquidTrustTicks)
            {
                return true;
            }
            // Reached when the update agrees with the receipt or the trust window has passed.
            gate.liquidOpen = true;
            Relax(id, gate);
            return false;
        }
        /// <summary>
        /// Alerts with the reason text and refreshes the recipe list; nothing is held or sent.
        /// </summary>
        private static void FailLocal(PlayerCamera cam, CraftReason reason)
        {
            string txt = ReasonText(reason);
            bool red = false;
            CasualtiesTogetherUtils.Util.DoAlert(in txt, in red);
            cam.RefreshRecipeList();
        }
        /// <summary>
        /// Host-side end of an attempt committed in place: releases its holds, marks the id as
        /// seen, then alerts on a denial or marks the recipe as made.
        /// </summary>
        private static void FinishLocal(PlayerCamera cam, Recipe recipe, Receipt receipt)
        {
            Release(receipt.attempt);
            // An id already seen returns before the alert and the refresh.
            if (!Seen.Add(receipt.attempt))
            {
                return;
            }
            SeenOrder.Enqueue(receipt.attempt);
            if (!receipt.accepted)
            {
                if (receipt.reason == CraftReason.Taken)
                {
                    Tombstone(receipt);
                }
                string txt = ReasonText(receipt.reason);
                bool red = false;
                CasualtiesTogetherUtils.Util.DoAlert(in txt, in red);
            }
            else if (recipe != null)
            {
                recipe.hasMadeBefore = true;
            }
            cam.RefreshRecipeList();
        }
        /// <summary>
        /// Claims the ingredients for one attempt, or finds why it cannot. It first matches with
        /// holds applied and claims captured, then retries in looser forms to tell the reasons
        /// apart. Enough only without holds gives Missing, enough only with unsynced items gives
        /// StillSyncing, enough only with unreachable items gives Unreachable, and otherwise the
        /// reason is Missing.
        /// </summary>
        private static bool TryClaim(Body body, Recipe recipe, out List<Claim> claims, out ushort[] ids, out CraftReason reason)
        {
            claims = null;
            ids = null;
            reason = CraftReason.Missing;
            List<Item> pool = Collect(body, PoolMode.SyncedReachable);
            if (Evaluate(recipe, pool, true, false, true, out claims) != null && claims != null)
            {
                // ids lists each serial once, in claim order, and is what the server re-checks.
                ids = UniqueIds(claims);
                reason = CraftReason.Ok;
                return true;
            }
            List<Claim> ignored;
            // A match that works without holds means pending attempts already own the items; this
            // is still reported as Missing.
            if (Evaluate(recipe, pool, false, false, false, out ignored) != null)
            {
                reason = CraftReason.Missing;
                return false;
            }
            if (Evaluate(recipe, Collect(body, PoolMode.AnyReachable), false, false, false, out ignored) != null)
            {
                reason = CraftReason.StillSyncing;
                return false;
            }
            if (Evaluate(recipe, Collect(body, PoolMode.Wide), false, false, false, out ignored) != null)
            {
                reason = CraftReason.Unreachable;
                return false;
            }
            reason = CraftReason.Missing;
            return false;
        }
        /// <summary>
        /// Returns the cached SyncedReachable pool when OpenPool was called this frame; other
        /// modes, and frames without OpenPool, collect fresh on each call.
        /// </summary>
        private static List<Item> Pool(PoolMode mode)
        {
            if (mode == PoolMode.SyncedReachable && _poolFrame == Time.frameCount && _pool != null)
            {
                return _pool;
            }
            List<Item> pool = Collect(CasualtiesTogetherUtils.Util.GetLocalBody(), mode);
            if (mode == PoolMode.SyncedReachable && _poolFrame == Time.frameCount)
            {
                _pool = pool;
            }
            return pool;
        }
        /// <summary>
        /// Gathers candidates. Everything the body carries counts as reachable. Item-layer
        /// colliders within 10 units that pass the pickup check are added when the reach check at
        /// range 20 passes, or in Wide mode regardless.
        /// </summary>
        private static List<Item> Collect(Body body, PoolMode mode)
        {
            List<Item> result = new List<Item>();
            // A nested call returns an empty list.
            if (body == null || _collecting)
            {
                return result;
            }
            _collecting = true;
            try
            {
                List<Item> carried = body.GetAllItemsThorough();
                for (int i = 0; i < carried.Count; i++)
                {
                    // Carried items skip the overlap and reach checks.
                    AddItem(result, carried[i], mode, true);
                }
                foreach (Collider2D col in Physics2D.OverlapCircleAll(body.transform.position, 10f, LayerMask.GetMask(new string[] { "Item" })))
                {
                    Item item;
                    if (col.TryGetComponent<Item>(out item) && body.DoPickupCheck(item, true))
                    {
                        bool reach = ItemSync.CheckIfBodyReachThisItem(item, body, 20f, false);
                        if (mode == PoolMode.Wide || reach)
                        {
                            AddItem(result, item, mode, reach);
                        }
                    }
                }
                return result;
            }
            finally
            {
                _collecting = false;
            }
        }
        /// <summary>
        /// Applies the mode's filter: Wide takes unreachable items unchecked, SyncedReachable drops
        /// items without sync info, and AnyReachable takes every item.
        /// </summary>
        private static void AddItem(List<Item> list, Item item, PoolMode mode, bool reachable)
        {
            if (item == null)
            {
                return;
            }
            if (mode == PoolMode.Wide && !reachable)
            {
                list.Add(item);
                return;
            }
            SyncInfo si;
            bool synced = ItemSync.TryGetSyncInfo(item, out si) && si != null;
            if (mode == PoolMode.SyncedReachable && !synced)
            {
                return;
            }
            list.Add(item);
        }
        /// <summary>
        /// Matches ingredients in recipe order against the pool. With reserve, or while tombstones
        /// exist, it works on a filtered copy in which held amounts are subtracted for now, and the
        /// finally block restores those items whatever the outcome. With capture it also builds
        /// claims, and a capture that fails makes the whole result null.
        /// </summary>
        private static List<Item> Evaluate(Recipe recipe, List<Item> pool, bool reserve, bool thorough, bool capture, out List<Claim> claims)
        {
            claims = null;
            if (recipe == null || recipe.items == null)
            {
                return thorough ? new List<Item>() : null;
            }
            List<Item> work = pool;
            bool window = false;
            try
            {
                if (reserve || Tombstones.Count > 0)
                {
                    work = Filter(pool, reserve);
                    window = true;
                }
                List<Item> matched = new List<Item>();
                List<Item> spent = new List<Item>();
                for (int i = 0; i < recipe.items.Count; i++)
                {
                    RecipeItem ingredient = recipe.items[i];
                    // The spent list holds items already matched by earlier destroyed solid
                    // ingredients; liquid and kept ingredients never enter it.
                    Item item = ingredient.GetMatchingItem(work, spent);
                    if (item != null)
                    {
                        matched.Add(item);
                        if (ingredient.destroyItem && !ingredient.isLiquid)
                        {
                            spent.Add(item);
                        }
                    }
                    else if (thorough)
                    {
                        // When thorough, a null placeholder keeps positions aligned with
                        // recipe.items.
                        matched.Add(null);
                    }
                    else
                    {
                        return null;
                    }
                }
                if (capture)
                {
                    claims = BuildClaims(recipe, matched);
                }
                // A match whose claims cannot be built fails as a whole.
                if (capture && claims == null)
                {
                    return null;
                }
                return matched;
            }
            finally
            {
                if (window)
                {
                    Restore();
                }
            }
        }
        /// <summary>
        /// Builds the working list. Tombstoned serials are dropped; with reserve, serials held
        /// whole are dropped too and the rest have their held amounts subtracted. Unsynced items
        /// pass unchanged. SavedItems is cleared first, so each Filter pairs with the Restore of
        /// the same Evaluate.
        /// </summary>
        private static List<Item> Filter(List<Item> pool, bool reserve)
        {
            List<Item> list = new List<Item>();
            SavedItems.Clear();
            for (int i = 0; i < pool.Count; i++)
            {
                Item item = pool[i];
                if (item == null)
                {
                    continue;
                }
                SyncInfo si;
                if (ItemSync.TryGetSyncInfo(item, out si) && si != null)
                {
                    ushort id = (ushort)si.syncId;
                    if (Tombstoned(id) || (reserve && Exclusive.Contains(id)))
                    {
                        continue;
                    }
                    if (reserve)
                    {
                        SaveAndReduce(item, id);
                    }
                }
                list.Add(item);
            }
            return list;
        }
        /// <summary>
        /// Lowers an item's condition and liquid by what pending attempts hold, saving the
        /// originals once per item. Example: condition 0.8 with 0.3 held becomes 0.5, and a water
        /// stack of 100 with 30 held becomes 70; both stop at 0.
        /// </summary>
        private static void SaveAndReduce(Item item, ushort id)
        {
            // An item listed twice in the pool is reduced only once.
            for (int i = 0; i < SavedItems.Count; i++)
            {
                if (SavedItems[i].item == item)
                {
                    return;
                }
            }
            float condition = item.condition;
            List<string> ids = null;
            List<float> amounts = null;
            bool touched = false;
            float cost;
            if (ConditionHold.TryGetValue(id, out cost) && cost > 0.0001f)
            {
                item.condition = Mathf.Max(0f, item.condition - cost);
                touched = true;
            }
            Dictionary<string, float> held;
            WaterContainerItem wc;
            if (LiquidHold.TryGetValue(id, out held) && item.TryGetComponent<WaterContainerItem>(out wc))
            {
                ids = new List<string>();
                amounts = new List<float>();
                for (int k = 0; k < wc.stack.Count; k++)
                {
                    ids.Add(wc.stack[k].liquidId);
                    amounts.Add(wc.stack[k].amount);
                    float cut;
                    if (held.TryGetValue(wc.stack[k].liquidId, out cut) && cut > 0)
                    {
                        LiquidStack part = wc.stack[k];
                        part.amount = Mathf.Max(0f, part.amount - cut);
                        wc.stack[k] = part;
                    }
                }
                touched = true;
            }
            // Items with nothing held are not saved, so Restore leaves them alone.
            if (!touched)
            {
                return;
            }
            SavedItems.Add(new Saved { item = item, condition = condition, liquid = ids != null, ids = ids, amounts = amounts });
        }
        /// <summary>
        /// Puts saved condition and liquid stacks back, rebuilding a container's stack from the
        /// saved ids and amounts; items destroyed meanwhile are skipped.
        /// </summary>
        private static void Restore()
        {
            for (int i = 0; i < SavedItems.Count; i++)
            {
                Saved s = SavedItems[i];
                if (s.item == null)
                {
                    continue;
                }
                s.item.condition = s.condition;
                WaterContainerItem wc;
                if (s.liquid && s.item.TryGetComponent<WaterContainerItem>(out wc))
                {
                    wc.stack.Clear();
                    for (int k = 0; k < s.ids.Count; k++)
                    {
                        wc.stack.Add(new LiquidStack(s.ids[k], s.amounts[k]));
                    }
                }
            }
            SavedItems.Clear();
        }
        /// <summary>
        /// Turns a match into claims, one per serial. Destroyed solid ingredients claim the item
        /// whole, liquid ones claim a liquid amount, and the rest claim a condition cost. Any
        /// unmatched or unsynced entry fails the whole build with null.
        /// </summary>
        private static List<Claim> BuildClaims(Recipe recipe, List<Item> matched)
        {
            List<Claim> claims = new List<Claim>();
            for (int i = 0; i < matched.Count; i++)
            {
                Item item = matched[i];
                SyncInfo si;
                if (item == null || !ItemSync.TryGetSyncInfo(item, out si) || si == null)
                {
                    return null;
                }
                Claim claim = new Claim { syncId = (ushort)si.syncId };
                RecipeItem ingredient = recipe.items[i];
                if (ingredient.destroyItem && !ingredient.isLiquid)
                {
                    claim.exclusive = true;
                }
                else if (ingredient.isLiquid)
                {
                    FillLiquid(ingredient, item, claim);
                }
                else
                {
                    FillCondition(ingredient, item, claim);
                }
                Merge(claims, claim);
            }
            return claims;
        }
        /// <summary>
        /// Folds a claim into an existing one for the same serial. Exclusive stays once set,
        /// conditions add, and liquids of the same id add; a second, different liquid id claims the
        /// item whole, since a claim holds only one liquid id. Example: 0.2 and 0.3 condition from
        /// one item give a claim of 0.5.
        /// </summary>
        private static void Merge(List<Claim> claims, Claim claim)
        {
            for (int i = 0; i < claims.Count; i++)
            {
                Claim other = claims[i];
                if (other.syncId != claim.syncId)
                {
                    continue;
                }
                if (claim.exclusive)
                {
                    other.exclusive = true;
                }
                other.condition += claim.condition;
                if (claim.liquid > 0f && claim.liquidId != null)
                {
                    if (other.liquidId == null || other.liquidId == claim.liquidId)
                    {
                        other.liquidId = claim.liquidId;
                        other.liquid += claim.liquid;
                    }
                    else
                    {
                        other.exclusive = true;
                    }
                }
                return;
            }
            claims.Add(claim);
        }
        /// <summary>
        /// A specific ingredient costs its minimum condition; otherwise the cost is the required
        /// quality amount divided by the item's matching quality amount. Example: a requirement of
        /// 2 from an item of quality 4 costs 0.5. No matching quality, a quality near 0, or an
        /// exception claims the item whole.
        /// </summary>
        private static void FillCondition(RecipeItem ingredient, Item item, Claim claim)
        {
            try
            {
                if (ingredient.specific)
                {
                    claim.condition = ingredient.minimumCondition;
                    return;
                }
                CraftingQuality normal = Item.GetQualityThatMeetsCriteria(ingredient.quality, item.Stats.qualities);
                if (normal == null || Mathf.Abs(normal.amount) < 0.0001f)
                {
                    claim.exclusive = true;
                    return;
                }
                claim.condition = ingredient.quality.amount / normal.amount;
            }
            catch (Exception)
            {
                // A failure reserves the item whole.
                claim.exclusive = true;
            }
        }
        /// <summary>
        /// A specific ingredient claims the sum that the container's drain calculation returns for
        /// its liquid. Otherwise the first stack whose scaled qualities meet the requirement claims
        /// part of itself. No container, no suitable stack, or an exception claims the item whole.
        /// </summary>
        private static void FillLiquid(RecipeItem ingredient, Item item, Claim claim)
        {
            try
            {
                WaterContainerItem water;
                if (!item.TryGetComponent<WaterContainerItem>(out water))
                {
                    claim.exclusive = true;
                    return;
                }
                if (ingredient.specific)
                {
                    List<float> drained = water.CalculateDrainSingleLiquid(ingredient.specificId, ingredient.minimumCondition);
                    float total = 0f;
                    for (int i = 0; i < drained.Count; i++)
                    {
                        total += drained[i];
                    }
                    claim.liquidId = ingredient.specificId;
                    claim.liquid = total;
                    return;
                }
                for (int i = 0; i < water.stack.Count; i++)
                {
                    LiquidStack stack = water.stack[i];
                    LiquidType liquid;
                    if (!Liquids.Registry.TryGetValue(stack.liquidId, out liquid) || liquid == null)
                    {
                        continue;
                    }
                    CraftingQuality normal = Item.GetQualityThatMeetsCriteria(ingredient.quality, liquid.GetScaledQualities(stack.amount));
                    if (normal == null || Mathf.Abs(normal.amount) < 0.0001f)
                    {
                        continue;
                    }
                    // Lerp clamps its factor to 0..1, so the claim is at most the stack. Example:
                    // a stack of 100 with 3 required against a quality of 10 claims 30.
                    float wanted = Mathf.Lerp(0f, stack.amount, ingredient.quality.amount / normal.amount);
                    claim.liquidId = stack.liquidId;
                    claim.liquid = Mathf.Min(stack.amount, wanted);
                    return;
                }
                claim.exclusive = true;
            }
            catch (Exception)
            {
                claim.exclusive = true;
            }
        }
        /// <summary>
        /// Distinct serials in first-seen order, for the attempt message.
        /// </summary>
        private static ushort[] UniqueIds(List<Claim> claims)
        {
            List<ushort> ids = new List<ushort>();
            for (int i = 0; i < claims.Count; i++)
            {
                ushort id = claims[i].syncId;
                if (!ids.Contains(id))
                {
                    ids.Add(id);
                }
            }
            return ids.ToArray();
        }
        /// <summary>
        /// Registers the attempt and adds each of its claims into the hold tables.
        /// </summary>
        private static void Hold(Attempt attempt)
        {
            Attempts[attempt.id] = attempt;
            for (int i = 0; i < attempt.claims.Count; i++)
            {
                Fold(attempt.claims[i], 1f);
            }
        }
        /// <summary>
        /// Takes the attempt's claims out of the hold tables and forgets it; an unknown id does
        /// nothing, so a second Release has no further effect.
        /// </summary>
        private static void Release(uint id)
        {
            Attempt attempt;
            if (!Attempts.TryGetValue(id, out attempt))
            {
                return;
            }
            for (int i = 0; i < attempt.claims.Count; i++)
            {
                Fold(attempt.claims[i], -1f);
            }
            Attempts.Remove(id);
        }
        /// <summary>
        /// Adds (sign 1) or removes (sign -1) one claim. Exclusive claims touch only the Exclusive
        /// set. Condition and liquid totals are summed, and entries at or below 0.0001 are removed.
        /// Example: holds of 0.3 and 0.2 on one serial give 0.5, and releasing the 0.3 leaves 0.2.
        /// </summary>
        private static void Fold(Claim claim, float sign)
        {
            if (claim.exclusive)
            {
                if (sign > 0)
                {
                    Exclusive.Add(claim.syncId);
                }
                else
                {
                    Exclusive.Remove(claim.syncId);
                }
                return;
            }
            if (claim.condition > 0)
            {
                float old;
                float value = (ConditionHold.TryGetValue(claim.syncId, out old) ? old : 0f) + sign * claim.condition;
                if (value <= 0.0001f)
                {
                    ConditionHold.Remove(claim.syncId);
                }
                else
                {
                    ConditionHold[claim.syncId] = value;
                }
            }
            if (claim.liquid <= 0 || claim.liquidId == null)
            {
                return;
            }
            Dictionary<string, float> held;
            if (!LiquidHold.TryGetValue(claim.syncId, out held))
            {
                // Removing from a serial with no liquid entry has nothing to undo.
                if (sign < 0)
                {
                    return;
                }
                held = new Dictionary<string, float>();
                LiquidHold[claim.syncId] = held;
            }
            float previous;
            float current = (held.TryGetValue(claim.liquidId, out previous) ? previous : 0f) + sign * claim.liquid;
            if (current <= 0.0001f)
            {
                held.Remove(claim.liquidId);
                if (held.Count == 0)
                {
                    LiquidHold.Remove(claim.syncId);
                }
            }
            else
            {
                held[claim.liquidId] = current;
            }
        }
        /// <summary>
        /// True while the tombstone is unexpired and the serial still resolves; an expired or
        /// vanished entry is removed on the spot.
        /// </summary>
        private static bool Tombstoned(ushort id)
        {
            float until;
            if (!Tombstones.TryGetValue(id, out until))
            {
                return false;
            }
            knetid syncId = (knetid)id;
            SyncInfo si;
            if (Time.time >= until || !ItemSync.TryGetItemSyncInfo(syncId, out si))
            {
                Tombstones.Remove(id);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Hides every serial the receipt lists until TombstoneSeconds from now; Deny lists every
        /// serial the attempt sent.
        /// </summary>
        private static void Tombstone(Receipt receipt)
        {
            float until = Time.time + TombstoneSeconds;
            if (receipt.spends == null)
            {
                return;
            }
            for (int i = 0; i < receipt.spends.Count; i++)
            {
                Tombstones[receipt.spends[i].syncId] = until;
            }
        }
        private static void ExpireTombstones()
        {
            if (Tombstones.Count == 0)
            {
                return;
            }
            _drop.Clear();
            // Removal is deferred to _drop, because the dictionary cannot change while it is
            // enumerated.
            foreach (KeyValuePair<ushort, float> pair in Tombstones)
            {
                knetid syncId = (knetid)pair.Key;
                SyncInfo si;
                if (Time.time >= pair.Value || !ItemSync.TryGetItemSyncInfo(syncId, out si))
                {
                    _drop.Add(pair.Key);
                }
            }
            for (int i = 0; i < _drop.Count; i++)
            {
                Tombstones.Remove(_drop[i]);
            }
        }
        /// <summary>
        /// Server craft for one attempt; a stored receipt is returned as it is. Each serial must
        /// resolve to an item within reach, and the items must satisfy the recipe. Destroyed solid
        /// ingredients are lifted out, the result is spawned, kept ingredients are used, and then
        /// the destroyed ones are used. Every outcome is stored, and accepted receipts are
        /// broadcast to the clients other than the host.
        /// </summary>
        private static Receipt Commit(NetBody pb, uint session, uint attempt, Recipe recipe, ushort[] ids)
        {
            knetid playerId = pb.plr != null ? pb.plr.playerId : new knetid();
            PlayerCrafts crafts = CraftsFor(playerId, session);
            Receipt earlier;
            if (crafts.receipts.TryGetValue(attempt, out earlier))
            {
                return earlier;
            }
            List<Item> resolved = new List<Item>();
            for (int i = 0; i < ids.Length; i++)
            {
                SyncInfo si;
                if (!ItemSync.TryGetItemSyncInfo((knetid)ids[i], out si) || si == null || !si.IsItem() || si.item == null)
                {
                    // A serial that no longer resolves to an item means the item is gone, so the
                    // reason is Taken.
                    return Store(crafts, Deny(session, attempt, CraftReason.Taken, ids, pb, recipe));
                }
                if (!ItemSync.CheckIfBodyReachThisItem(si, pb.body, 20f, false))
                {
                    return Store(crafts, Deny(session, attempt, CraftReason.Unreachable, ids, pb, recipe));
                }
                resolved.Add(si.item);
            }
            // Favourite flags are cleared while the items are checked and put back afterwards.
            List<Item> flagged = new List<Item>();
            List<bool> prior = new List<bool>();
            List<Item> unique = null;
            try
            {
                for (int i = 0; i < resolved.Count; i++)
                {
                    flagged.Add(resolved[i]);
                    prior.Add(resolved[i].favourited);
                    resolved[i].favourited = false;
                }
                // The returned list is indexed alongside recipe.items below.
                unique = PlayerCamera_TryCraft_MultiplayerPatch.CheckIfTheseItemsAreEnoughForTheRecipe(recipe, resolved);
            }
            finally
            {
                // The flags go back in the finally block, so they return even if the check throws;
                // null entries are skipped.
                for (int i = 0; i < flagged.Count; i++)
                {
                    if (flagged[i] != null)
                    {
                        flagged[i].favourited = prior[i];
                    }
                }
            }
            if (unique == null)
            {
                return Store(crafts, Deny(session, attempt, CraftReason.Missing, ids, pb, recipe));
            }
            // Destroyed ingredients leave their containers before the result spawns; PutBack
            // returns them on any failure up to the spend.
            List<Held> lifted = LiftIngredients(unique, recipe);
            CraftSpawn prepared;
            try
            {
                prepared = PlayerCamera_TryCraft_MultiplayerPatch.RecipeResult_SpawnResult(recipe.INT, recipe.result, pb.body);
            }
            catch (Exception ex)
            {
                Plugin.log.LogWarning("craft spawn " + ex.Message);
                // An exception counts as a failed spawn.
                prepared = CraftSpawn.Fail(null);
            }
            if (prepared.failed)
            {
                prepared.Discard();
                PutBack(lifted);
                return Store(crafts, Deny(session, attempt, CraftReason.SpawnFailed, ids, pb, recipe));
            }
            // resultId stays 0 when the result has no sync info.
            ushort resultId = 0;
            SyncInfo resultSync;
            if (prepared.item != null && ItemSync.TryGetSyncInfo(prepared.item, out resultSync) && resultSync != null)
            {
                resultId = (ushort)resultSync.syncId;
            }
            // Serials and versions are recorded before anything is spent.
            ushort[] spendIds = new ushort[unique.Count];
            byte[] versions = new byte[unique.Count];
            // Entries that are null or unsynced keep serial 0 and version 0.
            for (int i = 0; i < unique.Count; i++)
            {
                SyncInfo si;
                if (unique[i] != null && ItemSync.TryGetSyncInfo(unique[i], out si) && si != null)
                {
                    spendIds[i] = (ushort)si.syncId;
                    versions[i] = si.Version;
                }
            }
            List<Snap> snaps = new List<Snap>();
            List<int> destroyed = new List<int>();
            try
            {
                // Kept ingredients are snapshotted and used here; destroyed ones are only queued.
                for (int i = 0; i < unique.Count; i++)
                {
                    RecipeItem ingredient = recipe.items[i];
                    if (ingredient.destroyItem && !ingredient.isLiquid)
                    {
                        destroyed.Add(i);
                        continue;
                    }
                    snaps.Add(TakeSnap(unique[i]));
                    ingredient.UseItem(unique[i]);
                }
            }
            catch (Exception ex)
            {
                Plugin.log.LogWarning("craft spend " + ex.Message);
                // On failure, the ingredients already used get their snapshots back, the result is
                // discarded, and lifted items are returned.
                RestoreSnaps(snaps);
                prepared.Discard();
                PutBack(lifted);
                return Store(crafts, Deny(session, attempt, CraftReason.SpawnFailed, ids, pb, recipe));
            }
            // Destroyed ingredients are used only after every other ingredient has been spent.
            for (int k = 0; k < destroyed.Count; k++)
            {
                int index = destroyed[k];
                Item item = unique[index];
                if (item == null)
                {
                    continue;
                }
                // The instance id and serial are read before use, since the item may be gone
                // afterwards.
                int instance = item.GetInstanceID();
                ushort id = 0;
                SyncInfo dsi;
                bool present = ItemSync.TryGetSyncInfo(item, out dsi) && dsi != null;
                if (present)
                {
                    id = (ushort)dsi.syncId;
                }
                try
                {
                    recipe.items[index].UseItem(item);
                }
                catch (Exception ex)
                {
                    Plugin.log.LogWarning("craft destroy " + ex.Message);
                }
                // LiftIngredients set these items aside, so their records are dropped here by
                // hand.
                YieldedFrom.Remove(instance);
                if (present)
                {
                    Silent.Remove(id);
                }
            }
            // The result is picked up only when it is not already somewhere on the body.
            if (prepared.item != null && pb.body != null && !Carried(pb.body, prepared.item))
            {
                pb.body.AutoPickUpItem(prepared.item);
            }
            AcceptRewards(pb, recipe);
            Receipt receipt = new Receipt
            {
                session = session,
                attempt = attempt,
                accepted = true,
                reason = CraftReason.Ok,
                tick = Net.ServerTick,
                resultId = resultId,
                spends = Describe(unique, recipe, spendIds, versions)
            };
            FixCraftOrder.LogResult(pb, recipe, true, CraftReason.Ok.ToString());
            receipt = Store(crafts, receipt);
            // SendSpend informs the other clients; the caller sends the requester its own reply.
            SendSpend(receipt);
            return receipt;
        }
        /// <summary>
        /// Sets aside each destroyed solid ingredient that sits in a container, recording its slot,
        /// container, wear state and owning body. Loose items are left in place, and an item whose
        /// set-aside throws is not recorded.
        /// </summary>
        private static List<Held> LiftIngredients(List<Item> matched, Recipe recipe)
        {
            List<Held> lifted = new List<Held>();
            for (int i = 0; i < matched.Count; i++)
            {
                RecipeItem ingredient = recipe.items[i];
                if (!ingredient.destroyItem || ingredient.isLiquid)
                {
                    continue;
                }
                Item item = matched[i];
                if (item == null)
                {
                    continue;
                }
                ItemSync.ItemsContainerInfo where = ItemSync.ItemGetContainerInfo(item);
                if (!where.has_container)
                {
                    continue;
                }
                Held held = new Held
                {
                    item = item,
                    slot = where.inv_slot,
                    container = where.container,
                    wearing = where.is_wearing,
                    body = where.inv_slot != null ? where.inv_slot.body : (where.bodynpc != null ? where.bodynpc.body : null)
                };
                try
                {
                    StepAside(item);
                }
                catch (Exception ex)
                {
                    Plugin.log.LogWarning("craft lift " + ex.Message);
                    continue;
                }
                lifted.Add(held);
            }
            return lifted;
        }
        /// <summary>
        /// Returns lifted items to their slot on the body, else to their container, else wears them
        /// again. A failure for one item is logged, and the rest still go back.
        /// </summary>
        private static void PutBack(List<Held> lifted)
        {
            for (int i = 0; i < lifted.Count; i++)
            {
                Held held = lifted[i];
                if (held.item == null)
                {
                    continue;
                }
                try
                {
                    FinishAside(held.item);
                    if (held.slot != null && held.body != null)
                    {
                        held.body.PickUpItem(held.item, held.slot.slot, true);
                    }
                    else if (held.container != null)
                    {
                        held.container.LoadItem(held.item);
                    }
                    else if (held.wearing && held.body != null)
                    {
                        held.body.WearWearable(held.item);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.log.LogWarning("craft restore " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Walks up the parents and returns true when one is the body itself, an inventory slot of
        /// that body, or one of its limbs.
        /// </summary>
        private static bool Carried(Body body, Item item)
        {
            Transform t = item.transform.parent;
            while (t != null)
            {
                if (t == body.transform)
                {
                    return true;
                }
                InventorySlot slot;
                if (t.TryGetComponent<InventorySlot>(out slot) && slot.body == body)
                {
                    return true;
                }
                Limb limb;
                if (t.TryGetComponent<Limb>(out limb) && limb.body == body)
                {
                    return true;
                }
                t = t.parent;
            }
            return false;
        }
        /// <summary>
        /// Records condition and, for a liquid container, its stack, so RestoreSnaps can undo a
        /// use.
        /// </summary>
        private static Snap TakeSnap(Item item)
        {
            Snap snap = new Snap { item = item, condition = item != null ? item.condition : 0f };
            WaterContainerItem wc;
            if (item != null && item.TryGetComponent<WaterContainerItem>(out wc))
            {
                snap.liquid = true;
                snap.ids = new List<string>();
                snap.amounts = new List<float>();
                for (int i = 0; i < wc.stack.Count; i++)
                {
                    snap.ids.Add(wc.stack[i].liquidId);
                    snap.amounts.Add(wc.stack[i].amount);
                }
            }
            return snap;
        }
        /// <summary>
        /// Writes snapshotted values back, rebuilding a container's stack; items destroyed
        /// meanwhile are skipped.
        /// </summary>
        private static void RestoreSnaps(List<Snap> snaps)
        {
            for (int i = 0; i < snaps.Count; i++)
            {
                Snap snap = snaps[i];
                if (snap.item == null)
                {
                    continue;
                }
                snap.item.condition = snap.condition;
                WaterContainerItem wc;
                if (snap.liquid && snap.item.TryGetComponent<WaterContainerItem>(out wc))
                {
                    wc.stack.Clear();
                    for (int k = 0; k < snap.ids.Count; k++)
                    {
                        wc.stack.Add(new LiquidStack(snap.ids[k], snap.amounts[k]));
                    }
                }
            }
        }
        /// <summary>
        /// Builds one spend per matched ingredient from the serials and versions recorded before
        /// spending. An entry counts as destroyed when its item now compares equal to null or its
        /// ingredient is a destroyed solid one; condition and liquids are read after spending.
        /// </summary>
        private static List<Spend> Describe(List<Item> matched, Recipe recipe, ushort[] spendIds, byte[] versions)
        {
            List<Spend> spends = new List<Spend>();
            for (int i = 0; i < matched.Count; i++)
            {
                Item item = matched[i];
                bool gone = item == null;
                Spend spend = new Spend
                {
                    syncId = spendIds[i],
                    version = versions[i],
                    destroyed = gone || (recipe.items[i].destroyItem && !recipe.items[i].isLiquid),
                    condition = gone ? 0f : item.condition,
                    liquids = ReadLiquids(item)
                };
                spends.Add(spend);
            }
            return spends;
        }
        /// <summary>
        /// Converts each stack to a registry byte and a packed amount. Stacks whose id is not
        /// registered are left out, and an empty result becomes null, so no liquid flag is written.
        /// </summary>
        private static List<Liq> ReadLiquids(Item item)
        {
            WaterContainerItem wc;
            if (item == null || !item.TryGetComponent<WaterContainerItem>(out wc) || Item_SetupItems_Listener.LiquidIdRegistry == null)
            {
                return null;
            }
            List<Liq> liquids = new List<Liq>();
            for (int i = 0; i < wc.stack.Count; i++)
            {
                byte id;
                if (Item_SetupItems_Listener.LiquidIdRegistry.TryGetValue(wc.stack[i].liquidId, out id))
                {
                    liquids.Add(new Liq { id = id, ml = LiquidStackPart.Pack(wc.stack[i].amount) });
                }
            }
            return liquids.Count == 0 ? null : liquids;
        }
        /// <summary>
        /// Announces the combine sound to the other clients and plays it locally for a local
        /// crafter. The first time this crafter makes the recipe, it grants happiness and
        /// experience, then reports the craft.
        /// </summary>
        private static void AcceptRewards(NetBody pb, Recipe recipe)
        {
            if (DebugHelp._DEV_VISUALISE_NET_EVENTS)
            {
                DebugHelp.OnNetEvent(pb.body.transform.position, "S: TryCraft id:" + recipe.index.ToString() + " - " + recipe.fullName, null, 2f);
            }
            ServerMain.Server_AnnounceSound(pb.pos, "combine", ServerMain.GetListOfClientIdsExceptThis(pb));
            if (pb.IsLocal && pb.body != null)
            {
                Sound.Play("combine", pb.body.transform.position, false, true, null, 1f, 1f, false, false);
            }
            NetBody crafter;
            if (pb.body != null && Util_MPExtensions.TryGetNetBody(pb.body, out crafter))
            {
                if (!crafter.RecipesHasCrafterBefore.Contains(recipe.index))
                {
                    crafter.RecipesHasCrafterBefore.Add(recipe.index);
                    crafter.body.happiness++;
                    crafter.body.skills.AddExp(2, 10f);
                }
                PlayerCheckpoint.SendCrafted(crafter);
            }
        }
        /// <summary>
        /// Builds a denial receipt that lists every requested serial with only its id set, so a
        /// Taken denial can tombstone them; it is logged here but not stored.
        /// </summary>
        private static Receipt Deny(uint session, uint attempt, CraftReason reason, ushort[] ids, NetBody pb, Recipe recipe)
        {
            List<Spend> spends = new List<Spend>();
            if (ids != null)
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    spends.Add(new Spend { syncId = ids[i] });
                }
            }
            FixCraftOrder.LogResult(pb, recipe, false, reason.ToString());
            return new Receipt { session = session, attempt = attempt, accepted = false, reason = reason, tick = Net.ServerTick, spends = spends };
        }
        /// <summary>
        /// Stores the denial before sending, so a resend gets the same receipt.
        /// </summary>
        private static void DenyAndSend(ScavPlayer plr, NetBody pb, PlayerCrafts crafts, uint session, uint attempt, Recipe recipe, CraftReason reason, ushort[] ids)
        {
            Receipt receipt = Store(crafts, Deny(session, attempt, reason, ids, pb, recipe));
            SendReceipt(plr.playerId, receipt);
        }
        /// <summary>
        /// Returns the player's record. A different session drops the old receipts, since attempt
        /// ids start again at 1 in each session.
        /// </summary>
        private static PlayerCrafts CraftsFor(knetid playerId, uint session)
        {
            PlayerCrafts crafts;
            if (!ServerCrafts.TryGetValue(playerId, out crafts))
            {
                crafts = new PlayerCrafts { session = session };
                ServerCrafts[playerId] = crafts;
                return crafts;
            }
            if (crafts.session != session)
            {
                crafts.session = session;
                crafts.receipts.Clear();
                crafts.order.Clear();
            }
            return crafts;
        }
        /// <summary>
        /// Keeps the first receipt for an attempt and returns it; past Remember entries the oldest
        /// attempt is evicted. Example: storing the 65th receipt evicts the first.
        /// </summary>
        private static Receipt Store(PlayerCrafts crafts, Receipt receipt)
        {
            if (crafts.receipts.ContainsKey(receipt.attempt))
            {
                return crafts.receipts[receipt.attempt];
            }
            crafts.receipts[receipt.attempt] = receipt;
            crafts.order.Enqueue(receipt.attempt);
            while (crafts.order.Count > Remember)
            {
                crafts.receipts.Remove(crafts.order.Dequeue());
            }
            return receipt;
        }
        /// <summary>
        /// The attempt message carries the session, id, recipe index and serial array, sent
        /// reliably and in order; sentAt is stamped for the resend timer.
        /// </summary>
        private static void SendAttempt(Attempt attempt)
        {
            NetDataWriter writer = Net.CreateWriter(NetmsgId.SERVER_PlayerCamera_TryCraft);
            writer.Put(attempt.session);
            writer.Put(attempt.id);
            writer.Put(attempt.recipe);
            writer.PutArray(attempt.ids);
            Net.Client_Send(LiteNetLib.DeliveryMethod.ReliableOrdered, in writer);
            attempt.sentAt = Time.realtimeSinceStartup;
        }
        /// <summary>
        /// Sends the receipt to the requesting player only.
        /// </summary>
        private static void SendReceipt(knetid playerId, Receipt receipt)
        {
            NetDataWriter writer = Net.CreateWriter(NetmsgId.CLIENT_CraftReceipt);
            WriteReceipt(writer, receipt);
            Net.Server_SendToClients(LiteNetLib.DeliveryMethod.ReliableOrdered, in writer, in playerId);
        }
        /// <summary>
        /// Broadcasts accepted receipts to every client but the host; on clients of another session
        /// only the spends take effect.
        /// </summary>
        private static void SendSpend(Receipt receipt)
        {
            if (receipt == null || !receipt.accepted)
            {
                return;
            }
            IReadOnlyList<knetid> clients = ServerMain.AllClientIdsExceptHost;
            if (clients == null || clients.Count == 0)
            {
                return;
            }
            NetDataWriter writer = Net.CreateWriter(NetmsgId.CLIENT_CraftReceipt);
            WriteReceipt(writer, receipt);
            IEnumerable<knetid> targets = clients;
            Net.Server_SendToClients(LiteNetLib.DeliveryMethod.ReliableOrdered, in writer, in targets);
        }
        /// <summary>
        /// Wire layout: session, attempt, accepted byte, reason byte, tick, result serial, spend
        /// count byte, then for each spend its serial, version, flags (1 destroyed, 2 liquids),
        /// condition and, with flag 2, a part count byte and id and amount pairs. Counts above 255
        /// are cut to 255 so they fit a byte.
        /// </summary>
        private static void WriteReceipt(NetDataWriter writer, Receipt receipt)
        {
            writer.Put(receipt.session);
            writer.Put(receipt.attempt);
            writer.Put((byte)(receipt.accepted ? 1 : 0));
            writer.Put((byte)receipt.reason);
            writer.Put(receipt.tick);
            writer.Put(receipt.resultId);
            int count = receipt.spends != null ? receipt.spends.Count : 0;
            if (count > 255)
            {
                count = 255;
            }
            writer.Put((byte)count);
            for (int i = 0; i < count; i++)
            {
                Spend spend = receipt.spends[i];
                writer.Put(spend.syncId);
                writer.Put(spend.version);
                byte flags = 0;
                if (spend.destroyed)
                {
                    flags |= 1;
                }
                bool liquid = spend.liquids != null && spend.liquids.Count > 0;
                if (liquid)
                {
                    flags |= 2;
                }
                writer.Put(flags);
                writer.Put(spend.condition);
                if (liquid)
                {
                    int parts = spend.liquids.Count;
                    if (parts > 255)
                    {
                        parts = 255;
                    }
                    writer.Put((byte)parts);
                    for (int k = 0; k < parts; k++)
                    {
                        writer.Put(spend.liquids[k].id);
                        writer.Put(spend.liquids[k].ml);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the layout WriteReceipt writes, field for field; spends without flag 2 keep null
        /// liquids.
        /// </summary>
        private static Receipt ReadReceipt(NetDataReader reader)
        {
            Receipt receipt = new Receipt();
            receipt.session = reader.GetUInt();
            receipt.attempt = reader.GetUInt();
            receipt.accepted = reader.GetByte() != 0;
            receipt.reason = (CraftReason)reader.GetByte();
            receipt.tick = reader.GetUShort();
            receipt.resultId = reader.GetUShort();
            int count = reader.GetByte();
            receipt.spends = new List<Spend>(count);
            for (int i = 0; i < count; i++)
            {
                Spend spend = new Spend();
                spend.syncId = reader.GetUShort();
                spend.version = reader.GetByte();
                byte flags = reader.GetByte();
                spend.destroyed = (flags & 1) != 0;
                spend.condition = reader.GetFloat();
                if ((flags & 2) != 0)
                {
                    int parts = reader.GetByte();
                    spend.liquids = new List<Liq>(parts);
                    for (int k = 0; k < parts; k++)
                    {
                        spend.liquids.Add(new Liq { id = reader.GetByte(), ml = reader.GetUShort() });
                    }
                }
                receipt.spends.Add(spend);
            }
            return receipt;
        }
        /// <summary>
        /// Opens a gate per spend even when the item is not here yet. If the serial resolves with
        /// the same version, it destroys the item or sets its condition and liquids to the
        /// receipt's values. Condition is held only for kept items, and liquid only when parts were
        /// sent.
        /// </summary>
        private static void ApplySpend(Receipt receipt)
        {
            if (receipt.spends == null)
            {
                return;
            }
            for (int i = 0; i < receipt.spends.Count; i++)
            {
                Spend spend = receipt.spends[i];
                // The gate keeps late updates from contradicting the receipt.
                Gate gate = new Gate
                {
                    tick = receipt.tick,
                    version = spend.version,
                    destroyed = spend.destroyed,
                    holdCondition = !spend.destroyed,
                    condition = spend.condition,
                    holdLiquid = spend.liquids != null && spend.liquids.Count > 0,
                    liquids = spend.liquids
                };
                // A later receipt for the same serial replaces its gate.
                Gates[spend.syncId] = gate;
                SyncInfo si;
                if (!ItemSync.TryGetItemSyncInfo((knetid)spend.syncId, out si) || si == null || si.item == null)
                {
                    continue;
                }
                Item item = si.item;
                // A version mismatch means the serial now names another item.
                if (si.Version != spend.version)
                {
                    continue;
                }
                if (spend.destroyed)
                {
                    Consume(item);
                }
                else
                {
                    item.condition = spend.condition;
                    ApplyLiquids(item, spend.liquids);
                }
            }
        }
        /// <summary>
        /// Replaces the stack with the receipt's parts, dropping ids outside the map or mapped to
        /// an empty id; with no parts or no map the stack is left as it was.
        /// </summary>
        private static void ApplyLiquids(Item item, List<Liq> liquids)
        {
            WaterContainerItem wc;
            if (liquids == null || !item.TryGetComponent<WaterContainerItem>(out wc))
            {
                return;
            }
            string[] map = Item_SetupItems_Listener.LiquidNetIdToId;
            if (map == null)
            {
                return;
            }
            wc.stack.Clear();
            for (int i = 0; i < liquids.Count; i++)
            {
                if (liquids[i].id < map.Length)
                {
                    string id = map[liquids[i].id];
                    if (!string.IsNullOrEmpty(id))
                    {
                        wc.stack.Add(new LiquidStack(id, liquids[i].ml));
                    }
                }
            }
        }
        /// <summary>
        /// Marks the attempt's recipe as made and plays the combine sound at the local body.
        /// </summary>
        private static void NoteMade(Receipt receipt)
        {
            Recipe recipe = null;
            Attempt attempt;
            if (Attempts.TryGetValue(receipt.attempt, out attempt) && attempt.recipe < Recipes.recipes.Count)
            {
                recipe = Recipes.recipes[attempt.recipe];
            }
            if (recipe != null)
            {
                recipe.hasMadeBefore = true;
            }
            Body body = CasualtiesTogetherUtils.Util.GetLocalBody();
            if (body != null)
            {
                Sound.Play("combine", body.transform.position, false, true, null, 1f, 1f, false, false);
            }
        }
        /// <summary>
        /// Refreshes the recipe list only while the crafting panel is shown.
        /// </summary>
        private static void RefreshIfOpen()
        {
            PlayerCamera cam = PlayerCamera.main;
            if (cam != null && cam.craftingPanel != null && cam.craftingPanel.activeSelf)
            {
                cam.RefreshRecipeList();
            }
        }
        /// <summary>
        /// Refreshes the open crafting list when an item carried by the local body has sync info,
        /// since it can now count in SyncedReachable matches.
        /// </summary>
        internal static void NoteCarriedSync(Item item)
        {
            if (item == null || !Net.IsRunning)
            {
                return;
            }
            PlayerCamera cam = PlayerCamera.main;
            if (cam == null || cam.craftingPanel == null || !cam.craftingPanel.activeSelf)
            {
                return;
            }
            Body local = CasualtiesTogetherUtils.Util.GetLocalBody();
            if (local == null || !Carried(local, item))
            {
                return;
            }
            SyncInfo si;
            if (!ItemSync.TryGetSyncInfo(item, out si) || si == null)
            {
                return;
            }
            cam.RefreshRecipeList();
        }
        /// <summary>
        /// True when any seen part exceeds the receipt's amount for its id; an id the receipt lacks
        /// is trusted at 0. With no receipt liquids it returns false.
        /// </summary>
        private static bool LiquidsLookStale(Gate gate)
        {
            if (gate.liquids == null)
            {
                return false;
            }
            for (int i = 0; i < SeenLiquidId.Count; i++)
            {
                ushort trust = 0;
                for (int k = 0; k < gate.liquids.Count; k++)
                {
                    if (gate.liquids[k].id == SeenLiquidId[i])
                    {
                        trust = gate.liquids[k].ml;
                    }
                }
                if (SeenLiquidMl[i] > trust)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True when every receipt part with a nonzero amount appears in the update at no more than
        /// the receipt's amount. Example: with a receipt of water 30, an update without water has
        /// not caught up, and one with water 30 has.
        /// </summary>
        private static bool LiquidsCaughtUp(Gate gate)
        {
            if (gate.liquids == null)
            {
                return true;
            }
            for (int i = 0; i < gate.liquids.Count; i++)
            {
                bool have = false;
                for (int k = 0; k < SeenLiquidId.Count; k++)
                {
                    if (SeenLiquidId[k] != gate.liquids[i].id)
                    {
                        continue;
                    }
                    have = true;
                    if (SeenLiquidMl[k] > gate.liquids[i].ml)
                    {
                        return false;
                    }
                }
                if (!have && gate.liquids[i].ml > 0)
                {
                    return false;
                }
            }
            return true;
        }
        // A serial reused for something else is this gate's business to leave alone.
        private static bool OtherGen(ushort id, Gate gate)
        {
            SyncInfo si;
            // An unresolved serial keeps the gate in force.
            if (!ItemSync.TryGetItemSyncInfo((knetid)id, out si) || si == null)
            {
                return false;
            }
            return si.Version != gate.version;
        }
        /// <summary>
        /// Removes a gate once neither its condition part nor its liquid part is still holding;
        /// destroyed gates stay until they expire.
        /// </summary>
        private static void Relax(ushort id, Gate gate)
        {
            if (gate.destroyed)
            {
                return;
            }
            if (!gate.holdCondition || gate.conditionOpen)
            {
                if (!gate.holdLiquid || gate.liquidOpen)
                {
                    Gates.Remove(id);
                }
            }
        }
        /// <summary>
        /// Drops gates older than GateTicks, measured with SequenceDiff between the server tick and
        /// the receipt tick.
        /// </summary>
        private static void ExpireGates()
        {
            if (Gates.Count == 0)
            {
                return;
            }
            _drop.Clear();
            foreach (KeyValuePair<ushort, Gate> pair in Gates)
            {
                if (LiteEntitySystem.Utils.SequenceDiff(Net.ServerTick, pair.Value.tick) > GateTicks)
                {
                    _drop.Add(pair.Key);
                }
            }
            for (int i = 0; i < _drop.Count; i++)
            {
                Gates.Remove(_drop[i]);
            }
        }
        /// <summary>
        /// Drops a player's stored receipts and session.
        /// </summary>
        internal static void Forget(knetid player)
        {
            ServerCrafts.Remove(player);
        }
        /// <summary>
        /// Resets every table and counter, so the next run picks a new session and starts ids at 1.
        /// </summary>
        private static void ClearAll()
        {
            _session = 0;
            _next = 1u;
            _stepOpen = false;
            _stepDone = false;
            _stepAttempt = 0;
            _pool = null;
            _poolFrame = -1;
            Attempts.Clear();
            Exclusive.Clear();
            ConditionHold.Clear();
            LiquidHold.Clear();
            Tombstones.Clear();
            SavedItems.Clear();
            ServerCrafts.Clear();
            Gates.Clear();
            Silent.Clear();
            YieldedFrom.Clear();
            Seen.Clear();
            SeenOrder.Clear();
        }
        /// <summary>
        /// Maps each reason to its language key; Ok and any other value use the default key.
        /// </summary>
        private static string ReasonText(CraftReason reason)
        {
            switch (reason)
            {
                case CraftReason.Missing:
                    {
                        string key = "craft_deny_missing";
                        bool translate = false;
                        return Lang.Get(in key, in translate);
                    }
                case CraftReason.Unreachable:
                    {
                        string key = "craft_deny_unreachable";
                        bool translate = false;
                        return Lang.Get(in key, in translate);
                    }
                case CraftReason.Taken:
                    {
                        string key = "craft_deny_taken";
                        bool translate = false;
                        return Lang.Get(in key, in translate);
                    }
                case CraftReason.Unconscious:
                    {
                        string key = "craft_deny_unconscious";
                        bool translate = false;
                        return Lang.Get(in key, in translate);
                    }
                case CraftReason.BadRecipe:
                    {
                        string key = "craft_deny_badrecipe";
                        bool translate = false;
                        return Lang.Get(in key, in translate);
                    }
                case CraftReason.SpawnFailed:
                    {
                        string key = "craft_deny_spawnfailed";
                        bool translate = false;
                        return Lang.Get(in key, in translate);
                    }
                case CraftReason.StillSyncing:
                    {
                        string key = "craft_deny_stillsyncing";
                        bool translate = false;
                        return Lang.Get(in key, in translate);
                    }
                default:
                    {
                        string key = "craft_deny_default";
                        bool translate = false;
                        return Lang.Get(in key, in translate);
                    }
            }
        }
    }
}
