using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together;

/// <summary>
/// The host's side of the session: players joining and leaving, custom commands from clients, announcements
/// to clients (sounds, alerts, the game start, the seed) and the checks the host makes over all players.
/// </summary>
public static class ServerMain
{
    public delegate void ServerCustomCommand(ScavPlayer plr, string cmd, string[] args);

    /// <summary>Handlers of the custom commands clients send, by their first word.</summary>
    public static readonly Dictionary<string, ServerCustomCommand> ServerCustomCommandsDict = new Dictionary<string, ServerCustomCommand>();

    /// <summary>The ids of every connected client; the host (0) is not among them.</summary>
    public static readonly List<knetid> AllClientIdsExceptHost = new List<knetid>();

    /// <summary>What players carried when they left, by persistent id, to give back when they return.</summary>
    public static readonly Dictionary<string, PlayerSavedState> Server_LastPlayerStates = new Dictionary<string, PlayerSavedState>();

    /// <summary>The names connected clients gave, by id.</summary>
    internal static readonly Dictionary<knetid, string> ClientNames = new Dictionary<knetid, string>();

    /// <summary>The body prefab characters are built from.</summary>
    public static GameObject CHARACTER_PREFAB;

    /// <summary>The last game start the host announced, sent again to players who join late.</summary>
    public static byte[] LastStartGameAnnouncementPacket = Array.Empty<byte>();

    public static List<knetid> GetListOfClientIdsExceptThis(knetid id) => AllClientIdsExceptHost.Where(c => c != id).ToList();
    public static List<knetid> GetListOfClientIdsExceptThis(NetBody nb) => nb != null && nb.plr != null ? GetListOfClientIdsExceptThis(nb.plr.playerId) : new List<knetid>(AllClientIdsExceptHost);
    public static List<knetid> GetListOfClientIdsExceptThisAndHost(NetBody nb) => GetListOfClientIdsExceptThis(nb);

    /// <summary>The hosted game started: the host's own player and the world state that clients follow.</summary>
    internal static void OnServerStarted()
    {
        AllClientIdsExceptHost.Clear();
        RunStartedFromMenu = false;
        string name = UIMainMenu.USERINPUT_NAME;
        Multiplayer.DoMultiplayerStatusMessageLog($"Hosting as {name}");
        BasePlayer bp = BasePlayer.ServerCreatePlayer(name, KSteam.Loaded ? KSteam.GetLocalUserSteamID().m_SteamID : 0UL, ScavPlayer.LocalColor, true);
        bp.player?.CreateCharacter();
        Net.ServerEntityManager.AddEntity<ServerWorldStateSingleton>();
    }

    /// <summary>A client was accepted: its id, which the transport registers and welcomes it with (then OnClientWelcomed).</summary>
    internal static knetid OnClientConnected(string name)
    {
        ushort next = 1;
        while (AllClientIdsExceptHost.Contains(next)) next++;
        knetid id = next;
        AllClientIdsExceptHost.Add(id);
        ClientNames[id] = name;
        Multiplayer.DoMultiplayerStatusMessageLog($"{name} joined (player {id})");
        return id;
    }

    /// <summary>
    /// A client was welcomed: its player, so what its creation sends reaches that client. Into a run that the host
    /// started from the menu, it joins late (the rule allowing): with its saved species, else once it picked one.
    /// </summary>
    internal static void OnClientWelcomed(knetid id, ulong steamId, Color24 color)
    {
        BasePlayer bp = BasePlayer.ServerCreatePlayer(ClientNames[id], steamId, color, false);
        if (!RunStartedFromMenu || !CasualtiesTogetherUtils.Util.IsInWorld() || !Multiplayer.rules.LateJoinAllowed || bp.player == null)
        {
            bp.player?.CreateCharacter();
            return;
        }
        CharacterSelectWait.Server_MarkPendingLateJoin(id);
        if (CharacterSelectWait.TryResolveSavedSpecies(bp.player, out byte chr)) CharacterSelectWait.Server_CompleteLateJoin(id, chr);
        else Net.Server_SendTo(DeliveryMethod.ReliableOrdered, Net.CreateWriter(NetmsgId.CLIENT_BeginLateJoinCharSelect), id);
    }

    /// <summary>The host started the session's run from the menu (players who join now join it late).</summary>
    internal static bool RunStartedFromMenu;

    /// <summary>A run is under way and the rule LateJoinAllowed is off: the join check refuses a player.</summary>
    internal static bool RefusesLateJoin => RunStartedFromMenu && CasualtiesTogetherUtils.Util.IsInWorld() && !Multiplayer.rules.LateJoinAllowed;

