using System.Collections.Generic;
using System.Linq;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together;

/// <summary>
/// A body the session knows, on the body's GameObject: its net id (its SyncBody entity's id), the player it
/// belongs to, if any, and its piggyback. On the host it drives remote players' bodies from their input.
/// </summary>
public class NetBody : MonoBehaviour
{
    public static readonly List<NetBody> all_instances = new List<NetBody>();

    public Body body;
    public ScavPlayer plr;
    public SyncBody syncBody;
    public NetBody piggybacking_on;
    /// <summary>The body riding this one piggyback, or null.</summary>
    public NetBody carrying_person;
    /// <summary>The mood the host last gave this body.</summary>
    public float last_mood;
    public float piggybackStartedUnscaled;
    public bool unchipped;
    public NetBodyVisual visual;
    public string bodyName = "";
    public double lastTimeBark;
    public float soloSleepBonusStart = -1f;

    public knetid netId => syncBody != null ? (knetid)syncBody.Id : default;
    public bool IsPlayer => plr != null;
    /// <summary>Simulated on this machine: every body on the host, the local player's on a client.</summary>
    public bool IsLocal => Net.IsServer || !Net.IsRunning || IsBodyLocal();
    public Rigidbody2D rb => body != null ? body.rb : null;
    public Vector2 moveDir => body != null ? body.moveDir : Vector2.zero;
    public Vector2 position => GetPosition();
    public Vector2 pos => GetPosition();

    public bool IsBodyLocal() => Util_BodyExtensions.IsBodyLocal(body);
    public Vector2 GetPosition() => body != null ? (Vector2)body.transform.position : (Vector2)transform.position;

    public void SetBodyPosition(Vector2 p)
    {
        if (body == null) return;
        body.transform.position = p;
        if (body.rb != null) body.rb.position = p;
    }

    public bool IsPiggybacking() => piggybacking_on != null;

    public void StartPiggyback(NetBody other)
    {
        if (other == null || other == this || piggybacking_on == other) return;
        if (piggybacking_on != null) piggybacking_on.carrying_person = null;
        piggybacking_on = other;
        other.carrying_person = this;
        piggybackStartedUnscaled = Time.unscaledTime;
    }

    /// <summary>The local player asks to ride the other's back: the host checks and starts it (the rider's own side is told).</summary>
    public static void RequestPiggyback(NetBody rider, NetBody carrier)
    {
        if (Net.IsServer) { Server_TryPiggyback(rider, carrier); return; }
        LiteNetLib.Utils.NetDataWriter w = Multiplayer.CreateNamedWriter("CustomCommand");
        w.Put("piggyback " + carrier.netId.id);
        Net.Client_Send(LiteNetLib.DeliveryMethod.ReliableOrdered, w);
    }

    /// <summary>A ride starts when the carrier is near and carries no one, the endings allow it and the stack stays within the rule.</summary>
    private static void Server_TryPiggyback(NetBody rider, NetBody carrier)
    {
        if (rider == null || carrier == null || rider.body == null || carrier.body == null || carrier.carrying_person != null || EndingCarry.Blocked(rider, carrier)
            || !KM.DistanceCheck(rider.body, carrier.body, SharedMain.max_player_interaction_distance)) return;
        int stack = 1;
        for (NetBody n = carrier; n.piggybacking_on != null; n = n.piggybacking_on) stack++;
        if (stack > Multiplayer.rules.PiggybackMaxStack) return;
        rider.StartPiggyback(carrier);
        if (rider.plr == null || rider.plr.IsLocal) return;
        LiteNetLib.Utils.NetDataWriter w = Multiplayer.CreateNamedWriter("CustomCommand");
        w.Put("piggyback");
        w.Put(carrier.netId.id);
        Net.Server_SendToClients(LiteNetLib.DeliveryMethod.ReliableOrdered, w, rider.plr.playerId);
    }

