// Replacement of the other mod's API (CUCoreLib) that the skin replacer calls: its option registry (a settings
// tab of its own), the game build it detects and its multiplayer API, which carries JSON on named channels over
// the multiplayer mod's custom messages (that mod is found by reflection, as CUCoreLib has no reference to it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CUCoreLib.Data
{
    public class ModOptionDefinition
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string CategoryName { get; private set; }
        public int DefaultValue { get; private set; }
        /// <summary>The settings tab the option shows on, given by the registry.</summary>
        public Setting.SettingCategory Category { get; internal set; }

        public static ModOptionDefinition Int(string id, string name, string description, string category, int defaultValue, int min, int max, Action<int> onChanged) =>
            new ModOptionDefinition { Id = id, Name = name, CategoryName = category, DefaultValue = defaultValue };
    }
}

namespace CUCoreLib.Registries
{
    using CUCoreLib.Data;

    /// <summary>Mod options: each category becomes a settings tab after the game's own, each option a setting on it.</summary>
    public static class ModOptionsRegistry
    {
        static readonly List<ModOptionDefinition> RegisteredOptions = new List<ModOptionDefinition>();
        static readonly List<string> Categories = new List<string>();
        static bool _patched;

        public static bool Register(ModOptionDefinition option)
        {
            if (option == null || string.IsNullOrEmpty(option.Id) || RegisteredOptions.Any(o => o.Id == option.Id)) return false;
            if (!Categories.Contains(option.CategoryName)) Categories.Add(option.CategoryName);
            option.Category = (Setting.SettingCategory)(Enum.GetValues(typeof(Setting.SettingCategory)).Length + Categories.IndexOf(option.CategoryName));
            RegisteredOptions.Add(option);
            Settings.EnsureLoaded();
            Settings.settings.Add(new SettingFloat { name = option.Id, value = option.DefaultValue, category = option.Category });
            if (!_patched) new HarmonyLib.Harmony("cucorelib").Patch(HarmonyLib.AccessTools.Method(typeof(SettingsMenu), nameof(SettingsMenu.Start)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(ModOptionsRegistry), nameof(AddTabs)) { priority = HarmonyLib.Priority.First });
            _patched = true;
            return true;
        }

        /// <summary>Gives the settings window a tab per category after the game's own: a copy of its last tab that opens the category.</summary>
        static void AddTabs(SettingsMenu __instance)
        {
            foreach (string category in Categories)
            {
                UnityEngine.UI.Button last = __instance.buttons[__instance.buttons.Count - 1];
                UnityEngine.UI.Button tab = UnityEngine.Object.Instantiate(last, last.transform.parent, false);
                tab.name = category;
                tab.onClick.RemoveAllListeners();
                int index = Enum.GetValues(typeof(Setting.SettingCategory)).Length + Categories.IndexOf(category);
                tab.onClick.AddListener(() => __instance.SelectTab(index));
                ((RectTransform)tab.transform).anchoredPosition += new Vector2(((RectTransform)last.transform).sizeDelta.x + 3f, 0f);
                UnityEngine.Object.Destroy(tab.GetComponentInChildren<UILocalizer>(true));
                tab.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text = category;
                __instance.buttons.Add(tab);
            }
        }
    }
}

namespace CUCoreLib.Helpers
{
    public static class GameBuildInfo
    {
        public static bool IsFullGame => true;
    }
}

namespace CUCoreLib.Networking
{
    /// <summary>
    /// JSON messages on named channels between the host and its clients, carried by the multiplayer mod.
    /// Clients request the host (and get its answer back); the host broadcasts to the clients.
    /// </summary>
    public static class MultiplayerApi
    {
        /// <summary>The multiplayer mod's assembly, or null when it is not loaded.</summary>
        public static Assembly GallanixMpAssembly => MultiplayerBridge.Assembly;
        public static bool IsAvailable => MultiplayerBridge.Assembly != null;
        public static bool IsRunning => MultiplayerBridge.NetFlag("IsRunning");
        public static bool IsHost => MultiplayerBridge.NetFlag("IsServer");
        public static bool IsClient => MultiplayerBridge.NetFlag("IsClient");

        /// <summary>The body the local player plays.</summary>
        public static bool TryGetLocalBody(out Body body)
        {
            body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            return body != null;
        }

        /// <summary>Host: sends the payload on the channel to every client.</summary>
        public static void Broadcast(string channel, JToken payload, bool includeHost = false, bool reliable = true) =>
            MultiplayerBridge.Broadcast(channel, payload, includeHost);

        /// <summary>Client: sends the payload to the host's handler of the channel; its answer comes to onResponse.</summary>
        public static bool RequestServer(string channel, JToken payload, Action<JToken> onResponse) =>
            MultiplayerBridge.Request(channel, payload, onResponse);

        public static void RegisterClientHandler(string channel, Action<JToken> handler) => MultiplayerBridge.ClientHandlers[channel] = handler;

        public static void RegisterServerHandler(string channel, Func<JToken, JToken> handler) => MultiplayerBridge.ServerHandlers[channel] = (sender, token) => handler(token);

        public static Type ResolveGallanixMpType(string name) => MultiplayerBridge.Assembly?.GetType("Together." + name, false) ?? MultiplayerBridge.Assembly?.GetType(name, false);

        public static MethodInfo FindGallanixMpMethod(Type type, string name, Type[] parameters) =>
            type?.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, parameters, null);

        public static MemberInfo FindGallanixMpMember(Type type, string name) =>
            type == null ? null : (MemberInfo)type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                ?? type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
    }
}
