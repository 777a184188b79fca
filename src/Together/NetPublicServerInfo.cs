namespace Together;

/// <summary>A game the server browser lists: what its lobby says of it, and the ping to its owner (-1: none).</summary>
public class NetPublicServerInfo
{
    public string name = "";
    public string description = "";
    public string version = "";
    public int players;
    public int maxPlayers;
    public int pingMs = -1;
    public KSteam.LobbyInfo steam_lobby_info;
}
