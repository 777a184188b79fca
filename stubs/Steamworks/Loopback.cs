// Stand-in for the Steam client's service side (users, lobbies, P2P routes), kept on this machine: every game
// process that is given the same shared folder is a Steam user of one "Steam" there. A user is a file in
// <folder>/users (its loopback port and name), a lobby a file in <folder>/lobbies (owner, members, data), and
// P2P connections are TCP connections on 127.0.0.1 between the processes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Steamworks
{
    /// <summary>The machine-local Steam: the shared folder, this process's user, its sockets and its lobbies.</summary>
    public static class SteamLoopback
    {
        /// <summary>The shared folder (a setting of the launcher); null: Steam is not running.</summary>
        public static string Folder { get; private set; }
        static string personaName = "";
        internal static CSteamID LocalUser;
        internal static bool Running;
        static TcpListener listener;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double Now => clock.Elapsed.TotalSeconds;

        /// <summary>Where the Steam users of this machine meet, and this user's persona name.</summary>
        public static void Configure(string folder, string name)
        {
            Folder = string.IsNullOrEmpty(folder) ? null : Path.GetFullPath(folder);
            personaName = name ?? "";
        }

        internal static string PersonaName => personaName;

        internal static bool Start()
        {
            if (Running) return true;
            if (Folder == null) return false;
            Directory.CreateDirectory(Path.Combine(Folder, "users"));
            Directory.CreateDirectory(Path.Combine(Folder, "lobbies"));
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // User ids are handed out in order: the first free number wins the file.
            for (ulong n = 1; ; n++)
            {
                try
                {
                    using (var f = new FileStream(UserPath(UserBase + n), FileMode.CreateNew, FileAccess.Write))
                    {
                        byte[] b = Encoding.UTF8.GetBytes(port.ToString(CultureInfo.InvariantCulture) + "\n" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "\n" + personaName);
                        f.Write(b, 0, b.Length);
                    }
                    LocalUser = new CSteamID(UserBase + n);
                    break;
                }
                catch (IOException) when (File.Exists(UserPath(UserBase + n)))
                {
                    // A user whose process is gone leaves its number free again.
                    if (!UserOnline(UserBase + n)) try { File.Delete(UserPath(UserBase + n)); n--; } catch (IOException) { }
                }
            }
            Running = true;
            var accept = new Thread(AcceptLoop) { IsBackground = true, Name = "Steam loopback" };
            accept.Start();
            AppDomain.CurrentDomain.ProcessExit += (_, __) => Stop();
            return true;
        }

        internal static void Stop()
        {
            if (!Running) return;
            Running = false;
            foreach (ulong lobby in Lobbies.Joined.ToArray()) Lobbies.Leave(lobby);
            foreach (var c in Sockets.All.Values.ToArray()) c.Drop();
            try { listener.Stop(); } catch (Exception) { }
            try { File.Delete(UserPath(LocalUser.m_SteamID)); } catch (IOException) { }
        }

        internal const ulong UserBase = 0x0110000100000000UL;
        internal const ulong LobbyBase = 0x0186000000000000UL;
        internal static string UserPath(ulong id) => Path.Combine(Folder, "users", id.ToString(CultureInfo.InvariantCulture));

        /// <summary>Port, process and name of a user; false when the user is not on this Steam.</summary>
        internal static bool ReadUser(ulong id, out int port, out int pid, out string name)
        {
            port = pid = 0; name = "";
            if (Folder == null) return false;
            string text;
            try { text = File.ReadAllText(UserPath(id)); } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
            string[] parts = text.Split(new[] { '\n' }, 3);
            if (parts.Length < 3 || !int.TryParse(parts[0], out port) || !int.TryParse(parts[1], out pid)) return false;
            name = parts[2];
            return true;
        }

        /// <summary>A user is online while its process runs.</summary>
        internal static bool UserOnline(ulong id)
        {
            if (id == LocalUser.m_SteamID && Running) return true;
            if (!ReadUser(id, out _, out int pid, out _)) return false;
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        static void AcceptLoop()
        {
            while (Running)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                Sockets.Incoming(client);
            }
        }

        // ---- callbacks: posted from any thread, run on the game's thread by SteamAPI.RunCallbacks ----

        internal static readonly ConcurrentQueue<object> Posted = new ConcurrentQueue<object>();
        internal static void Post(object callback) => Posted.Enqueue(callback);
    }

    /// <summary>The lobby files: owner, members and data, changed under a lock file.</summary>
    internal static class Lobbies
    {
        internal sealed class Lobby
        {
            public ulong id, owner;
            public int max = 4;
            public List<ulong> members = new List<ulong>();
            public SortedDictionary<string, string> data = new SortedDictionary<string, string>(StringComparer.Ordinal);

            public string Write()
            {
                var sb = new StringBuilder();
                sb.Append(owner).Append('\n').Append(max).Append('\n').Append(string.Join(",", members)).Append('\n');
                foreach (var kv in data) sb.Append(Escape(kv.Key)).Append('=').Append(Escape(kv.Value)).Append('\n');
                return sb.ToString();
            }

            public static Lobby Read(ulong id, string text)
            {
                string[] lines = text.Split('\n');
                if (lines.Length < 3) return null;
                var l = new Lobby { id = id };
                if (!ulong.TryParse(lines[0], out l.owner) || !int.TryParse(lines[1], out l.max)) return null;
                foreach (string m in lines[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) l.members.Add(ulong.Parse(m, CultureInfo.InvariantCulture));
                for (int i = 3; i < lines.Length; i++)
                {
                    int eq = lines[i].IndexOf('=');
                    if (eq > 0) l.data[Unescape(lines[i].Substring(0, eq))] = Unescape(lines[i].Substring(eq + 1));
                }
                return l;
            }

            static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("=", "\\e");
            static string Unescape(string s) => s.Replace("\\e", "=").Replace("\\n", "\n").Replace("\\\\", "\\");
        }

        /// <summary>Lobbies this user is in.</summary>
        internal static readonly List<ulong> Joined = new List<ulong>();
        /// <summary>What this process last saw of each lobby it is in (to post data updates when it changes).</summary>
        static readonly Dictionary<ulong, string> seen = new Dictionary<ulong, string>();
        static readonly Dictionary<ulong, Lobby> seenLobby = new Dictionary<ulong, Lobby>();
        internal static readonly List<ulong> LastList = new List<ulong>();
        static double nextPoll;

        static string PathOf(ulong id) => Path.Combine(SteamLoopback.Folder, "lobbies", id.ToString(CultureInfo.InvariantCulture));

        /// <summary>Runs change under the lobby folder's lock, with the lobby as it is on disk (null: none); returns it after.</summary>
        internal static Lobby Change(ulong id, Func<Lobby, Lobby> change)
        {
            string lockPath = Path.Combine(SteamLoopback.Folder, "lobbies.lock");
            for (int tries = 0; ; tries++)
            {
                FileStream held;
                try { held = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (tries < 400) { Thread.Sleep(5); continue; }
                using (held)
                {
                    Lobby l = Load(id);
                    l = change(l);
                    if (l == null) { try { File.Delete(PathOf(id)); } catch (IOException) { } }
                    else
                    {
                        string tmp = PathOf(id) + ".tmp";
                        File.WriteAllText(tmp, l.Write());
                        if (File.Exists(PathOf(id))) File.Replace(tmp, PathOf(id), null); else File.Move(tmp, PathOf(id));
                    }
                    return l;
                }
            }
        }

        /// <summary>A lobby as on disk, without members whose game is gone (an owner who left passes ownership on).</summary>
        internal static Lobby Load(ulong id)
        {
            string text;
            try { text = File.ReadAllText(PathOf(id)); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
            Lobby l = Lobby.Read(id, text);
            if (l == null) return null;
            l.members.RemoveAll(m => !SteamLoopback.UserOnline(m));
            if (l.members.Count == 0) return null;
            if (!l.members.Contains(l.owner)) l.owner = l.members[0];
            return l;
        }

        internal static Lobby Get(ulong id) => Load(id);

        internal static ulong Create(int max)
        {
            ulong id = SteamLoopback.LobbyBase + (SteamLoopback.LocalUser.m_SteamID - SteamLoopback.UserBase) * 100000UL + (ulong)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond % 100000);
            ulong local = SteamLoopback.LocalUser.m_SteamID;
            Change(id, _ => new Lobby { id = id, owner = local, max = max, members = { local } });
            Joined.Add(id);
            return id;
        }

        internal static bool Join(ulong id)
        {
            ulong local = SteamLoopback.LocalUser.m_SteamID;
            bool ok = false;
            Change(id, l =>
            {
                if (l == null) return null;
                if (!l.members.Contains(local) && l.members.Count < l.max) l.members.Add(local);
                ok = l.members.Contains(local);
                return l;
            });
            if (ok && !Joined.Contains(id)) Joined.Add(id);
            return ok;
        }

        internal static void Leave(ulong id)
        {
            ulong local = SteamLoopback.LocalUser.m_SteamID;
            Joined.Remove(id);
            seen.Remove(id);
            seenLobby.Remove(id);
            try
            {
                Change(id, l =>
                {
                    if (l == null) return null;
                    l.members.Remove(local);
                    if (l.members.Count == 0) return null;
                    if (l.owner == local) l.owner = l.members[0];
                    return l;
                });
            }
            catch (Exception) { }
        }

        internal static List<ulong> All()
        {
            var list = new List<ulong>();
            foreach (string f in Directory.GetFiles(Path.Combine(SteamLoopback.Folder, "lobbies")))
                if (ulong.TryParse(Path.GetFileName(f), NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) && Load(id) != null) list.Add(id);
            return list;
        }

        /// <summary>Reads the lobbies this user is in again (a few times a second) and posts what changed.</summary>
        internal static void Poll()
        {
            if (SteamLoopback.Now < nextPoll) return;
            nextPoll = SteamLoopback.Now + 0.1;
            foreach (ulong id in Joined.ToArray())
            {
                Lobby l = Load(id);
                string text = l?.Write() ?? "";
                if (seen.TryGetValue(id, out string was) && was == text) continue;
                seenLobby.TryGetValue(id, out Lobby before);
                seen[id] = text;
                seenLobby[id] = l;
                if (before != null && l != null)
                {
                    foreach (ulong m in l.members.Except(before.members)) SteamLoopback.Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = id });
                    foreach (ulong m in before.members.Except(l.members)) SteamLoopback.Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = id });
                }
                SteamLoopback.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = id, m_bSuccess = (byte)(l != null ? 1 : 0) });
            }
        }
    }
}
