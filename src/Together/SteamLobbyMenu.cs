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

    /// <summary>The mod's menu is open as the Steam menu, out of a lobby: the browser shows.</summary>
    private static bool Browsing => UIMainMenu._USE_STEAM_MENU && UIMainMenu.IsOpen() && !KSteam.IS_IN_LOBBY;
    private bool wasBrowsing;

    private void Awake() => KSteam.Init();

    private void Update()
    {
        if (!KSteam.Loaded) return;
        // The browser asks for the lobbies when it opens.
        if (Browsing && !wasBrowsing) KSteam.RequestLobbyList();
        wasBrowsing = Browsing;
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
        else if (Browsing)
        {
            foreach (NetPublicServerInfo info in KSteam.LobbyBrowser)
                if (GUILayout.Button($"{info.name}  {info.players}/{info.maxPlayers}  {PingText(info)}") && KSteam.JoinLobby(info.steam_lobby_info.lobby_steamID))
                    UIMainMenu.SetOpen(false);
            if (GUILayout.Button("Refresh")) KSteam.RequestLobbyList();
        }
        GUILayout.EndVertical();
    }
}
