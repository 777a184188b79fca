/*
 * Keeps a keybind row named by Id in the game's settings list in step with the
 * TeammateListHost.CollapseKey config entry, and reads that entry to detect the key press and
 * build label text. Harmony postfixes on DefaultSettings and GetAllSettings insert the row when it
 * is absent. A prefix and postfix pair on LoadSettings captures the config shortcut before the
 * game loads its saved settings, then reconciles the two afterwards. Applying the row in the game
 * writes the chosen key back to the config as a shortcut without modifiers. A missing entry or a
 * None main key falls back to LeftAlt throughout.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Together.UI.TeammateList;

// Keybind row for hiding the teammate list, registered on the in-game controls
// page; Bind.Pressed reports when the configured shortcut goes down.
internal static class Bind
{
    /// <summary>
    /// Add and Find both match rows on this name, which keeps the row from being inserted twice.
    /// </summary>
    public const string Id = "teammatelist";

    /// <summary>
    /// Adds the row to the game's live settings list and caches its bind at once; does nothing if a
    /// row with this name is already there.
    /// </summary>
    public static void EnsureRow()
    {
        Add(Settings.settings, true);
    }

    public static string HideText()
    {
        return "Hide: " + ShortcutText(Current());
    }

    /// <summary>
    /// Only formats a label; the digit is appended as given, so 3 gives "Shift+3".
    /// </summary>
    public static string OpenText(int digit)
    {
        return "Shift+" + digit;
    }

    /// <summary>
    /// True only on the frame the main key goes down while every listed modifier is held. With
    /// Ctrl+H configured, holding LeftControl and then pressing H returns true, but pressing H
    /// alone returns false.
    /// </summary>
    public static bool Pressed()
    {
        var entry = TeammateListHost.CollapseKey;
        // A missing entry or a None main key falls back to plain LeftAlt, matching Current and
        // ShownKey.
        var key = entry != null ? entry.Value : new KeyboardShortcut(KeyCode.LeftAlt);
        if (key.MainKey == KeyCode.None)
            key = new KeyboardShortcut(KeyCode.LeftAlt);

        if (!Input.GetKeyDown(key.MainKey))
            return false;

        if (key.Modifiers == null)
            return true;

        foreach (var mod in key.Modifiers)
            if (!Input.GetKey(mod)) return false;
        return true;
    }

    /// <summary>
    /// applyNow decides whether the new row goes to KeyBinds.CacheBind immediately; the
    /// DefaultSettings postfix passes false and the other callers pass true.
    /// </summary>
    private static void Add(List<Setting> list, bool applyNow)
    {
        if (list == null) return;
        // Any existing row with this name stops the insert, so repeated calls add it once per
        // list; null entries are skipped.
        for (int i = 0; i < list.Count; i++)
        {
            var row = list[i];
            if (row != null && row.name == Id)
                return;
        }

        // The row holds only a main KeyCode, so any modifiers in the config shortcut are not shown
        // or kept by it.
        var added = new SettingKeybind
        {
            name = Id,
            value = ShownKey(),
            category = Setting.SettingCategory.KEYS,
        };
        // The lambda captures the row itself, so a later apply pushes whatever key the player
        // picked into the config.
        added.apply = () => Push(added);
        list.Add(added);
        if (applyNow)
            KeyBinds.CacheBind(added);
        TeammateListHost.Log?.LogInfo("input row Teammate list added");
    }

    private static KeyboardShortcut Current()
    {
        var key = TeammateListHost.CollapseKey;
        return (key == null || key.Value.MainKey == KeyCode.None)
            ? new KeyboardShortcut(KeyCode.LeftAlt)
            : key.Value;
    }

    /// <summary>
    /// Joins the non-None modifiers with "+" ahead of the main key, so LeftControl with H gives
    /// "LCtrl+H". If every modifier is None, only the main key text is returned.
    /// </summary>
    private static string ShortcutText(KeyboardShortcut key)
    {
        var main = KeyText(key.MainKey);
        if (key.Modifiers == null)
            return main;

        var text = "";
        foreach (var mod in key.Modifiers)
        {
            if (mod == KeyCode.None) continue;
            if (text.Length > 0) text += "+";
            text += KeyText(mod);
        }
        return text.Length == 0 ? main : text + "+" + main;
    }

    /// <summary>
    /// Digit keys become numbers by their offset from the start of their range, so Alpha7 gives "7"
    /// and Keypad7 gives "Num7". The listed modifier and mouse keys get short names, and any other
    /// key uses its enum name.
    /// </summary>
    private static string KeyText(KeyCode key)
    {
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            return ((int)key - (int)KeyCode.Alpha0).ToString();
        if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
            return "Num" + ((int)key - (int)KeyCode.Keypad0);
        return key switch
        {
            KeyCode.LeftShift => "LShift",
            KeyCode.RightShift => "RShift",
            KeyCode.LeftAlt => "LAlt",
            KeyCode.RightAlt => "RAlt",
            KeyCode.LeftControl => "LCtrl",
            KeyCode.RightControl => "RCtrl",
            KeyCode.Mouse0 => "LMB",
            KeyCode.Mouse1 => "RMB",
            KeyCode.Mouse2 => "MMB",
            _ => key.ToString()
        };
    }

    private static KeyCode ShownKey()
    {
        var key = TeammateListHost.CollapseKey;
        return (key == null || key.Value.MainKey == KeyCode.None)
            ? KeyCode.LeftAlt
            : key.Value.MainKey;
    }

    /// <summary>
    /// A None row value becomes LeftAlt. The write is skipped when the config already holds exactly
    /// that key with no modifiers, so an unchanged apply leaves the entry alone.
    /// </summary>
    private static void Push(SettingKeybind row)
    {
        var key = TeammateListHost.CollapseKey;
        if (key == null || row == null) return;
        var value = row.value == KeyCode.None ? KeyCode.LeftAlt : row.value;
        if (key.Value.MainKey == value && ModifierCount(key.Value) == 0) return;
        key.Value = new KeyboardShortcut(value);
    }

    /// <summary>
    /// Called after the game's settings load, with the config shortcut captured before it; a null
    /// row leaves everything untouched.
    /// </summary>
    private static void KeepConfig(KeyboardShortcut configured)
    {
        var row = Find(Settings.settings);
        if (row == null) return;

        // When the config still holds the default, a different key saved in the
        // game's settings wins.
        if (configured.MainKey == KeyCode.LeftAlt &&
            ModifierCount(configured) == 0 &&
            row.value != KeyCode.LeftAlt &&
            row.value != KeyCode.None)
        {
            TeammateListHost.CollapseKey.Value = new KeyboardShortcut(row.value);
            return;
        }

        // Otherwise the config wins. It is restored if it now differs in main key or modifier
        // count, and the row takes the config's main key and is recached, so config Ctrl+H with
        // saved row J ends with row H.
        if (TeammateListHost.CollapseKey.Value.MainKey != configured.MainKey ||
            ModifierCount(TeammateListHost.CollapseKey.Value) != ModifierCount(configured))
            TeammateListHost.CollapseKey.Value = configured;
        var value = configured.MainKey == KeyCode.None ? KeyCode.LeftAlt : configured.MainKey;
        row.value = value;
        KeyBinds.CacheBind(row);
    }

    /// <summary>
    /// None entries are not counted, so a shortcut whose modifiers are all None counts as having
    /// zero.
    /// </summary>
    private static int ModifierCount(KeyboardShortcut key)
    {
        if (key.Modifiers == null) return 0;
        var count = 0;
        foreach (var mod in key.Modifiers)
            if (mod != KeyCode.None) count++;
        return count;
    }

    private static SettingKeybind Find(List<Setting> list)
    {
        if (list == null) return null;
        for (int i = 0; i < list.Count; i++)
            if (list[i] is SettingKeybind row && row.name == Id)
                return row;
        return null;
    }

    [HarmonyPatch(typeof(Settings), "DefaultSettings")]
    private static class DefaultSettingsPatch
    {
        private static void Postfix(List<Setting> __result)
        {
            Add(__result, false);
        }
    }

    [HarmonyPatch(typeof(Settings), "LoadSettings")]
    private static class LoadSettingsPatch
    {
        /// <summary>
        /// Carries the config shortcut from Prefix to Postfix. The flag lets KeepConfig run only
        /// when Prefix captured a value, and is cleared so a later load does not reuse a stale one.
        /// </summary>
        private static KeyboardShortcut _before;
        private static bool _haveBefore;

        private static void Prefix()
        {
            var key = TeammateListHost.CollapseKey;
            if (key == null) return;
            _before = key.Value;
            _haveBefore = true;
        }

        private static void Postfix()
        {
            if (!_haveBefore) return;
            _haveBefore = false;
            KeepConfig(_before);
        }
    }

    [HarmonyPatch(typeof(Settings), "GetAllSettings")]
    private static class ReadSettingsPatch
    {
        private static void Postfix(List<Setting> __result)
        {
            Add(__result, true);
        }
    }

    [HarmonyPatch(typeof(Locale), "GetOther")]
    private static class LabelPatch
    {
        /// <summary>
        /// Supplies the visible row label for this one locale key; every other key passes through
        /// unchanged.
        /// </summary>
        private static void Postfix(string str, ref string __result)
        {
            if (str == "gamesetteammatelist")
                __result = "Teammate list";
        }
    }
}
