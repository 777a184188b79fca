/*
 * Extension helpers that turn a bool into 1 or 0 and set a colour's alpha.
 */
using UnityEngine;

namespace CasualtiesTogether
{
    /// <summary>Small conversions the mod's helpers use.</summary>
    public static class Extensions
    {
        public static int ToInt32(this bool value) => value ? 1 : 0;
        /// <summary>
        /// Color is a struct, so the caller's colour keeps its old alpha.
        /// </summary>
        public static Color WithAlpha(this Color color, float alpha) { color.a = alpha; return color; }
    }
}
