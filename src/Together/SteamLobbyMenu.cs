using System.Collections.Generic;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together;

/// <summary>
/// The Steam part of the mod's menu: starts KSteam, keeps the host's ping socket open while it hosts over
/// Steam, measures the ping of every lobby the browser lists, and draws the lobby (members, host transfer)
/// and the browser's lobbies with their pings.
/// </summary>
public sealed class SteamLobbyMenu : CasualtiesTogetherSingleton
{
    /// <summary>The browser's lobbies already probed (a probe that timed out is not started again).</summary>
    private readonly HashSet<NetPublicServerInfo> probed = new HashSet<NetPublicServerInfo>();

    private void Awake() => KSteam.Init();

    private void Update()
    {
        if (!KSteam.Loaded) return;
        if (Net.IsRunningSteam && Net.IsHost) BrowserSteamPing.EnsureHostListen();
        else BrowserSteamPing.CloseHostListen();
        // In a lobby the browser is gone: its probes end.
        if (KSteam.IS_IN_LOBBY) { if (BrowserSteamPing.InFlightCount > 0) BrowserSteamPing.CancelAll(); }
        else
        {
            probed.RemoveWhere(i => !KSteam.LobbyBrowser.Contains(i));
            foreach (NetPublicServerInfo info in KSteam.LobbyBrowser)
                if (info.pingMs < 0 && !probed.Contains(info) && BrowserSteamPing.TryBeginProbe(info)) probed.Add(info);
        }
        BrowserSteamPing.Tick();
    }

    /// <summary>The ping column of the browser: milliseconds, or "-" while none is known.</summary>
    public static string PingText(NetPublicServerInfo info) => info.pingMs >= 0 ? info.pingMs + " ms" : "-";

    private void OnGUI()
    {
        // The host transfer dialog is modal: nothing of the lobby under it takes a click.
        if (!KSteam.Loaded || !Util.IsInMainMenu() || HostTransferUI.IsModalOpen) return;
        GUILayout.BeginVertical();
        if (KSteam.IS_IN_LOBBY)
        {
            GUILayout.Label("Steam lobby");
            foreach (var member in KSteam.CURRENT_LOBBY.members)
                GUILayout.Label((member.Key == KSteam.CURRENT_LOBBY.ownerID ? "[host] " : "") + member.Value);
            HostTransferUI.DrawLobbyAction();
            if (GUILayout.Button("Leave lobby")) KSteam.LeaveLobbyAndResetNet(true);
        }
        else if (KSteam.LobbyBrowser.Count > 0)
        {
            foreach (NetPublicServerInfo info in KSteam.LobbyBrowser)
                if (GUILayout.Button($"{info.name}  {info.players}/{info.maxPlayers}  {PingText(info)}"))
                    KSteam.JoinLobby(info.steam_lobby_info.lobby_steamID);
            if (GUILayout.Button("Refresh")) KSteam.RequestLobbyList();
        }
        GUILayout.EndVertical();
    }
}
