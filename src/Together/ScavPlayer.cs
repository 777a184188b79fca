using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Together;

/// <summary>
/// One player of the session, on every side: made by its BasePlayer entity (name, colour, input), holding
/// the body it plays. The static lists and lookups cover every player present.
/// </summary>
public class ScavPlayer : MonoBehaviour
{
    /// <summary>What the host tracks of a player: what it was sent and what it did.</summary>
    public class PlayerServerState
    {
        public double last_cursormove;
        public bool[,] known_chunks;
        public bool loaded_save;
        public bool is_loaded_in;
        public bool did_give_spawn_location;
        public bool did_give_spawn_location_from_a_save;
    }

    public static ScavPlayer LocalPlayer;
    public static readonly List<ScavPlayer> AllPlayers = new List<ScavPlayer>();
    public static readonly List<ScavPlayer> AllLivingPlayers = new List<ScavPlayer>();
    public static readonly List<ScavPlayer> AllDeadPlayers = new List<ScavPlayer>();
    public static readonly Dictionary<Body, ScavPlayer> BodyToPlayerDict = new Dictionary<Body, ScavPlayer>();
    public static readonly Dictionary<knetid, ScavPlayer> ClientIdToPlayerDict = new Dictionary<knetid, ScavPlayer>();
    public static event Action<ScavPlayer> OnPlayerJoined;
    public static event Action<ScavPlayer> OnPlayerLeft;

    /// <summary>The colour this game's player shows to others.</summary>
    public static Color24 LocalColor = new Color24(255, 255, 255);

    public knetid playerId;
    public string playerName = "";
    public Color24 playerColor;
    public byte selectedCharacter;
    public bool IsHost;
    public bool IsLocal;
    public ulong SteamId;
    public BasePlayer BasePlayer;
    public PlayerServerState ServerPlayerState = new PlayerServerState();
    public bool finishedLayer;

    // The player's input as the host last validated it.
    public bool IsInPauseMenu;
    public bool IsInConsole;
    public bool IsAltTab;
    public bool IsChatFocused;
    public bool IsInCraftingMenu;
    public bool IsInTradingMenu;
    public bool IsInInventory;
    public bool ButtonAttack;
    public bool ButtonIteminteract;
    public knetid WoundviewTargetNetBodyId;
    public knetid DragItemId;
    /// <summary>The minigame this player plays, or null.</summary>
    public Type MinigameType;

    private Body _body;
    public NetBody netBody { get; private set; }

    /// <summary>The body this player plays; setting it keeps BodyToPlayerDict and netBody in step.</summary>
    public Body body
    {
        get => _body;
        set
        {
            if (_body != null && BodyToPlayerDict.TryGetValue(_body, out var was) && was == this) BodyToPlayerDict.Remove(_body);
            _body = value;
            netBody = null;
            if (_body != null)
            {
                BodyToPlayerDict[_body] = this;
                netBody = _body.GetComponent<NetBody>();
            }
            RefreshLiving();
        }
    }

    private bool joined;

    /// <summary>Name and colour from the player entity: the GameObject's name follows, and the first call announces the player.</summary>
    public void ApplyNameAndColor(string name, Color24 color)
    {
        playerName = name ?? "";
        playerColor = color;
        gameObject.name = $"Player {playerId} {playerName}";
        if (joined) return;
        joined = true;
        if (!AllPlayers.Contains(this)) AllPlayers.Add(this);
        ClientIdToPlayerDict[playerId] = this;
        RefreshLiving();
        log.l($"Player joined: {playerName} (id {playerId}{(IsHost ? ", host" : "")}{(IsLocal ? ", local" : "")})");
        OnPlayerJoined?.Invoke(this);
    }

    private void OnDestroy()
    {
        body = null;
        AllPlayers.Remove(this);
        AllLivingPlayers.Remove(this);
        AllDeadPlayers.Remove(this);
        if (ClientIdToPlayerDict.TryGetValue(playerId, out var p) && p == this) ClientIdToPlayerDict.Remove(playerId);
        if (LocalPlayer == this) LocalPlayer = null;
        if (!joined) return;
        log.l($"Player left: {playerName} (id {playerId})");
        OnPlayerLeft?.Invoke(this);
    }

    private void Update() => RefreshLiving();

    /// <summary>Keeps AllLivingPlayers / AllDeadPlayers in step with the body's life.</summary>
    private void RefreshLiving()
    {
        if (!joined) return;
        bool living = _body != null && _body.alive;
        if (living) { if (!AllLivingPlayers.Contains(this)) AllLivingPlayers.Add(this); AllDeadPlayers.Remove(this); }
        else { AllLivingPlayers.Remove(this); if (!AllDeadPlayers.Contains(this)) AllDeadPlayers.Add(this); }
    }

    public bool IsConscious() => _body != null && _body.alive && _body.conscious;

    /// <summary>The id this player's saves are kept under: the Steam id, or the name off Steam.</summary>
    public string GetPersistentId() => SteamId != 0 ? "STEAM_" + SteamId : "name_" + playerName;

