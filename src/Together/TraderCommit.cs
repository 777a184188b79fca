using System;
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using LiteNetLib;
using LiteNetLib.Utils;
using Unity.VisualScripting;
using UnityEngine;

namespace Together;

// Per-trader serialization of trader commands on the host + offer/state sync.
// Jobs are queued per trader SyncInfo and drained one at a time. Trader
// state replicates as a server-authoritative BROADCAST: the host runs a command
// on the LIVE TraderScript, then coalesces the whole result into ONE ordered
// state message sent to clients within range of that trader.
// Selling is replicated as a remote command, not an item transfer:
// the client sends the sold item's sync-id and the host runs TraderScript.GiveItem.
internal static partial class TraderCommit
{
    internal enum Op : byte
    {
        Buy = 1,
        Sell = 2,
        Haggle = 3,
        Threaten = 4,
        Hug = 5,
        Move = 6,
        Rest = 7,
        Recruit = 8,
    }

    /// <summary>
    /// index, itemId and value are used only by Buy, sold only by Sell.
    /// </summary>
    private sealed class Job
    {
        public Op op;
        public Body actor;
        public SyncInfo trader;
        public byte index;
        public string itemId;
        public ushort value;
        public knetid sold;
    }

    /// <summary>
    /// Keyed by trader sync id; an entry exists only while jobs are queued or pumping.
    /// </summary>
    private static readonly Dictionary<knetid, Queue<Job>> Queues = new();
    private static readonly HashSet<knetid> Pumping = new();
    // Reserved shop slots while waiting for the action.
    // Stops two clients clicking the same offer before first result gets back.
    private static readonly Dictionary<knetid, HashSet<byte>> ReservedOffer = new();
    // Sold item ids already queued this frame.
    private static readonly HashSet<knetid> ReservedSell = new();
    private static int sellFrame = -1;

    // True while a trader command runs its vanilla code on the host; gates the
    // logic patches to the single serialized command.
    internal static bool Running { get; private set; }
    // The body that issued the running command.
    internal static Body Actor { get; private set; }

    // Clients send the intent to the host and skip the vanilla logic locally.
    // The host queues the command and runs the real vanilla logic with the
    // trader's focused_body temporarily set to the actor.
    internal static bool LetStock(TraderScript trader, Op op)
    {
        // Returning true runs the vanilla logic locally; false skips it.
        if (!Net.IsRunning) return true;
        if (Running) return true; // nested host execution: real logic
        PlayerCamera camera = PlayerCamera.main;
        if (camera == null || camera.currentTrader != trader) return true;

        TrackerTrader tt = trader.GetOrAddComponent<TrackerTrader>();
        // Without a sync id the host cannot address this trader, so the click is dropped and
        // vanilla is skipped.
        if (tt.si == null || tt.si.syncId == 0) return false;

        // Only one hug per trader.
        if (op == Op.Hug && trader.didHug)
        {
            camera.PlayUISound(PlayerCamera.UISoundType.Deny);
            return false;
        }

        if (Net.IsServer)
        {
            Submit(op, camera.body, tt.si);
        }
        else
        {
            byte message = OpMessage(op);
            Multiplayer.Client_SendSimpleMessageToServer(message, tt.si.syncId);
            // No client-side optimistic write on the focused trader; the display waits for the snapshot.
            // Rest closes the menu.
            if (op == Op.Rest) camera.ToggleTradeMenu();
            else if (op == Op.Hug || op == Op.Haggle) camera.PlayUISound(PlayerCamera.UISoundType.MouseClick);
        }
        return false;
    }

    internal static void Submit(Op op, Body actor, SyncInfo trader)
    {
        if (actor == null || trader == null || trader.trader == null || trader.IsDestroyed) return;
        Enqueue(new Job { op = op, actor = actor, trader = trader });
    }

