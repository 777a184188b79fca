using System;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together;

/// <summary>
/// A client's side of the session: the host's welcome, custom commands from the host, the host's
/// announcements, and what this client tells the host about itself.
/// </summary>
public static class ClientMain
{
    public delegate void ClientCustomCommand(string cmd, NetDataReader reader);

    /// <summary>Handlers of the custom commands the host sends, by their first word; the reader holds what follows the command line.</summary>
    public static readonly Dictionary<string, ClientCustomCommand> ClientCustomCommandsDict = new Dictionary<string, ClientCustomCommand>();

    /// <summary>The host's world state entity, once it arrived.</summary>
    public static ServerWorldStateSingleton ServerWorldState;

    /// <summary>The host told this client it is generating the world.</summary>
    public static bool ServerIsGeneratingWorld;

    /// <summary>The round trip to the host in seconds, with a margin for jitter.</summary>
    public static float RTT_IN_SECONDS_with_margin => Net.Transport is TransportLiteNetLib lnl ? lnl.RoundTripSeconds * 1.5f + 0.05f : 0.2f;

    /// <summary>A hinge's rest pose and limits, kept on the body prefab so rebuilt bodies can reset their joints.</summary>
    public class SavedHingeJointState : MonoBehaviour
    {
        public Vector3 a;
        public Quaternion b;
        public Vector3 aa;
        public Quaternion bb;
        public bool useLimits;
        public float limitsmax;
        public float limitsmin;
        public float referenceAngle;
        public HingeJoint2D hinge;
        public Rigidbody2D connectedBody;
    }

    /// <summary>Runs a custom command line from the host: its first word picks the handler.</summary>
    internal static void Client_RunCustomCommand(string line, NetDataReader reader)
    {
        if (string.IsNullOrEmpty(line)) return;
        string cmd = line.Split(' ')[0];
        if (ClientCustomCommandsDict.TryGetValue(cmd, out var handler)) handler(line, reader);
        else if (Multiplayer.verbose) log.warn($"Unknown custom command \"{cmd}\" from the host");
    }

    /// <summary>Tells the host this client's species choice and whether it is ready.</summary>
    public static void Client_SendCharacterReady(bool ready, byte ch)
    {
        NetDataWriter w = Net.CreateWriter(NetmsgId.SERVER_CharSelect);
        w.Put(ready);
        w.Put((int)ch);
        Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
    }

    [ClientReceiver(NetmsgId.CLIENT_Welcome, false)]
    private static void Client_Welcome(knetid _, NetDataReader reader)
    {
        byte id = reader.GetByte();
        Net.OnClientAccepted(id);
        Multiplayer.DoMultiplayerStatusMessageLog($"Joined the game as player {id}");
        GameRulesSync.Client_Ask();
    }

    [ClientReceiver(NetmsgId.CLIENT_AnnounceSound, true)]
    private static void Client_AnnounceSound(knetid _, NetDataReader reader)
    {
        var pos = new Vector2(reader.GetFloat(), reader.GetFloat());
        string sound = reader.GetString();
        Sound.Play(sound, pos);
    }

    [ClientReceiver(NetmsgId.CLIENT_AnnounceAlert, true)]
    private static void Client_AnnounceAlert(knetid _, NetDataReader reader)
    {
        string msg = reader.GetString();
        bool important = reader.GetBool();
        bool translate = reader.GetBool();
        if (translate) Lang.MsgTryParse(ref msg);
        PlayerCamera.main?.DoAlert(msg, important);
    }

    /// <summary>
    /// The host started the run: this client takes the host's run settings and its cheat flag, and loads the run (or the tutorial) too
    /// (ScavGameStartPatch lets this start through). A late joiner still picking a species holds it back.
    /// </summary>
    [ClientReceiver(NetmsgId.StartGameAnnouncement, true)]
    private static void Client_StartGameAnnouncement(knetid _, NetDataReader reader)
    {
        if (CharacterSelectWait.ShouldBlockStartGameAnnouncement()) return;
        if (!reader.EndOfData)
        {
            reader.Get(out string runSettings, true);
            WorldMP.ApplyRunSettings(runSettings);
        }
        AchievementBreakSync.ReadAnnouncementFlag(reader);
        ScavGameStartPatch.starting_game = true;
        // The host's run settings say whether it started the tutorial.
        if (PreRunScript.instance != null && PreRunScript.instance.runSettings.TryGetValue("tutorial", out object tutorial) && tutorial is true) WorldMP.LoadVanillaTutorialWorld(false);
        else WorldMP.LoadVanillaGeneratedWorld(SaveSystem.loadedRun);
    }

    /// <summary>The host moves on to the next layer: this client builds it too (with the pod when the host used one).</summary>
    [ClientReceiver(NetmsgId.CLIENT_Announce_RegenerateWorld, true)]
    private static void Client_AnnounceRegenerateWorld(knetid _, NetDataReader reader)
    {
        WorldGeneration world = WorldGeneration.world;
        if (world == null) return;
        world.doPod = reader.GetUShort() == 1;
        world.StartCoroutine(world.RegenerateWorld(false));
    }
}
