/*
 * Keeps item state in step across a multiplayer session by patching the game's item and camera
 * methods and by handling the network messages those patches produce. Each patch snapshots state
 * in its Prefix, in static fields or Harmony's __state, and its Postfix compares or forwards that
 * state to ItemSync, MoveCommit and the other sync helpers. The server receivers look up the
 * sender by client id and the item by sync id. If the sender's body can reach the item, they apply
 * the change, and otherwise they echo the item's current state back to a remote sender. The client
 * receivers clear the item's pending mark and then apply the value. MoveCommit calls are
 * bracketed: a Push or BeginThrow in a Prefix is closed by a Pop or an End call in the matching
 * Postfix.
 */
using System;
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteEntitySystem;
using LiteNetLib;
using LiteNetLib.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using static PlayerCamera;
using Object = UnityEngine.Object;
using Util = CasualtiesTogetherUtils.Util;

namespace Together
{
    [HarmonyPatch(typeof(PlayerCamera), "CloseItemCustomizer")]
    static class PlayerCamera_CloseItemCustomizer_MultiplayerPatch
    {
        /// <summary>
        /// Item captured before the customizer closes, because the Postfix takes no instance and
        /// relies only on this field.
        /// </summary>
        static Item watched;

        static void Prefix(PlayerCamera __instance)
        {
            // Cleared before the network check, so the Postfix sees null whenever networking is
            // off or was off on an earlier call.
            watched = null;
            if (!Net.IsRunning) return;
            watched = __instance.customizedItem;
        }

        static void Postfix()
        {
            if (!Net.IsRunning || watched == null) return;
            // Both values are pushed on every close, unlike the inventory favourite patch, which
            // pushes only what changed.
            ItemSync.PushCosmetics(watched);
            ItemSync.PushFavourite(watched);
        }
    }

    [HarmonyPatch]
    static class ItemCosmetics_NetReceivers
    {
        [ServerReceiver(NetmsgId.SERVER_ItemCosmetics)]
        static void Server_ItemCosmetics(knetid clientId, NetDataReader reader)
        {
            // Fields are read in the same order the sender wrote them: sync id, label, then
            // swatch.
            reader.Get(out knetid item_sync_id);
            reader.Get(out string label);
            reader.Get(out byte swatch);

            // Messages from unknown client ids are dropped, but sender_body may still be null
            // here, which the reach check below guards against.
            if (!ScavPlayer.TryGetPlayerAndBodyFromClientId(clientId, out ScavPlayer sender, out Body sender_body))
                return;
            if (!ItemSync.TryGetItemSyncInfo(item_sync_id, out SyncInfo info) || info?.item == null)
                return;

            // The change is applied only when the sender's body passes the reach check, which is
            // given 20 and false. Otherwise the code falls through to the echo below.
            if (sender_body != null && ItemSync.CheckIfBodyReachThisItem(info, sender_body, 20f, false))
            {
                // A null label is stored as an empty string, so item.label is never left null.
                info.item.label = label ?? "";
                info.item.colorSwatch = swatch;
                info.itemLabel.Value = info.item.label;
                // Clamping before the cast keeps an out-of-range swatch at the edge, so 300
                // becomes 255 instead of wrapping to 44.
                info.colorSwatch.Value = (byte)Mathf.Clamp(info.item.colorSwatch, 0, 255);
                return;
            }

            // For a rejected request, only a remote sender gets the echo; the host's own player is
            // skipped.
            if (sender != null && !sender.IsLocal)
                ItemSync.EchoCosmetics(sender, info);
        }

        [ClientReceiver(NetmsgId.CLIENT_ItemCosmetics, writeSenderId: false)]
        static void Client_ItemCosmetics(knetid _, NetDataReader reader)
        {
            reader.Get(out knetid item_sync_id);
            reader.Get(out string label);
            reader.Get(out byte swatch);

            // The pending mark is cleared before the lookup, so it is dropped even when the sync
            // id no longer resolves to an item.
            ItemSync.ClearCosmeticsPending(item_sync_id);

            if (ItemSync.TryGetItemSyncInfo(item_sync_id, out SyncInfo info) && info?.item != null)
            {
                info.item.label = label ?? "";
                info.item.colorSwatch = swatch;
            }
        }
    }

