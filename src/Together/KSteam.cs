using System.Collections.Generic;
using Steamworks;

namespace Together;

/// <summary>The mod's Steam helper: whether Steam runs, the local user, and the lobby this game is in.</summary>
public static class KSteam
{
    /// <summary>A lobby as this game knows it: its id, owner and members.</summary>
    public class LobbyInfo
    {
        public CSteamID lobby_steamID;
        public CSteamID ownerID;
        public Dictionary<CSteamID, string> members = new Dictionary<CSteamID, string>();
    }

    public static LobbyInfo CURRENT_LOBBY = new LobbyInfo();

    /// <summary>Steam started with the game.</summary>
    public static bool Loaded => SteamManager.Initialized;

    public static bool IS_IN_LOBBY => CURRENT_LOBBY.lobby_steamID.IsValid();

    public static CSteamID LobbyId => CURRENT_LOBBY.lobby_steamID;

    /// <summary>The public lobbies the browser lists, with their pings once measured.</summary>
    public static readonly List<NetPublicServerInfo> LobbyBrowser = new List<NetPublicServerInfo>();

    private static Callback<LobbyEnter_t> lobbyEnter;
    private static Callback<LobbyDataUpdate_t> lobbyDataUpdate;
    private static Callback<LobbyChatUpdate_t> lobbyChatUpdate;
    private static Callback<LobbyMatchList_t> lobbyMatchList;

    /// <summary>Listens to Steam's lobby callbacks (once, when Steam runs).</summary>
    public static void Init()
    {
        if (!Loaded || lobbyEnter != null) return;
        lobbyEnter = Callback<LobbyEnter_t>.Create(Charged<LobbyEnter_t>(OnLobbyEnter));
        lobbyDataUpdate = Callback<LobbyDataUpdate_t>.Create(Charged<LobbyDataUpdate_t>(OnLobbyDataUpdate));
        lobbyChatUpdate = Callback<LobbyChatUpdate_t>.Create(Charged<LobbyChatUpdate_t>(OnLobbyChatUpdate));
        lobbyMatchList = Callback<LobbyMatchList_t>.Create(Charged<LobbyMatchList_t>(OnLobbyMatchList));
    }

    /// <summary>A Steam callback whose time the profiler charges to its Steam callbacks.</summary>
    private static Callback<T>.DispatchDelegate Charged<T>(Callback<T>.DispatchDelegate handler) => cb =>
    {
        using (FindTheBugInator.Time(FindTheBugInator.SteamCb)) handler(cb);
    };

    public static CSteamID GetLocalUserSteamID() => Loaded ? SteamUser.GetSteamID() : CSteamID.Nil;

    public static string GetLocalUsername() => Loaded ? SteamFriends.GetPersonaName() : "";

    /// <summary>Reads a lobby's owner and members again into info.</summary>
    public static void UpdateLobbyInfo(CSteamID lobby, ref LobbyInfo info)
    {
        info ??= new LobbyInfo();
        info.lobby_steamID = lobby;
        info.members ??= new Dictionary<CSteamID, string>();
        if (!Loaded || !lobby.IsValid()) return;
        info.ownerID = SteamMatchmaking.GetLobbyOwner(lobby);
        info.members.Clear();
        int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
        for (int i = 0; i < count; i++)
        {
            CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
            info.members[member] = SteamFriends.GetFriendPersonaName(member);
        }
    }

