/*
 * Lets the server acknowledge an item use to the remote client that made it, through the custom
 * command "use_ack" carrying the item id. On the client, the handler looks up that item's SyncInfo
 * and calls OnServerAck. Scope sends the acknowledgement when a using block ends.
 */
using System;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together;

internal static class UseAck
{
    private const string Command = "use_ack";

    /// <summary>
    /// Nothing is sent for item id 0, for an unknown player, or for the local player.
    /// </summary>
    internal static void Send(knetid clientId, knetid item)
    {
        if (!Net.IsServer || item.id == 0)
        {
            return;
        }

        if (!ScavPlayer.TryGetPlayerFromClientId(clientId, out ScavPlayer player) || player == null || player.IsLocal)
        {
            return;
        }

        NetDataWriter writer = Multiplayer.CreateNamedWriter("CustomCommand");
        writer.Put(Command, 0);
        writer.Put(item.id);
        DeliveryMethod method = DeliveryMethod.ReliableOrdered;
        knetid target = player.playerId;
        Net.Server_SendToClients(in method, in writer, in target);
    }

    internal static Scope After(knetid clientId, knetid item)
    {
        return new Scope(clientId, item);
    }

    [CTPostInit]
    private static void Init()
    {
        ClientMain.ClientCustomCommandsDict[Command] = (string cmd, NetDataReader reader) =>
        {
            reader.Get(out ushort id);
            // An id of 0 is ignored, matching the sending side.
            if (id == 0)
            {
                return;
            }

            if (NetObjectRegistry.TryGetSyncInfo((knetid)id, out SyncInfo sync) && sync != null)
            {
                sync.OnServerAck();
            }
        };
    }

    /// <summary>
    /// Because Dispose sends the ack, a using block sends it even if the body throws.
    /// </summary>
    internal readonly struct Scope : IDisposable
    {
        private readonly knetid client;
        private readonly knetid item;

        internal Scope(knetid client, knetid item)
        {
            this.client = client;
            this.item = item;
        }

        public void Dispose()
        {
            Send(client, item);
        }
    }
}
