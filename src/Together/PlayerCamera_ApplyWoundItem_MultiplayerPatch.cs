using HarmonyLib;

namespace Together
{
    /// <summary>Remembers which body last applied an item to a wound (the camera's body at the time).</summary>
    [HarmonyPatch(typeof(PlayerCamera), "ApplyWoundItem")]
    public static class PlayerCamera_ApplyWoundItem_MultiplayerPatch
    {
        public static Body last_wounditem_user;

        static void Prefix(PlayerCamera __instance) => last_wounditem_user = __instance.body;
    }
}
