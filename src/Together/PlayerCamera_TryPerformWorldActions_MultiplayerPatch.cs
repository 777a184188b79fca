/*
 * Harmony prefix that, while a network session runs, decides where a dragged item ends up. If the
 * pointer moved far enough, the item is dropped from hand or limb. It is then loaded into a
 * container under the cursor, or unloaded from the bag it started in.
 */
using UnityEngine;
using Unity.VisualScripting;
using HarmonyLib;
namespace Together {
    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.TryPerformWorldActions))]
    static class PlayerCamera_TryPerformWorldActions_MultiplayerPatch {
        static bool Prefix(PlayerCamera __instance) {
            // Outside a session the patched method runs; otherwise every exit returns false, so it
            // is skipped.
            if (!Net.IsRunning) return true;
            var item = __instance.dragItem;
            if (item == null) return false;
            var ogBag = false;
            Container ogContainer = null;
            if (item.transform.parent != null) {
                if (item.transform.parent.TryGetComponent(out ogContainer)) {
                    ogBag = true;
                }
            }
            // Screen-pixel distance from the click; only more than 10 counts as a drag, so a
            // 4-pixel jitter drops nothing.
            var dragDistance = Vector2.Distance(Input.mousePosition, __instance.clickPos);
            var isHolding = __instance.body.HoldingItem(item);
            if (isHolding && __instance.woundView.activeSelf == false && dragDistance > 10)
                __instance.body.DropItem(item);
            var wornOnLimb = item.transform.parent != null && item.transform.parent.GetComponent<Limb>() != null;
            if (item.Stats != null && item.Stats.wearable && dragDistance > 10) {
                if (wornOnLimb || __instance.body.GetWearable(item.id)) {
                    __instance.body.DropWearable(item);
                    // Still parented to a limb after DropWearable means the seat attachment must
                    // be released separately.
                    if (item.transform.parent != null && item.transform.parent.GetComponent<Limb>() != null)
                        HeldSeat.Detach(item);
                }
            }
            if (UIUtil.IsPointerOverUIElement())
                return false;
            if (ogBag && item.transform.parent != ogContainer.transform)
                ogBag = false;
            var hit = Physics2D.OverlapPoint(Camera.main.ScreenToWorldPoint(Input.mousePosition), LayerMask.GetMask("Item"));
            // Containers are never loaded into other containers.
            if (hit && hit.TryGetComponent<Container>(out var container) && !item.TryGetComponent<Container>(out _)) {
                var parentBefore = item.transform.parent;
                container.LoadItem(item);
                if (item.transform.parent == container.transform && parentBefore != container.transform) {
                    __instance.PlayBackpackSound();
                    return false;
                } else if (ogBag && item.transform.parent == ogContainer.transform) {
                    return false;
                }
            }
            // No container took the item, so it leaves its starting bag.
            if (ogBag && ogContainer && item.transform.parent == ogContainer.transform) {
                ogContainer.UnloadItem(item);
                __instance.PlayBackpackSound();
            }
            return false;
        }
    }
}
