/*
 * A LiteNetLib-based transport for one session, made either as host or as client. The host accepts
 * joins in OnConnectionRequest after checking the introduction, then keeps each accepted peer
 * mapped to its knetid both ways. Incoming payloads go to Net.ServerReceive with the sender's id,
 * or to Net.ClientReceive. Disconnects go to ServerMain.OnClientDisconnected on the host; on a
 * client they show a status line and reset Net. Shutdown sets a flag that mutes the disconnect
 * events raised while stopping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Together;

/// <summary>
/// The UDP transport over LiteNetLib: the host listens on a port, clients connect to an address and port with
/// their introduction (Multiplayer.GetClientConnectIntroductionPacket) as the connect data.
/// </summary>
public class TransportLiteNetLib : NetTransport
{
    public readonly NetManager NetManager;
    private readonly EventBasedNetListener listener = new EventBasedNetListener();
    private readonly bool isServer;
    /// <summary>
    /// Kept in step with peerIds: both get an entry when a join is accepted, and both lose it when
    /// that peer disconnects.
    /// </summary>
    private readonly Dictionary<knetid, NetPeer> clients = new Dictionary<knetid, NetPeer>();
    private readonly Dictionary<NetPeer, knetid> peerIds = new Dictionary<NetPeer, knetid>();
    private NetPeer server;
    /// <summary>
    /// Set by Shutdown so the disconnect events that stopping raises neither reach ServerMain nor
    /// reset Net a second time.
    /// </summary>
    private bool shuttingDown;

    public override bool IsServer => isServer;

    /// <summary>The round trip to the host, in seconds.</summary>
    public float RoundTripSeconds => server != null ? server.RoundTripTime / 1000f : 0f;

    private TransportLiteNetLib(bool isServer)
    {
        this.isServer = isServer;
        // A peer silent for 10000 ms is dropped. AutoRecycle recycles each reader once its receive
        // handler returns.
        NetManager = new NetManager(listener) { AutoRecycle = true, DisconnectTimeout = 10000 };
        listener.NetworkReceiveEvent += OnReceive;
        listener.PeerDisconnectedEvent += OnPeerDisconnected;
        listener.PeerConnectedEvent += OnPeerConnected;
        // Only the host answers connection requests.
        if (isServer) listener.ConnectionRequestEvent += OnConnectionRequest;
    }

    /// <summary>
    /// Hosts on "0.0.0.0:port" or joins "address:port", as the menu asks. False (and a status line) when the
    /// address can't be read or the socket can't start.
    /// </summary>
    public static bool OnWantToConnect(string ipport, Net.NetType type)
    {
        // Any running session is reset before the new one starts.
        if (Net.IsRunning) Net.ShutdownReset();
        int colon = ipport == null ? -1 : ipport.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(ipport.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535)
        {
            Multiplayer.DoMultiplayerStatusMessageError("Invalid address: " + ipport);
            return false;
        }
        string address = ipport.Substring(0, colon).Trim();
        Net.TransportCreated(type, true);
        var t = new TransportLiteNetLib(type == Net.NetType.Server);
        if (type == Net.NetType.Server)
        {
            // The host listens on every IPv4 and IPv6 address, so the address part is not used
            // when hosting.
            if (!t.NetManager.Start(IPAddress.Any, IPAddress.IPv6Any, port))
            {
                Multiplayer.DoMultiplayerStatusMessageError($"Could not host on port {port}");
                return false;
            }
            Net.Transport = t;
            Net.OnTransportConnected();
            return true;
        }
        if (!t.NetManager.Start())
        {
            Multiplayer.DoMultiplayerStatusMessageError("Could not open a socket");
            return false;
        }
        Net.Transport = t;
        // Connect returns the peer at once, but the handshake finishes later. Until the state is
        // Connected, ClientSend drops data. A failed connect shows up in OnPeerDisconnected.
        t.server = t.NetManager.Connect(address, port, Multiplayer.GetClientConnectIntroductionPacket(null));
        Net.IsRunning = true;
        return true;
    }

    public override void PollEvents() => NetManager.PollEvents();

    public override void ServerSend(knetid client, DeliveryMethod method, ReadOnlySpan<byte> data)
    {
        // Data for an id with no peer is dropped without notice.
        if (clients.TryGetValue(client, out NetPeer peer)) peer.Send(data.ToArray(), method);
    }

    public override void ClientSend(DeliveryMethod method, ReadOnlySpan<byte> data)
    {
        if (server != null && server.ConnectionState == ConnectionState.Connected) server.Send(data.ToArray(), method);
    }

    public override void DisconnectClient(knetid client, string reason)
    {
        if (!clients.TryGetValue(client, out NetPeer peer)) return;
        var w = new NetDataWriter();
        w.Put(reason);
        peer.Disconnect(w);
    }

    public override void Shutdown(bool notify)
    {
        shuttingDown = true;
        // With notify, peers are told the session is ending; without it, the socket just stops.
        if (notify) NetManager.DisconnectAll();
        NetManager.Stop(notify);
    }

    /// <summary>The host checks a joining client's introduction: protocol, name, password, room, a run under way.</summary>
    private void OnConnectionRequest(ConnectionRequest request)
    {
        NetDataReader r = request.Data;
        string name, password;
        ulong steamId;
        Color24 color;
        try
        {
            // Fields are read in order: protocol int, mod version, name, steam id, three color
            // bytes, password. A payload that is too short throws and is rejected as corrupt.
            if (r.GetInt() != Multiplayer.PROTOCOL_VERSION | r.GetString() != Plugin.MOD_VERSION) { Reject(request, "Version mismatch."); return; }
            name = r.GetString().Trim();
            steamId = r.GetULong();
            color = new Color24(r.GetByte(), r.GetByte(), r.GetByte());
            password = r.GetString();
        }
        catch (Exception) { Reject(request, "Corrupt payload."); return; }
        // The name is checked after trimming and must be 3 to 24 characters long.
        if (name.Length < 3 || name.Length > 24) { Reject(request, "<key:deny_name_length>"); return; }
        // An empty host password lets anyone in.
        if (!string.IsNullOrEmpty(Multiplayer.INPUT_PASSWORD) && password != Multiplayer.INPUT_PASSWORD) { Reject(request, "<key:deny_wrong_password>"); return; }
        if (ScavPlayer.AllPlayers.Count >= Multiplayer.rules.PLAYER_COUNT_LIMIT) { Reject(request, "<key:deny_server_full>"); return; }
        if (ServerMain.RefusesLateJoin) { Reject(request, "<key:deny_late_join>"); return; }
        NetPeer peer = request.Accept();
        knetid id = ServerMain.OnClientConnected(name);
        clients[id] = peer;
        peerIds[peer] = id;
        // The client learns its id from this message; the id is sent as one byte.
        NetDataWriter welcome = Net.CreateWriter(NetmsgId.CLIENT_Welcome);
        welcome.Put((byte)id.id);
        peer.Send(welcome, DeliveryMethod.ReliableOrdered);
        // If welcoming throws, the peer is disconnected, and it stays in both maps until
        // OnPeerDisconnected removes it.
        try { ServerMain.OnClientWelcomed(id, steamId, color); }
        catch (Exception e)
        {
            log.error("Accepting " + name + ": " + e);
            var w = new NetDataWriter();
            w.Put("Server error.");
            peer.Disconnect(w);
        }
    }

    private static void Reject(ConnectionRequest request, string reason)
    {
        log.serverdeny($"join from {request.RemoteEndPoint}: {reason}");
        var w = new NetDataWriter();
        w.Put(reason);
        request.Reject(w);
    }

    private void OnPeerConnected(NetPeer peer)
    {
        if (!isServer) Multiplayer.DoMultiplayerStatusMessageLog("Connected to the host");
    }

    private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        // Only the payload's part of the raw array, from the reader's position, is passed on.
        byte[] data = reader.RawData;
        int offset = reader.Position;
        int length = reader.AvailableBytes;
        if (isServer)
        {
            // Packets from a peer that was never given an id are ignored.
            if (peerIds.TryGetValue(peer, out knetid id)) Net.ServerReceive(id, data, offset, length);
        }
        else Net.ClientReceive(data, offset, length);
    }

    private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        if (shuttingDown) return;
        if (isServer)
        {
            if (!peerIds.TryGetValue(peer, out knetid id)) return;
            peerIds.Remove(peer);
            clients.Remove(id);
            ServerMain.OnClientDisconnected(id);
            return;
        }
        // The host's reason when it gave one, else what LiteNetLib saw (no host on the port: ConnectionFailed).
        string reason = info.Reason.ToString();
        // Reject and DisconnectClient send a reason string, which is preferred when present. A
        // read failure keeps LiteNetLib's reason.
        if (info.AdditionalData != null && info.AdditionalData.AvailableBytes > 0)
        {
            try { reason = info.AdditionalData.GetString(); } catch (Exception) { }
        }
        Multiplayer.DoMultiplayerStatusMessageError("Disconnected: " + Lang.ParseDisconnectReason(reason));
        Net.ShutdownReset();
    }
}
