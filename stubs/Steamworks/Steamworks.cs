// Stand-in for Steamworks.NET (the Steam client is a platform service): ids and the local user's friends; the
// users, lobbies and connections of the machine-local Steam are in Loopback.cs, Sockets.cs and SteamAPI.cs.
namespace Steamworks
{
    public struct CSteamID : System.IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static readonly CSteamID Nil = new CSteamID();
        public bool IsValid() => m_SteamID != 0;
        /// <summary>Users are individual accounts, lobbies chat rooms.</summary>
        public EAccountType GetEAccountType() => m_SteamID == 0 ? EAccountType.k_EAccountTypeInvalid
            : m_SteamID >= SteamLoopback.LobbyBase ? EAccountType.k_EAccountTypeChat : EAccountType.k_EAccountTypeIndividual;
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
        /// <summary>Any user's name on this Steam (lobby members too); "" for one it doesn't know.</summary>
        public static string GetFriendPersonaName(CSteamID id) => SteamLoopback.ReadUser(id.m_SteamID, out _, out _, out string name) ? name : "";
        public static string GetPersonaName() => SteamLoopback.PersonaName;
        public static EPersonaState GetFriendPersonaState(CSteamID id) => EPersonaState.k_EPersonaStateOffline;
        public static bool GetFriendGamePlayed(CSteamID id, out FriendGameInfo_t info) { info = default; return false; }
        public static void ActivateGameOverlay(string dialog) { }
    }
}
