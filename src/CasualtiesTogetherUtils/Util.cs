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

        public static void DoAlert(in string text, in bool important)
        {
            if (PlayerCamera.main != null) PlayerCamera.main.DoAlert(text, important);
        }

        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);

        /// <summary>A limb's place in its body's limbs, or -1.</summary>
        public static int GetLimbIndex(Limb limb) =>
            limb == null || limb.body == null || limb.body.limbs == null ? -1 : System.Array.IndexOf(limb.body.limbs, limb);

        /// <summary>Runs a coroutine on the mod's own object, which lives for the whole game.</summary>
        public static Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Together.Plugin.main.StartCoroutine(routine);
    }
}
