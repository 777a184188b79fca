/*
 * Hands the Steam lobby host role from the current host to one chosen player, either at the next
 * expedition layer boundary or from the main menu, with or without the saved expedition. All state
 * is static and shared by every role. The original host sends Offer and the target answers. The
 * host then broadcasts Prepare with a member snapshot, streams a hashed checkpoint archive to the
 * target in chunks, gathers Ready and then CommitAck from every other member, and only then asks
 * Steam to change the lobby owner. Update polls every frame for timeouts, disconnects and the
 * owner change, which starts Switch to restart the transport with the target listening. Clients
 * reconnect once the new host publishes the transfer id, send Arrived until the new host sees
 * every member, and then receive Complete; failures go through Abort, which resets the shared
 * fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Steamworks;
using UnityEngine;

namespace Together;

/// <summary>Explicit, authenticated rehosting in the run-to-run gap.</summary>
internal sealed class LobbyHostTransfer : CasualtiesTogetherSingleton
{
    /// <summary>
    /// Both receivers registered in Awake are keyed by this name, and each packet starts with
    /// Protocol so that a peer reading a different packet layout returns early instead of parsing
    /// it.
    /// </summary>
    private const string MessageName = "together.host-transfer.v2";
    private const int Protocol = 2;
    /// <summary>
    /// A 30000-byte checkpoint goes out as chunks at offsets 0, 12288 and 24576, and the last chunk
    /// is 5424 bytes long.
    /// </summary>
    private const int ChunkSize = 12 * 1024;
    /// <summary>
    /// These are sent as a byte, so the declared order is the value a peer reads and must stay the
    /// same on both sides.
    /// </summary>
    private enum Message : byte
    {
        Offer, Answer, Prepare, Begin, Chunk, Ready, Abort, Arrived, Complete, Commit, CommitAck
    }

    /// <summary>
    /// Accepted, Preparing, Switching and Busy are defined as ranges over this order, so inserting
    /// a member between others changes which states those properties cover.
    /// </summary>
    private enum Phase
    {
        Idle, Offered, Accepted, Preparing, Ready, CommitApproved, Switching, Reconnecting, Resuming
    }
    /// <summary>
    /// Sent as a byte, and ClientMessage rejects any value above LobbyOnly.
    /// </summary>
    internal enum TransferMode : byte { NextLayer, LobbyWithSave, LobbyOnly }

    private static LobbyHostTransfer instance;
    /// <summary>
    /// id is the hex GUID of the active transfer, and null means there is none. Nearly every
    /// handler compares an incoming token with it, so resetting it also stops any coroutine that
    /// checks it.
    /// </summary>
    private static string id, targetName, stage, password, runSettings;
    private static ulong lobby, originalHost, target;
    private static Phase phase = Phase.Idle;
    /// <summary>
    /// members is the snapshot taken in Prepare. ready and arrived collect replies from peers other
    /// than the sender of the check, so completion compares their counts with members.Count - 1.
    /// </summary>
    private static HashSet<ulong> members = new(), ready = new(), arrived = new();
    /// <summary>
    /// The new host writes the transfer id under this lobby data key once its listener runs, and
    /// clients in Switch poll the key before connecting.
    /// </summary>
    private const string ReadyLobbyKey = "together_transfer_ready";
    private static readonly HashSet<ulong> commitAcks = new();
    /// <summary>
    /// Set when the original host's connection drops during commit, so that Abort leaves the lobby
    /// instead of staying on a closed endpoint.
    /// </summary>
    private static bool oldConnectionClosed;
    /// <summary>
    /// Realtime second after which a reconnecting client may resend Arrived, spaced 2 seconds
    /// apart.
    /// </summary>
    private static double nextArrival;
    /// <summary>
    /// Realtime second at which Update aborts. It is set by EnterPhase, and on clients also when
    /// Offer or Prepare arrives.
    /// </summary>
    private static double deadline;
    /// <summary>
    /// depth is the biome depth of the layer being finished. expectedBytes and received track how
    /// far the target has reassembled the checkpoint.
    /// </summary>
    private static int depth, expectedBytes, received;
    private static string expectedHash;
    private static byte[] incoming;
    /// <summary>
    /// The world object at request time. Update aborts if a different world becomes current before
    /// preparation, and AtClear only holds Clear for this world.
    /// </summary>
    private static WorldGeneration queuedWorld;
    /// <summary>
    /// Set by ArmBoundary and consumed once by the next matching WorldGeneration.Clear postfix.
    /// </summary>
    private static bool boundaryArmed;
    /// <summary>
    /// On the new host after a handoff that carried the save, loads are redirected to the
    /// transferred slot until a world finishes generating or the lobby changes.
    /// </summary>
    private static bool pendingTransferredLoad;
    private static ulong pendingLoadLobby;
    private static TransferMode mode;
    /// <summary>
    /// For layer transfers, Update calls ContinueRun itself once the target accepts and enough
    /// players are at the layer finish. It is cleared after the single call.
    /// </summary>
    private static bool continueWhenAccepted;
    private static double autoResumeDeadline;
    /// <summary>
    /// Exposed through HoldLobbyAutoStart only while this machine still hosts the same lobby, and
    /// AllowRun clears it.
    /// </summary>
    private static bool holdLobbyAutoStart;
    private static ulong heldLobby;

    private static ulong Local => KSteam.GetLocalUserSteamID().m_SteamID;
    /// <summary>
    /// Spans Accepted through Reconnecting, so it stays true during preparation and switching;
    /// Idle, Offered and Resuming fall outside it.
    /// </summary>
    private static bool Accepted => phase >= Phase.Accepted && phase <= Phase.Reconnecting;
    /// <summary>
    /// Covers Preparing, Ready and CommitApproved, which is the span in which the archive is built,
    /// sent and acknowledged.
    /// </summary>
    private static bool Preparing => phase >= Phase.Preparing && phase <= Phase.CommitApproved;
    private static bool Switching => phase == Phase.Switching || phase == Phase.Reconnecting;
    internal static bool HasRequest => id != null;
    /// <summary>
    /// Only the original host may cancel, and only before the transport switch, because after that
    /// point peers may already be reconnecting to the new host.
    /// </summary>
    internal static bool CanCancel => id != null && Local == originalHost && !Switching;
    internal static bool IncludesSave => mode != TransferMode.LobbyOnly;
    /// <summary>
    /// Auto-continue pauses while an exit selection is open, or while a next-layer offer still
    /// waits for acceptance.
    /// </summary>
    internal static bool PauseAutoContinue => HostTransferUI.SelectingAtExit || (id != null && mode == TransferMode.NextLayer && !Accepted);
    internal static string Status => id == null ? (AwaitingTransferredLoad ? "You are hosting the transferred expedition. Select Resume Expedition." : "No transfer queued.") : $"{targetName}: {(Switching ? "reconnecting players" : Preparing ? "preparing transfer" : Accepted ? "accepted; waiting to continue" : "waiting for acceptance")}";
    internal static bool IsCurrentOffer(string token) => id == token && Local == target && phase == Phase.Offered;
    internal static bool Busy => phase >= Phase.Preparing;
    /// <summary>
    /// Comparing the lobby id keeps a pending flag left from another lobby from having any effect.
    /// </summary>
    internal static bool AwaitingTransferredLoad => pendingTransferredLoad && Net.IsRunning && Net.IsHost && KSteam.LobbyId.m_SteamID == pendingLoadLobby;
    internal static bool HoldLobbyAutoStart => holdLobbyAutoStart && Net.IsRunning && Net.IsHost && KSteam.LobbyId.m_SteamID == heldLobby;

    /// <summary>
    /// Registers both packet receivers under the one name, and hooks world generation completion so
    /// that the pending transferred load is cleared once it has loaded.
    /// </summary>
    private void Awake()
    {
        instance = this;
        Multiplayer.RegisterCustomClientReceiver(MessageName, ClientMessage);
        Multiplayer.RegisterCustomServerReceiver(MessageName, ServerMessage);
        WorldMP.OnWorldgenFinish += OnWorldFinished;
    }

    /// <summary>
    /// Writes the same prefixed line to the plugin log, the in-game console and the multiplayer
    /// status log.
    /// </summary>
    private static void Say(string text)
    {
        Plugin.log?.LogInfo("[LobbyTransfer] " + text);
        ConsoleScript.instance?.LogToConsole("[LobbyTransfer] " + text);
        Multiplayer.DoMultiplayerStatusMessageLog("[LobbyTransfer] " + text);
    }

    /// <summary>
    /// Strings are read with a cap of 32768 characters.
    /// </summary>
    private static string ReadText(NetDataReader r)
    { return r.GetString(32768); }

    /// <summary>
    /// Every packet begins with the protocol int, the message byte and the transfer id (empty when
    /// there is none), and both receivers read these three fields first in that order.
    /// </summary>
    private static NetDataWriter Packet(Message kind)
    { var w = Multiplayer.CreateNamedWriter(MessageName); w.Put(Protocol); w.Put((byte)kind); w.Put(id ?? ""); return w; }

    /// <summary>
    /// Offer and Prepare share this extension, and ClientMessage reads lobby, original host,
    /// target, name and mode in exactly this order.
    /// </summary>
    private static NetDataWriter RequestPacket(Message kind)
    { var w = Packet(kind); w.Put(lobby); w.Put(originalHost); w.Put(target); w.Put(targetName); w.Put((byte)mode); return w; }

    /// <summary>
    /// The timeout is in realtime seconds, and PositiveInfinity means the deadline check in Update
    /// never fires.
    /// </summary>
    private static void EnterPhase(Phase next, double timeout)
    { phase = next; deadline = Time.realtimeSinceStartupAsDouble + timeout; }

    /// <summary>
    /// The ordered reliable channel makes Begin reach the target before its Chunk packets, and
    /// Prepare reach it before Begin.
    /// </summary>
    private static void SendAll(NetDataWriter w)
    { Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost); }
    /// <summary>
    /// Every client reply carries a boolean, and ServerMessage always reads it, even for messages
    /// where it only signals success.
    /// </summary>
    private static void Reply(Message kind, bool yes = true)
    { var w = Packet(kind); w.Put(yes); Net.Client_Send(DeliveryMethod.ReliableOrdered, w); }
    private static ScavPlayer Find(ulong steam) => ScavPlayer.AllPlayers.FirstOrDefault(p => p != null && p.SteamId == steam);
    private static HashSet<ulong> CurrentMembers() => new(from p in ScavPlayer.AllPlayers where p != null select p.SteamId);

    /// <summary>
    /// Runs on the host. It checks that this machine hosts a running Steam session with no transfer
    /// open, and that the recipient is a connected remote player with a Steam id. The mode must fit
    /// the host's position: NextLayer needs an ordinary layer, and the other modes need the main
    /// menu. It then records the request, opens a 60-second Offered phase and sends Offer to the
    /// recipient alone.
    /// </summary>
    internal static void Request(ScavPlayer recipient, TransferMode requestedMode)
    {
        if (!Net.IsRunningSteam || !Net.IsHost || !Net.IsRunning) throw new InvalidOperationException("Only the Steam lobby host can transfer hosting.");
        if (HasRequest || Busy) throw new InvalidOperationException("Wait for or cancel the existing transfer first.");
        if (recipient == null || recipient.IsLocal || recipient.SteamId == 0 || Find(recipient.SteamId) != recipient) throw new ArgumentException("Choose a connected player.");
        if (requestedMode == TransferMode.NextLayer && (!CasualtiesTogetherUtils.Util.IsInWorld() || WorldGeneration.world.generatingWorld || WorldGeneration.world.doPod || WorldGeneration.world.biomeDepth == 10 || SavesystemPatch.PreserveSave)) throw new InvalidOperationException("Transfer from an ordinary expedition layer.");
        if (requestedMode != TransferMode.NextLayer && !CasualtiesTogetherUtils.Util.IsInMainMenu()) throw new InvalidOperationException("Lobby transfer requires the main menu.");
        if (requestedMode == TransferMode.LobbyWithSave && !HasSavedExpedition) throw new InvalidOperationException("No multiplayer expedition is available to transfer.");
        mode = requestedMode;
        // Only a layer transfer makes Update continue the run automatically after acceptance.
        continueWhenAccepted = mode == TransferMode.NextLayer;
        id = Guid.NewGuid().ToString("N");
        targetName = recipient.playerName; target = recipient.SteamId; originalHost = Local;
        // The world captured here lets Update detect a run change before preparation begins.
        lobby = KSteam.LobbyId.m_SteamID; queuedWorld = WorldGeneration.world; EnterPhase(Phase.Offered, 60);
        Net.Server_SendTo(DeliveryMethod.ReliableOrdered, RequestPacket(Message.Offer), recipient.playerId);
        Say($"Waiting for {targetName} to accept hosting. Keep your game open until the transfer completes.");
    }

    /// <summary>
    /// A saved multiplayer expedition needs both the save file and the rules file in the
    /// multiplayer save folder.
    /// </summary>
    internal static bool HasSavedExpedition => File.Exists(Path.Combine(SavesystemPatch.mpsavefolder, "save.sv"))
        && File.Exists(Path.Combine(SavesystemPatch.mpsavefolder, "mp_rules.json"));

    internal static string OfferWarning(TransferMode value) => value == TransferMode.LobbyOnly
        ? "You will become the lobby host. Your saved expedition will not be replaced. Everyone will stay in the lobby."
        : "Accepting will replace your active multiplayer expedition with the host's expedition. Your previous multiplayer save will be backed up. Other save slots, including separate QoL slots, are kept.\n\nYour character is restored if it exists in this expedition; otherwise you join with a fresh character.\n\n" + (value == TransferMode.NextLayer ? "After this layer is continued and everyone reconnects, the expedition resumes automatically." : "Everyone stays in the lobby. Choose Resume Expedition when ready.");

    /// <summary>
    /// Runs on the target. Accepting removes the deadline because a layer transfer may wait
    /// indefinitely for the layer to continue. Declining sends the reply first and then resets
    /// local state.
    /// </summary>
    internal static void AnswerOffer(string token, bool yes)
    {
        if (!IsCurrentOffer(token)) throw new InvalidOperationException("This offer is no longer available.");
        if (yes) EnterPhase(Phase.Accepted, double.PositiveInfinity);
        Reply(Message.Answer, yes);
        Say(yes ? "Hosting accepted. " + (mode == TransferMode.NextLayer ? "Waiting for the layer to continue." : "Preparing lobby transfer.") : "Hosting declined.");
        if (!yes) Reset();
    }

    internal static void Cancel()
    {
        if (!CanCancel) throw new InvalidOperationException("Transfer can no longer be cancelled.");
        Abort("Cancelled by host.");
    }

    /// <summary>
    /// Handles every host-to-client packet. Offer and Prepare create or refresh the transfer on any
    /// client, and other messages count only when they match the active id and phase. Any
    /// exception, including the explicit InvalidDataException checks, tells the host this client is
    /// not ready and then aborts locally.
    /// </summary>
    private static void ClientMessage(NetDataReader r)
    {
        try
        {
            // Packets over 100000 bytes are dropped unread; a full chunk carries 12288 data bytes
            // plus its header.
            if (r.AvailableBytes > 100000) return;
            if (r.GetInt() != Protocol) return;
            var msg = (Message)r.GetByte(); string transfer = ReadText(r);
            // Ids must be 32 hex digits, the "N" format produced in Request, and anything else is
            // ignored.
            if (!Guid.TryParseExact(transfer, "N", out _)) return;
            if (msg == Message.Offer || msg == Message.Prepare)
            {
                ulong lobbyId = r.GetULong(), original = r.GetULong(), recipient = r.GetULong();
                string name = ReadText(r); TransferMode requestedMode = (TransferMode)r.GetByte();
                if (requestedMode > TransferMode.LobbyOnly) throw new InvalidDataException("Unknown host transfer mode.");
                // Setup is accepted only from the Steam owner of the lobby this client is in, so a
                // packet naming a different original host is dropped.
                if (!Net.IsClient || lobbyId != KSteam.LobbyId.m_SteamID || original != SteamMatchmaking.GetLobbyOwner(new CSteamID(lobbyId)).m_SteamID) return;
                // A client tracks one transfer at a time, and a different id while one is active
                // is ignored.
                if (id != null && id != transfer) return;
                if (msg == Message.Offer && recipient != Local) return;
                // The target ignores Prepare unless it accepted this same transfer, while other
                // members adopt Prepare without ever seeing an Offer.
                if (msg == Message.Prepare && recipient == Local && (id != transfer || !Accepted)) return;
                // The target agreed to one specific mode, so a different mode on Prepare aborts
                // the transfer.
                if (msg == Message.Prepare && recipient == Local && mode != requestedMode) throw new InvalidDataException("Save option changed after acceptance.");
                mode = requestedMode;
                // Non-target members first meet the transfer at Prepare, so they start at Offered
                // and are moved to Preparing below.
                if (id == null) phase = Phase.Offered;
                id = transfer; lobby = lobbyId; originalHost = original; target = recipient; targetName = name;
                // An Offer gives 60 seconds to answer, and Prepare gives 120 seconds to finish
                // preparing.
                deadline = Time.realtimeSinceStartupAsDouble + (msg == Message.Offer ? 60 : 120);
                if (msg == Message.Offer) { Say(OfferWarning(mode)); HostTransferUI.ShowOffer(transfer, Find(original)?.playerName ?? "The host", mode); return; }
                // The rest of Prepare is the password, run settings, depth, member count and then
                // that many Steam ids, matching the writer in Prepare().
                password = ReadText(r); runSettings = ReadText(r); depth = r.GetInt(); int count = r.GetInt();
                // The range 2 to 200 matches the host's own check in Prepare.
                if (count is < 2 or > 200) throw new InvalidDataException("Invalid member count.");
                members = new HashSet<ulong>(); for (int i = 0; i < count; i++) members.Add(r.GetULong());
                // A duplicate id makes the set smaller than count, so it fails the same check as a
                // missing host, target or local player.
                if (!members.Contains(Local) || !members.Contains(target) || !members.Contains(originalHost) || members.Count != count) throw new InvalidDataException("Invalid members.");
                if (phase < Phase.Preparing) phase = Phase.Preparing;
                // At a layer exit the client goes back to the lobby too: it gets ready only there.
                if (mode == TransferMode.NextLayer && CasualtiesTogetherUtils.Util.IsInWorld()) PlayerCamera.main.ToMainMenu();
                Say(mode == TransferMode.NextLayer ? "Returning to the lobby to transfer hosting and resume the expedition." : "Transferring lobby hosting. Please wait.");
                return;
            }
            // From here on, only packets for the active transfer are considered.
            if (id != transfer) return;
            // Once switching, Abort packets are ignored because the old transport is gone; Update
            // handles any failure from then on.
            if (msg == Message.Abort && !Switching) { Say("Transfer cancelled; the original host remains in control."); Reset(); return; }
            // Commit is acknowledged only after this client has reported Ready, and a repeated
            // Commit in CommitApproved is acknowledged again.
            if (msg == Message.Commit && (phase == Phase.Ready || phase == Phase.CommitApproved)) { phase = Phase.CommitApproved; Reply(Message.CommitAck); return; }
            // Complete is honoured only while switching and only when this client's current lobby
            // owner is the target.
            if (msg == Message.Complete && Switching) { if (!Net.IsClient || KSteam.CURRENT_LOBBY.ownerID.m_SteamID != target) return; string summary = $"Host transfer complete. {targetName} is now hosting. {(mode == TransferMode.NextLayer ? "The expedition is resuming. " : "")}{(Local == originalHost ? "You can safely quit." : "The former host can safely quit.")}"; Say(summary); HostTransferUI.NotifyComplete(summary); Reset(); return; }
            // Begin and Chunk are meant only for the target during preparation.
            if (!Preparing || Local != target) return;
            if (msg == Message.Begin)
            {
                // Duplicate or out-of-order headers must not erase or leak an
                // already verified checkpoint.
                if (incoming != null || stage != null) throw new InvalidDataException("Duplicate checkpoint header.");
                // The buffer for the whole archive is allocated once here, after the size and hash
                // length checks, and Chunk fills it.
                expectedBytes = r.GetInt(); expectedHash = ReadText(r);
                if (expectedBytes is < 1 or > TransferArchive.MaxBytes || expectedHash.Length != 64) throw new InvalidDataException("Invalid checkpoint size/hash.");
                incoming = new byte[expectedBytes]; received = 0; return;
            }
            if (msg == Message.Chunk)
            {
                int offset = r.GetInt(), length = r.GetInt();
                // Chunks must arrive in order with no gaps: the offset must equal the bytes
                // received so far, and the length may not exceed ChunkSize, the remaining expected
                // bytes or the bytes left in the packet. With expectedBytes 30000 and received
                // 24576, a 5424-byte chunk at offset 24576 is accepted, while one at offset 12288
                // throws.
                if (incoming == null || offset != received || length is < 1 or > ChunkSize || length > expectedBytes - received || length > r.AvailableBytes) throw new InvalidDataException("Invalid checkpoint chunk.");
                var chunk = new byte[length]; r.GetBytes(chunk, length); Buffer.BlockCopy(chunk, 0, incoming, received, chunk.Length); received += chunk.Length;
                // Once every byte is in, the hash is checked before anything is staged. The
                // archive is then staged under the save folder and validated for the target; per
                // the message, existing saves stay untouched until Switch installs it.
                if (received == expectedBytes)
                {
                    if (TransferArchive.Hash(incoming) != expectedHash) throw new InvalidDataException("Checkpoint hash mismatch.");
                    stage = TransferArchive.Stage(incoming, SavesystemPatch.mpsavefolder, transfer);
                    if (mode == TransferMode.NextLayer) TransferArchive.ValidateCheckpoint(stage, target, depth, members);
                    else TransferArchive.ValidateSaved(stage, target);
                    // Clearing incoming while stage is now set makes any later Begin count as a
                    // duplicate.
                    incoming = null; Say("Checkpoint verified and staged; existing saves untouched.");
                }
            }
        }
        catch (Exception e) { Say($"Transfer packet rejected: {e.Message}"); if (id != null && !Switching) { try { Reply(Message.Ready, false); } catch { } } Abort("Transfer packet could not be processed."); }
    }

    /// <summary>
    /// Handles client replies on the host. Only replies for the active id from a known player
    /// count. Answer must come from the target, Ready and CommitAck from snapshot members, and
    /// Arrived is taken only by the new host.
    /// </summary>
    private static void ServerMessage(ScavPlayer p, NetDataReader r)
    {
        try
        {
            if (r.GetInt() != Protocol) return;
            var msg = (Message)r.GetByte(); string transfer = ReadText(r); bool positive = r.GetBool();
            if (transfer != id || id == null || p == null) return;
            // A menu transfer starts preparing as soon as the target accepts, but only if the host
            // is still in the main menu. Layer transfers instead wait for ArmBoundary and the
            // Clear hook.
            if (msg == Message.Answer && p.SteamId == target && (phase == Phase.Offered || phase == Phase.Accepted)) { if (!positive) { Abort("Recipient declined."); return; } EnterPhase(Phase.Accepted, double.PositiveInfinity); Say($"{targetName} accepted. {(mode == TransferMode.NextLayer ? "Transfer will run when the layer continues." : "Preparing the lobby transfer.")}"); if (mode != TransferMode.NextLayer) { if (!CasualtiesTogetherUtils.Util.IsInMainMenu()) { Abort("The host left the lobby before acceptance."); return; } EnterPhase(Phase.Preparing, 120); instance.StartCoroutine(Safe(Prepare())); } }
            else if (msg == Message.Ready && Preparing && members.Contains(p.SteamId)) { if (!positive) { Abort("A peer could not prepare."); return; } ready.Add(p.SteamId); }
            else if (msg == Message.CommitAck && phase == Phase.CommitApproved && members.Contains(p.SteamId) && positive) commitAcks.Add(p.SteamId);
            else if (msg == Message.Arrived && Switching && Local == target && members.Contains(p.SteamId) && positive) arrived.Add(p.SteamId);
        }
        catch (Exception e) { Plugin.log?.LogWarning("[LobbyTransfer] Rejected reply: " + e.Message); }
    }

    /// <summary>
    /// Per-frame driver for every role. The order matters: the resume step comes first, then stale
    /// pending loads are dropped, then lobby, timeout and membership checks, then the automatic
    /// layer continue, then preparation and commit, and finally reconnection.
    /// </summary>
    private void Update()
    {
        if (phase == Phase.Resuming)
        {
            // Resuming exists only on the new host after a layer handoff. It calls LoadRun once
            // the menu and pre-run script exist, or gives up with a message after the 30-second
            // autoResumeDeadline.
            if (!AwaitingTransferredLoad) { phase = Phase.Idle; return; }
            if (CasualtiesTogetherUtils.Util.IsInMainMenu() && PreRunScript.instance != null)
            {
                phase = Phase.Idle;
                try { PreRunScript.instance.LoadRun(); }
                catch (Exception e) { Say("Automatic resume failed: " + e.Message + ". Your transferred save is preserved. Select Resume Expedition."); }
            }
            else if (Time.realtimeSinceStartupAsDouble > autoResumeDeadline)
            {
                phase = Phase.Idle; Say("The expedition is ready. Select Resume Expedition to continue.");
            }
            return;
        }
        // Forget a pending transferred load once the hosted lobby is left.
        if (pendingTransferredLoad && (!Net.IsRunning || KSteam.LobbyId.m_SteamID != pendingLoadLobby)) pendingTransferredLoad = false;
        if (id == null) return;
        if (!Switching)
        {
            // Before switching, leaving the Steam lobby quietly drops the transfer. During
            // switching the same loss is an abort, because the old transport is already detached.
            if (!Net.IsRunningSteam || KSteam.LobbyId.m_SteamID != lobby)
            { Reset(); return; }
        }
        else if (!KSteam.IS_IN_LOBBY || KSteam.LobbyId.m_SteamID != lobby || (phase == Phase.Reconnecting && !Net.IsRunning))
        { Abort("The lobby disconnected during handoff."); return; }
        // For example, Preparing entered at realtime 500 gets deadline 620, so at 620.1 the
        // transfer aborts with the preparation message.
        if (Time.realtimeSinceStartupAsDouble > deadline) { Abort(Switching ? "Reconnect timed out. Save/backups preserved; do not assume completion." : "Preparation timed out; no transfer confirmed."); return; }
        // The original host aborts before switching if it has lost the host role or the target has
        // left.
        if (!Switching && Local == originalHost && (!Net.IsHost || Find(target) == null)) { Abort("Host or target disconnected."); return; }
        // Before preparation, a different current world means the run moved on without the
        // transfer.
        if (!Busy && Local == originalHost && queuedWorld != WorldGeneration.world) { Abort("Run changed before transfer."); return; }
        // The layer is continued only once, and only when the target has accepted, a world exists
        // and is not generating, and enough players have reached the layer finish.
        if (phase == Phase.Accepted && continueWhenAccepted && Local == originalHost && CasualtiesTogetherUtils.Util.IsInWorld() && !WorldGeneration.world.generatingWorld && ServerMain.CheckIfEnoughPeopleAreAtLayerFinish()) { continueWhenAccepted = false; WorldGeneration.world.ContinueRun(); return; }
        if (Preparing)
        {
            // Steam lobby ownership is the status view's source of truth. Once
            // it names the target, the packaging phase is over.
            if (SteamMatchmaking.GetLobbyOwner(new CSteamID(lobby)).m_SteamID == target)
            {
                // A client that sees the owner change before acknowledging Commit aborts. The
                // phase is set to Switching first so that Abort takes the leave-lobby path.
                if (Local != originalHost && phase != Phase.CommitApproved) { phase = Phase.Switching; Abort("Steam ownership changed before preparation was acknowledged."); return; }
                BeginSwitch(); return;
            }
            // A non-host member reports Ready once it is in the menu. The target also waits for
            // the checkpoint to be staged when the save is included.
            if (Local != originalHost && phase == Phase.Preparing && CasualtiesTogetherUtils.Util.IsInMainMenu() && (Local != target || !IncludesSave || stage != null)) { Reply(Message.Ready); phase = Phase.Ready; }
            // The host proceeds when every other member is ready; with 4 members, that means 3
            // Ready replies.
            if (Local == originalHost && CasualtiesTogetherUtils.Util.IsInMainMenu() && ready.Count == members.Count - 1)
            {
                if (!CurrentMembers().SetEquals(members)) { Abort("Lobby membership changed."); return; }
                // Commit runs in two steps. The first pass broadcasts Commit and returns, and
                // later frames wait for every CommitAck before asking Steam for the owner change.
                if (phase != Phase.CommitApproved) { SendAll(Packet(Message.Commit)); phase = Phase.CommitApproved; return; }
                if (commitAcks.Count != members.Count - 1) return;
                // If Steam refuses, the transfer aborts. On success the host switches in this
                // frame, and clients follow when their owner check sees the target.
                if (!SteamMatchmaking.SetLobbyOwner(new CSteamID(lobby), new CSteamID(target))) { Abort("Steam declined ownership change."); return; }
                BeginSwitch(); return;
            }
        }
        else if (phase == Phase.Reconnecting && Net.IsConnected && CasualtiesTogetherUtils.Util.IsInMainMenu() && ScavPlayer.LocalPlayer != null && KSteam.CURRENT_LOBBY.ownerID.m_SteamID == target)
        {
            // Non-target clients resend Arrived every 2 seconds until Complete resets them.
            if (Local != target && Time.realtimeSinceStartupAsDouble >= nextArrival) { Reply(Message.Arrived); nextArrival = Time.realtimeSinceStartupAsDouble + 2; }
            // The new host completes once every other member has arrived and the live player set
            // equals the snapshot exactly. It broadcasts Complete and resets, and for a layer
            // transfer it then enters Resuming with a 30-second window.
            if (Local == target && arrived.Count == members.Count - 1) { if (!CurrentMembers().SetEquals(members)) return; SendAll(Packet(Message.Complete)); bool resume = mode == TransferMode.NextLayer; string summary = resume ? "Host transfer complete. You are hosting. Resuming the expedition automatically." : (IncludesSave ? "Host transfer complete. You are hosting the transferred expedition. Select Resume Expedition when ready." : "Host transfer complete. You are hosting this lobby. Your saved expedition was kept."); Say(summary); HostTransferUI.NotifyComplete(summary); Reset(); if (resume) { phase = Phase.Resuming; autoResumeDeadline = Time.realtimeSinceStartupAsDouble + 30; } }
        }
    }

    /// <summary>
    /// Safe to call twice, since Update and HandlePlannedDisconnect can both reach it; the
    /// 90-second deadline covers the whole reconnect.
    /// </summary>
    private static void BeginSwitch()
    {
        if (Switching) return;
        EnterPhase(Phase.Switching, 90);
        instance.StartCoroutine(Safe(Switch()));
    }

    /// <summary>
    /// Invoked from the Steam/Lite network error path instead of leaving the
    /// controller stranded. Only a disconnect whose Steam owner has provably
    /// changed may adopt the role.
    /// </summary>
    internal static bool HandlePlannedDisconnect(ulong peer)
    {
        if (id == null || Local == originalHost || peer != originalHost || (phase != Phase.CommitApproved && phase != Phase.Switching) || !CasualtiesTogetherUtils.Util.IsInMainMenu() || KSteam.LobbyId.m_SteamID != lobby) return false;
        // The flag is set even when Steam does not yet name the target, so that a later Abort
        // leaves the lobby rather than staying on the dropped connection.
        oldConnectionClosed = true;
        if (SteamMatchmaking.GetLobbyOwner(new CSteamID(lobby)).m_SteamID == target) BeginSwitch();
        return true;
    }

    /// <summary>
    /// Host coroutine, run under Safe. It snapshots the members, builds the archive for the mode
    /// (none for LobbyOnly), keeps a recovery copy, broadcasts Prepare and sends a layer host to
    /// the menu. From the next frame it streams Begin and the chunks to the target, waiting for
    /// TransferTransport.CanSendCheckpoint before each chunk.
    /// </summary>
    private static IEnumerator Prepare()
    {
        // Users may continue while the host waits. A late-accepted prior offer
        // must never borrow the newer transfer's identity.
        string transfer = id;
        members = CurrentMembers();
        // An id of 0 is a player without a Steam id, and the 2 to 200 bound matches the client's
        // check.
        if (members.Contains(0ul) || members.Count < 2 || members.Count > 200) throw new InvalidOperationException("Unsupported lobby members.");
        string live = SavesystemPatch.mpsavefolder;
        byte[] checkpoint = mode == TransferMode.NextLayer ? CaptureCheckpoint(live) : mode == TransferMode.LobbyWithSave ? TransferArchive.BuildSaved(live, target) : null;
        if (checkpoint != null)
        {
            // The recovery copy is written before anything is sent, so a failed handoff still
            // leaves the archive on disk.
            string recovery = TransferArchive.RecoveryFolder(live, id); Directory.CreateDirectory(recovery);
            File.WriteAllBytes(Path.Combine(recovery, "checkpoint.zip"), checkpoint);
        }
        // These inputs are required by the target join but are never stored in the archive.
        password = Multiplayer.INPUT_PASSWORD == null ? "" : (Multiplayer.INPUT_PASSWORD ?? "");
        // A transfer with a saved expedition reuses that save's run settings when they exist;
        // otherwise the current settings are compiled.
        runSettings = mode == TransferMode.LobbyWithSave ? TransferArchive.SavedRunSettings(live) ?? WorldMP.CompileRunSettings() : WorldMP.CompileRunSettings();

        // The field order must match the Prepare parse in ClientMessage.
        var details = RequestPacket(Message.Prepare); details.Put(password); details.Put(runSettings); details.Put(depth); details.Put(members.Count);
        foreach (ulong member in members) details.Put(member);
        SendAll(details);
        // The layer host leaves the world here, while the Clear hook keeps the vanilla clear
        // suspended.
        if (mode == TransferMode.NextLayer)
        {
            Multiplayer.showMultiplayerMenu = true;
            PlayerCamera.main.ToMainMenu();
            Say("Expedition saved. Returning to the lobby before switching host.");
        }
        // The yield lets the menu change happen before streaming starts. The id is checked again
        // because Abort may have reset it in the meantime.
        yield return null;
        if (id != transfer || checkpoint == null) yield break;
        var begin = Packet(Message.Begin); begin.Put(checkpoint.Length); begin.Put(TransferArchive.Hash(checkpoint));
        Net.Server_SendTo(DeliveryMethod.ReliableOrdered, begin, Find(target).playerId);
        for (int offset = 0; offset < checkpoint.Length;)
        {
            while (id == transfer && !TransferTransport.CanSendCheckpoint(target)) yield return null;
            if (id != transfer) yield break;
            var part = new byte[Math.Min(ChunkSize, checkpoint.Length - offset)];
            Buffer.BlockCopy(checkpoint, offset, part, 0, part.Length);
            var chunk = Packet(Message.Chunk); chunk.Put(offset); chunk.Put(part.Length); chunk.Put(part);
            Net.Server_SendTo(DeliveryMethod.ReliableOrdered, chunk, Find(target).playerId);
            // Chunk indices 3, 7, 11 and so on yield, so at most four chunks (48 KiB) are sent
            // between these yields.
            if ((offset / ChunkSize) % 4 == 3) yield return null;
            offset += ChunkSize;
        }
    }

    /// <summary>
    /// Copies the current save folder into recovery and records each member's species. It then
    /// saves through the TransferTransport.SelectQoLSave scope and checks that every member's
    /// STEAM_ save file was written. Finally it reapplies the recorded species, normalizes the
    /// folder and builds the archive for the target.
    /// </summary>
    private static byte[] CaptureCheckpoint(string root)
    {
        if (Directory.Exists(root)) TransferArchive.CopyTree(root, Path.Combine(TransferArchive.RecoveryFolder(root, id), "source-before-checkpoint"));
        var species = new Dictionary<ulong, (string Character, int Slot)>();
        foreach (ulong steam in members)
            if (PlayerCheckpoint.TryReadSpecies("STEAM_" + steam, out string character, out int slot))
                species[steam] = (character, slot);

        // A successful write must create or advance each participant's
        // profile-local STEAM_ file.
        var before = members.Select(s => Path.Combine(root, "STEAM_" + s, "save.sv")).ToDictionary(path => path, path => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue);
        using (TransferTransport.SelectQoLSave()) SaveSystem.SaveGame();
        foreach (var item in before)
            if (!File.Exists(item.Key) || File.GetLastWriteTimeUtc(item.Key) == item.Value) throw new IOException("A fresh player save was not written: " + item.Key);
        foreach (var item in species) PlayerCheckpoint.RememberSpecies("STEAM_" + item.Key, item.Value.Character, item.Value.Slot);
        TransferArchive.NormalizeSource(root, originalHost, depth, members, id);
        return TransferArchive.Build(root, target, depth, members);
    }

    /// <summary>
    /// Runs on every member once Steam names the target. After one frame it detaches the old
    /// transport. The target installs the staged save if one is included, starts listening, arms
    /// the pending load and auto-start hold, and publishes the id; the other members wait for that
    /// id before starting their client transport.
    /// </summary>
    private static IEnumerator Switch()
    {
        string transfer = id;
        bool host = Local == target;
        // The transport is only switched from the lobby menu.
        if (!CasualtiesTogetherUtils.Util.IsInMainMenu()) throw new InvalidOperationException("Refusing transport switch outside lobby.");
        yield return null;
        if (id != transfer) yield break;
        TransferTransport.Detach();
        if (!host)
        {
            // Clients wait until the new host announces its listener.
            while (id == transfer && SteamMatchmaking.GetLobbyData(new CSteamID(lobby), ReadyLobbyKey) != transfer) yield return null;
            if (id != transfer) yield break;
        }
        else if (IncludesSave) TransferArchive.Install(stage, SavesystemPatch.mpsavefolder, transfer);
        TransferTransport.Start(host, lobby, target, password, runSettings, IncludesSave);
        phase = Phase.Reconnecting;
        if (host)
        {
            // Menu transfers hold the lobby's auto-start, and a transfer that carried the save
            // routes the next load to it.
            pendingTransferredLoad = IncludesSave; pendingLoadLobby = lobby;
            holdLobbyAutoStart = mode != TransferMode.NextLayer; heldLobby = lobby;
            if (!SteamMatchmaking.SetLobbyData(new CSteamID(lobby), ReadyLobbyKey, transfer)) throw new IOException("Could not announce the new host listener.");
        }
        Say(host ? "New host listening; waiting for lobby reconnections." : "Reconnecting to the new host's lobby.");
    }

    /// <summary>
    /// Peers are told to abort only by a host that has not begun switching. After switching, or
    /// once the old connection has closed, this machine leaves the lobby and resets networking.
    /// </summary>
    private static void Abort(string reason)
    {
        if (id == null) return;
        if (Net.IsHost && !Switching) try { SendAll(Packet(Message.Abort)); } catch { }
        Say(reason);
        // A closed server endpoint cannot be meaningfully revived after a
        // cancelled handoff. Leave cleanly so a stale IsRunning client cannot
        // later arm another transfer from the menu.
        if (Switching || oldConnectionClosed)
        {
            Say("Handoff incomplete. Rehost from the preserved save; no completion was confirmed.");
            KSteam.LeaveLobbyAndResetNet(roomMessage: true);
        }
        Reset();
    }

    /// <summary>
    /// Clears the per-transfer fields. mode, pendingTransferredLoad and holdLobbyAutoStart are left
    /// untouched, so they outlive a completed handoff.
    /// </summary>
    private static void Reset()
    {
        runSettings = password = stage = targetName = id = null; incoming = null; target = originalHost = lobby = 0;
        phase = Phase.Idle; boundaryArmed = false; queuedWorld = null; ready.Clear(); arrived.Clear(); members.Clear(); nextArrival = 0; oldConnectionClosed = false; commitAcks.Clear(); continueWhenAccepted = false;
    }

    /// <summary>
    /// Clears the pending load on the new host once a world exists after generation.
    /// </summary>
    private static void OnWorldFinished()
    {
        // The transferred expedition has been loaded once a world exists.
        if (AwaitingTransferredLoad && CasualtiesTogetherUtils.Util.IsInWorld()) pendingTransferredLoad = false;
    }

    /// <summary>
    /// Only the registered instance unhooks the event and clears the shared state.
    /// </summary>
    private void OnDestroy() { if (ReferenceEquals(instance, this)) { WorldMP.OnWorldgenFinish -= OnWorldFinished; Reset(); instance = null; } }

    /// <summary>Returns false when a user-selected save/restart must wait.</summary>
    internal static bool AllowRun(bool load)
    {
        // A user run is blocked while preparing or switching, and whenever a menu transfer is
        // open. A layer request is allowed through because it needs the run to continue.
        if (Busy || (HasRequest && mode != TransferMode.NextLayer)) { Say("Wait for host transfer to finish."); return false; }
        holdLobbyAutoStart = false;
        // Starting a normal new run abandons the handed-over expedition.
        if (!load) pendingTransferredLoad = false;
        return true;
    }

    /// <summary>Called after the driver has saved a normal next-layer boundary.</summary>
    internal static void ArmBoundary(WorldGeneration world, bool twice)
    {
        // Applies only on the original host with an open request that has not started preparing.
        if (id == null || Local != originalHost || Busy) return;
        // Double descents, pods, depth 10 and preserved saves are rejected here, as Request does
        // for layer transfers.
        if (!Accepted || twice || world.doPod || world.biomeDepth == 10 || SavesystemPatch.PreserveSave)
        { Abort("Transfer requires acceptance and an ordinary single-layer descent. Continuing normally."); return; }
        // Acceptance does not imply finishing has been requested. Keep the
        // transfer open until the very next vanilla clear/reset path.
        boundaryArmed = true;
    }

    /// <summary>
    /// Patches TryLoadGame and HasSave so that, while a transferred load is pending, both run
    /// inside the slot selection from TransferTransport.SelectQoLSave, which the finalizer
    /// releases.
    /// </summary>
    [HarmonyPatch]
    private static class TransferredSaveSlot
    {
        [HarmonyTargetMethods]
        private static MethodBase[] TargetMethods()
        {
            return new MethodBase[] { typeof(SaveSystem).GetMethod(nameof(SaveSystem.TryLoadGame)),
                typeof(SaveSystem).GetMethod(nameof(SaveSystem.HasSave)) };
        }

        /// <summary>
        /// Priority.First makes the selection take effect before other prefixes on these methods.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix(out IDisposable __state)
        {
            __state = AwaitingTransferredLoad ? TransferTransport.SelectQoLSave() : null;
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, IDisposable __state)
        {
            // Restore the slot selection and pass any exception through unchanged.
            __state?.Dispose();
            return __exception;
        }
    }

    /// <summary>
    /// Wraps the enumerator that Clear returns, so the vanilla clear waits for preparation and
    /// switching to finish.
    /// </summary>
    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.Clear))]
    private static class AtClear
    {
        [HarmonyPostfix]
        private static void Postfix(WorldGeneration __instance, ref IEnumerator __result)
        {
            // Acts once, only for the queued world and only on the host.
            if (!boundaryArmed || __instance != queuedWorld || !Net.IsHost) return;
            // The depth is taken from the layer being cleared, and preparation gets 120 seconds.
            boundaryArmed = false; depth = __instance.biomeDepth; EnterPhase(Phase.Preparing, 120);
            __result = Hold(__result);
        }

        /// <summary>
        /// Runs Prepare in parallel and yields until the transfer leaves Preparing and Switching or
        /// its id changes. It then runs the original clear only if a world still exists, and
        /// disposes it either way.
        /// </summary>
        private static IEnumerator Hold(IEnumerator original)
        {
            string transfer = id;
            instance.StartCoroutine(Safe(Prepare()));
            while (id == transfer && (Preparing || Switching)) yield return null;
            // After the old client leaves, there may be no world. The original
            // Clear coroutine only continues while one remains.
            if (CasualtiesTogetherUtils.Util.IsInWorld()) while (original.MoveNext()) yield return original.Current;
            (original as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Steps the enumerator by hand, because C# does not allow yield return inside a try block that
    /// has a catch. An exception from any step aborts the transfer instead of escaping the
    /// coroutine, and the inner enumerator is disposed in every case.
    /// </summary>
    private static IEnumerator Safe(IEnumerator work)
    {
        try
        {
            while (true)
            {
                object current;
                try { if (!work.MoveNext()) break; current = work.Current; }
                catch (Exception e) { Abort("Transfer failed: " + e.Message + ". Recovery files were preserved."); break; }
                yield return current;
            }
        }
        finally
        {
            (work as IDisposable)?.Dispose();
        }
    }
}