    public void StopPiggyback(bool announce = true)
    {
        if (piggybacking_on != null && piggybacking_on.carrying_person == this) piggybacking_on.carrying_person = null;
        piggybacking_on = null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetUnchipped(bool unchipped)
    {
        this.unchipped = unchipped;
        // The host's value is every client's view of the body (SyncBody.OnUnchippedChange applies it there);
        // a client's own change, not one applied from the host, goes to the host, which applies it.
        if (Net.IsServer && syncBody != null) syncBody.Unchipped.Value = unchipped;
        else if (Net.IsClient && IsBodyLocal() && !WorldMP.RunUnchippedLock.ApplyingSynced)
        {
            LiteNetLib.Utils.NetDataWriter w = Multiplayer.CreateNamedWriter("CustomCommand");
            w.Put("unchipped " + (unchipped ? 1 : 0));
            Net.Client_Send(LiteNetLib.DeliveryMethod.ReliableOrdered, w);
        }
    }

    /// <summary>The host moved or changed this body itself: every client gets its place and health now.</summary>
    public void Server_RemindPlayersCurrentState(bool force)
    {
        if (!Net.IsServer || body == null || netId.id == 0) return;
        LiteNetLib.Utils.NetDataWriter w = Multiplayer.CreateNamedWriter("RemindBodyState");
        w.Put(netId.id);
        w.Put(GetPosition().x);
        w.Put(GetPosition().y);
        Net.Server_SendToClients(LiteNetLib.DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
        MedicalSync.Server_QueueSendCharacterHealth(this, force);
    }

    [CTPostInit]
    private static void RegisterRemindBodyState()
    {
        Multiplayer.RegisterCustomClientReceiver("RemindBodyState", r =>
        {
            knetid id = r.GetUShort();
            var p = new Vector2(r.GetFloat(), r.GetFloat());
            if (TryGetNetBodyFromId(id, out NetBody nb)) nb.SetBodyPosition(p);
        });
        ServerMain.ServerCustomCommandsDict["piggyback"] = (plr, cmd, args) =>
        {
            if (plr != null && args.Length > 1 && ushort.TryParse(args[1], out ushort id) && TryGetNetBodyFromId((knetid)id, out NetBody carrier)) Server_TryPiggyback(plr.netBody, carrier);
        };
        ClientMain.ClientCustomCommandsDict["piggyback"] = (cmd, r) => { if (TryGetLocalNetBody(out NetBody me) && TryGetNetBodyFromId((knetid)r.GetUShort(), out NetBody carrier)) me.StartPiggyback(carrier); };
        ServerMain.ServerCustomCommandsDict["unchipped"] = (plr, cmd, args) => { if (plr != null && plr.netBody != null && args.Length > 1) plr.netBody.SetUnchipped(args[1] == "1"); };
    }

    private void Awake()
    {
        if (body == null) body = GetComponent<Body>();
        all_instances.Add(this);
        visual = gameObject.AddComponent<NetBodyVisual>();
        visual.netBody = this;
    }

    private void OnDestroy()
    {
        all_instances.Remove(this);
        if (plr != null && plr.body == body) plr.body = null;
    }

    private void Update()
    {
        using var charged = FindTheBugInator.Time(FindTheBugInator.Players);
        // The host moves a remote player's body by that player's input; where it stops is where it stands on every side.
        if (!Net.IsServer || plr == null || plr.IsLocal || plr.BasePlayer == null || body == null) return;
        if (plr.BasePlayer.Move.Value == Vector2.zero && body.moveDir != Vector2.zero) Server_RemindPlayersCurrentState(false);
        body.moveDir = plr.BasePlayer.Move.Value;
    }

    public override string ToString() => $"NetBody({netId}{(plr != null ? " " + plr.playerName : "")})";

    // ---- lookups ----

    public static bool TryGetNetBodyFromId(knetid id, out NetBody nb)
    {
        nb = null;
        if (id.id == 0) return false;
        foreach (NetBody n in all_instances)
            if (n != null && n.syncBody != null && n.syncBody.Id == id.id) { nb = n; return true; }
        return false;
    }

    public static bool TryGetLocalNetBody(out NetBody nb) => ScavPlayer.TryGetLocalNetBody(out nb);

    public static List<NetBody> GetBodiesInRadius(Vector2 pos, float radius)
    {
        var list = new List<NetBody>();
        GetBodiesInRadius(pos, radius, list);
        return list;
    }

    public static void GetBodiesInRadius(Vector2 pos, float radius, List<NetBody> into)
    {
        into.Clear();
        foreach (NetBody n in all_instances)
            if (n != null && n.body != null && (n.GetPosition() - pos).sqrMagnitude <= radius * radius) into.Add(n);
    }

    /// <summary>The nearest body to pos and its squared distance; alive_only skips dead bodies, players_only NPCs.</summary>
    public static (NetBody nb, float sqr_real_dist) GetNearestBody(Vector2 pos, bool alive_only = false, bool players_only = false)
    {
        NetBody best = null;
        float bestSqr = float.PositiveInfinity;
        foreach (NetBody n in all_instances)
        {
            if (n == null || n.body == null) continue;
            if (alive_only && !n.body.alive) continue;
            if (players_only && !n.IsPlayer) continue;
            float d = (n.GetPosition() - pos).sqrMagnitude;
            if (d < bestSqr) { bestSqr = d; best = n; }
        }
        return (best, bestSqr);
    }

    /// <summary>The nearest living body, else the nearest of any.</summary>
    public static (NetBody nb, float sqr_real_dist) GetNearestBodyPrioritizeAlive(Vector2 pos)
    {
        var alive = GetNearestBody(pos, true);
        return alive.nb != null ? alive : GetNearestBody(pos);
    }

    // ---- making and removing ----

    /// <summary>Joins a body to the session: its NetBody, its player, its SyncBody.</summary>
    private static NetBody Attach(Body body, ScavPlayer plr, SyncBody sb)
    {
        NetBody nb = body.GetComponent<NetBody>() ?? body.gameObject.AddComponent<NetBody>();
        nb.body = body;
        nb.plr = plr;
        nb.syncBody = sb;
        if (plr != null)
        {
            nb.bodyName = plr.playerName;
            plr.body = body;
        }
        return nb;
    }

    /// <summary>Joins an existing body (the local player's) to its player and its SyncBody.</summary>
    public static void _Internal_RegisterLiteNetLib(NetBody nb, ScavPlayer plr, ref SyncBody sb)
    {
        // The local body gets its NetBody here the first time; the SyncBody takes it up on its next call.
        Body body = nb != null ? nb.body : Util.GetLocalBody();
        if (body == null) return;
        Attach(body, plr, sb);
    }

    /// <summary>Builds another player's body where its SyncBody says it is.</summary>
    public static NetBody CreateNewPlayerCharacter(ScavPlayer plr, SyncBody sb)
    {
        Body body = NewBody(Vector2.zero, plr != null ? "Body " + plr.playerName : "Body");
        NetBody nb = Attach(body, plr, sb);
        CharStatusVisuals.Attach(nb);
        return nb;
    }

    /// <summary>Builds a body no player plays.</summary>
    public static NetBody CreateNewNPC(Vector2 pos, ScavPlayer plr, SyncBody sb)
    {
        Body body = NewBody(pos, "NPC Body");
        return Attach(body, plr, sb);
    }

    private static Body NewBody(Vector2 pos, string name)
    {
        GameObject go = ServerMain.CHARACTER_PREFAB != null ? Instantiate(ServerMain.CHARACTER_PREFAB) : new GameObject(name);
        go.name = name;
        go.SetActive(true);
        Body body = go.GetComponentInChildren<Body>(true) ?? go.AddComponent<Body>();
        body.transform.position = pos;
        return body;
    }

    /// <summary>Removes a body that is not the local player's.</summary>
    public static void DestroyNPC(NetBody nb)
    {
        if (nb == null || nb.body == null || nb.IsBodyLocal()) return;
        Destroy(nb.body.gameObject);
    }

    /// <summary>The recipes (by index) this body's player has crafted before.</summary>
    public readonly List<int> RecipesHasCrafterBefore = new List<int>();

    /// <summary>Forgets every recipe crafted before.</summary>
    public void ResetMind() => RecipesHasCrafterBefore.Clear();
    /// <summary>The colour the body's name is shown in: its player's colour, white for others.</summary>
    public Color color => plr != null ? (Color)plr.playerColor : Color.white;

    /// <summary>What hurt this body lately (for the death message), newest last; expired ones are dropped.</summary>
    public readonly List<BodyDamageEvent> damageEvents = new List<BodyDamageEvent>();
    /// <summary>Until when health updates for this body from the network are ignored.</summary>
    public float netHealthSyncIgnoreUntil;

    public void OnDamageEvent(BodyDamageEvent e)
    {
        if (e == null) return;
        damageEvents.RemoveAll(x => x.expirationTime < System.DateTime.UtcNow);
        damageEvents.Add(e);
    }

    public void SetNetHealthSyncIgnoreTime(float seconds) => netHealthSyncIgnoreUntil = Time.time + seconds;

    /// <summary>How far above the carrier's place a rider sits.</summary>
    public const float PiggybackHeight = 1f;

    private void LateUpdate()
    {
        // A rider sits on the carrier's back, so it goes wherever the carrier goes.
        if (piggybacking_on != null && piggybacking_on.body != null) SetBodyPosition(piggybacking_on.GetPosition() + Vector2.up * PiggybackHeight);
    }
}