    /// Players favouriting items via the inventory UI.
    [HarmonyPatch(typeof(PlayerCamera), "HandleWhileDragging")]
    static class PlayerCamera_Favourite_MultiplayerPatch
    {
        /// <summary>
        /// Snapshot of the item under the cursor and its favourite and swatch values, taken before
        /// HandleWhileDragging runs.
        /// </summary>
        static Item favWatch;
        static bool favBefore;
        static byte swatchBefore;

        /// <summary>
        /// Acts only when the favourite key went down this frame, the console is inactive and the
        /// item customizer is closed.
        /// </summary>
        static void Prefix(List<RaycastResult> uiCasts)
        {
            favWatch = null;
            if (!Net.IsRunning || uiCasts == null)
                return;
            if (ConsoleScript.instance != null && ConsoleScript.instance.active)
                return;
            PlayerCamera pc = PlayerCamera.main;
            if (pc != null && pc.itemCustomizer != null && pc.itemCustomizer.activeSelf)
                return;
            if (!Input.GetKeyDown(KeyBinds.GetBind("favourite")))
                return;
            // The first InvButton that overlaps the casts decides the item. If that button holds
            // no item, nothing is watched.
            for (int i = 0; i < uiCasts.Count; i++)
            {
                if (!uiCasts[i].gameObject.TryGetComponent(out InvButton b) || !b.Overlaps(uiCasts))
                    continue;
                Item item = b.GetItem();
                if (item == null)
                    return;
                favWatch = item;
                favBefore = item.favourited;
                // The swatch is snapshotted too, because the Postfix also pushes cosmetics if the
                // call changed the colour.
                swatchBefore = (byte)Mathf.Clamp(item.colorSwatch, 0, 255);
                break;
            }
        }

        static void Postfix()
        {
            Item item = favWatch;
            // Cleared before the comparisons, so a later frame never reuses this item.
            favWatch = null;
            if (item == null)
                return;
            // Only the values that changed are pushed. For example, going from not favourited to
            // favourited with the swatch unchanged sends only PushFavourite.
            if (item.favourited != favBefore)
                ItemSync.PushFavourite(item);
            if ((byte)Mathf.Clamp(item.colorSwatch, 0, 255) != swatchBefore)
                ItemSync.PushCosmetics(item);
        }

        [ServerReceiver(NetmsgId.SERVER_ItemFavourited)]
        static void Server_ItemFavourited(knetid clientId, NetDataReader reader)
        {
            reader.Get(out knetid item_sync_id);
            reader.Get(out bool favourited);

            if (!ScavPlayer.TryGetPlayerAndBodyFromClientId(clientId, out ScavPlayer sender, out Body sender_body))
                return;
            if (!ItemSync.TryGetItemSyncInfo(item_sync_id, out SyncInfo info) || info?.item == null)
                return;

            // Same reach rule as the cosmetics receiver: if it passes, the favourite is applied to
            // the item and its synced value, and otherwise it is echoed back.
            if (sender_body != null && ItemSync.CheckIfBodyReachThisItem(info, sender_body, 20f, false))
            {
                info.item.favourited = favourited;
                info.favourited.Value = favourited;
                return;
            }

            if (sender != null && !sender.IsLocal)
                ItemSync.EchoFavourite(sender, info);
        }

        [ClientReceiver(NetmsgId.CLIENT_ItemFavourited, writeSenderId: false)]
        static void Client_ItemFavourited(knetid _, NetDataReader reader)
        {
            reader.Get(out knetid item_sync_id);
            reader.Get(out bool favourited);

            // The pending mark is cleared before the lookup, as in the cosmetics receiver.
            ItemSync.ClearFavouritePending(item_sync_id);

            if (ItemSync.TryGetItemSyncInfo(item_sync_id, out SyncInfo info) && info?.item != null)
                info.item.favourited = favourited;
        }
    }