    internal static void SubmitBuy(Body actor, SyncInfo trader, byte index,
        string itemId, ushort value)
    {
        if (actor == null || trader == null || trader.trader == null) return;
        TraderScript script = trader.trader;
        // An index out of range still answers with a snapshot so the client's menu snaps back.
        if (script.items == null || index >= script.items.Count)
        {
            Publish(script, actor);
            return;
        }
        TraderItem offer = script.items[index];
        // Stale-click check: no item/value match, or shop spot already reserved.
        // Either way, resend authoritative state so client snaps back.
        if (offer == null || offer.id != itemId || (ushort)offer.value != value
            || Reserved(trader.syncId, index))
        {
            Publish(script, actor);
            return;
        }
        // When the trader is not pumping, Enqueue runs the job at once and Release frees the slot
        // before this call returns. The reservation only blocks a second click while the job waits
        // behind another one.
        Reserve(trader.syncId, index);
        Enqueue(new Job { op = Op.Buy, actor = actor, trader = trader,
            index = index, itemId = itemId, value = value });
    }

    internal static void SubmitSell(Body actor, SyncInfo trader, knetid sold)
    {
        if (actor == null || trader == null || trader.trader == null || sold == default) return;
        // Dedupe lasts one frame only: the set is emptied on the first sell of a new frame, so the
        // same item id is refused as a duplicate only within a single frame.
        if (Time.frameCount != sellFrame)
        {
            ReservedSell.Clear();
            sellFrame = Time.frameCount;
        }
        if (ReservedSell.Contains(sold))
        {
            Publish(trader.trader, actor);
            return;
        }
        ReservedSell.Add(sold);
        Enqueue(new Job { op = Op.Sell, actor = actor, trader = trader, sold = sold });
    }

    // Tell the host "this player opened the trade menu on this trader". The host
    // answers with an authoritative snapshot of THIS trader to this client (clients
    // don't otherwise have stock/valuation data they never witnessed).
    internal static void Ask(TrackerTrader tt)
    {
        if (!Net.IsClient || tt == null) return;
        SyncInfo si = tt.si;
        if (si == null || si.syncId == 0) return;
        byte message = 202;
        Multiplayer.Client_SendSimpleMessageToServer(
            message, si.syncId);
    }

    internal static void Publish(TraderScript trader) => Publish(trader, null);

    // Broadcast the trader's full state to every client within trade range of it,
    // plus the remote actor. Called after each (serialized) command completes.
    internal static void Publish(TraderScript trader, Body actor)
    {
        if (trader == null || !Net.IsServer) return;
        RefreshOpen(trader);
        List<knetid> targets = ClientsInRange(trader);
        // The remote actor always gets the result even when outside chunk range. A local actor is
        // skipped because the host already holds the live state.
        if (actor != null && actor.TryGetNetPlayer(out ScavPlayer actorPlayer)
            && !actorPlayer.IsLocal && !targets.Contains(actorPlayer.playerId)) targets.Add(actorPlayer.playerId);
        if (targets.Count == 0) return;
        Send(trader, targets);
    }

    internal static void PublishTo(TraderScript trader, knetid clientId)
    {
        if (trader == null || !Net.IsServer || clientId == default) return;
        // The host's own player reads the live trader, so only its open menu is refreshed and
        // nothing is sent.
        if (ScavPlayer.TryGetPlayerFromClientId(clientId, out ScavPlayer player) && player.IsLocal)
        {
            RefreshOpen(trader);
            return;
        }
        Send(trader, new List<knetid> { clientId });
    }

    // Whether a body is close enough to a trader to receive its updates: within
    // one chunk in each direction, resolved from world-space positions.
    internal static bool InRange(Vector2 traderPos, Vector2 bodyPos)
    {
        WorldGeneration world = WorldGeneration.world;
        if (world == null) return false;
        Vector2Int tradeChunk = world.BlockToChunkPos(world.WorldToBlockPos(traderPos));
        Vector2Int bodyChunk = world.BlockToChunkPos(world.WorldToBlockPos(bodyPos));
        int dx = tradeChunk.x - bodyChunk.x; if (dx < 0) dx = -dx;
        int dy = tradeChunk.y - bodyChunk.y; if (dy < 0) dy = -dy;
        // Chebyshev distance of at most one chunk, a 3x3 block of chunks. Trader chunk (5,5) and
        // body chunk (6,4) give dx=1, dy=1, in range; (7,5) gives dx=2, out of range.
        return dx <= 1 && dy <= 1;
    }

