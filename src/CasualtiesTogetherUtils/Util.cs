using UnityEngine;

namespace CasualtiesTogetherUtils
{
    /// <summary>Lookups of the game's state that the mod's files share.</summary>
    public static class Util
    {
        /// <summary>The body the local player controls, or null outside a world.</summary>
        public static Body GetLocalBody() => PlayerCamera.main != null ? PlayerCamera.main.body : null;

        /// <summary>The main menu scene is loaded (no world).</summary>
        public static bool IsInMainMenu() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "PreGen";

        /// <summary>The game scene is loaded.</summary>
        public static bool IsInWorld() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Game";
    
        public static bool IsBodyLocal(Body body) => Util_BodyExtensions.IsBodyLocal(body);

        /// <summary>The body a GameObject belongs to (itself or a parent).</summary>
        public static bool TryGetBodyFromObject(GameObject go, out Body body)
        {
            body = go != null ? go.GetComponentInParent<Body>() : null;
            return body != null;
        }

        /// <summary>A world object exists in the scene.</summary>
        public static bool IsWorldInstantiated() => WorldGeneration.world != null;
        public static bool IsGeneratingWorld() => WorldGeneration.world != null && WorldGeneration.world.generatingWorld;

        /// <summary>The full game rather than the demo.</summary>
        public static bool GameIsFull() => !GameIsDemo();

        /// <summary>The first of the names that T declares as a field.</summary>
        public static System.Reflection.FieldInfo GetField<T>(string[] names)
        {
            foreach (string n in names) { var f = HarmonyLib.AccessTools.Field(typeof(T), n); if (f != null) return f; }
            return null;
        }

        public static System.Reflection.MethodInfo GetMethod<T>(string[] names)
        {
            foreach (string n in names) { var m = HarmonyLib.AccessTools.Method(typeof(T), n); if (m != null) return m; }
            return null;
        }



        /// <summary>The main menu, or the pause menu in a world.</summary>
        public static bool IsInPauseMenuOrMainMenu() => IsInMainMenu() || PauseHandler.paused;

        /// <summary>The demo build of the game lacks members of the full game (e.g. explosions' dismember chance).</summary>
        public static bool GameIsDemo() => CasualtiesTogether.ReflectionHelp.Field(typeof(ExplosionParams), "dismemberChance") == null;

        public static bool TryGetLocalBody(out Body body)
        {
            body = GetLocalBody();
            return body != null;
        }

        /// <summary>A world is loaded and its generation has finished.</summary>
        public static bool IsWorldGenerated() =>
            IsInWorld() && WorldGeneration.world != null && WorldGeneration.world.worldExists && !WorldGeneration.world.generatingWorld;

        /// <summary>The local player plays without a chip.</summary>
        public static bool IsUnchipped() => Together.NetBody.TryGetLocalNetBody(out Together.NetBody nb) && nb.unchipped;

        /// <summary>Runs an action after a time, on the plugin's object.</summary>
        public static void DelayCallLambda(float seconds, System.Action action)
        {
            if (Together.Plugin.main != null) Together.Plugin.main.StartCoroutine(Delayed(seconds, action));
        }

        private static System.Collections.IEnumerator Delayed(float seconds, System.Action action)
        {
            yield return new WaitForSeconds(seconds);
            action();
        }

        /// <summary>Shows an alert, its tags (such as "&lt;key:pat_far&gt;") translated.</summary>
        public static void DoAlert(in string text, in bool important)
        {
            if (PlayerCamera.main != null) PlayerCamera.main.DoAlert(Together.Lang.ParseTaggedString(text), important);
        }

        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);

        /// <summary>A limb's place in its body's limbs, or -1.</summary>
        public static int GetLimbIndex(Limb limb) =>
            limb == null || limb.body == null || limb.body.limbs == null ? -1 : System.Array.IndexOf(limb.body.limbs, limb);

        /// <summary>The body a game object or component belongs to (a limb's body, or a body in its parents).</summary>
        public static bool TryGetBodyFromObject(UnityEngine.Object obj, out Body body)
        {
            body = null;
            GameObject go = obj is GameObject g ? g : obj is Component c && c != null ? c.gameObject : null;
            return go != null && Utils.GetBody(go, out body);
        }

        /// <summary>Where the mouse points, in world space.</summary>
        public static Vector2 GetCursorWorldPos() => Camera.main != null ? (Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition) : Vector2.zero;

        /// <summary>Runs a coroutine on the mod's own object, which lives for the whole game.</summary>
        public static Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Together.Plugin.main.StartCoroutine(routine);

        public static bool IsInTradingMenu() => PlayerCamera.main != null && PlayerCamera.main.tradeMenu != null && PlayerCamera.main.tradeMenu.activeSelf;

        /// <summary>The tab of the game's settings menu opened last (the multiplayer tab has its own number).</summary>
        public static Setting.SettingCategory GetSettingsPanelOpenedCategory() => (Setting.SettingCategory)SettingsMenu_SelectTab_Patch.currentSelectedTab;

        public static void PlayUISound(PlayerCamera.UISoundType type, float volume)
        {
            if (PlayerCamera.main != null) PlayerCamera.main.PlayUISound(type, volume);
        }

        /// <summary>Where the mouse is, in screen pixels.</summary>
        public static Vector2 GetCursorPos() => Input.mousePosition;

        /// <summary>The screen's size in pixels.</summary>
        public static Vector2 GetResolution() => new Vector2(Screen.width, Screen.height);

        public static bool IsInCraftingMenu() => PlayerCamera.main != null && PlayerCamera.main.craftingPanel != null && PlayerCamera.main.craftingPanel.activeSelf;

        public static bool IsInPauseMenu() => PauseHandler.paused;

        public static bool IsInWoundView() => PlayerCamera.main != null && PlayerCamera.main.woundView != null && PlayerCamera.main.woundView.activeSelf;

        /// <summary>Stands a body up at once, without the getting-up animation.</summary>
        public static void ForceStand(Body body)
        {
            if (body == null || body.standing) return;
            body.Stand(true);
        }

        /// <summary>Turns a body to face right or left.</summary>
        public static void ForceSwitchDir(Body body, bool isRight)
        {
            if (body != null && body.isRight != isRight) body.SwitchDir();
        }

        /// <summary>Drops every item the body holds, slot by slot.</summary>
        public static void Body_DropAllItems(Body body)
        {
            if (body == null) return;
            for (int i = 0; i < body.slots.Length; i++)
                if (body.GetItem(i) != null) body.DropItem(i);
        }
    }
}