    [HarmonyPatch(typeof(LiquidTransfer), "Finish")]
    public static class LiquidTransfer_Finish_MultiplayerPatch
    {
        public static void Postfix(LiquidTransfer __instance)
        {
            if (!Multiplayer.IsNetworkActiveAndIsWorldGenerated()) return;
            // Only the peer whose camera body is local announces the transfer. The target item is
            // passed before the source item.
            if (!Util.IsBodyLocal(PlayerCamera.main.body)) return;
            
            Body_CombineItems_MultiplayerPatch.DoTheCombineAnnouncement(true, __instance.ml, PlayerCamera.main.body,
                __instance.transferTo.GetComponent<Item>(), __instance.transferFrom.GetComponent<Item>());
        }
    }

    [HarmonyPatch(typeof(Body), "SwitchHands")]
    static class Body_SwitchHands_MultiplayerPatch
    {
        /// <summary>
        /// Paired with Pop for a non-local body and with EndHands for the local one.
        /// </summary>
        static void Prefix() => MoveCommit.Push();

        static void Postfix(Body __instance)
        {
            if (!__instance.IsBodyLocal())
            {
                MoveCommit.Pop();
                return;
            }
            // The local inventory state is recorded before EndHands closes the bracket.
            ItemSync.RecordAndApplyInvState(Util.GetLocalBody());
            MoveCommit.EndHands(__instance);
        }
    }

    [HarmonyPatch(typeof(Body), "PickUpItem")]
    public static class Body_PickUpItem_MultiplayerPatch
    {
        static void Prefix(Body __instance)
        {
        }

        public static void Postfix(Body __instance, Item item, int slot, bool force)
        {
            Body ActiveBody = __instance;

            // The recipe list is refreshed even offline, because this runs before the network
            // check.
            if (ActiveBody.IsBodyLocal() && PlayerCamera.main.craftingPanel.activeSelf)
                PlayerCamera.main.RefreshRecipeList();

            if (!Net.IsRunning)
                return;

            // Only a client, never the host, submits a live move, and only for a non-ignorable
            // item that the local body now holds.
            if (SharedMain.LocalWorldIsGenerated && !Net.IsServer && ActiveBody.IsBodyLocal())
            {
                if (!ItemSync.ItemCanBeIgnoredForNetwork(item) && ActiveBody.HoldingItem(item))
                    MoveCommit.SubmitLive(item);
            }

            // Any BodyGetterOverrider on the item is pointed at the body that picked it up, on
            // host and client alike.
            if (item.TryGetComponent(out BodyGetterOverrider body_getter))
                body_getter.SetBody(__instance);
        }
    }

    [HarmonyPatch(typeof(Body), "ThrowItem")]
    static class Body_ThrowItem_MultiplayerPatch
    {
        /// <summary>
        /// The hand item is captured in the Prefix so the Postfix can still find the item after the
        /// throw.
        /// </summary>
        static Item _thrown;

        static void Prefix(Body __instance, float force, ref SyncInfo __state)
        {
            __state = null;
            _thrown = __instance.GetItem(__instance.handSlot);

            // Runs before the network check, so EndThrow in the Postfix always has a matching
            // begin.
            MoveCommit.BeginThrow();

            if (!Multiplayer.IsNetworkActiveAndIsWorldGenerated())
                return;
            Body _body = __instance;
            Item _item = _thrown;
            if (Util.IsBodyLocal(_body) && _item != null && NetObjectRegistry.TryGetSyncInfo(_item, out __state))
            {
                // Blanks the thrown item's entry in the client's last recorded inventory state, so
                // that snapshot no longer lists it.
                int idx = System.Array.IndexOf(ItemSync.Client_last_inventory_state, __state);
                if (idx != -1)
                    ItemSync.Client_last_inventory_state[idx] = null;
                __state.SetIgnoreTimeForRoundTrip(1f);
                var writer = Net.CreateWriter(NetmsgId.SERVER_ThrowItem);
                // The sync id is sent as a ushort and the force as a float, which is the order
                // Server_ThrowItem reads them back.
                writer.Put((UInt16)__state.syncId);
                writer.Put(force);
                if (log.verbose) log.l($"CLIENT: requesting ThrowItem: {__state} ");
                Net.Client_Send(DeliveryMethod.ReliableOrdered, writer);
            }
        }

        static void Postfix()
        {
            MoveCommit.EndThrow();
            Item _item = _thrown;
            _thrown = null;
            // Only an item with no parent transform after the throw, meaning it is loose in the
            // scene, is armed.
            if (_item != null && _item.transform.parent == null)
                SimKeep.Arm(_item.gameObject);
        }