    // Client: overwrite this trader's state with the host's authoritative copy.
    internal static void Apply(TraderScript trader, NetDataReader reader)
    {
        if (trader == null) return;
        // Everything is read into locals first, so the whole message is consumed before the trader
        // is touched.
        int character = reader.GetInt();
        float px = reader.GetFloat(), py = reader.GetFloat();
        float rmin = reader.GetFloat(), rmax = reader.GetFloat();
        bool didMove = reader.GetBool();
        float reputation = reader.GetFloat();
        float hostility = reader.GetFloat();
        float haggleAmount = reader.GetFloat();
        bool freeDressing = reader.GetBool();
        bool didHug = reader.GetBool();
        byte freeAmount = reader.GetByte();
        ushort valueGiven = reader.GetUShort();
        ushort totalValueGiven = reader.GetUShort();
        byte itemCount = reader.GetByte();
        List<TraderItem> networkItems = new List<TraderItem>(itemCount);
        for (int i = 0; i < itemCount; i++)
        {
            MyLiteNetLibExtensions.Get(reader, out string itemId, true);
            reader.Get(out bool bought);
            reader.Get(out ushort value);
            reader.Get(out byte preference);
            networkItems.Add(new TraderItem
            {
                id = itemId,
                bought = bought,
                value = value,
                preference = (TraderScript.TraderItemPreference)preference
            });
        }

        trader.character = character;
        trader.desiredPos = new Vector2(px, py);
        trader.MoveRange.min = rmin;
        trader.MoveRange.max = rmax;
        trader.didMove = didMove;
        trader.reputation = reputation;
        // Hostility goes through TraderWindup instead of being assigned directly.
        TraderWindup.Note(trader, hostility);
        trader.haggleAmount = haggleAmount;
        trader.freeDressing = freeDressing;
        trader.didHug = didHug;
        trader.freeAmount = freeAmount;
        trader.valueGiven = valueGiven;
        trader.totalValueGiven = totalValueGiven;

        // Rebuild the inventory: the host's list/bought flags are authoritative
        // (buying marks entries bought on the host; selling appends sold items).
        if (trader.items == null) trader.items = new List<TraderItem>();
        else trader.items.Clear();
        // The existing list is cleared and refilled in place, not replaced, when one already
        // exists.
        trader.items.AddRange(networkItems);

        // We have now witnessed this trader's host-side inventory/valuation state.
        trader.GetOrAddComponent<TrackerTrader>().received_their_inv = true;
        RefreshOpen(trader);
    }

    private static void RefreshOpen(TraderScript trader)
    {
        PlayerCamera camera = PlayerCamera.main;
        if (camera == null || camera.currentTrader != trader || !Util.IsInTradingMenu()) return;
        camera.RefreshTraderInventories();
        camera.UpdateTradeTexts();
    }

    internal static void RelaySound(TraderScript trader, Body actor, string name, Vector2 pos)
    {
        if (!Net.IsServer || string.IsNullOrEmpty(name) || trader == null) return;
        List<knetid> targets = ClientsInRange(trader);
        if (actor != null && actor.TryGetNetPlayer(out ScavPlayer player)
            && !player.IsLocal && !targets.Contains(player.playerId)) targets.Add(player.playerId);
        if (targets.Count > 0) ServerMain.Server_AnnounceSound(pos, name, targets);
    }

    // Host -> clients in range: a trader swings toward the aim point.
    internal static void RelaySwing(TraderScript trader, Vector2 aim, knetid exceptClient = default)
    {
        if (!Net.IsServer || trader == null) return;
        knetid id = IdOf(trader);
        if (id == default) return;
        List<knetid> targets = ClientsInRange(trader);
        // The client that reported the swing is left out.
        if (exceptClient != default) targets.Remove(exceptClient);
        if (targets.Count == 0) return;
        NetDataWriter writer = Net.CreateWriter(NetmsgId.CLIENT_TraderSwing);
        writer.Put((ushort)id);
        writer.Put(aim.x);
        writer.Put(aim.y);
        Net.Server_SendToClients(DeliveryMethod.ReliableUnordered, writer, targets);
    }

