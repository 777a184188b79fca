/*
 * Harmony patches on FreshItemDrop. After Start, a drop is kept only when near a player: in
 * multiplayer the nearest living player must be within 8 units, and offline the camera's body must
 * pass KM.DistanceCheck against max_distance_to_keep. OnDestroy is replaced outright by a cleanup
 * prefix.
 */
using HarmonyLib;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(FreshItemDrop), "Start")]
internal static class FreshItemDrop_Start_MultiplayerPatch
{
    private const float max_distance_to_keep = 8f;

    private static void Postfix(FreshItemDrop __instance)
    {
        if (Net.IsRunning)
        {
            var (player, distanceToNearestLivingPlayerSqr) = ScavPlayer.GetDistanceToNearestLivingPlayer(__instance.transform.position);
            // The distance is squared, so 64 is 8 squared; a player 9 units away gives 81 > 64 and
            // the drop is removed.
            if (distanceToNearestLivingPlayerSqr > 64f)
            {
                // Only the FreshItemDrop component is destroyed, not its GameObject.
                UnityEngine.Object.Destroy(__instance);
                return;
            }

        }
        else
        {
            Vector2 position = __instance.transform.position;
            Vector2 playerPosition = PlayerCamera.main.body.transform.position;
            if (!KM.DistanceCheck(position, playerPosition, max_distance_to_keep))
                UnityEngine.Object.Destroy(__instance);
        }
    }
}


[HarmonyPatch(typeof(FreshItemDrop), "OnDestroy")]
internal static class FreshItemDrop_OnDestroy_ErrorfixPatch
{
    private static bool Prefix(FreshItemDrop __instance)
    {
        __instance.rb.gravityScale = 1;
        if (__instance.part != null)
            UnityEngine.Object.Destroy(__instance.part.gameObject);
        if (__instance.outline != null)
            UnityEngine.Object.Destroy(__instance.outline.gameObject);
        // Returning false skips the original OnDestroy.
        return false;
    }
}
