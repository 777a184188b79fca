using System;
using System.Collections.Generic;
using System.Reflection;
using LiteEntitySystem;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together;

/// <summary>
/// The state of the multiplayer session: whether a game is hosted or joined, the transport under it, the
/// entity managers, and the numbered messages (first byte a NetmsgId) that go through it.
/// </summary>
public static class Net
{
    public enum NetType { None, Server, Client }

    /// <summary>What the server says of itself: shown in server lists and checked before listing.</summary>
    public class ServerInfo
    {
        public string name = "";
        public string description = "";
    }

    /// <summary>The entity ticks per second; the server sends state every tick.</summary>
    public const byte TickRate = 30;

    public static NetType Type { get; private set; }
    public static NetTransport Transport { get; set; }
    public static ServerEntityManager ServerEntityManager { get; private set; }
    public static ClientEntityManager ClientEntityManager { get; private set; }
    public static ServerInfo MyServerInfo = new ServerInfo();
    public static ServerInfo CurrentServerInfo;

    /// <summary>True while a game is hosted or joined.</summary>
    public static bool IsRunning { get; internal set; }
    public static bool IsServer => IsRunning && Type == NetType.Server;
    public static bool IsClient => IsRunning && Type == NetType.Client;
    /// <summary>The server is a player's game: the host.</summary>
    public static bool IsHost => IsServer;
    /// <summary>Hosting, or joined and accepted by the host.</summary>
    public static bool IsConnected => IsServer || (IsClient && ClientEntityManager != null);
    public static bool IsRunningSteam => IsRunning && Transport is TransportSteamworks;

    public static ushort ServerTick => ServerEntityManager != null ? ServerEntityManager.Tick
        : ClientEntityManager != null ? ClientEntityManager.ServerTick : (ushort)0;
    public static float ServerEntitySendRate => TickRate;

    public static bool TryGetSteamTransport(out TransportSteamworks transport)
    {
        transport = Transport as TransportSteamworks;
        return transport != null;
    }

    public static NetDataWriter CreateWriter(NetmsgId id)
    {
        var w = new NetDataWriter();
        w.Put((byte)id);
        return w;
    }

    // ---- sending ----

    public static void Client_Send(in DeliveryMethod method, in NetDataWriter writer)
        => Client_Send(method, new ReadOnlySpan<byte>(writer.Data, 0, writer.Length));

    public static void Client_Send(DeliveryMethod method, ReadOnlySpan<byte> data)
    {
        if (!IsClient || Transport == null) return;
        Transport.ClientSend(method, data);
    }

    public static void Server_SendTo(DeliveryMethod method, NetDataWriter writer, knetid client)
        => Server_SendTo(method, new ReadOnlySpan<byte>(writer.Data, 0, writer.Length), client);

    /// <summary>Sends to one client; the host (id 0) is this game and gets nothing.</summary>
    public static void Server_SendTo(DeliveryMethod method, ReadOnlySpan<byte> data, knetid client)
    {
        if (!IsServer || Transport == null || client.id == 0) return;
        Transport.ServerSend(client, method, data);
    }

    public static void Server_SendToClients(in DeliveryMethod method, in NetDataWriter writer, in knetid target)
        => Server_SendTo(method, writer, target);

    public static void Server_SendToClients(in DeliveryMethod method, in NetDataWriter writer, in List<knetid> targets)
        => Server_SendToClients(method, writer, (IEnumerable<knetid>)targets);

    public static void Server_SendToClients(in DeliveryMethod method, in NetDataWriter writer, in knetid[] targets)
        => Server_SendToClients(method, writer, (IEnumerable<knetid>)targets);

    public static void Server_SendToClients(in DeliveryMethod method, in NetDataWriter writer, in IEnumerable<knetid> targets)
    {
        if (targets == null) return;
        foreach (knetid t in targets) Server_SendTo(method, writer, t);
    }

    /// <summary>Reliable and ordered, for messages that must arrive whatever the channel's load.</summary>
    public static void Server_SendToClientsVeryReliable(NetDataWriter writer, IEnumerable<knetid> targets)
        => Server_SendToClients(DeliveryMethod.ReliableOrdered, writer, targets);

    public static void Server_SendToClientsVeryReliable(NetDataWriter writer, List<knetid> targets)
        => Server_SendToClients(DeliveryMethod.ReliableOrdered, writer, (IEnumerable<knetid>)targets);

    public static void Server_SendToClientsVeryReliable(NetDataWriter writer, knetid[] targets)
        => Server_SendToClients(DeliveryMethod.ReliableOrdered, writer, (IEnumerable<knetid>)targets);

    public static void Server_SendToClientsVeryReliable(NetDataWriter writer, knetid target)
        => Server_SendTo(DeliveryMethod.ReliableOrdered, writer, target);

    // ---- session ----

    /// <summary>A transport is about to start as server or client.</summary>
    public static void TransportCreated(NetType type, bool statusMessage)
    {
        Type = type;
        if (statusMessage)
            Multiplayer.DoMultiplayerStatusMessageLog(type == NetType.Server ? "Starting server..." : "Connecting...");
    }