    /// <summary>Hosts over Steam, as the menu's Steam host button does: a public lobby (its name through the filter), then the server in it.</summary>
    public static bool HostLobby()
    {
        if (!Loaded) { Multiplayer.DoMultiplayerStatusMessageError("Steam is not running."); return false; }
        LeaveLobbyAndResetNet(false);
        Multiplayer.DoMultiplayerStatusMessageLog("Creating a Steam lobby...");
        NsfwContentFilter.RejectCreateIfBlocked();
        SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, Multiplayer.rules.PLAYER_COUNT_LIMIT);
        return true;
    }

    /// <summary>Joins a lobby from the browser; the game connects to its owner once inside.</summary>
    public static bool JoinLobby(CSteamID lobby)
    {
        if (!Loaded) { Multiplayer.DoMultiplayerStatusMessageError("Steam is not running."); return false; }
        LeaveLobbyAndResetNet(false);
        Multiplayer.DoMultiplayerStatusMessageLog("Joining the Steam lobby...");
        SteamMatchmaking.JoinLobby(lobby);
        return true;
    }

    /// <summary>Asks Steam for the lobbies there are; LobbyBrowser fills when the answer comes.</summary>
    public static void RequestLobbyList()
    {
        if (Loaded) SteamMatchmaking.RequestLobbyList();
    }

    /// <summary>The host writes what the browser shows of its game into the lobby.</summary>
    public static void Server_UpdateLobbyData()
    {
        if (!IS_IN_LOBBY || !Net.IsHost) return;
        CSteamID lobby = CURRENT_LOBBY.lobby_steamID;
        string name = string.IsNullOrEmpty(Net.MyServerInfo.name) ? UIMainMenu.USERINPUT_NAME : Net.MyServerInfo.name;
        SteamMatchmaking.SetLobbyData(lobby, "name", name ?? "");
        SteamMatchmaking.SetLobbyData(lobby, "description", Net.MyServerInfo.description ?? "");
        SteamMatchmaking.SetLobbyData(lobby, "version", Plugin.MOD_VERSION);
        SteamMatchmaking.SetLobbyData(lobby, "password", string.IsNullOrEmpty(Multiplayer.INPUT_PASSWORD) ? "0" : "1");
    }

    /// <summary>Leaves the game and the lobby; roomMessage tells the player so.</summary>
    public static void LeaveLobbyAndResetNet(bool roomMessage = false)
    {
        if (Net.IsRunning || Net.Transport != null) Net.ShutdownReset();
        if (!IS_IN_LOBBY) return;
        if (Loaded) SteamMatchmaking.LeaveLobby(CURRENT_LOBBY.lobby_steamID);
        CURRENT_LOBBY = new LobbyInfo();
        if (roomMessage) Multiplayer.DoMultiplayerStatusMessageLog("Left the Steam lobby.");
    }

    private static void OnLobbyEnter(LobbyEnter_t cb)
    {
        var lobby = new CSteamID(cb.m_ulSteamIDLobby);
        if (cb.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
        {
            Multiplayer.DoMultiplayerStatusMessageError("Could not enter the Steam lobby.");
            return;
        }
        UpdateLobbyInfo(lobby, ref CURRENT_LOBBY);
        bool host = CURRENT_LOBBY.ownerID == GetLocalUserSteamID();
        Net.TransportCreated(host ? Net.NetType.Server : Net.NetType.Client, true);
        var transport = new TransportSteamworks();
        Net.Transport = transport;
        if (!(host ? transport.CreateServerSocket() : transport.CreateClientSocket()))
        {
            Multiplayer.DoMultiplayerStatusMessageError("Could not open the Steam connection.");
            LeaveLobbyAndResetNet(false);
            return;
        }
        if (host)
        {
            Net.OnTransportConnected();
            Server_UpdateLobbyData();
            Multiplayer.DoMultiplayerStatusMessageLog($"Steam lobby {lobby} open");
            return;
        }
        Net.IsRunning = true;
        // What the lobby says of itself, which this player's lobby keeps should it take over hosting.
        Net.CurrentServerInfo = new Net.ServerInfo { name = SteamMatchmaking.GetLobbyData(lobby, "name"), description = SteamMatchmaking.GetLobbyData(lobby, "description") };
        Multiplayer.DoMultiplayerStatusMessageLog($"Entered the Steam lobby of {SteamFriends.GetFriendPersonaName(CURRENT_LOBBY.ownerID)}");
        var intro = Multiplayer.GetClientConnectIntroductionPacket(null);
        transport.SendThroughSteamSocket(CURRENT_LOBBY.ownerID.m_SteamID, new System.ReadOnlySpan<byte>(intro.Data, 0, intro.Length), Steamworks.Constants.k_nSteamNetworkingSend_Reliable);
    }

    private static void OnLobbyDataUpdate(LobbyDataUpdate_t cb)
    {
        if (cb.m_ulSteamIDLobby != CURRENT_LOBBY.lobby_steamID.m_SteamID) return;
        if (cb.m_bSuccess == 0) { Multiplayer.DoMultiplayerStatusMessageError("The Steam lobby closed."); LeaveLobbyAndResetNet(false); return; }
        // TransferTransport sets the owner the lobby is handed to itself; Steam's owner catches up here.
        UpdateLobbyInfo(CURRENT_LOBBY.lobby_steamID, ref CURRENT_LOBBY);
    }

    private static void OnLobbyChatUpdate(LobbyChatUpdate_t cb)
    {
        if (cb.m_ulSteamIDLobby != CURRENT_LOBBY.lobby_steamID.m_SteamID) return;
        UpdateLobbyInfo(CURRENT_LOBBY.lobby_steamID, ref CURRENT_LOBBY);
    }

    private static void OnLobbyMatchList(LobbyMatchList_t cb)
    {
        LobbyBrowser.Clear();
        for (int i = 0; i < cb.m_nLobbiesMatching; i++)
        {
            CSteamID lobby = SteamMatchmaking.GetLobbyByIndex(i);
            var info = new NetPublicServerInfo
            {
                name = SteamMatchmaking.GetLobbyData(lobby, "name"),
                description = SteamMatchmaking.GetLobbyData(lobby, "description"),
                version = SteamMatchmaking.GetLobbyData(lobby, "version"),
                players = SteamMatchmaking.GetNumLobbyMembers(lobby),
                maxPlayers = SteamMatchmaking.GetLobbyMemberLimit(lobby),
                steam_lobby_info = new LobbyInfo(),
            };
            UpdateLobbyInfo(lobby, ref info.steam_lobby_info);
            LobbyBrowser.Add(info);
        }
    }
}
