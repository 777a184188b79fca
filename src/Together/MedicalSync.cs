using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// Bodies' health from the host: a change queues the body, and each frame the host sends every queued body's
    /// health (consciousness, shock, limbs' pain, with blood when asked) to the clients, which force it onto
    /// their copy.
    /// </summary>
    public class MedicalSync : MonoBehaviour
    {
        const string Name = "health";
        static readonly Dictionary<NetBody, bool> queued = new Dictionary<NetBody, bool>();

        public static void Server_QueueSendCharacterHealth(NetBody nb, bool includeBlood)
        {
            if (!Net.IsServer || nb == null) return;
            queued.TryGetValue(nb, out bool had);
            queued[nb] = had || includeBlood;
        }

        void LateUpdate()
        {
            if (!Net.IsServer) { queued.Clear(); return; }
            if (queued.Count == 0) return;
            foreach (var pair in queued)
            {
                NetBody nb = pair.Key;
                if (nb == null || nb.body == null || nb.netId.id == 0) continue;
                NetDataWriter w = Multiplayer.CreateNamedWriter(Name);
                w.Put(nb.netId.id);
                w.Put(pair.Value);
                Body b = nb.body;
                w.Put(b.consciousness); w.Put(b.shock); w.Put(b.energy); w.Put(b.alive);
                int n = b.limbs != null ? b.limbs.Length : 0;
                w.Put((byte)n);
                for (int i = 0; i < n; i++) w.Put(b.limbs[i] != null ? b.limbs[i].pain : 0f);
                Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
            }
            queued.Clear();
        }

        [CTPostInit]
        static void Register() => Multiplayer.RegisterCustomClientReceiver(Name, ForceHealth);

        /// <summary>A client takes the host's health for the body.</summary>
        public static void ForceHealth(NetDataReader reader)
        {
            knetid id = reader.GetUShort();
            reader.GetBool();
            float consciousness = reader.GetFloat(), shock = reader.GetFloat(), energy = reader.GetFloat();
            bool alive = reader.GetBool();
            int n = reader.GetByte();
            var pain = new float[n];
            for (int i = 0; i < n; i++) pain[i] = reader.GetFloat();
            if (!NetBody.TryGetNetBodyFromId(id, out NetBody nb) || nb.body == null) return;
            Body b = nb.body;
            b.consciousness = consciousness; b.shock = shock; b.energy = energy; b.alive = alive;
            for (int i = 0; i < n && b.limbs != null && i < b.limbs.Length; i++) if (b.limbs[i] != null) b.limbs[i].pain = pain[i];
        }
    }
}
