/*
 * Keeps item moves consistent across a networked session by sending each local move through the
 * host as a numbered attempt. Callers either submit one item at once or collect items during a
 * nested gesture; each item's current place becomes a Move, and its id is held exclusive while the
 * attempt is pending. A client resends pending attempts every ResendSeconds, while the host
 * commits its own attempts directly. The host checks every move before applying any, then replies
 * with where each affected item ended up. Receipts are applied only to items whose newest attempt
 * they answer, and a short latch then masks disagreeing replicated container state.
 */
using LiteEntitySystem.Internal;
using LiteNetLib;
using LiteNetLib.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using CasualtiesTogetherUtils;
using UnityEngine;
using static Together.Plugin;

namespace Together
{
    /// <summary>
    /// Destination kind of a move, written to the wire as one byte.
    /// </summary>
    public enum MoveKind : byte { World = 0, Slot = 1, Bag = 2, Worn = 3 }

    /// <summary>
    /// Outcome of checking an attempt. Ok is also used for a committed attempt whose moves did not
    /// all land; that case is reported through Receipt.accepted instead.
    /// </summary>
    enum MoveReason : byte
    {
        Ok = 0,
        Missing = 1,
        /// <summary>
        /// Not final: the host cannot resolve an id yet, so the attempt is kept and retried instead
        /// of being answered as refused.
        /// </summary>
        StillSyncing = 2,
        Taken = 3,
        Unreachable = 4,
        Unconscious = 5,
        BadSlot = 6,
        BrokenBag = 7,
        Stale = 8
    }

    public static class MoveCommit
    {
        /// <summary>
        /// One requested placement. destNet is a body id for Slot and Worn, a container sync id for
        /// Bag, and unused for World; destSlot matters only for Slot.
        /// </summary>
        public struct Move
        {
            public ushort item;
            public MoveKind kind;
            public ushort destNet;
            public byte destSlot;
        }

        /// <summary>
        /// A pending request. It stays in Attempts until a receipt releases it or newer attempts
        /// take over all of its items; sentAt drives resending.
        /// </summary>
        private sealed class Attempt
        {
            public uint session;
            public uint id;
            public List<Move> moves;
            public float sentAt;
        }

        /// <summary>
        /// The host's answer. rows carry the placement of each reported item after the commit, or
        /// before it when refused, so the requester can match the authority.
        /// </summary>
        private sealed class Receipt
        {
            public uint session;
            public uint attempt;
            public bool accepted;
            public MoveReason reason;
            public List<Row> rows;
        }

        /// <summary>
        /// Per-player receipt cache for one session. order records insertion order so the oldest
        /// entry can be evicted once the cache exceeds Remember entries.
        /// </summary>
        private sealed class Book
        {
            public uint session;
            public readonly Dictionary<uint, Receipt> receipts = new Dictionary<uint, Receipt>();
            public readonly Queue<uint> order = new Queue<uint>();
        }

        /// <summary>
        /// Placement confirmed by a receipt, in Row encoding, trusted until the realtime value in
        /// until.
        /// </summary>
        private struct Latch
        {
            public byte data;
            public ushort net;
            public float until;
        }

        /// <summary>
        /// Encoded placement: data 0 is World, 1 is Bag, 100 is Worn and 200 plus the slot index is
        /// a body slot (slot 3 gives 203); net is the container or body id.
        /// </summary>
        private struct Row
        {
            public ushort item;
            public byte data;
            public ushort net;
        }

        private const float ResendSeconds = 2f;
        /// <summary>
        /// Maximum cached receipts per player book; the 65th stored receipt evicts the first.
        /// </summary>
        private const int Remember = 64;
        /// <summary>
        /// Random per-run session id; zero means none has been chosen yet. A new value makes the
        /// host discard the previous book, since attempt ids are only unique within one session.
        /// </summary>
        private static uint _session;
        /// <summary>
        /// Next attempt id. It skips zero when it wraps, and Clear does not reset it.
        /// </summary>
        private static uint _next = 1;
        private static bool _running;
        /// <summary>
        /// Gesture nesting depth; moves are only submitted when it returns to zero.
        /// </summary>
        private static int _depth;
        private static int _throwing;
        /// <summary>
        /// Nonzero while Commit applies moves, so move hooks fired by those moves do not submit new
        /// attempts.
        /// </summary>
        private static int _commit;
        private static bool _applying;
        /// <summary>
        /// Nesting count for replicated state being applied from the network, set by PushApply and
        /// PopApply.
        /// </summary>
        private static int _fromNet;
        /// <summary>
        /// Frame in which Guard was last filled; Guard only counts for that frame.
        /// </summary>
        private static int _guardFrame = -1;
        private static readonly Dictionary<uint, Attempt> Attempts = new Dictionary<uint, Attempt>();
        /// <summary>
        /// Item ids with a pending attempt, reported by Held.
        /// </summary>
        private static readonly HashSet<ushort> Exclusive = new HashSet<ushort>();
        /// <summary>
        /// Item ids submitted during the current frame. SubmitLive uses it to ignore a second
        /// report of the same item in that frame.
        /// </summary>
        private static readonly HashSet<ushort> Guard = new HashSet<ushort>();
        /// <summary>
        /// Newest attempt id per item. Later attempts take over an item, so receipts for older
        /// attempts are ignored for it.
        /// </summary>
        private static readonly Dictionary<ushort, uint> Newest = new Dictionary<ushort, uint>();
        private static readonly Dictionary<ushort, Latch> Latches = new Dictionary<ushort, Latch>();
        /// <summary>
        /// Items collected while a gesture is open, with no duplicates.
        /// </summary>
        private static readonly List<Item> Gesture = new List<Item>();
        private static readonly Dictionary<knetid, Book> Books = new Dictionary<knetid, Book>();
        /// <summary>
        /// Scratch list reused by DropOlder to avoid removing from Attempts while iterating over
        /// it.
        /// </summary>
        private static readonly List<uint> DropIds = new List<uint>();