    /// <summary>The transport is up: the server starts its entities and its own player.</summary>
    public static void OnTransportConnected()
    {
        IsRunning = true;
        LiteEntitySystem.Logger.LoggerImpl ??= new LiteEntitySystemLogger();
        if (Type != NetType.Server) return;
        ServerEntityManager = ServerEntityManager.Create(ScavEntityTypesMap.CreateTypesMap(), TickRate);
        ServerMain.OnServerStarted();
    }

    /// <summary>The host accepted this client under an id: its entity manager starts.</summary>
    internal static void OnClientAccepted(byte playerId)
    {
        ClientEntityManager = ClientEntityManager.Create(ScavEntityTypesMap.CreateTypesMap(), new LESGallanixNetClientPeer(), playerId, TickRate);
    }

    public static void RemoveServerPlayer(NetPlayer player)
    {
        if (player != null && ServerEntityManager != null) ServerEntityManager.RemovePlayer(player);
    }

    /// <summary>Stops the session: the transport, every entity and the players.</summary>
    public static void ShutdownReset()
    {
        NetTransport t = Transport;
        Transport = null;
        bool was = IsRunning;
        IsRunning = false;
        try { t?.Shutdown(true); } catch (Exception e) { log.error("Transport shutdown: " + e); }
        DestroyAll(ServerEntityManager);
        DestroyAll(ClientEntityManager);
        ServerEntityManager = null;
        ClientEntityManager = null;
        Type = NetType.None;
        ScavPlayer.ClearAll();
        if (was) log.l("Multiplayer session ended");
    }

    private static void DestroyAll(EntityManager m)
    {
        if (m == null) return;
        foreach (var e in new List<LiteEntitySystem.Internal.InternalEntity>(m.AllEntities))
            if (!e.IsDestroyed) e.Destroy();
    }

    /// <summary>Runs each frame: network events, then the entity managers.</summary>
    internal static void Update()
    {
        using (FindTheBugInator.Time(FindTheBugInator.Transport)) Transport?.PollEvents();
        if (!IsRunning) return;
        using (FindTheBugInator.Time(FindTheBugInator.Les))
        {
            ServerEntityManager?.Update();
            ClientEntityManager?.Update();
        }
    }

    // ---- receiving ----

    private delegate void Receiver(knetid sender, NetDataReader reader);
    private static readonly Receiver[] serverReceivers = new Receiver[256];
    private static readonly Receiver[] clientReceivers = new Receiver[256];
    private static readonly ClientReceiverAttribute[] clientReceiverInfo = new ClientReceiverAttribute[256];

    /// <summary>Finds every [ServerReceiver]/[ClientReceiver] method of the mod and keeps it by its message id.</summary>
    internal static void RegisterReceivers(Assembly assembly)
    {
        foreach (Type t in HarmonyLib.AccessTools.GetTypesFromAssembly(assembly))
        {
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var s = m.GetCustomAttribute<ServerReceiverAttribute>();
                var c = m.GetCustomAttribute<ClientReceiverAttribute>();
                if (s == null && c == null) continue;
                Receiver r;
                try { r = (Receiver)Delegate.CreateDelegate(typeof(Receiver), m); }
                catch (Exception e) { log.error($"Receiver {t.FullName}.{m.Name} has the wrong form: {e.Message}"); continue; }
                if (s != null)
                {
                    if (serverReceivers[s.id] != null && serverReceivers[s.id].Method != m) log.warn($"Server message {s.id} has two receivers; {t.FullName}.{m.Name} wins");
                    serverReceivers[s.id] = r;
                }
                if (c != null)
                {
                    if (clientReceivers[c.id] != null && clientReceivers[c.id].Method != m) log.warn($"Client message {c.id} has two receivers; {t.FullName}.{m.Name} wins");
                    clientReceivers[c.id] = r;
                    clientReceiverInfo[c.id] = c;
                }
            }
        }
    }

    /// <summary>A message from a client to this server.</summary>
    internal static void ServerReceive(knetid client, byte[] data, int offset, int length)
    {
        if (length < 1) return;
        byte id = data[offset];
        Receiver r = serverReceivers[id];
        if (r == null) { if (log.verbose) log.warn($"No server receiver for message {id} from {client}"); return; }
        var reader = new NetDataReader(data, offset + 1, offset + length);
        try { r(client, reader); }
        catch (Exception e) { log.error($"Server receiver {id} ({(NetmsgId)id}) from {client}: {e}"); }
    }

    /// <summary>A message from the server to this client.</summary>
    internal static void ClientReceive(byte[] data, int offset, int length)
    {
        if (length < 1) return;
        byte id = data[offset];
        Receiver r = clientReceivers[id];
        if (r == null) { if (log.verbose) log.warn($"No client receiver for message {id}"); return; }
        ClientReceiverAttribute info = clientReceiverInfo[id];
        // Messages about the world wait for this client's own player: before it exists they are dropped.
        if (info.needsToBeRegistered && ClientEntityManager == null) return;
        var reader = new NetDataReader(data, offset + 1, offset + length);
        knetid sender = default;
        try
        {
            if (info.writeSenderId) sender = reader.GetUShort();
            r(sender, reader);
        }
        catch (Exception e) { log.error($"Client receiver {id} ({(NetmsgId)id}): {e}"); }
    }
}
