/*
 * Carries the game's netcode over Steam networking sockets, either as host with a P2P listen
 * socket or as client with one connection to the lobby owner. Each connection is a
 * SteamConnectionData held in byConnection by handle and in connectionMapping by Steam id; on the
 * host it also enters clients, under its player id, once its introduction is accepted.
 * OnStatusChanged admits lobby members and tears down closed connections, while PollEvents drains
 * incoming messages and routes them to OnIntroduction, Net.ServerReceive or Net.ClientReceive.
 * Lost is the shared cleanup that reports accepted clients to ServerMain, and Shutdown stops both
 * polling and callbacks.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using Steamworks;

namespace Together;

/// <summary>
/// The Steam sockets transport: the host listens on a P2P socket for the members of its lobby, a client
/// connects to the lobby's owner and sends its introduction (Multiplayer.GetClientConnectIntroductionPacket)
/// as its first message. Connections are kept by the other end's Steam id.
/// </summary>
public class TransportSteamworks : NetTransport
{
    /// <summary>The virtual port of the game's connections (BrowserSteamPing uses its own).</summary>
    public const int VirtualPort = 0;

    /// <summary>One connection: the other end's Steam id and, on the host, the player id it was given.</summary>
    public class SteamConnectionData
    {
        public HSteamNetConnection connection;
        public ulong steamId;
        /// <summary>
        /// Meaningful only once accepted is true.
        /// </summary>
        public knetid clientId;
        /// <summary>
        /// Set by OnIntroduction; while false, the host treats the next message on this connection
        /// as its introduction.
        /// </summary>
        public bool accepted;
    }

    /// <summary>The connections by the other end's Steam id.</summary>
    public readonly Dictionary<ulong, SteamConnectionData> connectionMapping = new Dictionary<ulong, SteamConnectionData>();
    /// <summary>
    /// A second index over the same objects as connectionMapping, keyed by handle, which status
    /// callbacks and PollEvents use.
    /// </summary>
    private readonly Dictionary<HSteamNetConnection, SteamConnectionData> byConnection = new Dictionary<HSteamNetConnection, SteamConnectionData>();
    /// <summary>
    /// Host only: accepted connections by player id, the only map ServerSend, FlushNagle and
    /// DisconnectClient consult.
    /// </summary>
    private readonly Dictionary<knetid, SteamConnectionData> clients = new Dictionary<knetid, SteamConnectionData>();
    private static readonly SteamNetworkingConfigValue_t[] NoOptions = Array.Empty<SteamNetworkingConfigValue_t>();
    /// <summary>
    /// Reused receive buffer of 64 slots; each slot is nulled once its message is taken.
    /// </summary>
    private readonly byte[][] received = new byte[64][];
    /// <summary>
    /// Held so Shutdown can unregister it.
    /// </summary>
    private readonly Callback<SteamNetConnectionStatusChangedCallback_t> statusCallback;
    /// <summary>
    /// Invalid until CreateServerSocket succeeds; OnStatusChanged admits only connections arriving
    /// on it.
    /// </summary>
    private HSteamListenSocket listen = HSteamListenSocket.Invalid;
    /// <summary>
    /// Client only: the connection to the host, null before connecting and after Shutdown.
    /// </summary>
    private SteamConnectionData server;
    private bool isServer;
    /// <summary>
    /// Set by Shutdown and never cleared in this class, so PollEvents and OnStatusChanged stay
    /// inert afterwards.
    /// </summary>
    private bool shuttingDown;

    public bool IsInitialized => KSteam.Loaded;
    public override bool IsServer => isServer;

    public TransportSteamworks()
    {
        // Without Steam no callback is created; Shutdown tolerates the null with ?.
        if (IsInitialized) statusCallback = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(OnStatusChanged);
    }

    /// <summary>The host's listen socket.</summary>
    public bool CreateServerSocket()
    {
        isServer = true;
        // Prepares Steam's relay network, which P2P connections can route through.
        SteamNetworkingUtils.InitRelayNetworkAccess();
        listen = SteamNetworkingSockets.CreateListenSocketP2P(VirtualPort, 0, NoOptions);
        return listen != HSteamListenSocket.Invalid;
    }

    /// <summary>A connection to the owner of the current lobby.</summary>
    public bool CreateClientSocket()
    {
        isServer = false;
        SteamNetworkingUtils.InitRelayNetworkAccess();
        var identity = default(SteamNetworkingIdentity);
        // The host is whoever owns the lobby at the time of this call.
        identity.SetSteamID(KSteam.CURRENT_LOBBY.ownerID);
        HSteamNetConnection conn = SteamNetworkingSockets.ConnectP2P(ref identity, VirtualPort, 0, NoOptions);
        if (conn == HSteamNetConnection.Invalid) return false;
        // Registered at once, so status callbacks for this handle find it in byConnection.
        server = Add(conn, KSteam.CURRENT_LOBBY.ownerID.m_SteamID);
        return true;
    }

    /// <summary>
    /// Stores the same object in both maps; an existing entry for the Steam id is replaced in
    /// connectionMapping only.
    /// </summary>
    private SteamConnectionData Add(HSteamNetConnection conn, ulong steamId)
    {
        var data = new SteamConnectionData { connection = conn, steamId = steamId };
        byConnection[conn] = data;
        connectionMapping[steamId] = data;
        return data;
    }

    /// <summary>Sends to the user at the other end of a connection with Steam's send flags.</summary>
    public bool SendThroughSteamSocket(ulong steamId, ReadOnlySpan<byte> data, int flags)
    {
        // Unlike ServerSend, this reaches any known connection, accepted or not; unknown ids
        // return false.
        if (!connectionMapping.TryGetValue(steamId, out SteamConnectionData d)) return false;
        return Send(d, data, flags);
    }

    private static bool Send(SteamConnectionData d, ReadOnlySpan<byte> data, int flags)
    {
        // The span is copied to an array for the send call, and its length noted for
        // FindTheBugInator.
        byte[] bytes = data.ToArray();
        FindTheBugInator.NoteSteamOut(bytes.Length);
        // True only on k_EResultOK; ServerSend and ClientSend ignore the result.
        return SteamNetworkingSockets.SendMessageToConnection(d.connection, bytes, (uint)bytes.Length, flags, out _) == EResult.k_EResultOK;
    }

    /// <summary>
    /// Unreliable and Sequenced go unreliable; every other method, e.g. ReliableOrdered, goes
    /// reliable.
    /// </summary>
    private static int Flags(DeliveryMethod method)
        => method == DeliveryMethod.Unreliable || method == DeliveryMethod.Sequenced
            ? Steamworks.Constants.k_nSteamNetworkingSend_Unreliable : Steamworks.Constants.k_nSteamNetworkingSend_Reliable;

    public override void ServerSend(knetid client, DeliveryMethod method, ReadOnlySpan<byte> data)
    {
        // Unknown or not yet accepted ids are skipped without error.
        if (clients.TryGetValue(client, out SteamConnectionData d)) Send(d, data, Flags(method));
    }

    public override void ClientSend(DeliveryMethod method, ReadOnlySpan<byte> data)
    {
        if (server != null) Send(server, data, Flags(method));
    }

    /// <summary>Sends what waits in one client's buffer now.</summary>
    public void FlushNagle(knetid client)
    {
        if (clients.TryGetValue(client, out SteamConnectionData d)) SteamNetworkingSockets.FlushMessagesOnConnection(d.connection);
    }

    /// <summary>Sends what waits in the buffer to the host now.</summary>
    public void FlushNagle()
    {
        if (server != null) SteamNetworkingSockets.FlushMessagesOnConnection(server.connection);
    }

    public override void DisconnectClient(knetid client, string reason)
    {
        if (!clients.TryGetValue(client, out SteamConnectionData d)) return;
        // Linger on, so messages already queued are still delivered before the close.
        SteamNetworkingSockets.CloseConnection(d.connection, 0, reason, true);
        Lost(d);
    }

    public override void Shutdown(bool notify)
    {
        // Set first so anything arriving during teardown is ignored.
        shuttingDown = true;
        statusCallback?.Unregister();
        // Every connection is closed, accepted or not; only the host gives peers a reason.
        foreach (SteamConnectionData d in new List<SteamConnectionData>(byConnection.Values))
            SteamNetworkingSockets.CloseConnection(d.connection, 0, isServer ? "The host left." : "", notify);
        // The maps are cleared without Lost, so ServerMain is not told of each client here.
        byConnection.Clear();
        connectionMapping.Clear();
        clients.Clear();
        server = null;
        if (listen != HSteamListenSocket.Invalid) SteamNetworkingSockets.CloseListenSocket(listen);
        listen = HSteamListenSocket.Invalid;
    }

    public override void PollEvents()
    {
        if (shuttingDown) return;
        // Iterates a copy because handlers reached from here can call Lost and change
        // byConnection.
        foreach (SteamConnectionData d in new List<SteamConnectionData>(byConnection.Values))
        {
            int n;
            // Keeps draining up to 64 messages at a time until the connection has none left.
            while ((n = SteamNetworkingSockets.ReceiveMessagesOnConnection(d.connection, received, received.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    byte[] m = received[i];
                    received[i] = null;
                    FindTheBugInator.NoteSteamIn(m.Length);
                    // A handler earlier in the batch may have shut down or dropped this
                    // connection; then the whole poll ends.
                    if (shuttingDown || !byConnection.ContainsKey(d.connection)) return;
                    // On a client every message comes from the host.
                    if (!isServer) Net.ClientReceive(m, 0, m.Length);
                    else if (d.accepted) Net.ServerReceive(d.clientId, m, 0, m.Length);
                    else OnIntroduction(d, m);
                }
            }
        }
    }

    private void OnStatusChanged(SteamNetConnectionStatusChangedCallback_t cb)
    {
        // BrowserSteamPing consumes its own connections' callbacks first.
        if (BrowserSteamPing.HandleTransportCallback(cb) || shuttingDown) return;
        switch (cb.m_info.m_eState)
        {
            case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting:
                // Only the host admits, and only connections on the game's listen socket.
                if (!isServer || cb.m_info.m_hListenSocket != listen) return;
                ulong steamId = cb.m_info.m_identityRemote.GetSteamID().m_SteamID;
                // Only members of the lobby may connect.
                KSteam.UpdateLobbyInfo(KSteam.CURRENT_LOBBY.lobby_steamID, ref KSteam.CURRENT_LOBBY);
                // Lobby info is refreshed first so a member who just joined is found.
                if (!KSteam.CURRENT_LOBBY.members.ContainsKey(new CSteamID(steamId)))
                {
                    log.serverdeny($"Steam connection from {steamId}: not in the lobby");
                    SteamNetworkingSockets.CloseConnection(cb.m_hConn, 0, "Not in the lobby.", false);
                    return;
                }
                // A repeat connection from the same user replaces the old one, which is closed and
                // Lost.
                if (connectionMapping.TryGetValue(steamId, out SteamConnectionData old)) { SteamNetworkingSockets.CloseConnection(old.connection, 0, "Connected again.", false); Lost(old); }
                // Added before accepting so later callbacks and the first messages find it.
                Add(cb.m_hConn, steamId);
                SteamNetworkingSockets.AcceptConnection(cb.m_hConn);
                return;
            case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected:
                if (!isServer && server != null && cb.m_hConn == server.connection) Multiplayer.DoMultiplayerStatusMessageLog("Connected to the host");
                return;
            case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer:
            case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally:
                // Handles already Lost or rejected are ignored.
                if (!byConnection.TryGetValue(cb.m_hConn, out SteamConnectionData d)) return;
                SteamNetworkingSockets.CloseConnection(cb.m_hConn, 0, "", false);
                // On the host a member leaving only drops that connection.
                if (isServer) { Lost(d); return; }
                Lost(d);
                // A host that closed on purpose during a host transfer: the transfer carries on.
                if (LobbyHostTransfer.HandlePlannedDisconnect(d.steamId)) return;
                // Steam's end text if any, else the state name, e.g.
                // "k_ESteamNetworkingConnectionState_ClosedByPeer".
                string reason = string.IsNullOrEmpty(cb.m_info.m_szEndDebug) ? cb.m_info.m_eState.ToString() : cb.m_info.m_szEndDebug;
                Multiplayer.DoMultiplayerStatusMessageError("Disconnected: " + Lang.ParseDisconnectReason(reason));
                KSteam.LeaveLobbyAndResetNet(false);
                return;
        }
    }

    private void Lost(SteamConnectionData d)
    {
        byConnection.Remove(d.connection);
        // Removed only if it still points to d, so a newer connection that replaced it in Add
        // stays mapped.
        if (connectionMapping.TryGetValue(d.steamId, out SteamConnectionData m) && m == d) connectionMapping.Remove(d.steamId);
        // Only accepted connections on the host go on to ServerMain.
        if (!isServer || !d.accepted) return;
        // Cleared before notifying so a second Lost on the same object notifies nothing.
        d.accepted = false;
        clients.Remove(d.clientId);
        ServerMain.OnClientDisconnected(d.clientId);
    }

    /// <summary>The host checks a joining member's introduction: protocol, name, password, room, a run under way.</summary>
    private void OnIntroduction(SteamConnectionData d, byte[] data)
    {
        // Fields are read in order: protocol int, mod version, name, Steam id, three color bytes,
        // password.
        var r = new NetDataReader(data);
        string name, password;
        ulong steamId;
        Color24 color;
        try
        {
            // The | reads both version fields even when the first already differs; either mismatch
            // rejects.
            if (r.GetInt() != Multiplayer.PROTOCOL_VERSION | r.GetString() != Plugin.MOD_VERSION) { Reject(d, "Version mismatch."); return; }
            name = r.GetString().Trim();
            steamId = r.GetULong();
            color = new Color24(r.GetByte(), r.GetByte(), r.GetByte());
            password = r.GetString();
        }
        catch (Exception) { Reject(d, "Corrupt payload."); return; }
        // The Steam id claimed must match the socket's remote identity.
        if (steamId != d.steamId) { Reject(d, "Corrupt payload."); return; }
        // Checked after trimming, e.g. "  Al " becomes "Al", 2 characters, and is rejected.
        if (name.Length < 3 || name.Length > 24) { Reject(d, "<key:deny_name_length>"); return; }
        // A password is checked only when the host has set one.
        if (!string.IsNullOrEmpty(Multiplayer.INPUT_PASSWORD) && password != Multiplayer.INPUT_PASSWORD) { Reject(d, "<key:deny_wrong_password>"); return; }
        // With a limit of 4 and 4 players present, the fifth join is refused.
        if (ScavPlayer.AllPlayers.Count >= Multiplayer.rules.PLAYER_COUNT_LIMIT) { Reject(d, "<key:deny_server_full>"); return; }
        if (ServerMain.RefusesLateJoin) { Reject(d, "<key:deny_late_join>"); return; }
        // A player id is handed out only after every check passed.
        knetid id = ServerMain.OnClientConnected(name);
        d.clientId = id;
        d.accepted = true;
        // Registered before the welcome so ServerSend reaches the new client from now on.
        clients[id] = d;
        // The welcome carries the player id as a single byte and is sent reliable directly.
        NetDataWriter welcome = Net.CreateWriter(NetmsgId.CLIENT_Welcome);
        welcome.Put((byte)id.id);
        Send(d, new ReadOnlySpan<byte>(welcome.Data, 0, welcome.Length), Steamworks.Constants.k_nSteamNetworkingSend_Reliable);
        // If welcoming throws, Reject closes the connection and Lost reports the disconnect, since
        // accepted is already true.
        try { ServerMain.OnClientWelcomed(id, steamId, color); }
        catch (Exception e)
        {
            log.error("Accepting " + name + ": " + e);
            Reject(d, "Server error.");
        }
    }

    private void Reject(SteamConnectionData d, string reason)
    {
        log.serverdeny($"join from Steam user {d.steamId}: {reason}");
        // Linger on, so queued messages still go out before the close.
        SteamNetworkingSockets.CloseConnection(d.connection, 0, reason, true);
        Lost(d);
    }
}
