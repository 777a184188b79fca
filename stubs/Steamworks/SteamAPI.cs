// Stand-in for Steamworks.NET's start, callbacks, local user, lobbies and networking sockets, over the
// machine-local Steam of Loopback.cs: only the members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public enum EResult { k_EResultNone = 0, k_EResultOK = 1, k_EResultFail = 2, k_EResultNoConnection = 3, k_EResultInvalidParam = 8, k_EResultInvalidState = 11 }

    public enum EAccountType { k_EAccountTypeInvalid = 0, k_EAccountTypeIndividual = 1, k_EAccountTypeChat = 8 }

    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }

    public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2 }

    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_None = 0,
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_FindingRoute = 2,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
    }

    public static class Constants
    {
        public const int k_nSteamNetworkingSend_Unreliable = 0;
        public const int k_nSteamNetworkingSend_Reliable = 8;
    }

    public struct SteamAPICall_t { public ulong m_SteamAPICall; }

    public struct HSteamListenSocket : IEquatable<HSteamListenSocket>
    {
        public uint m_HSteamListenSocket;
        public HSteamListenSocket(uint value) { m_HSteamListenSocket = value; }
        public static readonly HSteamListenSocket Invalid = new HSteamListenSocket(0);
        public static bool operator ==(HSteamListenSocket a, HSteamListenSocket b) => a.m_HSteamListenSocket == b.m_HSteamListenSocket;
        public static bool operator !=(HSteamListenSocket a, HSteamListenSocket b) => a.m_HSteamListenSocket != b.m_HSteamListenSocket;
        public bool Equals(HSteamListenSocket o) => m_HSteamListenSocket == o.m_HSteamListenSocket;
        public override bool Equals(object o) => o is HSteamListenSocket h && Equals(h);
        public override int GetHashCode() => (int)m_HSteamListenSocket;
    }

    public struct HSteamNetConnection : IEquatable<HSteamNetConnection>
    {
        public uint m_HSteamNetConnection;
        public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; }
        public static readonly HSteamNetConnection Invalid = new HSteamNetConnection(0);
        public static bool operator ==(HSteamNetConnection a, HSteamNetConnection b) => a.m_HSteamNetConnection == b.m_HSteamNetConnection;
        public static bool operator !=(HSteamNetConnection a, HSteamNetConnection b) => a.m_HSteamNetConnection != b.m_HSteamNetConnection;
        public bool Equals(HSteamNetConnection o) => m_HSteamNetConnection == o.m_HSteamNetConnection;
        public override bool Equals(object o) => o is HSteamNetConnection h && Equals(h);
        public override int GetHashCode() => (int)m_HSteamNetConnection;
        public override string ToString() => m_HSteamNetConnection.ToString();
    }

    public struct SteamNetworkingConfigValue_t { }

    public struct SteamNetworkingIdentity
    {
        ulong steamId;
        public void SetSteamID(CSteamID id) { steamId = id.m_SteamID; }
        public CSteamID GetSteamID() => new CSteamID(steamId);
    }

    public struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        public HSteamListenSocket m_hListenSocket;
        public ESteamNetworkingConnectionState m_eState;
        public string m_szEndDebug;
    }

    public struct SteamNetConnectionStatusChangedCallback_t
    {
        public HSteamNetConnection m_hConn;
        public SteamNetConnectionInfo_t m_info;
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        /// <summary>Round trip in ms; -1 while unknown.</summary>
        public int m_nPing;
        public int m_cbPendingReliable;
        public int m_cbSentUnackedReliable;
    }

    public struct SteamNetConnectionRealTimeLaneStatus_t { }

    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
    public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby; public byte m_bSuccess; }
    public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby; }
    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }

    /// <summary>A registered handler of one kind of Steam callback; handlers run in SteamAPI.RunCallbacks.</summary>
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);
        static readonly List<Callback<T>> registered = new List<Callback<T>>();
        readonly DispatchDelegate func;

        Callback(DispatchDelegate func) { this.func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var c = new Callback<T>(func);
            registered.Add(c);
            SteamAPI.dispatchers[typeof(T)] = o => { foreach (var r in registered.ToArray()) r.func((T)o); };
            return c;
        }

        public void Unregister() => registered.Remove(this);
    }

    public static class SteamAPI
    {
        internal static readonly Dictionary<Type, Action<object>> dispatchers = new Dictionary<Type, Action<object>>();

        /// <summary>False when no Steam runs (no shared folder was configured).</summary>
        public static bool Init() => SteamLoopback.Start();

        public static void Shutdown() => SteamLoopback.Stop();

        /// <summary>Runs the handlers of what happened since the last call.</summary>
        public static void RunCallbacks()
        {
            if (!SteamLoopback.Running) return;
            Lobbies.Poll();
            while (SteamLoopback.Posted.TryDequeue(out object cb))
                if (dispatchers.TryGetValue(cb.GetType(), out var d)) d(cb);
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => SteamLoopback.LocalUser;
    }

    public static class SteamMatchmaking
    {
        /// <summary>Creates a lobby owned by this user and enters it (LobbyEnter_t).</summary>
        public static SteamAPICall_t CreateLobby(ELobbyType type, int maxMembers)
        {
            // The lobby type is ignored and only LobbyEnter_t is posted, while Steam also answers
            // CreateLobby with LobbyCreated_t; the returned call handle is the new lobby's id.
            ulong id = Lobbies.Create(maxMembers);
            SteamLoopback.Post(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
            return new SteamAPICall_t { m_SteamAPICall = id };
        }

        public static SteamAPICall_t JoinLobby(CSteamID lobby)
        {
            bool ok = Lobbies.Join(lobby.m_SteamID);
            SteamLoopback.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobby.m_SteamID, m_EChatRoomEnterResponse = (uint)(ok ? EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess : EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist) });
            return new SteamAPICall_t { m_SteamAPICall = lobby.m_SteamID };
        }

        public static void LeaveLobby(CSteamID lobby) => Lobbies.Leave(lobby.m_SteamID);

        public static CSteamID GetLobbyOwner(CSteamID lobby) => new CSteamID(Lobbies.Get(lobby.m_SteamID)?.owner ?? 0);

        /// <summary>Only the owner may hand the lobby to another member.</summary>
        public static bool SetLobbyOwner(CSteamID lobby, CSteamID newOwner)
        {
            bool ok = false;
            Lobbies.Change(lobby.m_SteamID, l =>
            {
                if (l != null && l.owner == SteamLoopback.LocalUser.m_SteamID && l.members.Contains(newOwner.m_SteamID)) { l.owner = newOwner.m_SteamID; ok = true; }
                return l;
            });
            return ok;
        }

        public static string GetLobbyData(CSteamID lobby, string key)
            => Lobbies.Get(lobby.m_SteamID) is Lobbies.Lobby l && l.data.TryGetValue(key, out string v) ? v : "";

        /// <summary>Only the owner may set lobby data.</summary>
        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            bool ok = false;
            Lobbies.Change(lobby.m_SteamID, l =>
            {
                if (l != null && l.owner == SteamLoopback.LocalUser.m_SteamID) { l.data[key] = value ?? ""; ok = true; }
                return l;
            });
            return ok;
        }

        public static int GetNumLobbyMembers(CSteamID lobby) => Lobbies.Get(lobby.m_SteamID)?.members.Count ?? 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
        {
            var l = Lobbies.Get(lobby.m_SteamID);
            return l != null && index >= 0 && index < l.members.Count ? new CSteamID(l.members[index]) : CSteamID.Nil;
        }

        public static int GetLobbyMemberLimit(CSteamID lobby) => Lobbies.Get(lobby.m_SteamID)?.max ?? 0;

        /// <summary>Asks for the lobbies there are (LobbyMatchList_t, then GetLobbyByIndex).</summary>
        public static SteamAPICall_t RequestLobbyList()
        {
            Lobbies.LastList.Clear();
            Lobbies.LastList.AddRange(Lobbies.All());
            SteamLoopback.Post(new LobbyMatchList_t { m_nLobbiesMatching = (uint)Lobbies.LastList.Count });
            // The call handle is always 1 here, whereas Steam gives each request its own handle.
            return new SteamAPICall_t { m_SteamAPICall = 1 };
        }

        public static CSteamID GetLobbyByIndex(int index)
            => index >= 0 && index < Lobbies.LastList.Count ? new CSteamID(Lobbies.LastList[index]) : CSteamID.Nil;
    }

    public static class SteamNetworkingUtils
    {
        /// <summary>
        /// Empty in this stub; Steamworks starts fetching the relay network configuration in the
        /// background.
        /// </summary>
        public static void InitRelayNetworkAccess() { }
    }

    public static class SteamNetworkingSockets
    {
        /// <summary>
        /// The port options are ignored; when the loopback is not running it gives the invalid
        /// socket.
        /// </summary>
        public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
            => new HSteamListenSocket(SteamLoopback.Running ? Sockets.Listen(nLocalVirtualPort) : 0);

        public static bool CloseListenSocket(HSteamListenSocket socket)
        {
            Sockets.CloseListen(socket.m_HSteamListenSocket);
            // Always true here, even for an unknown or invalid socket, where Steamworks returns
            // false.
            return true;
        }

        public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
            => SteamLoopback.Running ? new HSteamNetConnection(Sockets.Connect(identityRemote.GetSteamID().m_SteamID, nRemoteVirtualPort)) : HSteamNetConnection.Invalid;

        public static EResult AcceptConnection(HSteamNetConnection conn) => Sockets.AcceptConnection(conn.m_HSteamNetConnection);

        /// <summary>
        /// The reason and debug text are passed on but linger is ignored; in Steamworks, linger
        /// keeps sending queued reliable data before the connection closes.
        /// </summary>
        public static bool CloseConnection(HSteamNetConnection conn, int nReason, string pszDebug, bool bEnableLinger)
            => Sockets.Close(conn.m_HSteamNetConnection, nReason, pszDebug);

        public static EResult SendMessageToConnection(HSteamNetConnection conn, byte[] data, uint cbData, int nSendFlags, out long pOutMessageNumber)
        {
            // The send flags are ignored, so reliable and unreliable sends take the same path, and
            // the message number is always 0 instead of the one Steam assigns.
            pOutMessageNumber = 0;
            return Sockets.SendMessage(conn.m_HSteamNetConnection, data, (int)cbData);
        }

        /// <summary>Sends what Nagle holds back now (messages here leave at once).</summary>
        public static EResult FlushMessagesOnConnection(HSteamNetConnection conn)
            => Sockets.All.ContainsKey(conn.m_HSteamNetConnection) ? EResult.k_EResultOK : EResult.k_EResultInvalidParam;

        /// <summary>The messages that arrived on a connection, up to max, into messages; -1 for an unknown connection.</summary>
        public static int ReceiveMessagesOnConnection(HSteamNetConnection conn, byte[][] messages, int nMaxMessages)
            => Sockets.Receive(conn.m_HSteamNetConnection, messages, nMaxMessages);

        /// <summary>
        /// The lane count and lane status are ignored and only ping and the two reliable byte
        /// counts are filled; the pending count is summed under the connection's lock.
        /// </summary>
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection conn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            if (!Sockets.All.TryGetValue(conn.m_HSteamNetConnection, out var c)) return EResult.k_EResultNoConnection;
            pStatus.m_nPing = c.ping;
            lock (c) pStatus.m_cbPendingReliable = c.waiting.Sum(m => m.Length);
            pStatus.m_cbSentUnackedReliable = (int)System.Threading.Interlocked.Read(ref c.unacked);
            return EResult.k_EResultOK;
        }
    }
}
