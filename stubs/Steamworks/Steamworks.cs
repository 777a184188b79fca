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
}
