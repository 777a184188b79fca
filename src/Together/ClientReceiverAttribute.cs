using System;

namespace Together;

/// <summary>
/// Marks a static (knetid sender, NetDataReader reader) method that handles a message the server sends a client.
/// needsToBeRegistered: dropped until the host accepted this client. writeSenderId: the message starts with the
/// id of the player it came from, given as the sender.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ClientReceiverAttribute : Attribute
{
    public readonly byte id;
    public readonly bool needsToBeRegistered;
    public readonly bool writeSenderId;

    public ClientReceiverAttribute(byte id, bool needsToBeRegistered)
    {
        this.id = id;
        this.needsToBeRegistered = needsToBeRegistered;
    }

    public ClientReceiverAttribute(NetmsgId id, bool needsToBeRegistered = true, bool writeSenderId = false)
    {
        this.id = (byte)id;
        this.needsToBeRegistered = needsToBeRegistered;
        this.writeSenderId = writeSenderId;
    }
}
