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
    }
}
