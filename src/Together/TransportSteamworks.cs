using System;
using LiteNetLib;

namespace Together;

/// <summary>The Steam sockets transport: the Steam issue fills it; here only what the core's peers call.</summary>
public class TransportSteamworks : NetTransport
{
    public override bool IsServer => false;
    public override void PollEvents() { }
    public override void ServerSend(knetid client, DeliveryMethod method, ReadOnlySpan<byte> data) { }
    public override void ClientSend(DeliveryMethod method, ReadOnlySpan<byte> data) { }
    public override void DisconnectClient(knetid client, string reason) { }
    public override void Shutdown(bool notify) { }

    /// <summary>Sends what waits in one client's buffer now.</summary>
    public void FlushNagle(knetid client) { }

    /// <summary>Sends what waits in the buffer to the host now.</summary>
    public void FlushNagle() { }
}
