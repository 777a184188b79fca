using UnityEngine;

namespace CasualtiesTogetherUtils
{
    /// <summary>Lookups of the game's state that the mod's files share.</summary>
    public static class Util
    {
        /// <summary>The body the local player controls, or null outside a world.</summary>
        public static Body GetLocalBody() => PlayerCamera.main != null ? PlayerCamera.main.body : null;
    }
}
