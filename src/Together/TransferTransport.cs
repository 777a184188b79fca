/*
 * Moves a live Steam lobby session onto a new transport during host handoff. Detach tears down the
 * current transport at the main menu and removes remote player bodies without saving their state.
 * Start checks lobby ownership, rebinds the lobby ids, loads transferred rules and run settings
 * when hosting, and opens a server or client socket. A client then sends its introduction packet
 * to the owner. CanSendCheckpoint throttles sending by reliable backlog, and SelectQoLSave points
 * another assembly's static save-file field at "save.sv" for a scope.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LiteNetLib.Utils;
using Steamworks;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace Together {
    internal static class TransferTransport {
        internal static bool CanSendCheckpoint(ulong recipient) {
            TransportSteamworks transport;
            TransportSteamworks.SteamConnectionData data;
            if (!Net.TryGetSteamTransport(out transport) || !transport.connectionMapping.TryGetValue(recipient, out data)) throw new IOException("Checkpoint recipient disconnected.");
            var status = new SteamNetConnectionRealTimeStatus_t(); var lanes = new SteamNetConnectionRealTimeLaneStatus_t();
            if (SteamNetworkingSockets.GetConnectionRealTimeStatus(data.connection, ref status, 0, ref lanes) != EResult.k_EResultOK) throw new IOException("Checkpoint connection unavailable.");
            // True while pending plus unacknowledged reliable data is below 256 KiB (262144
            // bytes). The long cast keeps the sum from overflowing.
            return (long)status.m_cbPendingReliable + status.m_cbSentUnackedReliable < 262144;
        }

        internal static void Detach() {
            TransportSteamworks transport;
            if (!CasualtiesTogetherUtils.Util.IsInMainMenu() || !Net.TryGetSteamTransport(out transport)) throw new InvalidOperationException("Host transfer requires a Steam lobby at the main menu.");
            CharacterSelectWait.Reset();
            transport.Shutdown(false);
            Net.Transport = null;
            var rules = Multiplayer.rules;
            // Remote bodies are collected before the reset so they can be destroyed afterwards.
            var bodies = ScavPlayer.AllPlayers.Where(p => p != null && !p.IsLocal && p.body != null).Select(p => p.body).ToArray();
            try {
                // The three save flags are off during ShutdownReset and body destruction. The
                // finally block restores the captured rules even if either throws.
                var temp = rules; temp.SavePlayerState = temp.SavePlayerInventory = temp.SavePlayerPosition = false;
                Multiplayer.rules = temp;
                Net.ShutdownReset();
                foreach (var body in bodies) if (body != null) UnityEngine.Object.Destroy(body.gameObject);
            } finally { Multiplayer.rules = rules; }
        }

        /// <summary>
        /// Sets the static field to "save.sv" on creation and restores the earlier value on
        /// Dispose. A null field makes both steps no-ops.
        /// </summary>
        sealed class SlotScope : IDisposable { readonly FieldInfo field; readonly object previous;
            internal SlotScope(FieldInfo value) { field = value; previous = field?.GetValue(null); field?.SetValue(null, "save.sv"); }
            public void Dispose() { field?.SetValue(null, previous); }
        }

        internal static void Start(bool host, ulong lobby, ulong owner, string password, string runSettings, bool includesSave) {
            // Aborts if the lobby has been left or its owner is no longer the expected one.
            if (!KSteam.IS_IN_LOBBY || SteamMatchmaking.GetLobbyOwner(new CSteamID(lobby)).m_SteamID != owner) throw new InvalidOperationException("Steam ownership changed during handoff.");
            KSteam.CURRENT_LOBBY.lobby_steamID = new CSteamID(lobby);
            KSteam.CURRENT_LOBBY.ownerID = new CSteamID(owner);
            Multiplayer.INPUT_PASSWORD = password;
            if (host) {
                if (includesSave) PlayerCheckpoint.OnHostTransferInstalled();
                if (Net.CurrentServerInfo != null) Net.MyServerInfo = Net.CurrentServerInfo;
                // Rules are read from the RULES object of the installed mp_rules.json.
                if (includesSave) Multiplayer.rules = JObject.Parse(File.ReadAllText(Path.Combine(SavesystemPatch.mpsavefolder, "mp_rules.json")))["RULES"].ToObject<MultiplayerGameRules>();
                WorldMP.ApplyRunSettings(in runSettings);
            }
            Net.TransportCreated(host ? Net.NetType.Server : Net.NetType.Client, false);
            var transport = new TransportSteamworks();
            if (!transport.IsInitialized) throw new InvalidOperationException("Steam transport unavailable.");
            Net.Transport = transport;
            if (!(host ? transport.CreateServerSocket() : transport.CreateClientSocket())) throw new InvalidOperationException("Could not create the new Steam connection.");
            Net.OnTransportConnected();
            // The host only publishes lobby data. Clients go on to introduce themselves.
            if (host) { KSteam.Server_UpdateLobbyData(); return; }
            var intro = Multiplayer.GetClientConnectIntroductionPacket(null);
            // The introduction is sent reliably to the lobby owner.
            transport.SendThroughSteamSocket(owner, new ReadOnlySpan<byte>(intro.Data, 0, intro.Length), Steamworks.Constants.k_nSteamNetworkingSend_Reliable);
        }

        internal static bool SkipTransferredRootBody() {
            // True only while a transferred load is awaited and the installed marker names the
            // local user.
            if (!LobbyHostTransfer.AwaitingTransferredLoad) return false;
            var folder = SavesystemPatch.mpsavefolder; ulong id = KSteam.GetLocalUserSteamID().m_SteamID;
            return TransferArchive.NeedsFreshHost(folder, id);
        }

        internal static IDisposable SelectQoLSave() {
            // Searches loaded assemblies by type name. If the type is absent the field stays null
            // and the scope does nothing, but a present type without the field throws.
            var manager = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("QoL_Unknown.SaveManager")).FirstOrDefault(t => t != null);
            var field = manager?.GetField("CurrentSaveFile", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            if (manager != null && field == null) throw new MissingFieldException("QoL save selection changed.");
            return new SlotScope(field);
        }
    }
}
