using System.Collections.Generic;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// The synced world objects: each GameObject the session replicates has one SyncInfo entity, found by its
    /// GameObject (SyncRegistry) or by the entity's net id (NetIdToSyncInfoDict). The host registers objects
    /// (NewGO) and drops them when they leave every player's range; clients only look them up.
    /// </summary>
    public static class NetObjectRegistry
    {
        public static readonly Dictionary<GameObject, SyncInfo> SyncRegistry = new Dictionary<GameObject, SyncInfo>();
        public static readonly Dictionary<knetid, SyncInfo> NetIdToSyncInfoDict = new Dictionary<knetid, SyncInfo>();

        /// <summary>How far from every living player a registered object stays registered.</summary>
        public const float KeepRegisteredRange = 128f;

        public static bool IsRegistered(GameObject go) => go != null && SyncRegistry.TryGetValue(go, out SyncInfo si) && si != null && !si.IsDestroyed;

        public static bool TryGetSyncInfo(GameObject go, out SyncInfo syncInfo)
        {
            syncInfo = null;
            if (go == null) return false;
            return SyncRegistry.TryGetValue(go, out syncInfo) && syncInfo != null && !syncInfo.IsDestroyed;
        }

        public static bool TryGetSyncInfo(Component c, out SyncInfo syncInfo)
        {
            syncInfo = null;
            return c != null && TryGetSyncInfo(c.gameObject, out syncInfo);
        }

        public static bool TryGetSyncInfo(knetid id, out SyncInfo syncInfo)
        {
            syncInfo = null;
            if (id.id == 0) return false;
            return NetIdToSyncInfoDict.TryGetValue(id, out syncInfo) && syncInfo != null && !syncInfo.IsDestroyed;
        }

        public static bool TryGetSyncInfo(ushort id, out SyncInfo syncInfo) => TryGetSyncInfo(new knetid(id), out syncInfo);

        /// <summary>A registered entity whose object is still alive.</summary>
        public static bool TryGetSyncInfoLive(GameObject go, out SyncInfo syncInfo)
            => TryGetSyncInfo(go, out syncInfo) && syncInfo.go != null;

        public static bool TryGetSyncInfoLive(knetid id, out SyncInfo syncInfo)
            => TryGetSyncInfo(id, out syncInfo) && syncInfo.go != null;

        /// <summary>The object's entity; on the host an unregistered object that should be synced is registered first.</summary>
        public static bool TryGetSyncInfoOrRegister(GameObject go, out SyncInfo syncInfo)
        {
            if (TryGetSyncInfo(go, out syncInfo)) return true;
            if (!Net.IsServer || !ObjectShouldBeSynced(go)) return false;
            syncInfo = NewGO(go);
            return syncInfo != null;
        }

        public static bool TryGetSyncInfoOrRegister(Component c, out SyncInfo syncInfo)
        {
            syncInfo = null;
            return c != null && TryGetSyncInfoOrRegister(c.gameObject, out syncInfo);
        }

        /// <summary>Items and buildings with an id are synced; other objects are the game's own scenery.</summary>
        public static bool ObjectShouldBeSynced(GameObject go)
        {
            if (go == null || ObjectShouldNotBeSynced(go)) return false;
            return !string.IsNullOrEmpty(SyncInfo.GetItemID(go));
        }

        /// <summary>Bodies are synced by their own entities; a destroyed or scene-less object is not synced.</summary>
        public static bool ObjectShouldNotBeSynced(GameObject go) => go == null || go.GetComponent<Body>() != null || go.GetComponent<Limb>() != null;

        /// <summary>The host registers an object: a SyncInfo entity is made for it and written at once.</summary>
        public static SyncInfo NewGO(GameObject go)
        {
            if (!Net.IsServer || go == null || Net.ServerEntityManager == null) return null;
            if (TryGetSyncInfo(go, out SyncInfo existing)) return existing;
            string id = SyncInfo.GetItemID(go);
            SyncInfo si = Net.ServerEntityManager.AddEntity<SyncInfo>(e =>
            {
                e.go = go;
                e.resourceId.Value = id ?? "";
            });
            if (si != null && si.go == go) SyncRegistry[go] = si;
            CrystalAuthority.HostOnCrystalRegistered(go, si);
            return si;
        }

        /// <summary>Registers the object when it should be synced and is not yet.</summary>
        public static SyncInfo SafeNewGO(GameObject go)
        {
            if (!Net.IsServer || !ObjectShouldBeSynced(go)) return null;
            return TryGetSyncInfo(go, out SyncInfo si) ? si : NewGO(go);
        }

        public static void Server_EnsureItemIsNetworkRegistered(GameObject go) => SafeNewGO(go);

        /// <summary>An object stays registered while a living player (or the host's body) is within range of it.</summary>
        public static bool ShouldKeepRegistered(GameObject go)
        {
            if (go == null) return false;
            // Held, worn and bagged items follow their holder's registration.
            if (go.transform.parent != null && go.GetComponentInParent<Body>() != null) return true;
            Vector2 pos = go.transform.position;
            var (plr, sqr) = ScavPlayer.GetDistanceToNearestLivingPlayer(pos);
            if (plr == null) return SharedMain.WorldInSimRange(pos);
            return sqr <= KeepRegisteredRange * KeepRegisteredRange;
        }

        /// <summary>
        /// An object leaving the host's world while out of everyone's range keeps its entity, so joiners and
        /// far players still see its last state; an object destroyed near a player takes its entity along.
        /// </summary>
        public static bool KeepFarMesh(SyncInfo syncInfo, GameObject go)
        {
            if (syncInfo == null || go == null || !Net.IsServer) return false;
            if (go.GetComponent<Item>() != null) return false;
            return !ShouldKeepRegistered(go) && go.GetComponent<BuildingEntity>() != null;
        }

        /// <summary>A client holds an object the host does not sync (e.g. it was made locally): it is removed.</summary>
        public static void Client_DeleteUnregisteredSyncableObject(GameObject go)
        {
            if (Net.IsServer || !Net.IsRunning || go == null) return;
            if (IsRegistered(go) || go.GetComponent<SyncInfoGameObjectTracker>() != null) return;
            if (string.IsNullOrEmpty(SyncInfo.GetItemID(go))) return;
            if (log.verbose) log.warn("Object is not registered: " + go);
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>Tells the player that the object they used is not synced yet (the host has not registered it).</summary>
        public static void AlertObjectNotRegistered(bool important)
        {
            CasualtiesTogetherUtils.Util.DoAlert("<key:object_not_registered>", important);
        }

        /// <summary>
        /// Before a new world: every entity is dropped except those of items a body carries, so inventories
        /// survive the regeneration.
        /// </summary>
        public static void UnregisterAllObjectsButKeepInventory()
        {
            foreach (SyncInfo si in new List<SyncInfo>(NetIdToSyncInfoDict.Values))
            {
                if (si == null || si.IsDestroyed) continue;
                GameObject go = si.go;
                bool carried = go != null && go.transform.parent != null && go.GetComponentInParent<Body>() != null;
                if (carried) continue;
                if (Net.IsServer)
                {
                    if (go != null) SyncRegistry.Remove(go);
                    si.Destroy();
                }
            }
            foreach (GameObject go in new List<GameObject>(SyncRegistry.Keys))
                if (go == null) SyncRegistry.Remove(go);
        }

        /// <summary>
        /// The host registers every item and building within a living player's range that is not yet synced,
        /// so anything dropped, spawned or made appears at the clients.
        /// </summary>
        internal static void Server_RegisterNewObjects()
        {
            if (!Net.IsServer || Net.ServerEntityManager == null || !SharedMain.LocalWorldIsGenerated) return;
            // Items in bags are switched off, so those are looked for too (a switched-off object without a parent is a prefab).
            foreach (Item item in UnityEngine.Object.FindObjectsOfType<Item>(true))
            {
                if (item == null || (!item.gameObject.activeInHierarchy && item.transform.parent == null)) continue;
                if (!IsRegistered(item.gameObject) && ShouldKeepRegistered(item.gameObject)) SafeNewGO(item.gameObject);
            }
            foreach (BuildingEntity b in UnityEngine.Object.FindObjectsOfType<BuildingEntity>())
                if (b != null && !IsRegistered(b.gameObject) && ShouldKeepRegistered(b.gameObject)) SafeNewGO(b.gameObject);
        }
    }
}
