using System;
using LiteNetLib;

namespace Together;

/// <summary>
/// What Net sends and receives through: LiteNetLib over UDP (TransportLiteNetLib) or the Steam sockets
/// (TransportSteamworks). Client ids are the players' ids (knetid); the host is 0.
/// </summary>
public abstract class NetTransport
{
    public abstract bool IsServer { get; }

    /// <summary>Handles what arrived since the last frame.</summary>
    public abstract void PollEvents();

    public abstract void ServerSend(knetid client, DeliveryMethod method, ReadOnlySpan<byte> data);
    public abstract void ClientSend(DeliveryMethod method, ReadOnlySpan<byte> data);

    /// <summary>Closes one client's connection with a reason the client shows.</summary>
    public abstract void DisconnectClient(knetid client, string reason);

    /// <summary>Stops; notify tells the other ends first.</summary>
    public abstract void Shutdown(bool notify);
}