        /// <summary>
        /// True while an attempt for this sync id is pending.
        /// </summary>
        internal static bool Held(ushort id) { return Exclusive.Contains(id); }

        /// <summary>
        /// Same as Held by id. Returns false when the item is null, has no sync info, or has sync
        /// id zero.
        /// </summary>
        internal static bool Held(Item item)
        {
            SyncInfo si;
            if (item == null || !ItemSync.TryGetSyncInfo(item, out si) || si == null) { return false; }
            ushort id = si.syncId;
            return id != 0 && Exclusive.Contains(id);
        }

        /// <summary>
        /// True while an item is pending or has an unexpired latch entry. Expired latches still
        /// count until StaleContainer removes them.
        /// </summary>
        internal static bool Busy(Item item)
        {
            if (Held(item)) { return true; }
            SyncInfo si;
            if (item == null || !ItemSync.TryGetSyncInfo(item, out si) || si == null) { return false; }
            ushort id = si.syncId;
            return id != 0 && Latches.ContainsKey(id);
        }

        /// <summary>
        /// Call once per frame. Clears all state once, on the frame the network is found stopped,
        /// and chooses a session id if none exists.
        /// </summary>
        internal static void Tick()
        {
            if (!Net.IsRunning) { if (_running) { Clear(); } _running = false; return; }
            _running = true;
            // Random.Range with int bounds excludes the upper bound, so the session is never zero.
            if (_session == 0) { _session = (uint) UnityEngine.Random.Range(1, int.MaxValue); }
            float now = Time.realtimeSinceStartup;
            // The host commits its own requests locally and retries those left waiting on sync.
            if (Net.IsServer)
            {
                // Due attempts are copied first because FinishLocal removes entries from Attempts.
                // The ContainsKey check skips attempts removed by an earlier call in the same
                // loop.
                List<Attempt> due = new List<Attempt>();
                foreach (KeyValuePair<uint, Attempt> kv in Attempts) { if (now - kv.Value.sentAt >= ResendSeconds) { due.Add(kv.Value); } }
                for (int i = 0; i < due.Count; i++) { if (Attempts.ContainsKey(due[i].id)) { FinishLocal(due[i]); } }
                return;
            }
            foreach (KeyValuePair<uint, Attempt> kv in Attempts)
            {
                Attempt attempt = kv.Value;
                // Send resets sentAt, so each attempt is resent at most once per ResendSeconds.
                if (now - attempt.sentAt >= ResendSeconds) { Send(attempt); }
            }
        }

        /// <summary>
        /// Opens a nested gesture; every Push must be paired with one of the End methods or Pop.
        /// </summary>
        internal static void Push() { _depth++; }
        internal static void Pop() { if (_depth > 0) { _depth--; } }
        internal static void BeginThrow() { _throwing++; }
        internal static void EndThrow() { if (_throwing > 0) { _throwing--; } }

        /// <summary>
        /// Closes a two-hand gesture. The items now in slots 0 and 1 are collected, then everything
        /// collected is submitted once the outermost gesture ends.
        /// </summary>
        internal static void EndHands(Body body)
        {
            Pop();
            if (body != null) { Keep(body.GetItem(0)); Keep(body.GetItem(1)); }
            FinishGesture();
        }

        /// <summary>
        /// Slot indexes outside the body's slot array are skipped instead of read.
        /// </summary>
        internal static void EndSwap(Body body, int slot1, int slot2)
        {
            Pop();
            if (body != null && body.slots != null)
            {
                if (slot1 >= 0 && slot1 < body.slots.Length) { Keep(body.GetItem(slot1)); }
                if (slot2 >= 0 && slot2 < body.slots.Length) { Keep(body.GetItem(slot2)); }
            }
            FinishGesture();
        }

        internal static void EndDrag(Item item)
        {
            Pop();
            Keep(item);
            FinishGesture();
        }

        /// <summary>
        /// True while a receipt or commit is being applied here, or while network state is being
        /// applied; callers can use it to tell remote changes from user actions.
        /// </summary>
        internal static bool Applying { get { return _applying || _fromNet > 0; } }
        internal static void PushApply() { _fromNet++; }
        internal static void PopApply() { if (_fromNet > 0) { _fromNet--; } }

