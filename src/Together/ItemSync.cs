using System.Collections.Generic;
using CasualtiesTogetherUtils;
using LiteNetLib;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// Items in the session: where an item sits (ground, bag, hand slot, worn), the host's rules for who may
    /// take or reach it, forced moves that skip the game's checks when the host's word is applied, and the
    /// cosmetics and favourite mark a client changes. One runs for the whole game (a singleton); FixedUpdate
    /// runs the host's registration of new objects, the item and craft commits and the checkpoints.
    /// </summary>
    public class ItemSync : CasualtiesTogetherSingleton
    {
        /// <summary>Where an item sits, as the SyncInfo container link encodes it (data1: 0 ground, 1 bag, 100 worn, 200+slot).</summary>
        public class ItemsContainerInfo
        {
            /// <summary>The item this describes.</summary>
            public Item item;
            public InventorySlot inv_slot;
            public byte inv_slot_number;
            public bool has_container;
            public Container container;
            public SyncInfo container_si;
            public bool is_wearing;
            public NetBody bodynpc;
            public knetid body_netid;
            public bool is_in_surface_inv;
            public bool is_in_locplr_surface_inv;

            /// <summary>The id of what holds the item: the body's or the bag's entity, 0 on the ground.</summary>
            public knetid knetid;
            public byte containerVer;
            public byte containerExtraData1;

            /// <summary>The item moved to another holder since before.</summary>
            public bool JustContainerChanged(ItemsContainerInfo before)
                => before == null || before.knetid != knetid || before.containerExtraData1 != containerExtraData1;
        }

        /// <summary>One dictionary serves both: the entities by net id.</summary>
        public static Dictionary<knetid, SyncInfo> NetIdToSyncInfoDict => NetObjectRegistry.NetIdToSyncInfoDict;

        /// <summary>While above zero, entities keep their last container link instead of writing a new one.</summary>
        public static int SuppressContainerWrite;
        /// <summary>The local body's slot contents as last recorded (one entity per slot).</summary>
        public static SyncInfo[] Client_last_inventory_state = new SyncInfo[0];
        /// <summary>Items the local player moved between holders, whose link must be written at once.</summary>
        public static readonly HashSet<SyncInfo> ItemContainerChanged = new HashSet<SyncInfo>();
        /// <summary>The bag a picked-up item came out of (by entity id), so a refused pickup can go back into it.</summary>
        public static readonly Dictionary<knetid, Container> PickupBags = new Dictionary<knetid, Container>();
        /// <summary>Items whose cosmetics or favourite this client changed and the host has not answered yet.</summary>
        static readonly HashSet<knetid> cosmeticsPending = new HashSet<knetid>();
        static readonly HashSet<knetid> favouritePending = new HashSet<knetid>();

        /// <summary>Logs parent changes of items (a debugging aid, set by hand).</summary>
        public static bool ParentTestSwap;

        public static bool TryGetSyncInfo(Item item, out SyncInfo syncInfo)
        {
            syncInfo = null;
            return item != null && NetObjectRegistry.TryGetSyncInfo(item.gameObject, out syncInfo);
        }

        public static bool TryGetItemSyncInfo(knetid id, out SyncInfo syncInfo) => NetObjectRegistry.TryGetSyncInfo(id, out syncInfo);

        public static bool TryGetItem(knetid id, out SyncInfo syncInfo, out Item item)
        {
            item = null;
            if (!NetObjectRegistry.TryGetSyncInfo(id, out syncInfo) || syncInfo.go == null) return false;
            item = syncInfo.item;
            return item != null;
        }

        public static bool TryGetItem(ushort id, out SyncInfo syncInfo, out Item item) => TryGetItem(new knetid(id), out syncInfo, out item);

        /// <summary>Where the item sits now.</summary>
        public static ItemsContainerInfo ItemGetContainerInfo(Item item)
        {
            var ici = new ItemsContainerInfo { item = item };
            if (item == null) return ici;
            Transform parent = item.transform.parent;
            Body local = Util.GetLocalBody();

            Container bag = item.container;
            if (bag == null && parent != null) bag = parent.GetComponent<Container>();
            if (bag != null)
            {
                ici.has_container = true;
                ici.container = bag;
                ici.containerExtraData1 = 1;
                if (NetObjectRegistry.TryGetSyncInfo(bag.gameObject, out SyncInfo bagSi))
                {
                    ici.container_si = bagSi;
                    ici.knetid = bagSi.syncId;
                    ici.containerVer = bagSi.Version;
                }
                return ici;
            }

            InventorySlot slot = parent != null ? parent.GetComponent<InventorySlot>() : null;
            Body body = slot != null ? slot.body : null;
            if (body == null && parent != null) body = parent.GetComponentInParent<Body>();
            if (body == null) return ici;

            NetBody nb = body.GetComponent<NetBody>();
            ici.bodynpc = nb;
            ici.body_netid = nb != null ? nb.netId : default;
            ici.knetid = ici.body_netid;
            ici.containerVer = ContainerLink.VersionOf(nb);
            if (slot != null)
            {
                ici.inv_slot = slot;
                ici.inv_slot_number = (byte)Mathf.Max(0, System.Array.IndexOf(body.slots, slot));
                ici.is_in_surface_inv = true;
                ici.is_in_locplr_surface_inv = body == local;
                ici.containerExtraData1 = (byte)(200 + ici.inv_slot_number);
            }
            else if (body.wearables.Contains(item))
            {
                ici.is_wearing = true;
                ici.containerExtraData1 = 100;
            }
            else
            {
                ici.containerExtraData1 = 100;
            }
            return ici;
        }

        /// <summary>Takes the item out of wherever it sits, without the game's checks, so it lies loose.</summary>
        public static void SafeUnloadItem(Item item) => SafeUnloadItem(ItemGetContainerInfo(item), item);

        public static void SafeUnloadItem(ItemsContainerInfo where) => SafeUnloadItem(where, where?.item);

        static void SafeUnloadItem(ItemsContainerInfo where, Item item)
        {
            if (where == null) return;
            if (where.has_container && where.container != null && item != null)
            {
                where.container.UnloadItem(item);
                return;
            }
            if (item == null) return;
            Body body = where.inv_slot != null ? where.inv_slot.body : where.bodynpc != null ? where.bodynpc.body : null;
            if (where.is_wearing && body != null)
            {
                body.DropWearable(item);
                return;
            }
            Vector3 pos = item.transform.position;
            item.transform.SetParent(null);
            item.transform.position = pos;
            item.gameObject.SetActive(true);
            if (item.rb != null) item.rb.simulated = true;
        }

        /// <summary>Puts the item into the bag even when the game would refuse (the host already decided).</summary>
        public static void Container_ForceLoadItem(Item item, Container container)
        {
            if (item == null || container == null) return;
            if (item.container == container && container.items.Contains(item)) return;
            SafeUnloadItem(item);
            container.LoadItem(item);
        }

        /// <summary>Puts the wearable on the body even when the game would refuse.</summary>
        public static void Body_ForceWearWearable(Body body, Item item)
        {
            if (body == null || item == null) return;
            if (body.wearables.Contains(item)) return;
            SafeUnloadItem(item);
            body.WearWearable(item);
            if (!body.wearables.Contains(item))
            {
                body.wearables.Add(item);
                item.transform.SetParent(body.transform);
                item.transform.localPosition = Vector3.zero;
                if (item.rb != null) item.rb.simulated = false;
            }
        }

        /// <summary>An item another player holds or wears cannot be taken; loose and bagged ones can.</summary>
        public static bool CheckIfBodyCanStealThisItem(Item item, Body body)
        {
            if (item == null || body == null) return false;
            Body holder = item.GetComponentInParent<Body>();
            return holder == null || holder == body || !holder.alive;
        }

        public static bool CheckIfBodyReachThisItem(Item item, Body body)
            => CheckIfBodyReachThisItem(item, body, SharedMain.max_player_interaction_distance, true);

        /// <summary>The item (or what holds it) lies within distance of the body; carried items are always in reach.</summary>
        public static bool CheckIfBodyReachThisItem(Item item, Body body, float distance, bool countBags)
        {
            if (item == null || body == null) return false;
            Body holder = item.GetComponentInParent<Body>();
            if (holder == body) return true;
            Vector2 where = item.transform.position;
            if (countBags && item.container != null) where = item.container.transform.position;
            return ((Vector2)body.transform.position - where).sqrMagnitude <= distance * distance;
        }

        public static bool CheckIfBodyReachThisItem(SyncInfo syncInfo, Body body, float distance, bool countBags)
            => syncInfo != null && CheckIfBodyReachThisItem(syncInfo.item, body, distance, countBags);

        /// <summary>The host may seat the item in that slot of the body: the slot exists, can hold and its limb is on.</summary>
        public static bool HostCanSeat(Body body, Item item, int slot, out InventorySlot inv)
        {
            inv = null;
            if (body == null || item == null || body.slots == null || slot < 0 || slot >= body.slots.Length) return false;
            inv = body.slots[slot];
            if (inv == null || !inv.canPickUp) return false;
            if (inv.limb != null && inv.limb.dismembered) return false;
            Item held = inv.GetItem();
            return held == null || held == item;
        }

        /// <summary>A bag that is destroyed, spent or not the object its entity names cannot hold anything.</summary>
        public static bool BrokenBag(SyncInfo bag, Container container)
        {
            if (bag == null || container == null || bag.go == null) return true;
            if (container.gameObject != bag.go) return true;
            Item bagItem = bag.go.GetComponent<Item>();
            return bagItem != null && bagItem.condition <= 0f;
        }

        /// <summary>The host destroys an item worn down to nothing that the game destroys at zero condition.</summary>
        public static void SpentDestroy(Item item)
        {
            if (!Net.IsServer || !TooSpentToUse(item)) return;
            UnityEngine.Object.Destroy(item.gameObject);
        }

        /// <summary>A bag about to break: spent down to nothing.</summary>
        public static bool DyingContainer(Item item)
            => item != null && item.GetComponent<Container>() != null && item.condition <= 0f;

        /// <summary>An item worn down to nothing cannot be used.</summary>
        public static bool TooSpentToUse(Item item)
            => item != null && item.Stats != null && item.Stats.destroyAtZeroCondition && item.condition <= 0f;

        /// <summary>The item's own state fits in one byte (no extra data besides the state number).</summary>
        public static bool CustomItemBehaviourStateCanBeJustByte(Item item)
        {
            if (item == null || !item.TryGetComponent(out CustomItemBehaviour cib)) return false;
            return cib.state >= 0 && cib.state <= 255 && (cib.data == null || cib.data.Length == 0 || cib.data[0] is float);
        }

        /// <summary>An item with no id, or one not synced, needs no message.</summary>
        public static bool ItemCanBeIgnoredForNetwork(Item item)
            => item == null || string.IsNullOrEmpty(item.id) || (!Net.IsServer && !NetObjectRegistry.IsRegistered(item.gameObject));

        /// <summary>A client keeps the bag a picked-up item came from, so a refused pickup returns the item there.</summary>
        public static void RememberPickupBag(knetid syncId, Container bag)
        {
            if (bag == null) PickupBags.Remove(syncId);
            else PickupBags[syncId] = bag;
        }

        /// <summary>
        /// A bag carried by the local body is not reseated by a stale host link while the player still holds it
        /// open: the item stays where the player put it until the host's link names its new holder.
        /// </summary>
        public static bool HoldContainerReseat(SyncInfo si)
        {
            if (si == null || si.item == null || Net.IsServer) return false;
            if (!ItemContainerChanged.Contains(si)) return false;
            ItemsContainerInfo now = ItemGetContainerInfo(si.item);
            if (now.containerExtraData1 == si.container_data1.Value && now.knetid == si.container_netId.Value)
            {
                ItemContainerChanged.Remove(si);
                return false;
            }
            return true;
        }

        /// <summary>Records what the local body's slots hold now, so a later change is seen as the player's own.</summary>
        public static void RecordAndApplyInvState(Body body)
        {
            if (body == null || body.slots == null) return;
            if (Client_last_inventory_state.Length != body.slots.Length) Client_last_inventory_state = new SyncInfo[body.slots.Length];
            for (int i = 0; i < body.slots.Length; i++)
            {
                Item held = body.GetItem(i);
                Client_last_inventory_state[i] = held != null && TryGetSyncInfo(held, out SyncInfo si) ? si : null;
            }
        }

        public static void RefreshWearableSpeciesSprites(Body body)
        {
            if (body == null) return;
            foreach (Item w in body.GetAllWearables())
                if (w.TryGetComponent(out Wearable wear)) wear.ClearSprites();
        }

        // ---- cosmetics and favourite ----

        /// <summary>A client sends the item's label and swatch to the host; the host writes them into the entity.</summary>
        public static void PushCosmetics(Item item)
        {
            if (!Net.IsRunning || !TryGetSyncInfo(item, out SyncInfo si)) return;
            if (Net.IsServer)
            {
                si.itemLabel.Value = item.label ?? "";
                si.colorSwatch.Value = (byte)Mathf.Clamp(item.colorSwatch, 0, 255);
                return;
            }
            cosmeticsPending.Add(si.syncId);
            var w = Net.CreateWriter(NetmsgId.SERVER_ItemCosmetics);
            w.Put(si.syncId.id);
            w.Put(item.label ?? "");
            w.Put((byte)Mathf.Clamp(item.colorSwatch, 0, 255));
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }

        public static void PushFavourite(Item item)
        {
            if (!Net.IsRunning || !TryGetSyncInfo(item, out SyncInfo si)) return;
            if (Net.IsServer)
            {
                si.favourited.Value = item.favourited;
                return;
            }
            favouritePending.Add(si.syncId);
            var w = Net.CreateWriter(NetmsgId.SERVER_ItemFavourited);
            w.Put(si.syncId.id);
            w.Put(item.favourited);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }

        /// <summary>The host refused a change: the sender gets the item's true cosmetics back.</summary>
        public static void EchoCosmetics(ScavPlayer to, SyncInfo si)
        {
            if (to == null || si == null || si.item == null) return;
            var w = Net.CreateWriter(NetmsgId.CLIENT_ItemCosmetics);
            w.Put(si.syncId.id);
            w.Put(si.item.label ?? "");
            w.Put((byte)Mathf.Clamp(si.item.colorSwatch, 0, 255));
            Net.Server_SendTo(DeliveryMethod.ReliableOrdered, w, to.playerId);
        }

        public static void EchoFavourite(ScavPlayer to, SyncInfo si)
        {
            if (to == null || si == null || si.item == null) return;
            var w = Net.CreateWriter(NetmsgId.CLIENT_ItemFavourited);
            w.Put(si.syncId.id);
            w.Put(si.item.favourited);
            Net.Server_SendTo(DeliveryMethod.ReliableOrdered, w, to.playerId);
        }

        public static void ClearCosmeticsPending(knetid id) => cosmeticsPending.Remove(id);
        public static void ClearFavouritePending(knetid id) => favouritePending.Remove(id);

        /// <summary>A client applies the host's cosmetics, unless its own change is still on the way.</summary>
        public static void ApplyCosmetics(Item item, knetid id, string label, byte swatch)
        {
            if (item == null || cosmeticsPending.Contains(id)) return;
            item.label = label ?? "";
            if (swatch != 0 || item.colorSwatch != 0) item.colorSwatch = swatch;
        }

        public static void ApplyFavourite(Item item, knetid id, bool favourited)
        {
            if (item == null || favouritePending.Contains(id)) return;
            item.favourited = favourited;
        }

        // ---- parent test (debug log of item parent changes) ----

        public static void ParentTest(string what)
        {
            if (ParentTestSwap) log.l("[parent] " + what);
        }

        public static string ParentTestItem(Item item)
            => item == null ? "null" : item.id + " under " + (item.transform.parent != null ? item.transform.parent.name : "world");

        public static void ParentTestHand(Item item)
        {
            if (ParentTestSwap && item != null && item.transform.parent != null && item.transform.parent.GetComponent<InventorySlot>() != null)
                ParentTest("hand " + ParentTestItem(item));
        }

        public static void ParentTestChest(string what, Item item, GameObject chest)
        {
            if (ParentTestSwap) ParentTest(what + " " + ParentTestItem(item) + " chest " + (chest != null ? chest.name : "null"));
        }

        // ---- the tick ----

        /// <summary>
        /// The host stamps its simulated chunks, registers new objects in range, sends queued block changes and writes checkpoints; both
        /// ends keep their link writes of items the local player moved.
        /// </summary>
        internal void FixedUpdate()
        {
            MoveCommit.Tick();
            CraftCommit.Tick();
            if (!Net.IsRunning) { restoreChecked.Clear(); return; }
            if (Net.IsServer)
            {
                using (FindTheBugInator.Time(FindTheBugInator.Shared)) SharedMain.StampSimulatedChunks();
                NetObjectRegistry.Server_RegisterNewObjects();
                LayerBuildingStream.HostRegister();
                WorldGeneration_SetBlock_MultiplayerPatch.FlushChangedBlocks();
                RestoreJoinedBodies();
                PlayerCheckpoint.Tick();
            }
            if (ItemContainerChanged.Count > 0)
            {
                foreach (SyncInfo si in new List<SyncInfo>(ItemContainerChanged))
                    if (si == null || si.IsDestroyed) ItemContainerChanged.Remove(si);
            }
        }
    
        /// <summary>Players whose body the host has already looked at for a checkpoint (by id).</summary>
        static readonly HashSet<knetid> restoreChecked = new HashSet<knetid>();

        /// <summary>
        /// The first time the host sees a remote player's body, a checkpoint it keeps for that player (a player
        /// joining again) is loaded into the body.
        /// </summary>
        static void RestoreJoinedBodies()
        {
            foreach (ScavPlayer plr in ScavPlayer.AllPlayers)
            {
                if (plr == null || plr.IsLocal || plr.body == null || !restoreChecked.Add(plr.playerId)) continue;
                if (PlayerCheckpoint.HasPlayerFile(plr) && PlayerCheckpoint.TryLoadBodyOnly(plr))
                {
                    PlayerCheckpoint.ReclaimGear(plr.playerId);
                    log.l($"Restored {plr} from the checkpoint");
                }
            }
        }

        /// <summary>A player who leaves is forgotten by the commits; their checkpoint stays for their return.</summary>
        [CTPostInit]
        static void HookPlayers()
        {
            ScavPlayer.OnPlayerLeft += plr =>
            {
                if (plr == null) return;
                MoveCommit.Forget(plr.playerId);
                CraftCommit.Forget(plr.playerId);
                PlayerCheckpoint.ForgetGear(plr.playerId);
                restoreChecked.Remove(plr.playerId);
            };
        }
    }
}
