/*
 * Collects helpers for a mod of the game: boolean preferences stored as integers in PlayerPrefs,
 * Harmony patches on the game's Settings and SettingsMenu, and Unity extension methods. Custom
 * keybinds live in a static dictionary. The DefaultSettings postfix appends one KEYS-category row
 * for each bind name the settings list lacks, and AddCustomBind reruns that postfix on
 * Settings.settings once it exists, so later registrations still appear. A static flag makes the
 * next SettingsMenu.Start call skip the game's own Start, and SelectTab records the last chosen
 * category as an int for other code to read.
 */
using System;
using System.Linq;
using CasualtiesTogether;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CasualtiesTogetherUtils
{
    public static class PlayerPrefsExtended
    {
        /// <summary>
        /// Any nonzero stored int reads as true; an absent key falls back to the default converted
        /// with ToInt32.
        /// </summary>
        public static bool GetBool(string key, bool defaultValue = false) => PlayerPrefs.GetInt(key, defaultValue.ToInt32()) != 0;
        public static void SetBool(string key, bool value) => PlayerPrefs.SetInt(key, value.ToInt32());
    }

    [HarmonyPatch(typeof(Settings), "DefaultSettings")]
    internal static class Settings_DefaultSettings_Patch
    {
        public static System.Collections.Generic.Dictionary<string, KeyCode> custom_binds = new System.Collections.Generic.Dictionary<string, KeyCode>();

        /// <summary>Adds a bind; settings the game already read get its row at once.</summary>
        public static void AddCustomBind(string name, KeyCode key)
        {
            // The indexer overwrites an earlier key for the same name, but a row already in the
            // settings list keeps its old key because the postfix skips names that exist.
            custom_binds[name] = key;
            // Settings.settings is the list the game has already built, so the postfix is applied
            // to it directly instead of waiting for DefaultSettings to run again.
            if (Settings.settings != null) Postfix(ref Settings.settings);
        }

        private static void Postfix(ref System.Collections.Generic.List<Setting> __result)
        {
            foreach (System.Collections.Generic.KeyValuePair<string, KeyCode> keybind in custom_binds)
            {
                // The name check keeps rows unique when the postfix runs both through Harmony and
                // through AddCustomBind.
                if (!__result.Any((Setting x) => x.name == keybind.Key))
                {
                    // The apply delegate does nothing, so changing this row only stores the chosen
                    // key.
                    __result.Add(new SettingKeybind
                    {
                        name = keybind.Key,
                        value = keybind.Value,
                        apply = delegate { },
                        category = Setting.SettingCategory.KEYS
                    });
                }
            }
        }
    }

    [HarmonyPatch(typeof(SettingsMenu), "Start")]
    internal static class SettingsMenu_Start_Patch
    {
        public static bool forceOpenCustomTab = false;

        /// <summary>
        /// Returning false skips the original Start; clearing the flag first means only one Start
        /// call is skipped each time it is set.
        /// </summary>
        private static bool Prefix(SettingsMenu __instance)
        {
            if (forceOpenCustomTab)
            {
                forceOpenCustomTab = false;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(SettingsMenu), "SelectTab", new[] { typeof(Setting.SettingCategory) })]
    internal static class SettingsMenu_SelectTab_Patch
    {
        internal static int currentSelectedTab = 0;

        private static bool Prefix(SettingsMenu __instance, Setting.SettingCategory category)
        {
            // The prefix only records the category and returns true, so the game's own tab switch
            // still runs.
            currentSelectedTab = (int)category;
            return true;
        }
    }

    public static class Util_UnityExtensions
    {
        public static TMPro.TMP_Text SetAlpha(this TMPro.TMP_Text img, float alpha)
        {
            if (img != null) img.color = img.color.WithAlpha(alpha);
            return img;
        }
        public static Image SetAlpha(this Image img, float alpha)
        {
            if (img != null) img.color = img.color.WithAlpha(alpha);
            return img;
        }
        public static Rect GetScreenRect(this RectTransform rt, Camera camera = null)
        {
            var worldCorners = new Vector3[4];
            rt.GetWorldCorners(worldCorners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indexes 0
            // and 2 are opposite corners of the rect.
            Vector2 leftBottom = RectTransformUtility.WorldToScreenPoint(camera, worldCorners[0]);
            Vector2 rightTop = RectTransformUtility.WorldToScreenPoint(camera, worldCorners[2]);
            return Rect.MinMaxRect(leftBottom.x, leftBottom.y, rightTop.x, rightTop.y);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static void SetParent(this Transform t, Component p, bool worldPositionStays = true) => t.SetParent(p.transform, worldPositionStays);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static void SetParent(this Transform t, GameObject p, bool worldPositionStays = true) => t.SetParent(p.transform, worldPositionStays);

        public static void DestroyGameObject(this Object uo)
        {
            // Unity's overloaded != also treats already destroyed objects as null, so they are
            // skipped.
            if (uo != null)
            {
                // ComponentHolderProtocol resolves a Component to its GameObject, so passing a
                // component destroys the whole object rather than just that component.
                Object.Destroy(Unity.VisualScripting.ComponentHolderProtocol.GameObject(uo));
            }
        }

        public static void DestroyGameObjectImmediate(this Object uo)
        {
            if (uo != null)
            {
                Object.DestroyImmediate(Unity.VisualScripting.ComponentHolderProtocol.GameObject(uo));
            }
        }

        public static Component GetOrAddComponent(this Object uo, Type componentType)
        {
            var go = Unity.VisualScripting.ComponentHolderProtocol.GameObject(uo);
            // When no GameObject can be resolved, NotSupportedException carries the object's
            // runtime type name.
            if (go == null)
                throw new NotSupportedException(uo.GetType().ToString());

            // An existing component of the type is returned; otherwise a new one is added.
            return go.GetComponent(componentType) ?? go.AddComponent(componentType);
        }

        public static Transform Transform(this Object uo)
        {
            if (uo != null)
            {
                if (uo is GameObject go) return go.transform;
                if (uo is Component c) return c.transform;
            }

            // Null input and any Object that is neither a GameObject nor a Component yield null.
            return null;
        }
    }
}