        /// <summary>
        /// Entry point for a single item change. It is ignored while busy or applying network
        /// state, and collected instead of sent while a gesture is open.
        /// </summary>
        internal static void SubmitLive(Item item)
        {
            if (item == null || Busy() || _fromNet > 0) { return; }
            if (_depth > 0) { Keep(item); return; }
            Move move;
            if (!TryDescribe(item, out move)) { return; }
            // Skips an item already submitted this frame, so repeated reports of one change do not
            // create a second attempt.
            if (Guarded(move.item)) { return; }
            // Skips a move that only restates a placement a receipt just applied, which would
            // otherwise be echoed back to the host.
            if (Latched(move)) { return; }
            Submit(new List<Move>(1) { move });
        }

        /// <summary>
        /// Adds an item by reference, ignoring repeats.
        /// </summary>
        private static void Keep(Item item)
        {
            if (item == null) { return; }
            for (int i = 0; i < Gesture.Count; i++) { if (Gesture[i] == item) { return; } }
            Gesture.Add(item);
        }

        /// <summary>
        /// Submits collected items as one attempt, but only when the outermost gesture closes.
        /// Items collected while busy are discarded, because those changes come from a commit, a
        /// throw or a receipt, not from the user.
        /// </summary>
        private static void FinishGesture()
        {
            if (_depth > 0) { return; }
            if (Busy()) { Gesture.Clear(); return; }
            List<Move> moves = new List<Move>(Gesture.Count);
            for (int i = 0; i < Gesture.Count; i++) { TryAdd(Gesture[i], moves); }
            Gesture.Clear();
            Submit(moves);
        }

        private static bool Busy()
        {
            return _throwing > 0 || _applying || _commit > 0;
        }

        /// <summary>
        /// Removes duplicates by sync id, because two Item references resolving to the same id
        /// would otherwise send two moves for one item.
        /// </summary>
        private static void TryAdd(Item item, List<Move> moves)
        {
            Move move;
            if (!TryDescribe(item, out move)) { return; }
            for (int i = 0; i < moves.Count; i++) { if (moves[i].item == move.item) { return; } }
            moves.Add(move);
        }

        /// <summary>
        /// Describes where an item is now, which is the destination being requested. The host may
        /// register an unsynced item; a client only looks it up, so unsynced items fail there.
        /// Kinds are tried in order: worn, body slot, container, otherwise world.
        /// </summary>
        private static bool TryDescribe(Item item, out Move move)
        {
            move = default(Move);
            if (item == null || !Net.IsRunning) { return false; }
            SyncInfo si;
            bool has = Net.IsServer ? NetObjectRegistry.TryGetSyncInfoOrRegister(item.gameObject, out si) : ItemSync.TryGetSyncInfo(item, out si);
            if (!has || si == null || si.syncId.id == 0) { return false; }
            ItemSync.ItemsContainerInfo where = ItemSync.ItemGetContainerInfo(item);
            move.item = si.syncId;
            if (where.is_wearing)
            {
                move.kind = MoveKind.Worn;
                move.destNet = where.body_netid;
            }
            else if (where.is_in_surface_inv)
            {
                move.kind = MoveKind.Slot;
                move.destNet = where.body_netid;
                move.destSlot = where.inv_slot_number;
            }
            else if (where.has_container && where.container_si != null)
            {
                move.kind = MoveKind.Bag;
                move.destNet = where.container_si.syncId;
            }
            else { move.kind = MoveKind.World; }
            return true;
        }

        /// <summary>
        /// Creates and records an attempt. Hold runs before DropOlder so that Newest already names
        /// this attempt when older attempts are trimmed.
        /// </summary>
        private static void Submit(List<Move> moves)
        {
            if (moves == null || moves.Count == 0 || !Net.IsRunning) { return; }
            if (_session == 0) { _session = (uint) UnityEngine.Random.Range(1, int.MaxValue); }
            uint id = _next++;
            // Skips zero after wrapping, e.g. when _next was uint.MaxValue.
            if (_next == 0) { _next = 1; }
            Attempt attempt = new Attempt { session = _session, id = id, moves = moves, sentAt = Time.realtimeSinceStartup };
            Hold(attempt);
            Attempts[attempt.id] = attempt;
            DropOlder(attempt);
            // The host needs no round trip and commits immediately.
            if (Net.IsServer) { FinishLocal(attempt); return; }
            Send(attempt);
        }

        /// <summary>
        /// Host-side commit of its own attempt. Without a local body bound to a player, the attempt
        /// is released with no receipt.
        /// </summary>
        private static void FinishLocal(Attempt attempt)
        {
            Body body = Util.GetLocalBody();
            if (body == null || !body.TryGetNetBody(out NetBody net) || net.plr == null) { Release(attempt); return; }
            bool terminal;
            Receipt receipt = Commit(body, attempt.session, attempt.id, attempt.moves, out terminal);
            if (terminal) { Release(attempt); }
            else { attempt.sentAt = Time.realtimeSinceStartup; }
            if (receipt != null && terminal) { Apply(receipt); }
        }

