using System;
using System.Collections.Generic;
using System.Linq;
using CasualtiesTogetherUtils;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// The text chat's box: the lines it holds, whether its input has focus, and how long it stays shown after
    /// something happens in it. The chat key opens its input; Enter sends the line to the host, which passes it on.
    /// </summary>
    public static class Chat
    {
        public const string ChatKeybind = "casualtiestogether_chat";
        private const int MaxLines = 50;

        /// <summary>True while the player types into the chat box; the game's keys are ignored meanwhile.</summary>
        public static bool CHAT_textbox_input_focused;

        [SettingDeclarerThingyFloat("setting_chat_showtime", 2f, 30f)]
        public static float CHAT_SHOW_SECONDS = 8f;

        internal static readonly List<string> lines = new List<string>();
        internal static float shownUntil;
        internal static string input = "";

        public static bool IsShown => CHAT_textbox_input_focused || Time.unscaledTime < shownUntil;

        /// <summary>Registers the chat key with the game's key binds (T unless the player changed it).</summary>
        internal static void RegisterKeybind()
        {
            Settings_DefaultSettings_Patch.AddCustomBind(ChatKeybind, KeyCode.T);
        }

        /// <summary>The chat's messages (a line to the host, a line passed on to the players) and the box, from the start.</summary>
        [CTPostInit]
        private static void Init()
        {
            Multiplayer.RegisterCustomServerReceiver("chat", (plr, reader) => Server_Relay(plr, reader.GetString()));
            Multiplayer.RegisterCustomClientReceiver("chat", reader => Said(reader.GetString(), reader.GetString()));
            Plugin.main.gameObject.AddComponent<Box>();
        }

        /// <summary>Sends a line to the host (the host's own line goes straight to its relay).</summary>
        public static void Send(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            if (Net.IsServer) { Server_Relay(ScavPlayer.LocalPlayer, message); return; }
            NetDataWriter w = Multiplayer.CreateNamedWriter("chat");
            w.Put(message);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }

        /// <summary>
        /// The host passes a line on as its rules say: none without the chat box or from a player muted in text chat, and a
        /// dead player's line reaches only the dead unless DeadTextchat.
        /// </summary>
        internal static void Server_Relay(ScavPlayer from, string message)
        {
            if (from == null || !Multiplayer.rules.EnableChatbox || string.IsNullOrWhiteSpace(message) || (from.BasePlayer != null && from.BasePlayer.MuteTC)) return;
            bool dead = from.body != null && !from.body.alive;
            List<ScavPlayer> to = ScavPlayer.AllPlayers.Where(p => !dead || Multiplayer.rules.DeadTextchat || (p.body != null && !p.body.alive)).ToList();
            NetDataWriter w = Multiplayer.CreateNamedWriter("chat");
            w.Put(from.playerName);
            w.Put(message);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, to.Where(p => !p.IsLocal).Select(p => p.playerId));
            if (to.Any(p => p.IsLocal)) Said(from.playerName, message);
        }

        /// <summary>A line that reached this side: logged, and said by the sender's character too where CharacterYapPublic.</summary>
        private static void Said(string sender, string message)
        {
            LogMessage(message, sender, false);
            Body body = ScavPlayer.AllPlayers.FirstOrDefault(p => p.playerName == sender)?.body;
            if (Multiplayer.rules.CharacterYapPublic && body != null && body.talker != null) body.talker.Talk(message);
        }

        /// <summary>Shows the box for the configured time.</summary>
        public static void ShowChat()
        {
            shownUntil = Time.unscaledTime + CHAT_SHOW_SECONDS;
        }

        /// <summary>
        /// Adds a line, with the sender's name in front when there is one, and shows the box unless silent.
        /// </summary>
        public static void LogMessage(string message, string sender, in bool silent)
        {
            string text = message ?? "";
            if (!string.IsNullOrEmpty(sender)) text = sender + ": " + text;
            lines.Add(text);
            if (lines.Count > MaxLines) lines.RemoveAt(0);
            log.l("[chat] " + text);
            if (!silent) ShowChat();
        }

        /// <summary>The box (IMGUI, like the mod's other windows): the last lines, and the input while it has focus.</summary>
        internal sealed class Box : MonoBehaviour
        {
            private void Update()
            {
                if (!CHAT_textbox_input_focused)
                {
                    if (Net.IsRunning && Multiplayer.rules.EnableChatbox && !Con.IsConsoleOpen() && Input.GetKeyDown(KeyBinds.GetBind(ChatKeybind)))
                    {
                        CHAT_textbox_input_focused = true;
                        input = "";
                    }
                    return;
                }
                bool enter = Input.GetKeyDown(KeyCode.Return);
                if (enter) Send(input);
                if (enter || Input.GetKeyDown(KeyCode.Escape) || !Net.IsRunning)
                {
                    CHAT_textbox_input_focused = false;
                    ShowChat();
                }
            }

            private void OnGUI()
            {
                if (!IsShown) return;
                float y = Screen.height * 0.5f;
                for (int i = Math.Max(0, lines.Count - 10); i < lines.Count; i++, y += 20f) GUI.Label(new Rect(10f, y, 520f, 20f), lines[i]);
                if (!CHAT_textbox_input_focused) return;
                GUI.SetNextControlName(ChatKeybind);
                input = GUI.TextField(new Rect(10f, y, 520f, 24f), input ?? "", 200);
                GUI.FocusControl(ChatKeybind);
            }
        }
    }
}
