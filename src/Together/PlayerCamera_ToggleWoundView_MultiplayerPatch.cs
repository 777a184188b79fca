using HarmonyLib;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// Lets the wound view show another body than the local one (a teammate being treated): OpenSpecificBody
    /// opens it on that body, and while the view opens the patch hands it that body.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.ToggleWoundView))]
    internal static class PlayerCamera_ToggleWoundView_MultiplayerPatch
    {
        /// <summary>The body the wound view shows next, or null for the local body.</summary>
        private static Body target;

        public static bool IsOpen() => PlayerCamera.main != null && PlayerCamera.main.woundView != null && PlayerCamera.main.woundView.activeSelf;

        public static void OpenSpecificBody(Body body, bool open)
        {
            if (PlayerCamera.main == null) return;
            target = open ? body : null;
            PlayerCamera.main.ToggleWoundView(open);
        }

        private static void Postfix(PlayerCamera __instance, bool open)
        {
            if (__instance.woundView == null) return;
            var view = __instance.woundView.GetComponentInChildren<WoundView>(true);
            if (view == null) return;
            view.body = open && target != null ? target : __instance.body;
            WoundView.view = open ? view : null;
            if (!open) target = null;
        }
    }
}
