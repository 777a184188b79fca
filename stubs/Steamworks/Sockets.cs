// Stand-in for Steam's P2P connections between users (the route Steam's networking sockets take): here one
// TCP connection on 127.0.0.1 per Steam connection, to the port the other user's process wrote in the shared
// folder. Frames: length, kind, payload. Messages sent before the connection is accepted wait, as on Steam.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Steamworks
{
    internal static class Sockets
    {
        const byte Hello = 1, Seen = 2, Accept = 3, Data = 4, Bye = 5, Reject = 6, Ack = 7;

        internal sealed class Conn
        {
            public uint handle;
            public ulong remote;
            public int vport;
            public uint listen;
            public ESteamNetworkingConnectionState state = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting;
            public int ping = -1;
            /// <summary>Bytes sent that the other end's game has not taken yet (it acknowledges what it takes).</summary>
            public long unacked;
            public string endDebug = "";
            public double helloAt;
            public TcpClient tcp;
            public NetworkStream stream;
            public readonly List<byte[]> waiting = new List<byte[]>();
            public readonly ConcurrentQueue<byte[]> inbox = new ConcurrentQueue<byte[]>();

            public void SetState(ESteamNetworkingConnectionState next)
            {
                lock (this) { if (state == next) return; state = next; }
                if (!All.ContainsKey(handle)) return;
                SteamLoopback.Post(new SteamNetConnectionStatusChangedCallback_t
                {
                    m_hConn = new HSteamNetConnection(handle),
                    m_info = Info(),
                });
            }

            public SteamNetConnectionInfo_t Info()
            {
                var id = new SteamNetworkingIdentity();
                id.SetSteamID(new CSteamID(remote));
                return new SteamNetConnectionInfo_t
                {
                    m_identityRemote = id,
                    m_hListenSocket = new HSteamListenSocket(listen),
                    m_eState = state,
                    m_szEndDebug = endDebug,
                };
            }

            public bool Send(byte kind, byte[] payload)
            {
                NetworkStream s = stream;
                if (s == null) return false;
                var frame = new byte[5 + payload.Length];
                BitConverter.GetBytes(payload.Length + 1).CopyTo(frame, 0);
                frame[4] = kind;
                payload.CopyTo(frame, 5);
                try { lock (s) s.Write(frame, 0, frame.Length); return true; }
                catch (Exception) { return false; }
            }

            /// <summary>Ends the TCP connection without a word (the process ends or the handle is closed).</summary>
            public void Drop()
            {
                All.TryRemove(handle, out _);
                try { tcp?.Close(); } catch (Exception) { }
                stream = null;
            }
        }

        internal static readonly ConcurrentDictionary<uint, Conn> All = new ConcurrentDictionary<uint, Conn>();
        /// <summary>Listen sockets by handle: their virtual port.</summary>
        internal static readonly ConcurrentDictionary<uint, int> Listens = new ConcurrentDictionary<uint, int>();
        static int nextHandle;
        static uint NewHandle() => (uint)Interlocked.Increment(ref nextHandle);

        internal static uint Listen(int vport)
        {
            foreach (var kv in Listens) if (kv.Value == vport) return 0;
            uint h = NewHandle();
            Listens[h] = vport;
            return h;
        }

        internal static void CloseListen(uint h)
        {
            if (!Listens.TryRemove(h, out _)) return;
            foreach (Conn c in All.Values) if (c.listen == h) Close(c.handle, 0, "listen socket closed");
        }

        /// <summary>Opens a connection to a user's virtual port; its end shows in the status callbacks.</summary>
        internal static uint Connect(ulong remote, int vport)
        {
            var c = new Conn { handle = NewHandle(), remote = remote, vport = vport };
            All[c.handle] = c;
            if (!SteamLoopback.ReadUser(remote, out int port, out _, out _) || !SteamLoopback.UserOnline(remote))
            {
                c.endDebug = "user offline";
                c.SetState(ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally);
                return c.handle;
            }
            try
            {
                c.tcp = new TcpClient { NoDelay = true };
                c.tcp.Connect(System.Net.IPAddress.Loopback, port);
                c.stream = c.tcp.GetStream();
            }
            catch (Exception e)
            {
                c.endDebug = e.Message;
                c.SetState(ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally);
                return c.handle;
            }
            var hello = new byte[12];
            BitConverter.GetBytes(SteamLoopback.LocalUser.m_SteamID).CopyTo(hello, 0);
            BitConverter.GetBytes(vport).CopyTo(hello, 8);
            c.helloAt = SteamLoopback.Now;
            c.Send(Hello, hello);
            StartReading(c);
            return c.handle;
        }

        /// <summary>Another user's process connected to this one: its first frame says who and to which port.</summary>
        internal static void Incoming(TcpClient tcp)
        {
            tcp.NoDelay = true;
            var c = new Conn { handle = NewHandle(), tcp = tcp, stream = tcp.GetStream() };
            StartReading(c);
        }

        static void StartReading(Conn c)
        {
            var t = new Thread(() => ReadLoop(c)) { IsBackground = true, Name = "Steam connection " + c.handle };
            t.Start();
        }

        static bool ReadFully(NetworkStream s, byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }

        static void ReadLoop(Conn c)
        {
            NetworkStream s = c.stream;
            var head = new byte[4];
            try
            {
                while (true)
                {
                    if (!ReadFully(s, head, 4)) break;
                    int len = BitConverter.ToInt32(head, 0);
                    if (len < 1 || len > 16 * 1024 * 1024) break;
                    var frame = new byte[len];
                    if (!ReadFully(s, frame, len)) break;
                    if (!Handle(c, frame[0], frame, 1, len - 1)) { try { c.tcp?.Close(); } catch (Exception) { } return; }
                }
            }
            catch (Exception) { }
            try { c.tcp?.Close(); } catch (Exception) { }
            if (All.ContainsKey(c.handle) && c.state != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer)
            {
                c.endDebug = "connection lost";
                c.SetState(ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally);
            }
        }

        /// <summary>One frame; false ends reading.</summary>
        static bool Handle(Conn c, byte kind, byte[] f, int at, int len)
        {
            switch (kind)
            {
                case Hello:
                {
                    c.remote = BitConverter.ToUInt64(f, at);
                    c.vport = BitConverter.ToInt32(f, at + 8);
                    foreach (var kv in Listens) if (kv.Value == c.vport) c.listen = kv.Key;
                    if (c.listen == 0)
                    {
                        // Nothing listens on that port: the other end hears no more than a refusal.
                        c.Send(Reject, Encoding.UTF8.GetBytes("no listener"));
                        try { c.tcp.Close(); } catch (Exception) { }
                        return false;
                    }
                    c.Send(Seen, Array.Empty<byte>());
                    All[c.handle] = c;
                    SteamLoopback.Post(new SteamNetConnectionStatusChangedCallback_t
                    {
                        m_hConn = new HSteamNetConnection(c.handle),
                        m_info = c.Info(),
                    });
                    return true;
                }
                case Seen:
                    // The route answered: the round trip of the hello is the ping.
                    c.ping = (int)Math.Round((SteamLoopback.Now - c.helloAt) * 1000.0);
                    c.SetState(ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_FindingRoute);
                    return true;
                case Accept:
                    Connected(c);
                    return true;
                case Ack:
                    Interlocked.Add(ref c.unacked, -BitConverter.ToInt32(f, at));
                    return true;
                case Data:
                {
                    var msg = new byte[len];
                    Buffer.BlockCopy(f, at, msg, 0, len);
                    c.inbox.Enqueue(msg);
                    return true;
                }
                case Reject:
                case Bye:
                    c.endDebug = Encoding.UTF8.GetString(f, at, len);
                    c.SetState(ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer);
                    return false;
            }
            return true;
        }

        static void Connected(Conn c)
        {
            // What waited goes first, and under the lock, so no message sent meanwhile is left waiting.
            lock (c)
            {
                foreach (byte[] m in c.waiting) { Interlocked.Add(ref c.unacked, m.Length); c.Send(Data, m); }
                c.waiting.Clear();
                c.SetState(ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected);
            }
        }

        internal static EResult AcceptConnection(uint h)
        {
            if (!All.TryGetValue(h, out Conn c) || c.listen == 0) return EResult.k_EResultInvalidParam;
            if (c.state != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting) return EResult.k_EResultInvalidState;
            c.Send(Accept, Array.Empty<byte>());
            Connected(c);
            return EResult.k_EResultOK;
        }

        internal static EResult SendMessage(uint h, byte[] data, int length)
        {
            if (!All.TryGetValue(h, out Conn c)) return EResult.k_EResultInvalidParam;
            var copy = new byte[length];
            Buffer.BlockCopy(data, 0, copy, 0, length);
            lock (c)
            {
                switch (c.state)
                {
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected: break;
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting:
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_FindingRoute:
                        c.waiting.Add(copy);
                        return EResult.k_EResultOK;
                    default: return EResult.k_EResultNoConnection;
                }
            }
            Interlocked.Add(ref c.unacked, copy.Length);
            return c.Send(Data, copy) ? EResult.k_EResultOK : EResult.k_EResultNoConnection;
        }

        internal static int Receive(uint h, byte[][] into, int max)
        {
            if (!All.TryGetValue(h, out Conn c)) return -1;
            int n = 0;
            int bytes = 0;
            while (n < max && c.inbox.TryDequeue(out byte[] m)) { into[n++] = m; bytes += m.Length; }
            if (bytes > 0) c.Send(Ack, BitConverter.GetBytes(bytes));
            return n;
        }

        internal static bool Close(uint h, int reason, string debug)
        {
            if (!All.TryRemove(h, out Conn c)) return false;
            var payload = Encoding.UTF8.GetBytes(debug ?? "");
            c.Send(Bye, payload);
            // Half-closed: the reader ends (and closes the socket) when the other end closes its side.
            try { c.tcp?.Client?.Shutdown(SocketShutdown.Send); } catch (Exception) { }
            c.stream = null;
            return true;
        }
    }
}
