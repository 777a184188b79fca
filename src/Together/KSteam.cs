using System.Collections.Generic;
using Steamworks;

namespace Together;

/// <summary>The mod's Steam helper: whether Steam runs, the local user, and the lobby this game is in.</summary>
public static class KSteam
{
    /// <summary>A lobby as this game knows it: its id, owner and members.</summary>
    public struct LobbyInfo
    {
        public CSteamID lobby_steamID;
        public CSteamID ownerID;
        public Dictionary<CSteamID, string> members;
    }

    public static LobbyInfo CURRENT_LOBBY = new LobbyInfo { members = new Dictionary<CSteamID, string>() };

    /// <summary>Steam started with the game.</summary>
    public static bool Loaded;

    public static CSteamID GetLocalUserSteamID() => CSteamID.Nil;

    public static string GetLocalUsername() => "";

    /// <summary>Reads a lobby's owner and members again into info.</summary>
    public static void UpdateLobbyInfo(CSteamID lobby, ref LobbyInfo info)
    {
        info.lobby_steamID = lobby;
        info.members ??= new Dictionary<CSteamID, string>();
    }
}
