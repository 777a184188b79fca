/*
 * Lets a client's pour between two liquid containers take effect on the host. The client sends a
 * named message with the amount and both containers' sync ids. The host's receiver, registered
 * after init, resolves the ids, checks that the sender's body reaches both items, and moves liquid
 * stack by stack.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// A client's pour from one liquid container into another is announced to the host, which makes the same
    /// pour on its objects; the result reaches every client through the containers' entities.
    /// </summary>
    public static class Body_CombineItems_MultiplayerPatch
    {
        /// <summary>
        /// The same name ties the client's writer to the receiver registered in Register.
        /// </summary>
        const string Name = "combine_items";

        public static void DoTheCombineAnnouncement(bool liquid, float ml, Body body, Item to, Item from)
        {
            if (!Net.IsClient || body == null || to == null || from == null) return;
            if (!ItemSync.TryGetSyncInfo(to, out SyncInfo toSi) || !ItemSync.TryGetSyncInfo(from, out SyncInfo fromSi)) return;
            // Both containers get a 0.5-second ignore time for the round trip.
            toSi.SetIgnoreTimeForRoundTrip(0.5f);
            fromSi.SetIgnoreTimeForRoundTrip(0.5f);
            NetDataWriter w = Multiplayer.CreateNamedWriter(Name);
            w.Put(liquid);
            w.Put(ml);
            // The ids are written in the order the server reads them: target first, then source.
            w.Put(toSi.syncId.id);
            w.Put(fromSi.syncId.id);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }

        [CTPostInit]
        static void Register() => Multiplayer.RegisterCustomServerReceiver(Name, Server_Combine);

        static void Server_Combine(ScavPlayer plr, NetDataReader reader)
        {
            bool liquid = reader.GetBool();
            float ml = reader.GetFloat();
            knetid toId = reader.GetUShort(), fromId = reader.GetUShort();
            // The whole message is read before this check. Only liquid pours are carried out; any
            // other kind is dropped.
            if (plr == null || plr.body == null || !liquid) return;
            if (!ItemSync.TryGetItem(toId, out _, out Item to) || !ItemSync.TryGetItem(fromId, out _, out Item from)) return;
            if (!ItemSync.CheckIfBodyReachThisItem(to, plr.body) || !ItemSync.CheckIfBodyReachThisItem(from, plr.body)) return;
            if (!to.TryGetComponent(out WaterContainerItem wTo) || !from.TryGetComponent(out WaterContainerItem wFrom)) return;
            // For example, with ml 300, a source holding 200 and a target of capacity 500 holding
            // 400, the result is min(300, 200, 100) = 100.
            float left = Mathf.Min(ml, wFrom.Total(), wTo.capacity - wTo.Total());
            // The source's stacks are drained in list order, and each amount taken is merged into
            // the target stack with the same liquid id, or added as a new stack.
            for (int i = 0; i < wFrom.stack.Count && left > 0f; i++)
            {
                LiquidStack s = wFrom.stack[i];
                float take = Mathf.Min(s.amount, left);
                s.amount -= take;
                left -= take;
                LiquidStack into = wTo.stack.Find(x => x.liquidId == s.liquidId);
                if (into != null) into.amount += take;
                else wTo.stack.Add(new LiquidStack(s.liquidId, take));
            }
            // Emptied source stacks are removed after the loop, so the indexes do not shift while
            // it runs.
            wFrom.stack.RemoveAll(s => s.amount <= 0f);
        }
    }
}
