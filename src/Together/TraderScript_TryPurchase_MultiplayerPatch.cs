using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Unity.VisualScripting;
using UnityEngine;

namespace Together;

/// <summary>
/// A purchase as the host runs it for the body that bought: paid from what it gave the trader. While networked the
/// menu's purchase goes through TraderCommit: the host submits it; a client asks the host with the trader's sync id
/// and the offer it saw (slot, item id, value).
/// </summary>
[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.TryPurchase))]
public static class TraderScript_TryPurchase_MultiplayerPatch
{
    private static bool Prefix(TraderScript __instance, TraderItem item)
    {
        if (!Net.IsRunning)
        {
            return true;
        }
        TrackerTrader tt = __instance.GetOrAddComponent<TrackerTrader>();
        int index = __instance.items != null ? __instance.items.IndexOf(item) : -1;
        if (tt.si == null || tt.si.syncId == 0 || item == null || index < 0 || index > byte.MaxValue)
        {
            return false;
        }
        if (Net.IsServer)
        {
            if (PlayerCamera.main != null && PlayerCamera.main.body != null)
            {
                TraderCommit.SubmitBuy(PlayerCamera.main.body, tt.si, (byte)index, item.id, (ushort)item.value);
            }
            return false;
        }
        NetDataWriter writer = Net.CreateWriter(NetmsgId.SERVER_TraderBuy);
        writer.Put((ushort)tt.si.syncId);
        writer.Put((byte)index);
        MyLiteNetLibExtensions.Put(writer, item.id, true);
        writer.Put((ushort)item.value);
        Net.Client_Send(DeliveryMethod.ReliableOrdered, writer);
        return false;
    }

    [ServerReceiver(NetmsgId.SERVER_TraderBuy)]
    private static void Server_TraderBuy(knetid clientId, NetDataReader reader)
    {
        reader.Get(out knetid traderId);
        byte index = reader.GetByte();
        MyLiteNetLibExtensions.Get(reader, out string itemId, true);
        ushort value = reader.GetUShort();
        if (TraderSync.Server_TraderInteractionCheck(clientId, traderId, "Buy", out ScavPlayer player, out SyncInfo trader, out _))
            TraderCommit.SubmitBuy(player.body, trader, index, itemId, value);
        else if (NetObjectRegistry.TryGetSyncInfo(traderId, out trader) && trader.trader != null)
            TraderCommit.PublishTo(trader.trader, clientId);
    }

    /// <summary>
    /// The offer is paid from the value the actor gave this trader; the item appears at the actor.
    /// Returns the new item, or null when the offer is gone or not paid for.
    /// </summary>
    public static Item TryPurchase_rewritten(TraderScript trader, TraderItem item, Body actor)
    {
        if (trader == null || item == null || actor == null || item.bought)
        {
            return null;
        }
        if (trader.valueGiven < item.value)
        {
            return null;
        }
        GameObject go = Utils.Create(item.id, actor.transform.position, 0f);
        Item bought = go != null ? go.GetComponent<Item>() : null;
        if (bought == null)
        {
            return null;
        }
        trader.valueGiven -= item.value;
        item.bought = true;
        return bought;
    }
}
