// Replacement of the other mod's API (CUCoreLib): the bridge that carries its JSON channels over the multiplayer
// mod's custom messages ("CustomCommand"), reaching that mod by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CUCoreLib.Networking
{
    /// <summary>
    /// Wire: a client sends the custom command line "cucorelib &lt;channel&gt; &lt;request id&gt; &lt;base64 JSON&gt;"; the
    /// host answers or broadcasts the custom command line "cucorelib" followed by the channel, the request id (0
    /// for a broadcast) and the JSON as UTF-8 bytes.
    /// </summary>
    public static class MultiplayerBridge
    {
        internal const string Command = "cucorelib";
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        internal static readonly Dictionary<string, Func<uint, JToken, JToken>> ServerHandlers = new Dictionary<string, Func<uint, JToken, JToken>>();
        internal static readonly Dictionary<string, Action<JToken>> ClientHandlers = new Dictionary<string, Action<JToken>>();
        static readonly Dictionary<int, Action<JToken>> Pending = new Dictionary<int, Action<JToken>>();
        static int _nextRequest;
        static Assembly _assembly;

        internal static Assembly Assembly
        {
            get
            {
                if (_assembly == null) _assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetType("Together.Net", false) != null && a.GetType("Together.ScavPlayer", false) != null);
                return _assembly;
            }
        }

        static Type T(string name) => Assembly?.GetType("Together." + name, false);
        static object Get(string type, string member)
        {
            Type t = T(type);
            if (t == null) return null;
            PropertyInfo p = t.GetProperty(member, Any);
            if (p != null) return p.GetValue(null);
            return t.GetField(member, Any)?.GetValue(null);
        }

        internal static bool NetFlag(string name)
        {
            bool value = Get("Net", name) is bool b && b;
            if (value) Hook();
            return value;
        }

        /// <summary>A sender-aware host handler: the sender is the player id the transport gives.</summary>
        private static void RegisterServerHandler(string channel, Func<uint, JToken, JToken> handler)
        {
            ServerHandlers[channel] = handler;
            Hook();
        }

        /// <summary>Puts this bridge into the multiplayer mod's custom command tables (once per table).</summary>
        internal static void Hook()
        {
            HookTable("ServerMain", "ServerCustomCommandsDict", nameof(OnServerCommand));
            HookTable("ClientMain", "ClientCustomCommandsDict", nameof(OnClientCommand));
        }

        static void HookTable(string type, string field, string method)
        {
            if (!(Get(type, field) is IDictionary table) || table.Contains(Command)) return;
            Type handlerType = table.GetType().GetGenericArguments()[1];
            table[Command] = Delegate.CreateDelegate(handlerType, typeof(MultiplayerBridge).GetMethod(method, Any));
        }

        static uint IdOf(object knetid)
        {
            FieldInfo id = knetid?.GetType().GetField("id", Any);
            return id == null ? 0 : Convert.ToUInt32(id.GetValue(knetid));
        }

        static NetDataWriter Writer()
        {
            MethodInfo create = T("Multiplayer")?.GetMethod("CreateNamedWriter", Any, null, new[] { typeof(string) }, null);
            return create?.Invoke(null, new object[] { "CustomCommand" }) as NetDataWriter;
        }

        internal static bool Request(string channel, JToken payload, Action<JToken> onResponse)
        {
            if (!NetFlag("IsClient")) return false;
            NetDataWriter w = Writer();
            if (w == null) return false;
            int id = ++_nextRequest;
            if (onResponse != null) Pending[id] = onResponse;
            string json = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));
            w.Put(Command + " " + channel + " " + id + " " + json);
            return Send("Client_Send", new object[] { DeliveryMethod.ReliableOrdered, w });
        }

        internal static void Broadcast(string channel, JToken payload, bool includeHost)
        {
            if (!NetFlag("IsServer")) return;
            SendToClients(channel, 0, payload, Get("ServerMain", "AllClientIdsExceptHost"));
            if (includeHost && ClientHandlers.TryGetValue(channel, out Action<JToken> local)) local(payload);
        }

        static void SendToClients(string channel, int request, JToken payload, object receivers)
        {
            NetDataWriter w = Writer();
            if (w == null || receivers == null) return;
            w.Put(Command);
            w.Put(channel);
            w.Put(request);
            w.PutBytesWithLength(Encoding.UTF8.GetBytes(payload == null ? "null" : payload.ToString(Formatting.None)));
            Send("Server_SendToClients", new object[] { DeliveryMethod.ReliableOrdered, w, receivers });
        }

        static bool Send(string name, object[] args)
        {
            // The overload whose parameters take these arguments ("in" parameters are by-reference types).
            MethodInfo send = T("Net")?.GetMethods(Any).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length
                && m.GetParameters().Select((p, i) => (p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType).IsInstanceOfType(args[i])).All(ok => ok));
            if (send == null) return false;
            send.Invoke(null, args);
            return true;
        }

        /// <summary>Host: a client's request; the handler's answer goes back to that client alone.</summary>
        static void OnServerCommand(object player, string cmd, string[] args)
        {
            if (args == null || args.Length < 4 || !int.TryParse(args[2], out int request)) return;
            if (!ServerHandlers.TryGetValue(args[1], out Func<uint, JToken, JToken> handler)) return;
            JToken payload;
            try { payload = JToken.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(args[3]))); }
            catch (Exception) { return; }
            object playerId = player?.GetType().GetField("playerId", Any)?.GetValue(player) ?? player?.GetType().GetProperty("playerId", Any)?.GetValue(player);
            JToken answer = handler(IdOf(playerId), payload);
            if (playerId == null) return;
            IList only = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(playerId.GetType()));
            only.Add(playerId);
            SendToClients(args[1], request, answer, only);
        }

        /// <summary>Client: an answer to one of its requests, or a broadcast on a channel.</summary>
        static void OnClientCommand(string cmd, NetDataReader reader)
        {
            string channel = reader.GetString();
            int request = reader.GetInt();
            JToken payload = JToken.Parse(Encoding.UTF8.GetString(reader.GetBytesWithLength()));
            if (request != 0)
            {
                if (Pending.TryGetValue(request, out Action<JToken> done)) { Pending.Remove(request); done(payload); }
                return;
            }
            if (ClientHandlers.TryGetValue(channel, out Action<JToken> handler)) handler(payload);
        }
    }
}