    /// <summary>The host builds this player's body: a synced body entity under the player's entity.</summary>
    public void CreateCharacter()
    {
        if (!Net.IsServer || BasePlayer == null) return;
        if (netBody != null && netBody.syncBody != null && !netBody.syncBody.IsDestroyed) return;
        foreach (var e in Net.ServerEntityManager.AllEntities)
            if (e is SyncBody sb && sb.ParentId == BasePlayer.Id && !sb.IsDestroyed) return;
        byte chr = selectedCharacter;
        Net.ServerEntityManager.AddEntity<SyncBody>(BasePlayer, e => e.characterSelected.Value = chr);
    }

    public override string ToString() => $"{playerName} ({playerId})";

    /// <summary>Shows an alert to this player only (a locale tag such as "&lt;key:pat_far&gt;" is translated there).</summary>
    public void Server_DoAlertSingle(string msg, bool important)
    {
        if (IsLocal) { CasualtiesTogetherUtils.Util.DoAlert(msg, important); return; }
        ServerMain.Server_AnnounceAlert(msg, important, true, new List<knetid> { playerId });
    }

    // ---- lookups ----

    public static bool TryGetPlayerFromClientId(knetid id, out ScavPlayer plr) => ClientIdToPlayerDict.TryGetValue(id, out plr) && plr != null;

    public static bool TryGetPlayerAndBodyFromClientId(knetid id, out ScavPlayer plr, out Body body)
    {
        body = null;
        if (!TryGetPlayerFromClientId(id, out plr)) return false;
        body = plr.body;
        return body != null;
    }

    public static bool TryGetPlayerAndNetBodyFromClientId(knetid id, out ScavPlayer plr, out NetBody nb)
    {
        nb = null;
        if (!TryGetPlayerFromClientId(id, out plr)) return false;
        nb = plr.netBody;
        return nb != null;
    }

    /// <summary>The local player's net body: on the local body even before the player entity exists.</summary>
    public static bool TryGetLocalNetBody(out NetBody nb)
    {
        nb = LocalPlayer != null ? LocalPlayer.netBody : null;
        if (nb == null && PlayerCamera.main != null && PlayerCamera.main.body != null) nb = PlayerCamera.main.body.GetComponent<NetBody>();
        return nb != null;
    }

    /// <summary>The living player nearest to pos and the squared distance to it (null and infinity with none).</summary>
    public static (ScavPlayer, float) GetDistanceToNearestLivingPlayer(Vector2 pos)
    {
        ScavPlayer best = null;
        float bestSqr = float.PositiveInfinity;
        foreach (ScavPlayer p in AllLivingPlayers)
        {
            if (p == null || p.body == null) continue;
            float d = ((Vector2)p.body.transform.position - pos).sqrMagnitude;
            if (d < bestSqr) { bestSqr = d; best = p; }
        }
        return (best, bestSqr);
    }

    public static List<NetBody> GetPlayerBodiesInRadius(Vector2 pos, float radius)
        => AllPlayers.Where(p => p != null && p.netBody != null && ((Vector2)p.body.transform.position - pos).sqrMagnitude <= radius * radius).Select(p => p.netBody).ToList();

    /// <summary>Forgets every player (the session ended).</summary>
    internal static void ClearAll()
    {
        foreach (ScavPlayer p in AllPlayers.ToArray())
            if (p != null) Destroy(p.gameObject);
        LocalPlayer = null;
    }

    /// <summary>Seconds played on the current layer.</summary>
    public float levelPlayTime;
    /// <summary>How much the player's state drifted from the host's this layer.</summary>
    public int entropy;

    public bool IsAlive() => _body != null && _body.alive;
    public void ResetEntropy() => entropy = 0;

    /// <summary>The host drops everything the player's body holds and wears where the body lies.</summary>
    public void Server_DropAllInventory()
    {
        if (!Net.IsServer || _body == null) return;
        for (int i = 0; i < _body.slots.Length; i++) _body.DropItem(i);
        foreach (Item w in new List<Item>(_body.GetAllWearables())) _body.DropWearable(w);
    }
    /// <summary>The entity id of the player whose body this is: non-zero and the same on every side (default when no player plays it).</summary>
    public static knetid GetClientIdFromBody(Body body) => body != null && BodyToPlayerDict.TryGetValue(body, out ScavPlayer plr) && plr != null && plr.BasePlayer != null ? plr.BasePlayer.Id : default;

    /// <summary>The body of the player with that client id, or null.</summary>
    public static Body GetBodyFromClientId(knetid id) => TryGetPlayerFromClientId(id, out ScavPlayer plr) ? plr.body : null;

    /// <summary>True while the player's body has no chip.</summary>
    public bool IsUnchipped() => netBody != null && netBody.unchipped;

    /// <summary>This player's own CoUtils when it has no body to carry one.</summary>
    public CoUtils CoUtilsInstance;

    /// <summary>Host: re-sends the player's body state (and its health when asked) to the clients.</summary>
    public void Server_RemindPlayersCurrentState(bool force, bool health)
    {
        if (netBody == null) return;
        netBody.Server_RemindPlayersCurrentState(force);
        if (health) MedicalSync.Server_QueueSendCharacterHealth(netBody, true);
    }
}
