using System.Collections.Generic;
using CasualtiesTogetherUtils;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together;

/// <summary>
/// Keeps each body's health the same on every side. The machine that simulates a body sends its state (a
/// client its own body, to the host; the host every body, to the clients): vitals, sleep, mood, cargo, each
/// limb's wounds and the skills. A send the host queues with includeBlood also goes to the body's owner, so a
/// change the host made to a client's body (a head-pat, a catch, the cargo) reaches that client.
/// </summary>
public partial class MedicalSync : CasualtiesTogetherSingleton
{
    private const string HealthMessage = "CharacterHealth";
    private const float SendInterval = 1f;

    private static readonly Dictionary<NetBody, bool> queued = new Dictionary<NetBody, bool>();
    private static float nextSend;
    /// <summary>Clients' bodies whose owner has sent its state, and those the host changed for their owner before that.</summary>
    private static readonly HashSet<NetBody> reported = new HashSet<NetBody>(), changedUnseen = new HashSet<NetBody>();

    /// <summary>Queues a body's health for the next frame's send; includeBlood also sends it to the body's owner.</summary>
    public static void Server_QueueSendCharacterHealth(NetBody nb, bool includeBlood)
    {
        if (!Net.IsServer || nb == null) return;
        queued[nb] = (queued.TryGetValue(nb, out bool was) && was) || includeBlood;
    }

    [CTPostInit]
    private static void Init()
    {
        // A client's own body, as that client simulates it: the host takes it and passes it on.
        Multiplayer.RegisterCustomServerReceiver(HealthMessage, (plr, reader) =>
        {
            knetid id = reader.GetUShort();
            if (plr == null || plr.netBody == null || plr.netBody.netId != id) return;
            // The host changed this body before its owner had it (a late joiner's cargo): the owner gets the host's state instead.
            if (reported.Add(plr.netBody) && changedUnseen.Remove(plr.netBody)) { Server_QueueSendCharacterHealth(plr.netBody, true); return; }
            Read(reader, plr.netBody.body);
            Server_QueueSendCharacterHealth(plr.netBody, false);
        });
        Multiplayer.RegisterCustomClientReceiver(HealthMessage, reader =>
        {
            knetid id = reader.GetUShort();
            if (!NetBody.TryGetNetBodyFromId(id, out NetBody nb) || nb.body == null || Time.time < nb.netHealthSyncIgnoreUntil) return;
            Read(reader, nb.body);
        });
    }

    private void Update()
    {
        if (!Net.IsRunning || !SharedMain.LocalWorldIsGenerated) return;
        bool periodic = Time.unscaledTime >= nextSend;
        if (periodic) nextSend = Time.unscaledTime + SendInterval;

        if (Net.IsClient)
        {
            if (periodic && NetBody.TryGetLocalNetBody(out NetBody me) && me.body != null && me.netId.id != 0)
                Net.Client_Send(DeliveryMethod.ReliableOrdered, Write(me));
            return;
        }

        if (periodic)
            foreach (NetBody nb in NetBody.all_instances)
                if (nb != null && nb.body != null && !queued.ContainsKey(nb)) queued[nb] = false;
        foreach (KeyValuePair<NetBody, bool> q in queued)
        {
            NetBody nb = q.Key;
            if (nb == null || nb.body == null || nb.netId.id == 0) continue;
            if (q.Value && !reported.Contains(nb)) changedUnseen.Add(nb);
            // The owner simulates its own body: it gets its state back only when the host changed it.
            List<knetid> to = q.Value || nb.plr == null ? ServerMain.AllClientIdsExceptHost : ServerMain.GetListOfClientIdsExceptThis(nb);
            if (to.Count > 0) Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, Write(nb), to);
        }
        queued.Clear();
    }

    private static NetDataWriter Write(NetBody nb)
    {
        Body b = nb.body;
        NetDataWriter w = Multiplayer.CreateNamedWriter(HealthMessage);
        w.Put(nb.netId.id);
        w.Put(b.alive);
        w.Put(b.conscious);
        w.Put(b.consciousness);
        w.Put(b.shock);
        w.Put(b.energy);
        w.Put(b.sleeping);
        w.Put(b.bloodPressure);
        w.Put(b.internalBleeding);
        w.Put(b.radiationSickness);
        w.Put(b.traumaAmount);
        w.Put(b.happiness);
        w.Put(b.hasCargo);
        int n = b.limbs != null ? b.limbs.Length : 0;
        w.Put((byte)n);
        for (int i = 0; i < n; i++)
        {
            Limb l = b.limbs[i];
            w.Put(l != null);
            if (l == null) continue;
            w.Put(l.pain);
            w.Put(l.bleedAmount);
            w.Put(l.muscleHealth);
            w.Put(l.skinHealth);
            w.Put(l.broken);
            w.Put(l.boneHealTimer);
            w.Put(l.dismembered);
            w.Put(l.dislocated);
            w.Put(l.prostheticInfo.hasProsthetic);
            w.Put(l.prostheticInfo.itemId ?? "");
            w.Put(l.prostheticInfo.maxHoles);
        }
        w.Put(new CharacterSkillsStateSyncPacket(b));
        return w;
    }

    private static void Read(NetDataReader r, Body b)
    {
        b.alive = r.GetBool();
        b.conscious = r.GetBool();
        b.consciousness = r.GetFloat();
        b.shock = r.GetFloat();
        b.energy = r.GetFloat();
        b.sleeping = r.GetBool();
        b.bloodPressure = r.GetFloat();
        b.internalBleeding = r.GetFloat();
        b.radiationSickness = r.GetFloat();
        b.traumaAmount = r.GetFloat();
        b.happiness = r.GetFloat();
        bool cargo = r.GetBool();
        if (cargo != b.hasCargo)
        {
            if (cargo) b.EmbedCargo();
            else b.RemoveCargo();
        }
        int n = r.GetByte();
        for (int i = 0; i < n; i++)
        {
            if (!r.GetBool()) continue;
            Limb l = b.limbs != null && i < b.limbs.Length ? b.limbs[i] : null;
            float pain = r.GetFloat(), bleed = r.GetFloat(), muscle = r.GetFloat(), skin = r.GetFloat();
            bool broken = r.GetBool();
            float boneTimer = r.GetFloat();
            bool dismembered = r.GetBool(), dislocated = r.GetBool(), prosthetic = r.GetBool();
            string prostheticId = r.GetString();
            int holes = r.GetInt();
            if (l == null) continue;
            l.pain = pain;
            l.bleedAmount = bleed;
            l.muscleHealth = muscle;
            l.skinHealth = skin;
            l.broken = broken;
            l.boneHealTimer = boneTimer;
            l.dismembered = dismembered;
            l.dislocated = dislocated;
            l.prostheticInfo.hasProsthetic = prosthetic;
            l.prostheticInfo.itemId = prostheticId;
            l.prostheticInfo.maxHoles = holes;
        }
        r.Get(out CharacterSkillsStateSyncPacket skills);
        skills.Apply(b);
    }

    /// <summary>Host: sends the body's health now, whatever changed.</summary>
    public static void ForceHealth(NetBody nb) => Server_QueueSendCharacterHealth(nb, true);
}
