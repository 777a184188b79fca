using System;
using System.Collections.Generic;
using System.Reflection;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together;

/// <summary>
/// The multiplayer mod's session front: the rules of the game, named messages (custom commands and the
/// names other parts register), simple messages, the status line, and the per-frame tick of Net.
/// </summary>
public class Multiplayer : CasualtiesTogetherSingleton
{
    public const string CustomCommand = "CustomCommand";

    public static MultiplayerGameRules rules = new MultiplayerGameRules();
    public static bool verbose;
    public static bool showMultiplayerMenu;
    /// <summary>The password typed for the next join (or the hosted game's password).</summary>
    public static string INPUT_PASSWORD;

    private static readonly Dictionary<string, Action<NetDataReader>> customClientReceivers = new Dictionary<string, Action<NetDataReader>>();
    private static readonly Dictionary<string, Action<ScavPlayer, NetDataReader>> customServerReceivers = new Dictionary<string, Action<ScavPlayer, NetDataReader>>();
    private static bool initialized;

    /// <summary>Runs once at start: registers the receivers, creates the singletons, runs the [CTPostInit] methods.</summary>
    internal static void Init()
    {
        if (initialized) return;
        initialized = true;
        Assembly asm = typeof(Multiplayer).Assembly;
        Net.RegisterReceivers(asm);
        CasualtiesTogetherSingleton.CreateAll(asm);
        CTPostInitAttribute.RunAll(asm);
    }

    private void Update() => Net.Update();

    private void OnApplicationQuit()
    {
        if (Net.IsRunning) Net.ShutdownReset();
    }

    public static bool IsNetworkActiveAndIsServer() => Net.IsRunning && Net.IsServer;
    public static bool IsNetworkActiveAndIsWorldGenerated() => Net.IsRunning && SharedMain.LocalWorldIsGenerated;
    public static bool IsNetworkActiveAndIsInGame() => Net.IsRunning && CasualtiesTogetherUtils.Util.IsInWorld();

    public static void SetServerName(string name) => Net.MyServerInfo.name = name ?? "";
    public static void SetServerDescription(string description) => Net.MyServerInfo.description = description ?? "";

    // ---- status line ----

    /// <summary>The last status lines, newest last, for the menus to show.</summary>
    public static readonly List<string> StatusMessages = new List<string>();

    public static void DoMultiplayerStatusMessageLog(string message)
    {
        AddStatus(message);
        log.l("[MP] " + message);
    }

    public static void DoMultiplayerStatusMessageError(string message)
    {
        AddStatus(message);
        log.error("[MP] " + message);
    }

    private static void AddStatus(string message)
    {
        StatusMessages.Add(message);
        if (StatusMessages.Count > 20) StatusMessages.RemoveAt(0);
    }

    // ---- named messages ----

    /// <summary>A writer for a named message: the NamedMessage id, then the name.</summary>
    public static NetDataWriter CreateNamedWriter(string name)
    {
        NetDataWriter w = Net.CreateWriter(NetmsgId.NamedMessage);
        w.Put(name);
        return w;
    }

    public static void RegisterCustomClientReceiver(string name, Action<NetDataReader> receiver) => customClientReceivers[name] = receiver;
    public static void RegisterCustomServerReceiver(string name, Action<ScavPlayer, NetDataReader> receiver) => customServerReceivers[name] = receiver;

    [ServerReceiver(NetmsgId.NamedMessage)]
    private static void Server_NamedMessage(knetid clientId, NetDataReader reader)
    {
        string name = reader.GetString();
        if (!ScavPlayer.TryGetPlayerFromClientId(clientId, out ScavPlayer plr)) return;
        if (name == CustomCommand)
        {
            ServerMain.Server_RunCustomCommand(plr, reader.GetString());
            return;
        }
        if (customServerReceivers.TryGetValue(name, out var r)) r(plr, reader);
        else if (verbose) log.warn($"No server receiver for named message \"{name}\" from {plr}");
    }

    [ClientReceiver(NetmsgId.NamedMessage, true)]
    private static void Client_NamedMessage(knetid _, NetDataReader reader)
    {
        string name = reader.GetString();
        if (name == CustomCommand)
        {
            ClientMain.Client_RunCustomCommand(reader.GetString(), reader);
            return;
        }
        if (customClientReceivers.TryGetValue(name, out var r)) r(reader);
        else if (verbose) log.warn($"No client receiver for named message \"{name}\"");
    }

    // ---- simple messages: an id and up to two ushorts ----

    public static void Client_SendSimpleMessageToServer(in byte id, bool serverReliability = true)
    {
        var w = new NetDataWriter();
        w.Put(id);
        Net.Client_Send(serverReliability ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable, w);
    }

    public static void Client_SendSimpleMessageToServer(in byte id, ushort a, bool serverReliability = true)
    {
        var w = new NetDataWriter();
        w.Put(id);
        w.Put(a);
        Net.Client_Send(serverReliability ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable, w);
    }

    public static void Client_SendSimpleMessageToServer(in byte id, ushort a, ushort b, bool serverReliability = true)
    {
        var w = new NetDataWriter();
        w.Put(id);
        w.Put(a);
        w.Put(b);
        Net.Client_Send(serverReliability ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable, w);
    }

    /// <summary>The server passes a simple message on to every client; writeSenderId puts this host's id first.</summary>
    public static void Server_SendRelayMessageToClients(in byte id, ushort a, bool reliable, bool writeSenderId)
    {
        var w = new NetDataWriter();
        w.Put(id);
        if (writeSenderId) w.Put((ushort)(ScavPlayer.LocalPlayer != null ? ScavPlayer.LocalPlayer.playerId : default(knetid)));
        w.Put(a);
        Net.Server_SendToClients(reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable, w, ServerMain.AllClientIdsExceptHost);
    }

    // ---- joining ----

    public const int PROTOCOL_VERSION = 1;

    /// <summary>What a client sends with its connect request: version, name, Steam id, colour, password.</summary>
    public static NetDataWriter GetClientConnectIntroductionPacket(string password)
    {
        var w = new NetDataWriter();
        w.Put(PROTOCOL_VERSION);
        w.Put(Plugin.MOD_VERSION);
        w.Put(UIMainMenu.USERINPUT_NAME ?? "");
        w.Put(KSteam.Loaded ? KSteam.GetLocalUserSteamID().m_SteamID : 0UL);
        w.Put(ScavPlayer.LocalColor);
        w.Put(password ?? INPUT_PASSWORD ?? "");
        return w;
    }
}