        /// <summary>
        /// Marks each item pending and guarded for this frame, records this attempt as its newest,
        /// and drops its latch so the new request is not treated as an echo.
        /// </summary>
        private static void Hold(Attempt attempt)
        {
            int frame = Time.frameCount;
            if (frame != _guardFrame) { _guardFrame = frame; Guard.Clear(); }
            for (int i = 0; i < attempt.moves.Count; i++)
            {
                ushort id = attempt.moves[i].item;
                Exclusive.Add(id);
                Guard.Add(id);
                Newest[id] = attempt.id;
                Latches.Remove(id);
            }
        }

        /// <summary>
        /// Removes from every other attempt the items whose newest attempt is elsewhere. Attempts
        /// left with no moves are dropped from Attempts without Release, because their items now
        /// belong to the newer attempt.
        /// </summary>
        private static void DropOlder(Attempt newer)
        {
            DropIds.Clear();
            foreach (KeyValuePair<uint, Attempt> kv in Attempts)
            {
                if (kv.Key == newer.id) { continue; }
                Attempt old = kv.Value;
                if (old.moves == null) { continue; }
                // Iterates backwards so RemoveAt does not skip the next element.
                for (int i = old.moves.Count - 1; i >= 0; i--)
                {
                    ushort id = old.moves[i].item;
                    uint owner;
                    if (Newest.TryGetValue(id, out owner) && owner != old.id) { old.moves.RemoveAt(i); }
                }
                if (old.moves.Count == 0) { DropIds.Add(kv.Key); }
            }
            for (int i = 0; i < DropIds.Count; i++) { Attempts.Remove(DropIds[i]); }
            DropIds.Clear();
        }

        /// <summary>
        /// Forgets the attempt, and clears the exclusive flag only for items no newer attempt has
        /// taken over.
        /// </summary>
        private static void Release(Attempt attempt)
        {
            Attempts.Remove(attempt.id);
            if (attempt.moves == null) { return; }
            for (int i = 0; i < attempt.moves.Count; i++)
            {
                ushort id = attempt.moves[i].item;
                uint owner;
                if (!Newest.TryGetValue(id, out owner) || owner == attempt.id) { Exclusive.Remove(id); }
            }
        }

        /// <summary>
        /// True when no attempt is recorded for the item or this attempt is its newest, so late
        /// receipts for superseded attempts leave the item alone.
        /// </summary>
        private static bool Fresh(ushort item, uint attempt)
        {
            uint owner;
            if (!Newest.TryGetValue(item, out owner)) { return true; }
            return owner == attempt;
        }

        private static bool Guarded(ushort id)
        {
            return _guardFrame == Time.frameCount && Guard.Contains(id);
        }