    internal static void ApplySwingLunge(TraderScript trader, Vector2 aim)
    {
        if (trader == null) return;
        Vector2 toward = (aim - (Vector2)trader.transform.position).normalized;
        // Normalizing a near-zero vector yields zero, so an aim on the trader's own position falls
        // back to lunging right.
        if (toward.sqrMagnitude < 0.0001f) toward = Vector2.right;
        Vector3 pos = trader.transform.position;
        // Step of 0.125 to 0.5, reversed and scaled by 1.6 a quarter of the time, times 5 a fifth
        // of the time. Extremes: 0.5 * 5 = 2.5 forward, 0.5 * -1.6 * 5 = -4 backward. Only x
        // moves, clamped to MoveRange.
        pos.x += toward.x * UnityEngine.Random.Range(0.125f, 0.5f)
            * (UnityEngine.Random.value < 0.25f ? -1.6f : 1f)
            * (UnityEngine.Random.value < 0.2f ? 5f : 1f);
        pos.x = Mathf.Clamp(pos.x, trader.MoveRange.min, trader.MoveRange.max);
        trader.desiredPos = pos;
    }

    // Client: a trader's swing as the host relayed it: the lunge toward the aim, the attack pose and
    // the swing's sound. The damage is not dealt here; the victim's own game deals it.
    private static void PlaySwingFx(TraderScript trader, Vector2 aim)
    {
        ApplySwingLunge(trader, aim);
        if (trader.attackAnimation != null) trader.attackAnimation.SetActive(true);
        Sound.Play("BSSwing1", trader.transform.position);
    }

    [ClientReceiver(235, false)]
    private static void Client_Swing(knetid _, NetDataReader reader)
    {
        MyLiteNetLibExtensions.Get(reader, out knetid traderId);
        float x = reader.GetFloat();
        float y = reader.GetFloat();
        if (!NetObjectRegistry.TryGetSyncInfoLive(traderId, out SyncInfo si)
            || si == null || si.trader == null) return;
        PlaySwingFx(si.trader, new Vector2(x, y));
    }

    // ---- internals ----

    private static List<knetid> ClientsInRange(TraderScript trader)
    {
        List<knetid> ids = new();
        Vector2 pos = trader.transform.position;
        foreach (ScavPlayer p in ScavPlayer.AllLivingPlayers)
        {
            // The host's local player is excluded; it never needs a network message.
            if (p == null || p.IsLocal || p.body == null) continue;
            if (InRange(pos, p.body.transform.position)) ids.Add(p.playerId);
        }
        return ids;
    }

