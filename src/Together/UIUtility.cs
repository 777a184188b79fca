using UnityEngine;

namespace Together
{
    /// <summary>Layout helpers for the mod's uGUI objects.</summary>
    public static class UIUtility
    {
        /// <summary>Fills the parent, inset by the given margins (in canvas units).</summary>
        public static void SetStretch(this RectTransform rt, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }
    }
}