        /// <summary>
        /// Wire layout: session, attempt id, a count byte, then per move the item, kind,
        /// destination id and slot. At most 16 moves are written.
        /// </summary>
        private static void Send(Attempt attempt)
        {
            NetDataWriter writer = Net.CreateWriter(NetmsgId.SERVER_ItemMove);
            writer.Put(attempt.session);
            writer.Put(attempt.id);
            int count = attempt.moves.Count;
            if (count > 16) { count = 16; }
            writer.Put((byte) count);
            for (int i = 0; i < count; i++)
            {
                Move move = attempt.moves[i];
                writer.Put(move.item);
                writer.Put((byte) move.kind);
                writer.Put(move.destNet);
                writer.Put(move.destSlot);
            }
            Net.Client_Send(DeliveryMethod.ReliableOrdered, writer);
            attempt.sentAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Host handler for a client's attempt. Reading stops early if the payload ends before the
        /// declared count.
        /// </summary>
        [ServerReceiver((byte) NetmsgId.SERVER_ItemMove)]
        private static void Server_ItemMove(knetid clientId, NetDataReader reader)
        {
            uint session = reader.GetUInt();
            uint attempt = reader.GetUInt();
            int count = reader.GetByte();
            List<Move> moves = new List<Move>(count);
            for (int i = 0; i < count && !reader.EndOfData; i++)
            {
                Move move = new Move { item = reader.GetUShort(), kind = (MoveKind) reader.GetByte(), destNet = reader.GetUShort(), destSlot = reader.GetByte() };
                moves.Add(move);
            }
            // Messages from an unknown client or a client without a body get no reply.
            if (!ScavPlayer.TryGetPlayerAndNetBodyFromClientId(clientId, out ScavPlayer player, out NetBody net) || player.body == null) { return; }
            Book book = BookFor(player.playerId, session);
            Receipt cached;
            // A resend of an already answered attempt gets the cached receipt, so moves are never
            // committed twice.
            if (book.receipts.TryGetValue(attempt, out cached))
            {
                SendReceipt(player.playerId, cached);
                return;
            }
            bool terminal;
            Receipt receipt = Commit(net.body, session, attempt, moves, out terminal);
            if (receipt == null) { return; }
            // Only terminal receipts are cached, so a StillSyncing answer is checked again when
            // the client resends.
            if (terminal) { Store(book, receipt); }
            SendReceipt(player.playerId, receipt);
        }

        [ClientReceiver((byte) NetmsgId.CLIENT_ItemMoveReceipt, true)]
        private static void Client_ItemMoveReceipt(knetid sender, NetDataReader reader)
        {
            Apply(ReadReceipt(reader));
        }

        /// <summary>
        /// Validates every move before changing anything, then applies all of them. terminal is
        /// false only for StillSyncing. Returns null for an empty list; callers send nothing then.
        /// </summary>
        private static Receipt Commit(Body body, uint session, uint attempt, List<Move> moves, out bool terminal)
        {
            terminal = true;
            if (moves == null || moves.Count == 0) { return null; }
            if (body == null || !body.conscious) { return Refuse(session, attempt, MoveReason.Unconscious, moves); }
            for (int i = 0; i < moves.Count; i++)
            {
                MoveReason check = Check(body, moves[i]);
                if (check == MoveReason.StillSyncing)
                {
                    terminal = false;
                    return new Receipt { session = session, attempt = attempt, accepted = false, reason = MoveReason.StillSyncing, rows = new List<Row>() };
                }
                // A missing item is refused on its own, so the receipt's rows name only that item
                // and the requester destroys only it.
                if (check == MoveReason.Missing) { return Refuse(session, attempt, check, new List<Move>(1) { moves[i] }); }
                // Any other failure refuses the whole attempt; rows report current placements so
                // the requester can return to them.
                if (check != MoveReason.Ok) { return Refuse(session, attempt, check, moves); }
            }
            List<ushort> touched = new List<ushort>(moves.Count + 2);
            // Container writes are suppressed while moves run and done once per touched item
            // afterwards. _commit and _applying keep the move hooks fired by these changes from
            // submitting new attempts. The finally block restores all three counters even if a
            // move throws.
            ItemSync.SuppressContainerWrite++;
            _commit++;
            _applying = true;
            try
            {
                for (int i = 0; i < moves.Count; i++) { ApplyMove(body, moves[i], touched); }
            }
            finally
            {
                _applying = false;
                _commit--;
                ItemSync.SuppressContainerWrite--;
            }
            for (int i = 0; i < touched.Count; i++)
            {
                SyncInfo si;
                if (ItemSync.TryGetItemSyncInfo(touched[i], out si) && si != null) { si.WriteContainerInfo(); }
            }
            // Rows cover every touched item, including occupants displaced from a slot, plus any
            // requested item the moves did not touch.
            List<Row> rows = new List<Row>(touched.Count);
            for (int i = 0; i < touched.Count; i++) { rows.Add(Current(touched[i])); }
            for (int t = 0; t < moves.Count; t++)
            {
                bool have = false;
                for (int r = 0; r < rows.Count; r++) { if (rows[r].item == moves[t].item) { have = true; } }
                if (!have) { rows.Add(Current(moves[t].item)); }
            }
            // Accepted only if each requested item ended at its requested place; a commit that ran
            // but landed elsewhere still reports reason Ok.
            bool accepted = Landed(moves, rows);
            return new Receipt { session = session, attempt = attempt, accepted = accepted, reason = MoveReason.Ok, rows = rows };
        }

        /// <summary>
        /// Checks in order: known item, still present, ownership, reach, then destination rules. An
        /// unknown item or bag id means replication has not caught up, so it returns StillSyncing
        /// rather than a refusal.
        /// </summary>
        private static MoveReason Check(Body body, Move move)
        {
            SyncInfo si;
            if (!ItemSync.NetIdToSyncInfoDict.TryGetValue(move.item, out si) || si == null) { return MoveReason.StillSyncing; }
            if (si.IsDestroyed || si.go == null) { return MoveReason.Missing; }
            Item item = si.item;
            if (item == null) { return MoveReason.Missing; }
            if (!ItemSync.CheckIfBodyCanStealThisItem(item, body)) { return MoveReason.Taken; }
            if (!ItemSync.CheckIfBodyReachThisItem(item, body)) { return MoveReason.Unreachable; }
            if (move.kind == MoveKind.World) { return MoveReason.Ok; }
            if (move.kind == MoveKind.Bag)
            {
                // A Bag move with destination zero is also treated as StillSyncing.
                if (move.destNet == 0 || !NetObjectRegistry.TryGetSyncInfo(move.destNet, out SyncInfo bag) || bag == null || bag.go == null) { return MoveReason.StillSyncing; }
                Container container = bag.container;
                if (container == null && !bag.go.TryGetComponent(out container)) { return MoveReason.BrokenBag; }
                if (ItemSync.BrokenBag(bag, container)) { return MoveReason.BrokenBag; }
                return MoveReason.Ok;
            }
            // Worn and Slot moves need a live destination body; otherwise the reason is
            // Unconscious.
            if (!NetBody.TryGetNetBodyFromId(move.destNet, out NetBody net) || net.body == null) { return MoveReason.Unconscious; }
            if (move.kind == MoveKind.Worn)
            {
                if (item.Stats == null || !item.Stats.wearable) { return MoveReason.BadSlot; }
                Limb limb = net.body.LimbByName(item.Stats.desiredWearLimb);
                if (limb == null || limb.dismembered) { return MoveReason.BadSlot; }
                return MoveReason.Ok;
            }
            // Slot index must fall inside the destination body's slots and pass HostCanSeat.
            if (net.body.slots == null || move.destSlot >= net.body.slots.Length) { return MoveReason.BadSlot; }
            if (!ItemSync.HostCanSeat(net.body, item, move.destSlot, out _)) { return MoveReason.BadSlot; }
            return MoveReason.Ok;
        }

        /// <summary>
        /// Applies a checked move. It repeats the lookups and returns without changing anything if
        /// any has failed since Check.
        /// </summary>
        private static void ApplyMove(Body asker, Move move, List<ushort> touched)
        {
            if (!ItemSync.TryGetItem(move.item, out SyncInfo si, out Item item) || item == null) { return; }
            BagSleep.Wake(item);
            if (move.kind == MoveKind.World)
            {
                ItemSync.SafeUnloadItem(item);
                HeldSeat.Release(item);
                Note(item, touched);
                return;
            }
            if (move.kind == MoveKind.Bag)
            {
                if (!NetObjectRegistry.TryGetSyncInfo(move.destNet, out SyncInfo bag) || bag == null || bag.go == null) { return; }
                Container container = bag.container;
                if (container == null) { bag.go.TryGetComponent(out container); }
                if (container == null) { return; }
                ItemSync.SafeUnloadItem(item);
                ItemSync.Container_ForceLoadItem(item, container);
                Note(item, touched);
                return;
            }
            if (!NetBody.TryGetNetBodyFromId(move.destNet, out NetBody net) || net.body == null) { return; }
            if (move.kind == MoveKind.Worn)
            {
                ItemSync.SafeUnloadItem(item);
                ItemSync.Body_ForceWearWearable(net.body, item);
                Note(item, touched);
                return;
            }
            Item occupant = net.body.GetItem(move.destSlot);
            // A different item already in the slot is dropped first and noted, so its new
            // placement reaches the receipt.
            if (occupant != null && occupant != item)
            {
                net.body.DropItem(move.destSlot);
                Note(occupant, touched);
            }
            ItemSync.SafeUnloadItem(item);
            net.body.PickUpItem(item, move.destSlot);
            // Falls back to HeldSeat.Seat when the body does not report holding the item after
            // PickUpItem.
            if (!net.body.HoldingItem(item)) { HeldSeat.Seat(net.body, item, move.destSlot); }
            Note(item, touched);
        }

        /// <summary>
        /// Adds an item's sync id to touched once; items without a nonzero id are skipped.
        /// </summary>
        private static void Note(Item item, List<ushort> touched)
        {
            SyncInfo si;
            if (item == null || !ItemSync.TryGetSyncInfo(item, out si) || si == null) { return; }
            ushort id = si.syncId;
            if (id == 0 || touched.Contains(id)) { return; }
            touched.Add(id);
        }

        /// <summary>
        /// Every move needs at least one row for its item, and every row for that item must match
        /// the move.
        /// </summary>
        private static bool Landed(List<Move> moves, List<Row> rows)
        {
            for (int m = 0; m < moves.Count; m++)
            {
                bool found = false;
                for (int r = 0; r < rows.Count; r++)
                {
                    if (rows[r].item != moves[m].item) { continue; }
                    found = true;
                    if (!Matches(moves[m], rows[r])) { return false; }
                }
                if (!found) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Compares a move with a row using the Row encoding. For example, a Slot move to slot 2 on
        /// body 7 matches data 202 and net 7. SamePlace repeats this rule for latches, so the two
        /// must change together.
        /// </summary>
        private static bool Matches(Move move, Row row)
        {
            if (move.kind == MoveKind.World) { return row.data == 0; }
            if (move.kind == MoveKind.Bag) { return row.data == 1 && row.net == move.destNet; }
            if (move.kind == MoveKind.Worn) { return row.data == 100 && row.net == move.destNet; }
            return row.data == (byte) (200 + move.destSlot) && row.net == move.destNet;
        }

        /// <summary>
        /// A refusal still reports current placements so the requester can undo its local change.
        /// </summary>
        private static Receipt Refuse(uint session, uint attempt, MoveReason reason, List<Move> moves)
        {
            List<Row> rows = new List<Row>(moves.Count);
            for (int i = 0; i < moves.Count; i++) { rows.Add(Current(moves[i].item)); }
            if (log.verbose) { Plugin.log.LogInfo("[move] " + reason + " attempt " + attempt); }
            return new Receipt { session = session, attempt = attempt, accepted = false, reason = reason, rows = rows };
        }

        /// <summary>
        /// Reads an item's current placement. An unknown item gives data 0 and net 0, which reads
        /// the same as World.
        /// </summary>
        private static Row Current(ushort id)
        {
            Row row = new Row { item = id };
            SyncInfo si;
            if (!ItemSync.TryGetItemSyncInfo(id, out si) || si == null || si.item == null) { return row; }
            ItemSync.ItemsContainerInfo where = ItemSync.ItemGetContainerInfo(si.item);
            row.data = where.containerExtraData1;
            row.net = where.knetid;
            return row;
        }

        /// <summary>
        /// Ignores StillSyncing receipts, so the attempt stays pending and is resent. Otherwise the
        /// attempt is released, and rows are applied only to items this attempt still owns.
        /// </summary>
        private static void Apply(Receipt receipt)
        {
            if (receipt == null) { return; }
            if (receipt.reason == MoveReason.StillSyncing) { return; }
            if (Attempts.TryGetValue(receipt.attempt, out Attempt attempt)) { Release(attempt); }
            if (receipt.reason == MoveReason.Missing) { DestroyGone(receipt); return; }
            if (receipt.rows == null) { return; }
            _applying = true;
            try
            {
                for (int i = 0; i < receipt.rows.Count; i++)
                {
                    Row row = receipt.rows[i];
                    // The latch is set before ApplyRow so the placement just applied is treated as
                    // confirmed.
                    if (Fresh(row.item, receipt.attempt)) { NoteLatch(row); ApplyRow(row); }
                }
            }
            finally { _applying = false; }
        }

        /// <summary>
        /// Keeps the confirmed placement for 2 seconds of realtime.
        /// </summary>
        private static void NoteLatch(Row row)
        {
            Latch latch = new Latch { data = row.data, net = row.net, until = Time.realtimeSinceStartup + 2f };
            Latches[row.item] = latch;
        }

        /// <summary>
        /// True while incoming replicated container state for an item disagrees with an unexpired
        /// latch, so that state can be treated as stale. The latch is removed once the values agree
        /// or it expires.
        /// </summary>
        internal static bool StaleContainer(SyncInfo si)
        {
            if (si == null) { return false; }
            ushort id = si.syncId;
            Latch latch;
            if (id == 0 || !Latches.TryGetValue(id, out latch)) { return false; }
            if (si.container_data1.Value == latch.data && si.container_netId.Value.id == latch.net) { Latches.Remove(id); return false; }
            if (Time.realtimeSinceStartup >= latch.until) { Latches.Remove(id); return false; }
            return true;
        }

        /// <summary>
        /// True when a move only restates an unexpired latched placement. Unlike StaleContainer, it
        /// leaves expired entries in place.
        /// </summary>
        private static bool Latched(Move move)
        {
            Latch latch;
            if (!Latches.TryGetValue(move.item, out latch)) { return false; }
            if (Time.realtimeSinceStartup >= latch.until) { return false; }
            return SamePlace(move, latch.data, latch.net);
        }

        private static bool SamePlace(Move move, byte data, ushort net)
        {
            if (move.kind == MoveKind.World) { return data == 0; }
            if (move.kind == MoveKind.Bag) { return data == 1 && net == move.destNet; }
            if (move.kind == MoveKind.Worn) { return data == 100 && net == move.destNet; }
            return data == (byte) (200 + move.destSlot) && net == move.destNet;
        }

        /// <summary>
        /// Destroys local copies of items the host reported missing, skipping items a newer attempt
        /// owns. _applying is set so hooks triggered by the destruction are ignored.
        /// </summary>
        private static void DestroyGone(Receipt receipt)
        {
            if (receipt.rows == null) { return; }
            _applying = true;
            try
            {
                for (int i = 0; i < receipt.rows.Count; i++)
                {
                    if (!Fresh(receipt.rows[i].item, receipt.attempt)) { continue; }
                    if (!ItemSync.TryGetItem(receipt.rows[i].item, out SyncInfo si, out Item item) || item == null) { continue; }
                    UnityEngine.Object.Destroy(item.gameObject);
                }
            }
            finally { _applying = false; }
        }

        /// <summary>
        /// Moves an item to a row's placement. Returns early if it is already there, except that
        /// World also releases HeldSeat. Data values 2 to 99 and 101 to 199 match no rule and are
        /// ignored.
        /// </summary>
        private static void ApplyRow(Row row)
        {
            if (!ItemSync.TryGetItem(row.item, out SyncInfo si, out Item item) || item == null) { return; }
            BagSleep.Wake(item);
            ItemSync.ItemsContainerInfo here = ItemSync.ItemGetContainerInfo(item);
            if (here.containerExtraData1 == row.data && here.knetid.id == row.net) { if (row.data == 0) { HeldSeat.Release(item); } return; }
            if (row.data == 0)
            {
                ItemSync.SafeUnloadItem(item);
                HeldSeat.Release(item);
                return;
            }
            if (row.data == 1)
            {
                if (!NetObjectRegistry.TryGetSyncInfo(row.net, out SyncInfo bag) || bag == null || bag.go == null) { return; }
                Container container = bag.container;
                if (container == null) { bag.go.TryGetComponent(out container); }
                if (container == null || ItemSync.BrokenBag(bag, container)) { return; }
                ItemSync.SafeUnloadItem(item);
                ItemSync.Container_ForceLoadItem(item, container);
                return;
            }
            if (!NetBody.TryGetNetBodyFromId(row.net, out NetBody net) || net.body == null) { return; }
            if (row.data == 100)
            {
                ItemSync.SafeUnloadItem(item);
                ItemSync.Body_ForceWearWearable(net.body, item);
                return;
            }
            if (row.data < 200) { return; }
            // Decodes the slot index, e.g. data 203 gives slot 3, which is then bounds-checked
            // against the body.
            int slot = row.data - 200;
            if (net.body.slots == null || slot < 0 || slot >= net.body.slots.Length) { return; }
            Item occupant = net.body.GetItem(slot);
            if (occupant != null && occupant != item) { net.body.DropItem(slot); }
            ItemSync.SafeUnloadItem(item);
            net.body.PickUpItem(item, slot);
            if (!net.body.HoldingItem(item)) { HeldSeat.Seat(net.body, item, slot); }
            // For the local player's body, also calls RecordAndApplyInvState after the slot
            // change.
            if (net.IsBodyLocal()) { ItemSync.RecordAndApplyInvState(net.body); }
        }

        /// <summary>
        /// Returns the player's book. A different session id clears the cached receipts, because
        /// attempt ids may repeat across sessions.
        /// </summary>
        private static Book BookFor(knetid playerId, uint session)
        {
            Book book;
            if (!Books.TryGetValue(playerId, out book)) { book = new Book { session = session }; Books[playerId] = book; return book; }
            if (book.session != session) { book.session = session; book.receipts.Clear(); book.order.Clear(); }
            return book;
        }

        /// <summary>
        /// Keeps the first receipt for an attempt id, then evicts the oldest entries until Remember
        /// remain.
        /// </summary>
        private static void Store(Book book, Receipt receipt)
        {
            if (book.receipts.ContainsKey(receipt.attempt)) { return; }
            book.receipts[receipt.attempt] = receipt;
            book.order.Enqueue(receipt.attempt);
            while (book.order.Count > Remember) { book.receipts.Remove(book.order.Dequeue()); }
        }

        /// <summary>
        /// Sends the receipt to the requesting player only, reliable and ordered.
        /// </summary>
        private static void SendReceipt(knetid playerId, Receipt receipt)
        {
            NetDataWriter writer = Net.CreateWriter(NetmsgId.CLIENT_ItemMoveReceipt);
            WriteReceipt(writer, receipt);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, writer, playerId);
        }

        /// <summary>
        /// Wire layout: session, attempt, accepted byte, reason byte, row count, then per row the
        /// item, data and net. At most 16 rows are written.
        /// </summary>
        private static void WriteReceipt(NetDataWriter writer, Receipt receipt)
        {
            writer.Put(receipt.session);
            writer.Put(receipt.attempt);
            writer.Put((byte) (receipt.accepted ? 1 : 0));
            writer.Put((byte) receipt.reason);
            int count = receipt.rows != null ? receipt.rows.Count : 0;
            if (count > 16) { count = 16; }
            writer.Put((byte) count);
            for (int i = 0; i < count; i++)
            {
                Row row = receipt.rows[i];
                writer.Put(row.item);
                writer.Put(row.data);
                writer.Put(row.net);
            }
        }

        /// <summary>
        /// Mirrors WriteReceipt. Stops early if the payload ends before the declared count.
        /// </summary>
        private static Receipt ReadReceipt(NetDataReader reader)
        {
            Receipt receipt = new Receipt();
            receipt.session = reader.GetUInt();
            receipt.attempt = reader.GetUInt();
            receipt.accepted = reader.GetByte() != 0;
            receipt.reason = (MoveReason) reader.GetByte();
            int count = reader.GetByte();
            receipt.rows = new List<Row>(count);
            for (int i = 0; i < count && !reader.EndOfData; i++)
            {
                Row row = new Row { item = reader.GetUShort(), data = reader.GetByte(), net = reader.GetUShort() };
                receipt.rows.Add(row);
            }
            return receipt;
        }

        /// <summary>
        /// Drops the cached receipts of one player.
        /// </summary>
        internal static void Forget(knetid player)
        {
            Books.Remove(player);
        }

        /// <summary>
        /// Resets all local state. The session is set to zero so Tick picks a new one, but _next
        /// keeps counting.
        /// </summary>
        private static void Clear()
        {
            Attempts.Clear();
            Exclusive.Clear();
            Guard.Clear();
            Newest.Clear();
            Latches.Clear();
            Gesture.Clear();
            Books.Clear();
            _fromNet = 0;
            _depth = 0;
            _throwing = 0;
            _commit = 0;
            _applying = false;
            _session = 0;
        }
    }
}