    /// <summary>A client left: its player entity goes, and with it its body on every side.</summary>
    internal static void OnClientDisconnected(knetid id)
    {
        AllClientIdsExceptHost.Remove(id);
        if (ClientNames.TryGetValue(id, out string name)) Multiplayer.DoMultiplayerStatusMessageLog($"{name} left (player {id})");
        ClientNames.Remove(id);
        if (ScavPlayer.TryGetPlayerFromClientId(id, out ScavPlayer plr) && plr.BasePlayer != null)
        {
            // What the leaver carries now is kept in their checkpoint, before their body goes; their species stays for a rejoin.
            PlayerCheckpoint.WriteOne(plr, false);
            Server_LastPlayerStates[plr.GetPersistentId()] = new PlayerSavedState { charType = plr.selectedCharacter };
            plr.BasePlayer.Destroy();
        }
    }

    /// <summary>Runs a client's custom command line: its first word picks the handler, the words are the args.</summary>
    internal static void Server_RunCustomCommand(ScavPlayer plr, string line)
    {
        if (string.IsNullOrEmpty(line)) return;
        string[] args = line.Split(' ');
        if (ServerCustomCommandsDict.TryGetValue(args[0], out var handler)) handler(plr, args[0], args);
        else if (Multiplayer.verbose) log.warn($"Unknown custom command \"{args[0]}\" from {plr}");
    }

    // ---- announcements ----

    public static void Server_AnnounceSound(Vector2 pos, string sound, List<knetid> targets)
    {
        NetDataWriter w = Net.CreateWriter(NetmsgId.CLIENT_AnnounceSound);
        w.Put(pos.x);
        w.Put(pos.y);
        w.Put(sound);
        Net.Server_SendToClients(DeliveryMethod.ReliableUnordered, w, targets);
    }

    /// <summary>Shows an alert on clients (targets null: every client); the message may be a locale key.</summary>
    public static void Server_AnnounceAlert(in string msg, bool important, bool translate, List<knetid> targets)
    {
        NetDataWriter w = Net.CreateWriter(NetmsgId.CLIENT_AnnounceAlert);
        w.Put(msg);
        w.Put(important);
        w.Put(translate);
        Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, targets ?? AllClientIdsExceptHost);
    }

    /// <summary>No seed goes to the clients: the host sends them the layer's chunks and the run settings.</summary>
    public static void Server_AnnounceSeed(List<knetid> targets) { }

    /// <summary>The host starts the run: every client starts with it.</summary>
    public static void Server_Announce_GAME_START()
    {
        RunStartedFromMenu = true;
        NetDataWriter w = Net.CreateWriter(NetmsgId.StartGameAnnouncement);
        w.Put(LastStartGameAnnouncementPacket);
        w.Put(WorldMP.CompileRunSettings(), true);
        AchievementBreakSync.WriteAnnouncementFlag(w);
        Net.Server_SendToClientsVeryReliable(w, AllClientIdsExceptHost);
    }

    // ---- checks over all players ----

    public static bool HostBodyIsDead()
    {
        ScavPlayer host = ScavPlayer.AllPlayers.FirstOrDefault(p => p != null && p.IsHost);
        return host == null || host.body == null || !host.body.alive;
    }

    public static bool LocalPlayerAtLayerExit() => ScavPlayer.LocalPlayer != null && ScavPlayer.LocalPlayer.finishedLayer;

    /// <summary>How many living players must reach the exit: the rule's share of them, at least one.</summary>
    public static int GetNumberOfPlayersRequiredToFinishLayer()
    {
        int living = ScavPlayer.AllLivingPlayers.Count();
        return Math.Max(1, Mathf.CeilToInt(living * Mathf.Clamp01(Multiplayer.rules.LayerFinishPlrPercent)));
    }

    public static bool CheckIfEnoughPeopleAreAtLayerFinish()
        => ScavPlayer.AllLivingPlayers.Count(p => p.finishedLayer) >= GetNumberOfPlayersRequiredToFinishLayer();

    public static bool CheckIfEveryoneIsSleeping()
        => ScavPlayer.AllLivingPlayers.All(p => p.body != null && p.body.sleeping);

    /// <summary>The median energy of the living players' bodies; false with none.</summary>
    public static bool TryGetLivingEnergyMedian(out float median)
    {
        List<float> e = ScavPlayer.AllLivingPlayers.Where(p => p.body != null).Select(p => p.body.energy).OrderBy(v => v).ToList();
        median = 0f;
        if (e.Count == 0) return false;
        median = e.Count % 2 == 1 ? e[e.Count / 2] : (e[e.Count / 2 - 1] + e[e.Count / 2]) * 0.5f;
        return true;
    }

    /// <summary>A death message key as a locale tag, translated where it is shown.</summary>
    public static string PickRandomDeathMessageTag(string key) => "<key:" + key + ">";
}