        /// <summary>The host throws the item a client threw, from that player's body, while the body still holds it.</summary>
        [ServerReceiver(NetmsgId.SERVER_ThrowItem)]
        static void Server_ThrowItem(knetid clientId, NetDataReader reader)
        {
            ushort id = reader.GetUShort();
            float force = reader.GetFloat();
            if (!ScavPlayer.TryGetPlayerAndBodyFromClientId(clientId, out _, out Body body) || body == null) return;
            if (!ItemSync.TryGetItem(id, out _, out Item item) || !body.HoldingItem(item)) return;
            int hand = body.handSlot;
            // The hand slot is pointed at the slot holding the item, so the throw uses that item
            // even from the other hand. For example, with handSlot 0 and the item in slot 1, the
            // code throws from slot 1 and then restores 0.
            body.handSlot = System.Array.FindIndex(body.slots, s => s != null && s.GetItem() == item);
            // This call also runs this class's own Prefix and Postfix on the host.
            body.ThrowItem(force);
            body.handSlot = hand;
        }
    }

    [HarmonyPatch(typeof(Body), "DropItem", new Type[] { typeof(Item) })]
    static class Body_DropItem_MultiplayerPatch
    {
        static void Prefix(Body __instance, Item item, out bool __state)
        {
            __state = false;
            try {
                // Records whether the body held the item before the drop. Any exception leaves the
                // state false.
                __state = __instance != null && item != null && __instance.HoldingItem(item);
            } catch (Exception) { }
        }

        static void Postfix(Body __instance, Item item, bool __state)
        {
            // SlotHold and HeldSeat are released on every drop, whether or not the item was held.
            SlotHold.Release(__instance, item);
            HeldSeat.Release(item);
            // A live move is submitted only if the item was held before the drop and the body is
            // local.
            if (__state && __instance != null && __instance.IsBodyLocal())
                MoveCommit.SubmitLive(item);
        }
    }

    [HarmonyPatch(typeof(PlayerCamera), "HandleReleaseDragging")]
    public static class PlayerCamera_HandleReleaseDragging_MultiplayerPatch
    {
        /// <summary>
        /// Container info for the dragged item, taken in the Prefix and compared in the Postfix. It
        /// is set only when the dragged item has sync info.
        /// </summary>
        private static ItemSync.ItemsContainerInfo last_ici = null;

        public static void Prefix(PlayerCamera __instance, ref SyncInfo __state)
        {
            __state = null;
            // Push happens only while networking runs. This matches the Postfix, which calls
            // EndDrag only under the same condition.
            if (Net.IsRunning)
                MoveCommit.Push();
            if (!Net.IsRunning)
                return;
            PlayerCamera _this = __instance;
            Body ActiveBody = _this.body;
            if (_this.dragItem)
            {
                if (ItemSync.TryGetSyncInfo(_this.dragItem, out SyncInfo info))
                {
                    last_ici = ItemSync.ItemGetContainerInfo(_this.dragItem);
                    __state = info;
                    return;
                }
                else
                    NetObjectRegistry.Client_DeleteUnregisteredSyncableObject(_this.dragItem.gameObject);
            }
        }

        public static void Postfix(PlayerCamera __instance, ref SyncInfo __state)
        {
            if (__state is SyncInfo info)
            {
                Body ActiveBody = __instance.body;

                ItemSync.ItemsContainerInfo ici = ItemSync.ItemGetContainerInfo(__state.item);

                // An item is queued as container-changed only when its container differs from the
                // one in the Prefix snapshot and it has no inventory slot.
                if (ici.JustContainerChanged(last_ici) && ici.inv_slot == null)
                    ItemSync.ItemContainerChanged.Add(__state);

                // Remember the source bag the item was dragged out of when it lands in the
                // local player's surface inventory.
                if (ici.is_in_locplr_surface_inv && last_ici != null && last_ici.container != null)
                    ItemSync.RememberPickupBag(__state.syncId, last_ici.container);
                else
                    ItemSync.RememberPickupBag(__state.syncId, null);

                MoveCommit.EndDrag(__state.item);
                return;
            }
            if (Net.IsRunning)
                MoveCommit.EndDrag(null);
        }
    }
}
