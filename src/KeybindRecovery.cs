/*
 * Refills the KeyBinds cache after the game settings load. Apply reads the up and pause binds,
 * calls Settings.EnsureLoaded and then tries three sources in turn: key binds in the loaded
 * settings list, the saved settings.json, and the game's default settings. It stops at the first
 * source that caches at least one bind. A load failure is logged and does not stop the fallback
 * chain, and a single summary line records the binds before and after along with the counts.
 */
global using System;
global using BepInEx;
global using BepInEx.Bootstrap;
global using HarmonyLib;
global using LiteEntitySystem;
global using System.Linq;
global using System.Reflection;
global using TMPro;
global using UnityEngine;
global using UnityEngine.Rendering;
global using UnityEngine.Rendering.Universal;
global using UnityEngine.SceneManagement;
global using UnityEngine.UI;
using System.Collections.Generic;
using System.IO;
internal static class KeybindRecovery
{
    /// <summary>
    /// Gates the summary log to the first Apply call; caching itself runs on every call.
    /// </summary>
    private static bool _loggedState;

    internal static void Apply()
    {
        // These values are only reported in the log, as the state before loading.
        KeyCode up      = KeyBinds.GetBind("up");
        KeyCode pause   = KeyBinds.GetBind("pause");

        try
        {
            // If loading throws, execution continues with whatever Settings.settings holds, and
            // the fallbacks still run.
            Settings.EnsureLoaded();
        }
        catch (Exception e)
        {
            SpriteReplacerPlugin.Log.LogWarning("Settings load failed: " + e.Message);
        }

        KeyCode loadedUp = KeyBinds.GetBind("up");
        // This count is used only in the log and has no effect on which source is chosen.
        int keyBindsInSettings = CountInSettings();
        int cached = CacheFromSettings();
        // Example: a null settings list, or one with no SettingKeybind entries, gives 0, so the
        // file is tried; a missing file or no matching names also gives 0, so the defaults are
        // used.
        if (cached == 0) cached = CacheFromFile();
        if (cached == 0) cached = CacheFromDefaults();

        if (!_loggedState)
        {
            _loggedState = true;
            SpriteReplacerPlugin.Log.LogInfo(
                $"Keybind cache: before up={up} pause={pause}, after load up={loadedUp}, " +
                $"{keyBindsInSettings} in settings, restored {cached} binds, " +
                $"now up={KeyBinds.GetBind("up")} pause={KeyBinds.GetBind("pause")}.");
        }
    }

    private static int CountInSettings()
    {
        List<Setting> settings = Settings.settings;
        if (settings == null) return 0;
        int n = 0;
        foreach (Setting s in settings) if (s is SettingKeybind) n++;
        return n;
    }

    private static int CacheFromSettings()
    {
        List<Setting> settings = Settings.settings;
        return settings != null ? Cache(settings) : 0;
    }

    private static int CacheFromFile()
    {
        try
        {
            string path = Path.Combine(Application.persistentDataPath, "settings.json");
            if (!File.Exists(path)) return 0;

            // Invalid JSON throws here and is caught below, which returns 0 so the defaults are
            // tried next.
            List<SettingSaveData> saved = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SettingSaveData>>(File.ReadAllText(path));
            if (saved == null) return 0;

            // Only names found among the default key binds are accepted, so other saved settings
            // are skipped even when their value is numeric.
            HashSet<string> bindNames = new HashSet<string>(Settings.DefaultSettings().OfType<SettingKeybind>().Select(b => b.name));

            int n = 0;
            foreach (SettingSaveData s in saved)
            {
                if (s == null || string.IsNullOrEmpty(s.name) || !bindNames.Contains(s.name)) continue;
                int code;
                // Any entry named as a default key bind whose value converts to Int32 is cached as a bind; entries that
                // fail conversion are skipped.
                try { code = Convert.ToInt32(s.value); } catch { continue; }

                SettingKeybind bind = new SettingKeybind();
                bind.name = s.name;
                bind.value = (KeyCode)code;
                KeyBinds.CacheBind(bind);
                n++;
            }
            return n;
        }
        catch (Exception e)
        {
            SpriteReplacerPlugin.Log.LogWarning("Could not read keybinds from settings.json: " + e.Message);
            return 0;
        }
    }

    private static int CacheFromDefaults()
    {
        try
        {
            return Cache(Settings.DefaultSettings());
        }
        catch (Exception e)
        {
            SpriteReplacerPlugin.Log.LogWarning("Could not read the default keybinds: " + e.Message);
            return 0;
        }
    }

    /// <summary>
    /// Each SettingKeybind is passed to CacheBind and counted, and other setting kinds are ignored;
    /// a repeated name is cached and counted again.
    /// </summary>
    private static int Cache(List<Setting> settings)
    {
        int n = 0;
        foreach (Setting s in settings)
        {
            if (s is SettingKeybind bind)
            {
                KeyBinds.CacheBind(bind);
                n++;
            }
        }
        return n;
    }
}
