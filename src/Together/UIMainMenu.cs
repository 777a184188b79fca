using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// The mod's multiplayer main menu (its window in UIMainMenu.Window.cs): its tabs, what the player typed to
    /// host or join, and the settings tabs whose declared settings the game's settings menu shows.
    /// </summary>
    public static partial class UIMainMenu
    {
        public const int menutab_directconnect = 0;
        public const int menutab_about = 1;
        public const int menutab_language = 2;

        public static bool mainmenu_open;
        public static int current_tab = menutab_directconnect;

        /// <summary>The player's name (3 to 24 characters).</summary>
        public static string USERINPUT_NAME = "";

        /// <summary>The address and port to join, or 0.0.0.0:port to host.</summary>
        public static string USERINPUT_IPPORT = "";
        public static bool _USE_STEAM_MENU;

        /// <summary>Set by the update check to add its button to the general settings.</summary>
        public static Action BuildUpdateButton;

        // The voice test waveform's last written column and the colour flip-flop of its sweep.
        public static int last_writeX = -1;
        public static bool writeX_flipflop;

        /// <summary>The networking library the menu starts games with; without it the menu button is disabled.</summary>
        public static bool CoreLibLoaded => AccessTools.TypeByName("LiteNetLib.NetManager") != null;

        public static bool IsOpen() => mainmenu_open;

        public static void SetOpen(bool open)
        {
            mainmenu_open = open;
        }

        /// <summary>Starts the voice test's waveform over from its first column.</summary>
        public static void ResetSettingsVOIPVisualiser()
        {
            last_writeX = -1;
            writeX_flipflop = false;
        }

        /// <summary>A skin choice is written to disk as soon as it changes, so a restart keeps it.</summary>
        public static void CommitSkinSetting(FieldInfo field)
        {
            if (field == null || field.DeclaringType != typeof(SkinSettings)) return;
            SettingsJsonThing.json.Save();
        }

        /// <summary>
        /// The static fields of a class that declare a setting, with their saved values read in (once per
        /// field; the value a field started with becomes its default).
        /// </summary>
        public static List<FieldInfo> GetSettingsFromStaticClass(Type type)
        {
            var list = new List<FieldInfo>();
            if (type == null) return list;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attr = field.GetCustomAttribute<SettingDeclarerThingyBaseAttribute>(true);
                if (attr == null) continue;
                attr.Load(field);
                list.Add(field);
            }
            return list;
        }

        /// <summary>A group of settings: its title key, the class declaring them and what else a reset does.</summary>
        public class SettingsTab
        {
            /// <summary>Every tab in menu order (reading it makes UIMainMenu create its tabs).</summary>
            public static List<SettingsTab> tabs => settingsTabs;

            public readonly string name;
            public readonly Type settings_origin;
            public Action on_reset;

            public SettingsTab(string name, Type settings_origin, Action on_reset = null)
            {
                this.name = name;
                this.settings_origin = settings_origin;
                this.on_reset = on_reset;
                settingsTabs.Add(this);
            }
        }

        private static readonly List<SettingsTab> settingsTabs = new List<SettingsTab>();
        public static readonly SettingsTab _general_setting_tab = new SettingsTab("mmst_tab_general", null);
        /// <summary>Resetting it goes back to the game's language (set at start).</summary>
        public static readonly SettingsTab _language_setting_tab = new SettingsTab("mmst_tab_language", null);
        public static readonly SettingsTab _skins_setting_tab = new SettingsTab("mmst_tab_skins", typeof(SkinSettings));
        public static readonly SettingsTab _chat_setting_tab = new SettingsTab("mmst_tab_chat", typeof(Chat));
        public static readonly SettingsTab _voip_setting_tab = new SettingsTab("mmst_tab_voip", typeof(Voicechat));
        public static readonly SettingsTab _bugreport_setting_tab = new SettingsTab("mmst_tab_bugreport", null);
    }
}
