/*
 * Requires every player to agree before fast-forward starts. Clients send their vote to the
 * server. The host records votes per id for one target speed; once every non-null player in
 * AllPlayers has voted that speed, it sets the local time scale, relays it to clients and clears
 * the tally. A vote for a different speed clears all earlier votes. The applying flag blocks new
 * votes while the time scale is being applied. All state is static and lasts until Reset.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Together;

/// <summary>Only apply time scale after every connected player agrees.</summary>
public static class FastForwardVote
{
    private static readonly Dictionary<knetid, PlayerCamera.SpeedType> votes = new();
    private static PlayerCamera.SpeedType target = PlayerCamera.SpeedType.NORMAL;
    /// <summary>
    /// Set only inside ApplyHost, and always cleared again in its finally block.
    /// </summary>
    private static bool applying;
    private static double lastNotify;

    public static bool IsFast(PlayerCamera.SpeedType speed) =>
        speed == PlayerCamera.SpeedType.FAST || speed == PlayerCamera.SpeedType.SUPERFAST;

    public static void Reset()
    {
        votes.Clear();
        target = PlayerCamera.SpeedType.NORMAL;
    }

    public static void EnsureRuleEnabled()
    {
        try { Multiplayer.rules.EnableTimeManipulation = true; }
        catch { }
    }

    /// <summary>Handles a local fast-forward request. Returns true if handled.</summary>
    public static bool LocalRequest(PlayerCamera.SpeedType speed)
    {
        // Returns false for no session, no camera or a non-fast speed, leaving the request to the
        // caller.
        if (!Net.IsRunning || PlayerCamera.main == null || !IsFast(speed)) return false;
        EnsureRuleEnabled();
        if (applying) return false;
        if (PlayerCamera.main.curTimeScale == speed) return false;

        // Clients keep no tally; they send the speed as a ushort to the server and show a local
        // notice.
        if (Net.IsClient)
        {
            byte rt = (byte)NetmsgId.SERVER_TimeScaleVote;
            Multiplayer.Client_SendSimpleMessageToServer(in rt, (ushort)speed, true);
            Alert("已请求快进，等待所有玩家一起按下");
            return true;
        }

        var local = ScavPlayer.LocalPlayer;
        // The host counts its own vote under its playerId.
        if (local != null) AddVote(local.playerId, speed);
        if (AllVoted(speed)) ApplyHost(speed);
        else NotifyWait(local != null ? local.playerName : "你", speed);
        return true;
    }

    /// <summary>Server received another player's vote.</summary>
    public static void ServerRequest(knetid clientId, PlayerCamera.SpeedType speed)
    {
        if (!Net.IsRunning || !IsFast(speed) || applying) return;
        EnsureRuleEnabled();
        AddVote(clientId, speed);
        if (AllVoted(speed))
        {
            ApplyHost(speed);
            return;
        }
        string name = "玩家";
        if (ScavPlayer.TryGetPlayerFromClientId(clientId, out var p) && p != null)
            name = p.playerName;
        NotifyWait(name, speed);
    }

    private static void AddVote(knetid id, PlayerCamera.SpeedType speed)
    {
        // A different speed starts a fresh tally, e.g. A votes FAST and B then votes SUPERFAST:
        // only B's SUPERFAST vote remains.
        if (speed != target)
        {
            votes.Clear();
            target = speed;
        }
        votes[id] = speed;
    }

    private static bool AllVoted(PlayerCamera.SpeedType speed)
    {
        // An empty player list never counts as agreement; one player missing or voting another
        // speed blocks it.
        var players = ScavPlayer.AllPlayers.Where(p => p != null).ToList();
        if (players.Count == 0) return false;
        foreach (var p in players)
        {
            if (!votes.TryGetValue(p.playerId, out var v) || v != speed)
                return false;
        }
        return true;
    }

    private static void ApplyHost(PlayerCamera.SpeedType speed)
    {
        if (applying || PlayerCamera.main == null) return;
        applying = true;
        try
        {
            // The force flag is set before SetTimeScale is called.
            PlayerCamera_SetTimeScale_MultiplayerPatch.force = true;
            PlayerCamera.main.SetTimeScale(speed, true, false);
            if (Net.IsServer)
            {
                byte rt = (byte)NetmsgId.CLIENT_TimeScaleRelay;
                // Only a server relays the new speed to clients.
                Multiplayer.Server_SendRelayMessageToClients(in rt, (ushort)speed, true, false);
            }
            PlayerCamera.main.DoAlert("所有玩家同意，快进：" + SpeedLabel(speed), false);
            // The tally is reset after a successful apply, so the next fast-forward needs fresh
            // votes from all players.
            votes.Clear();
            target = PlayerCamera.SpeedType.NORMAL;
        }
        catch (System.Exception e)
        {
            Debug.LogError("[CUL-MP] fast forward apply failed: " + e);
        }
        finally
        {
            applying = false;
        }
    }

    private static void NotifyWait(string name, PlayerCamera.SpeedType speed)
    {
        string msg = name + " 想要快进（" + SpeedLabel(speed) + "），等待其他玩家...";
        try
        {
            // The server announces the wait to all clients and also shows it locally; only the
            // Debug.Log line is throttled to once per 0.25 s.
            if (Net.IsServer)
                ServerMain.Server_AnnounceAlert(in msg, false, true, null);
            PlayerCamera.main?.DoAlert(msg, false);
        }
        catch { }
        if (Time.unscaledTime - lastNotify < 0.25) return;
        lastNotify = Time.unscaledTime;
        Debug.Log("[CUL-MP] " + msg);
    }

    private static void Alert(string msg)
    {
        try { PlayerCamera.main?.DoAlert(msg, false); }
        catch { }
    }

    /// <summary>
    /// Any speed other than SUPERFAST gets the fast label.
    /// </summary>
    private static string SpeedLabel(PlayerCamera.SpeedType speed) =>
        speed == PlayerCamera.SpeedType.SUPERFAST ? "极速" : "快速";
}
