// Stand-in for Steamworks.NET (the Steam client is a platform service): a local user, no lobbies on the network.
namespace Steamworks
{
    public struct CSteamID : System.IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static readonly CSteamID Nil = new CSteamID();
        public bool IsValid() => m_SteamID != 0;
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public static explicit operator ulong(CSteamID id) => id.m_SteamID;
        public bool Equals(CSteamID o) => m_SteamID == o.m_SteamID;
        public override bool Equals(object o) => o is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public enum EFriendFlags { k_EFriendFlagNone = 0, k_EFriendFlagImmediate = 4, k_EFriendFlagAll = 65535 }
    public enum EPersonaState { k_EPersonaStateOffline, k_EPersonaStateOnline, k_EPersonaStateBusy, k_EPersonaStateAway, k_EPersonaStateSnooze, k_EPersonaStateLookingToTrade, k_EPersonaStateLookingToPlay, k_EPersonaStateInvisible }

    public struct CGameID
    {
        public ulong m_GameID;
        public bool IsValid() => m_GameID != 0;
    }

    public struct FriendGameInfo_t
    {
        public CGameID m_gameID;
    }

    /// <summary>The local user's friends: the stand-in user has none.</summary>
    public static class SteamFriends
    {
        public static int GetFriendCount(EFriendFlags flags) => 0;
        public static CSteamID GetFriendByIndex(int index, EFriendFlags flags) => CSteamID.Nil;
        public static string GetFriendPersonaName(CSteamID id) => "";
        public static EPersonaState GetFriendPersonaState(CSteamID id) => EPersonaState.k_EPersonaStateOffline;
        public static bool GetFriendGamePlayed(CSteamID id, out FriendGameInfo_t info) { info = default; return false; }
        public static void ActivateGameOverlay(string dialog) { }
    }
}