    private static void Send(TraderScript trader, List<knetid> ids)
    {
        knetid id = IdOf(trader);
        // Registering may still yield no id; then nothing is sent.
        if (id == default)
        {
            // Never synced to any client: register it on the host so clients can
            // construct it and receive this snapshot.
            NetObjectRegistry.NewGO(trader.gameObject);
            id = IdOf(trader);
            if (id == default) return;
        }

        // The write order must match the read order in Apply field for field; any change has to be
        // made on both sides.
        NetDataWriter writer = Net.CreateWriter(NetmsgId.CLIENT_TraderSnapshot);
        writer.Put((ushort)id);
        writer.Put(trader.character);
        writer.Put(trader.desiredPos.x);
        writer.Put(trader.desiredPos.y);
        writer.Put(trader.MoveRange.min);
        writer.Put(trader.MoveRange.max);
        writer.Put(trader.didMove);
        writer.Put(trader.reputation);
        writer.Put(trader.hostility);
        writer.Put(trader.haggleAmount);
        writer.Put(trader.freeDressing);
        writer.Put(trader.didHug);
        writer.Put((byte)trader.freeAmount);
        writer.Put((ushort)trader.valueGiven);
        writer.Put((ushort)trader.totalValueGiven);
        int itemCount = trader.items == null ? 0 : trader.items.Count;
        // The count goes out as a byte, so only the first 255 items are sent.
        if (itemCount > byte.MaxValue) itemCount = byte.MaxValue;
        writer.Put((byte)itemCount);
        for (int i = 0; i < itemCount; i++)
        {
            TraderItem item = trader.items[i];
            // A null entry is sent as an empty id, not bought, value 0, preference 0, keeping the
            // item count in step with the reader.
            string itemId = item == null ? "" : item.id;
            MyLiteNetLibExtensions.Put(writer, itemId, true);
            writer.Put(item != null && item.bought);
            writer.Put((ushort)(item == null ? 0 : item.value));
            writer.Put((byte)(item == null ? 0 : item.preference));
        }
        // ReliableOrdered so an older snapshot can never overwrite a newer one on the client.
        Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, writer, ids);
    }

    private static knetid IdOf(TraderScript trader)
    {
        // Adds a TrackerTrader if missing, then falls back to the registry lookup by GameObject.
        TrackerTrader tt = trader.GetOrAddComponent<TrackerTrader>();
        if (tt.si != null && tt.si.syncId != 0) return tt.si.syncId;
        if (NetObjectRegistry.TryGetSyncInfo(trader.gameObject, out SyncInfo si)) return si.syncId;
        return default;
    }

    private static byte OpMessage(Op op) => op switch
    {
        Op.Haggle => (byte)NetmsgId.SERVER_TraderHaggle,
        Op.Threaten => (byte)NetmsgId.SERVER_TraderThreaten,
        Op.Hug => (byte)NetmsgId.SERVER_TraderTryHug,
        Op.Move => (byte)NetmsgId.SERVER_TraderAskToMove,
        Op.Rest => (byte)NetmsgId.SERVER_TraderRest,
        Op.Recruit => (byte)NetmsgId.SERVER_TraderRecruit,
        _ => (byte)0,
    };

    private static void Enqueue(Job job)
    {
        knetid id = job.trader.syncId;
        if (!Queues.TryGetValue(id, out Queue<Job> queue))
        {
            queue = new Queue<Job>();
            Queues[id] = queue;
        }
        queue.Enqueue(job);
        Pump(id);
    }

    // Runs the queued jobs of one trader one at a time. A job enqueued while
    // this trader is already pumping is drained by the running loop.
    private static void Pump(knetid id)
    {
        // Add returns false when this trader is already pumping, which happens when a command run
        // below enqueues another job for the same trader; that job is left in the queue and the
        // running loop drains it, so two jobs never run at once for one trader.
        if (!Pumping.Add(id)) return;
        try
        {
            Queue<Job> queue = Queues[id];
            while (queue.Count > 0)
            {
                Job job = queue.Dequeue();
                // Release runs even if Run throws, so a failed buy still frees its slot. The
                // exception then leaves the loop and skips Publish, and any jobs still queued stay
                // there until the next Enqueue for this trader.
                try { Run(job); }
                finally { Release(job); }
                // Publish the updated trader state after each job.
                if (job.trader != null && !job.trader.IsDestroyed && job.trader.trader != null)
                    Publish(job.trader.trader, job.actor);
            }
        }
        finally
        {
            Pumping.Remove(id);
            // The queue is dropped only when empty; jobs left behind by an exception must survive
            // for the next Pump.
            if (Queues.TryGetValue(id, out Queue<Job> queue) && queue.Count == 0) Queues.Remove(id);
        }
    }

    private static void Run(Job job)
    {
        TraderScript script = job.trader.trader;
        Body actor = job.actor;
        if (script == null || actor == null) return;

        // Make sure the trader has met this player before any command runs.
        TraderScript_MeetPlayer_MultiplayerPatch.EnsureFirstMeet(script, actor);
        script.startedConvo = true;

        TrackerTrader tt = script.GetOrAddComponent<TrackerTrader>();
        Body prev = tt.focused_body;
        // Saved and restored in finally, with Running and Actor, so a throwing command cannot
        // leave the trader focused on the wrong body or the patches gated on.
        tt.focused_body = actor;   // vanilla stat/skill checks read this.
        TraderCommit.Running = true;
        TraderCommit.Actor = actor;
        try
        {
            switch (job.op)
            {
                case Op.Buy:
                    RunBuy(script, actor, job);
                    break;
                case Op.Sell:
                    RunSell(script, actor, job);
                    break;
                case Op.Haggle:
                {
                    // Both values are read before TryHaggle, which may change totalValueGiven and
                    // the actor's position, so the check and the sound position use the pre-haggle
                    // state.
                    bool cannibal = script.character == 2
                        && script.totalValueGiven < TraderScript.MAX_VALUE_GIVEN;
                    Vector2 meatPos = actor != null ? (Vector2)actor.transform.position
                        : (Vector2)script.transform.position;
                    script.TryHaggle();
                    if (cannibal)
                    {
                        RelaySound(script, actor, "eatFlesh", meatPos);
                        if (actor != null && actor.TryGetNetBody(out NetBody victim))
                        {
                            victim.OnDamageEvent(new BodyDamageEvent(script.build, victim, 30f));
                            MedicalSync.ForceHealth(victim);
                        }
                    }
                    break;
                }
                case Op.Threaten:
                    script.Threaten();
                    break;
                case Op.Hug:
                    if (!script.didHug)
                    {
                        float reputationBefore = script.reputation;
                        script.TryHug();
                        // Set explicitly after TryHug so a second hug already queued for this
                        // trader skips at the didHug check.
                        script.didHug = true;
                        // The sound depends on the result: a reputation drop plays the swing
                        // sound, otherwise the friendly one.
                        string sound = script.reputation < reputationBefore ? "BSSwing1" : "combine";
                        RelaySound(script, actor, sound, script.transform.position);
                    }
                    break;
                case Op.Move:
                    script.AskToMove();
                    script.didMove = true;
                    break;
                case Op.Rest:
                    RunRest(script, actor);
                    break;
                case Op.Recruit:
                    PlayerCamera_ToggleTradeMenu_MultiplayerPatch.PerformRecruit(job.trader);
                    break;
            }
        }
        finally
        {
            TraderCommit.Actor = null;
            TraderCommit.Running = false;
            tt.focused_body = prev;
        }
    }

    private static void RunBuy(TraderScript trader, Body actor, Job job)
    {
        if (trader.items == null || job.index >= trader.items.Count) return;
        TraderItem item = trader.items[job.index];
        // The offer must still be exactly the one the client saw in the menu.
        if (item == null || item.id != job.itemId || (ushort)item.value != job.value) return;
        Item purchase = TraderScript_TryPurchase_MultiplayerPatch.TryPurchase_rewritten(
            trader, item, actor);
        if (purchase != null) NetObjectRegistry.TryGetSyncInfoOrRegister(purchase, out _);
    }

    private static void RunSell(TraderScript trader, Body actor, Job job)
    {
        if (!ItemSync.TryGetItemSyncInfo(job.sold, out SyncInfo si) || si.item == null) return;
        // Host checks that the actor can physically reach the sold item.
        if (!ItemSync.CheckIfBodyReachThisItem(si, actor, 20f, false)) return;
        if (trader.reputation < 30f) return;
        // Untradeable items are refused.
        if (si.item.Stats != null && si.item.Stats.untradeable) return;
        trader.GiveItem(si.item);
    }

    private static void RunRest(TraderScript trader, Body actor)
    {
        // A local actor runs the vanilla rest; a remote actor only gets its sleep state set
        // directly.
        if (actor.IsBodyLocal()) { trader.DoRest(); return; }
        // A remote actor instead takes a nap in place: sleep state,
        // set consciousness and a forced sleep quality.
        if (!actor.canTakeNap) return;
        actor.sleeping = true;
        actor.consciousness = 30f;
        actor.forcedSleepQuality = Body.SleepQuality.Good;
        if (actor.TryGetNetBody(out NetBody napper)) MedicalSync.ForceHealth(napper);
    }

    private static void Release(Job job)
    {
        // Only Buy jobs hold a slot reservation.
        if (job.op == Op.Buy) Unreserve(job.trader.syncId, job.index);
    }

    private static bool Reserved(knetid trader, byte index)
        => ReservedOffer.TryGetValue(trader, out HashSet<byte> used) && used.Contains(index);

    private static void Reserve(knetid trader, byte index)
    {
        if (!ReservedOffer.TryGetValue(trader, out HashSet<byte> used))
        {
            used = new HashSet<byte>();
            ReservedOffer[trader] = used;
        }
        used.Add(index);
    }

    private static void Unreserve(knetid trader, byte index)
    {
        if (!ReservedOffer.TryGetValue(trader, out HashSet<byte> used)) return;
        used.Remove(index);
        // An empty set is removed so ReservedOffer holds only traders with pending buys.
        if (used.Count == 0) ReservedOffer.Remove(trader);
    }

    // ---- client RPCs -------------------------------------------------------------------

    // Host -> clients: a trader's full authoritative state (wire id first).
    [ClientReceiver(71, true)]
    private static void Client_Snapshot(knetid _, NetDataReader reader)
    {
        MyLiteNetLibExtensions.Get(reader, out knetid traderId);
        if (!NetObjectRegistry.TryGetSyncInfoLive(traderId, out SyncInfo si) || si == null)
        {
            return;
        }

        TraderScript trader;
        // Reading .trader on a stale entry can throw, so it is guarded separately from the null
        // check below.
        try { trader = si.trader; }
        catch (Exception)
        {
            // Stale table value wrapped a destroyed GO/component on scene swap,
            // reading .trader alone can throw before any && guard runs.
            return;
        }

        if (trader == null)
        {
            return;
        }

        Apply(trader, reader);
    }

    // Client -> host: this player opened the trade menu on a given trader -> send it.
    [ServerReceiver(202)]
    private static void Server_Request(knetid clientId, NetDataReader reader)
    {
        MyLiteNetLibExtensions.Get(reader, out knetid traderId);
        TraderScript trader = null;
        string step = "ok";
        if (!NetObjectRegistry.TryGetSyncInfoLive(traderId, out SyncInfo si) || si == null)
        {
            step = "no-sync";
        }
        else
        {
            try { trader = si.trader; }
            catch (Exception e) { step = "throw-" + e.GetType().Name; }
            if (trader == null && step == "ok") step = "no-trader";
        }

        if (trader != null)
        {
            // No reply while items is null; state is published once the trader is activated.
            if (trader.items == null) return; // not activated yet; items come on open.
            // Set the greeting BEFORE publishing so the client reads a consistent pose+menu.
            Body requester = null;
            ScavPlayer requesterPlayer;
            ScavPlayer.TryGetPlayerAndBodyFromClientId(clientId, out requesterPlayer, out requester);
            // The greeting is set before PublishTo so the snapshot carries it.
            TraderScript_MeetPlayer_MultiplayerPatch.EnsureFirstMeet(trader, requester);
            PublishTo(trader, clientId);
        }
    }

    // Client -> host: this player wants to rest at a given trader -> queue the rest command.
    // Validated by the shared trader interaction check; on failure the client gets fresh state.
    [ServerReceiver(225)]
    private static void Server_Rest(knetid clientId, NetDataReader reader)
    {
        MyLiteNetLibExtensions.Get(reader, out knetid traderId);
        if (!TraderSync.Server_TraderInteractionCheck(clientId, traderId, "Rest",
                out ScavPlayer player, out SyncInfo si, out _))
        {
            // A refused rest still sends a fresh snapshot so the client's view matches the host.
            if (NetObjectRegistry.TryGetSyncInfo(traderId, out SyncInfo roomSync)
                && roomSync.trader != null) PublishTo(roomSync.trader, clientId);
            return;
        }

        Submit(Op.Rest, player.body, si);
    }
}
