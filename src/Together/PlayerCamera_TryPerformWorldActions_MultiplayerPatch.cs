using UnityEngine;
using Unity.VisualScripting;
using HarmonyLib;
namespace Together {
    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.TryPerformWorldActions))]
    static class PlayerCamera_TryPerformWorldActions_MultiplayerPatch {
        /// <summary>
        /// Returning false skips the original method whenever the network runs; offline it runs
        /// unchanged.
        /// </summary>
        static bool Prefix(PlayerCamera __instance) {
            if (!Net.IsRunning) return true;
            var item = __instance.dragItem;
            if (item == null) return false;
            // Record the starting bag before any drop below can reparent the item.
            var ogBag = false;
            Container ogContainer = null;
            if (item.transform.parent != null) {
                if (item.transform.parent.TryGetComponent(out ogContainer)) {
                    ogBag = true;
                }
            }
            var _dragDistanceVar = Vector2.Distance(Input.mousePosition, __instance.clickPos);
            var _is_holdingVar = __instance.body.HoldingItem(item);
            if (_is_holdingVar && __instance.woundView.activeSelf == false && _dragDistanceVar > 10)
                __instance.body.DropItem(item);
            var item_isobjecthistransformparent = item.transform.parent != null && item.transform.parent.GetComponent<Limb>() != null;
            if (item.Stats != null && item.Stats.wearable && _dragDistanceVar > 10) {
                if (item_isobjecthistransformparent || __instance.body.GetWearable(item.id)) {
                    __instance.body.DropWearable(item);
                    if (item.transform.parent != null && item.transform.parent.GetComponent<Limb>() != null)
                        HeldSeat.Detach(item);
                }
            }
            if (UIUtil.IsPointerOverUIElement())
                return false;
            // A drop above may have pulled the item out, so it no longer counts as bag-held.
            if (ogBag && item.transform.parent != ogContainer.transform)
                ogBag = false;
            var _hit2dVar = Physics2D.OverlapPoint(Camera.main.ScreenToWorldPoint(Input.mousePosition), LayerMask.GetMask("Item"));
            // Bags are never loaded into another bag.
            if (_hit2dVar && _hit2dVar.TryGetComponent<Container>(out var _containerVar) && !item.TryGetComponent<Container>(out var _containerTag)) {
                var __cp_t1 = item.transform.parent;
                _containerVar.LoadItem(item);
                // The sound plays only if LoadItem really moved the item into a different bag;
                // dropping it back on its own bag stays silent.
                if (item.transform.parent == _containerVar.transform && __cp_t1 != _containerVar.transform) {
                    __instance.PlayBackpackSound();
                    return false;
                } else if (ogBag && item.transform.parent == ogContainer.transform) {
                    return false;
                }
            }
            // Released off any bag while still inside its original one, so take it out.
            if (ogBag && ogContainer && item.transform.parent == ogContainer.transform) {
                ogContainer.UnloadItem(item);
                __instance.PlayBackpackSound();
            }
            return false;
        }
    }
}
