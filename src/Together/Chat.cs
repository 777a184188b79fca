using System;
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// The text chat's box: the lines it holds, whether its input has focus, and how long it stays shown after
    /// something happens in it.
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

        public static bool IsShown => CHAT_textbox_input_focused || Time.unscaledTime < shownUntil;

        /// <summary>Registers the chat key with the game's key binds (T unless the player changed it).</summary>
        internal static void RegisterKeybind()
        {
            Settings_DefaultSettings_Patch.AddCustomBind(ChatKeybind, KeyCode.T);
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
    }
}
