using System;

namespace Together;

/// <summary>Marks a static (knetid clientId, NetDataReader reader) method that handles a message a client sends the server.</summary>
[AttributeUsage(AttributeTargets.Method)]
public class ServerReceiverAttribute : Attribute
{
    public readonly byte id;

    public ServerReceiverAttribute(byte id) { this.id = id; }
    public ServerReceiverAttribute(NetmsgId id) { this.id = (byte)id; }
}
