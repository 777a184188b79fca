/*
 * Measures ping to lobby owners in the server browser by opening short-lived Steam P2P connections
 * on a dedicated virtual port and reading the connection's real-time ping, while a host-side
 * listener accepts such connections and drops them once connected. TryBeginProbe opens a
 * connection and records it in Probes and InFlightOwners. Tick polls each open probe and ends it
 * once a ping is read or it times out. Connection status callbacks are routed through
 * HandleTransportCallback to the host-side or probe-side handler. FinishProbe is the only place
 * that removes probes and closes their connections, which keeps both collections in step.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace Together;

/// <summary>
/// Browser-only Steam ping probes over a dedicated virtual port (13).
/// </summary>
internal static class BrowserSteamPing
{
    /// <summary>
    /// The host listen socket and the client ConnectP2P both use this port, so a probe only reaches
    /// a host that has called EnsureHostListen.
    /// </summary>
    public const int VirtualPort = 13;
    /// <summary>
    /// Once Probes holds this many entries, TryBeginProbe returns false and the caller has to try
    /// again later.
    /// </summary>
    public const int MaxConcurrent = 6;
    /// <summary>
    /// Tick finishes a probe with no ping once this many seconds of realtimeSinceStartup have
    /// passed since it started.
    /// </summary>
    private const float ProbeTimeoutSeconds = 4f;

    /// <summary>
    /// Invalid means there is no listener; EnsureHostListen sets it and CloseHostListen resets it.
    /// </summary>
    public static HSteamListenSocket HostListen = HSteamListenSocket.Invalid;

    private static readonly SteamNetworkingConfigValue_t[] EmptyOptions = Array.Empty<SteamNetworkingConfigValue_t>();
    /// <summary>
    /// Keyed by connection handle so that status callbacks and Tick can find the probe.
    /// </summary>
    private static readonly Dictionary<HSteamNetConnection, Probe> Probes = new();
    /// <summary>
    /// Holds the owner SteamIDs that have an open probe, so the same host is never probed twice at
    /// once.
    /// </summary>
    private static readonly HashSet<ulong> InFlightOwners = new();
    /// <summary>
    /// Kept in a static field so the registration stays alive; a non-null value means the callback
    /// is already registered.
    /// </summary>
    private static Callback<SteamNetConnectionStatusChangedCallback_t> _callback;

    public static int InFlightCount => Probes.Count;

    public static void EnsureCallbacks()
    {
        if (!KSteam.Loaded || _callback != null)
        {
            return;
        }

        _callback = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(OnConnectionStatusChanged);
    }

    /// <summary>Opens the host-side ping listen socket so clients can ping during lobby browse.</summary>
    public static void EnsureHostListen()
    {
        if (!KSteam.Loaded)
        {
            return;
        }

        EnsureCallbacks();
        // Relay access is requested on every call, even when the listener already exists.
        SteamNetworkingUtils.InitRelayNetworkAccess();
        if (HostListen != HSteamListenSocket.Invalid)
        {
            return;
        }

        // On failure HostListen stays Invalid, so the next call tries again.
        HostListen = SteamNetworkingSockets.CreateListenSocketP2P(VirtualPort, 0, EmptyOptions);
        if (HostListen == HSteamListenSocket.Invalid)
        {
            log.warn("[BrowserPing] failed to create host ping listen socket");
        }
    }

    public static void CloseHostListen()
    {
        if (HostListen == HSteamListenSocket.Invalid)
        {
            return;
        }

        SteamNetworkingSockets.CloseListenSocket(HostListen);
        HostListen = HSteamListenSocket.Invalid;
    }

    public static bool IsHostPingListen(HSteamListenSocket listen)
    {
        // The Invalid check matters because a callback for an outgoing connection carries an
        // Invalid listen socket, which would otherwise match an unset HostListen.
        return HostListen != HSteamListenSocket.Invalid && listen == HostListen;
    }

    public static bool IsProbeConnection(HSteamNetConnection conn)
    {
        return Probes.ContainsKey(conn);
    }

    /// <summary>
    /// True means the callback belonged to the ping listener or to a probe and has been handled;
    /// false leaves it to the caller.
    /// </summary>
    public static bool HandleTransportCallback(SteamNetConnectionStatusChangedCallback_t cb)
    {
        if (IsHostPingListen(cb.m_info.m_hListenSocket))
        {
            HandleHostSide(cb);
            return true;
        }

        if (IsProbeConnection(cb.m_hConn))
        {
            HandleProbeSide(cb);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Begin a probe for <paramref name="info"/>. Uses owner SteamID from lobby info.
    /// </summary>
    public static bool TryBeginProbe(NetPublicServerInfo info)
    {
        if (info == null || info.steam_lobby_info == null || !KSteam.Loaded)
        {
            return false;
        }

        if (Probes.Count >= MaxConcurrent)
        {
            return false;
        }

        var ownerId = info.steam_lobby_info.ownerID;
        // Lobbies whose owner is not an individual user account are not probed.
        if (!ownerId.IsValid() || ownerId.GetEAccountType() != EAccountType.k_EAccountTypeIndividual)
        {
            return false;
        }

        var m_SteamID = ownerId.m_SteamID;
        // An owner that already has a probe in flight is rejected, so a second lobby from the same
        // owner gets no ping from this call.
        if (m_SteamID == 0u || InFlightOwners.Contains(m_SteamID))
        {
            return false;
        }

        // For your own lobby the ping is set to 0 and the call returns true without opening a
        // connection or recording a probe.
        if (KSteam.GetLocalUserSteamID().m_SteamID == m_SteamID)
        {
            info.pingMs = 0;
            return true;
        }

        EnsureCallbacks();
        SteamNetworkingUtils.InitRelayNetworkAccess();

        var identity = default(SteamNetworkingIdentity);
        identity.SetSteamID(ownerId);

        var conn = SteamNetworkingSockets.ConnectP2P(ref identity, VirtualPort, 0, EmptyOptions);
        if (conn == HSteamNetConnection.Invalid)
        {
            return false;
        }

        var probe = new Probe
        {
            Info = info,
            OwnerId = m_SteamID,
            Conn = conn,
            StartedAt = Time.realtimeSinceStartup,
        };

        Probes[conn] = probe;
        InFlightOwners.Add(m_SteamID);
        return true;
    }

    public static void Tick()
    {
        if (Probes.Count == 0)
        {
            return;
        }

        var now = Time.realtimeSinceStartup;
        // Finished keys are collected first and removed after the loop, because FinishProbe
        // changes Probes, which cannot happen while it is being enumerated.
        List<HSteamNetConnection> done = null;
        foreach (var kv in Probes)
        {
            var probe = kv.Value;
            // Polling lets a probe finish even when no status callback arrives.
            TryReadPing(probe);
            if (probe.GotPing)
            {
                done ??= new List<HSteamNetConnection>();
                done.Add(kv.Key);
                continue;
            }

            // For example, a probe started at 10.0 is kept at 13.5 (3.5 < 4) and finished at 14.0.
            if (now - probe.StartedAt < ProbeTimeoutSeconds)
            {
                continue;
            }

            done ??= new List<HSteamNetConnection>();
            done.Add(kv.Key);
        }

        if (done == null)
        {
            return;
        }

        for (var i = 0; i < done.Count; i++)
        {
            Probes.TryGetValue(done[i], out var probe);
            FinishProbe(done[i], probe != null && probe.GotPing);
        }
    }

    public static void CancelAll()
    {
        // The keys are copied because FinishProbe removes entries from Probes.
        var keys = new List<HSteamNetConnection>(Probes.Keys);
        for (var i = 0; i < keys.Count; i++)
        {
            FinishProbe(keys[i], false);
        }
    }

    private static void TryReadPing(Probe probe)
    {
        if (probe == null || probe.GotPing)
        {
            return;
        }

        var status = default(SteamNetConnectionRealTimeStatus_t);
        var lanes = default(SteamNetConnectionRealTimeLaneStatus_t);
        // A lane count of 0 reads only the overall connection status.
        if (SteamNetworkingSockets.GetConnectionRealTimeStatus(probe.Conn, ref status, 0, ref lanes) != EResult.k_EResultOK)
        {
            return;
        }

        var ping = status.m_nPing;
        // A negative ping means it is not known yet, so the probe stays open and GotPing stays
        // false.
        if (ping < 0)
        {
            return;
        }

        if (probe.Info != null)
        {
            probe.Info.pingMs = ping;
        }

        probe.GotPing = true;
    }

    private static void HandleHostSide(SteamNetConnectionStatusChangedCallback_t cb)
    {
        var state = cb.m_info.m_eState;
        if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
        {
            // The host accepts a probe and then closes it as soon as it is connected; the client
            // reads its ping in the meantime.
            SteamNetworkingSockets.AcceptConnection(cb.m_hConn);
            return;
        }

        if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
        {
            SteamNetworkingSockets.CloseConnection(cb.m_hConn, 0, "browser_ping", false);
        }
    }

    private static void HandleProbeSide(SteamNetConnectionStatusChangedCallback_t cb)
    {
        if (!Probes.TryGetValue(cb.m_hConn, out var probe))
        {
            return;
        }

        var state = cb.m_info.m_eState;
        // The ping is tried during FindingRoute as well, so a probe can finish before the
        // connection is fully established.
        if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected ||
            state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_FindingRoute)
        {
            TryReadPing(probe);
            if (probe.GotPing)
            {
                FinishProbe(cb.m_hConn, true);
            }
            return;
        }

        if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer ||
            state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally ||
            state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_None)
        {
            // In a closed or failed state the ping is read one last time, then the probe is
            // finished either way.
            TryReadPing(probe);
            FinishProbe(cb.m_hConn, probe.GotPing);
        }
    }

    private static void OnConnectionStatusChanged(SteamNetConnectionStatusChangedCallback_t cb)
    {
        // While Net is running with a Steam transport, this callback does nothing.
        if (Net.IsRunning && Net.TryGetSteamTransport(out _))
        {
            return;
        }

        HandleTransportCallback(cb);
    }

    private static void FinishProbe(HSteamNetConnection conn, bool keepPing)
    {
        if (!Probes.TryGetValue(conn, out var probe))
        {
            return;
        }

        Probes.Remove(conn);
        InFlightOwners.Remove(probe.OwnerId);

        if (!keepPing && probe.Info != null)
        {
            _ = probe.Info.pingMs;
        }

        // The connection is closed whether or not a ping was obtained.
        SteamNetworkingSockets.CloseConnection(conn, 0, "browser_ping_done", false);
    }

    /// <summary>
    /// Holds the state of one probe; GotPing is set only by TryReadPing.
    /// </summary>
    private sealed class Probe
    {
        public NetPublicServerInfo Info;
        public ulong OwnerId;
        public HSteamNetConnection Conn;
        public float StartedAt;
        public bool GotPing;
    }
}
