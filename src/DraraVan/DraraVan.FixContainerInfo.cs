using Together;
using UnityEngine;

namespace DraraVan
{
    // A link write taken while the item's holder is being torn down would name the ground for one packet and
    // flash the item out. Begin snapshots the link; End puts the snapshot back when the new link names the
    // ground but the item still hangs under a dying holder.
    internal static class FixContainerInfo
    {
        internal struct Shot
        {
            internal byte data1;
            internal knetid net;
            internal byte ver;
        }

        internal static long Restored;

        internal static bool Begin(SyncInfo si, out Shot shot)
        {
            shot = new Shot { data1 = si.container_data1.Value, net = si.container_netId.Value, ver = si.container_ver.Value };
            return si.item != null;
        }

        internal static void End(SyncInfo si, Shot shot)
        {
            Item item = si.item;
            if (item == null || si.container_data1.Value != 0 || shot.data1 == 0) return;
            if (!ParentLinkMissing(item)) return;
            si.container_data1.Value = shot.data1;
            si.container_netId.Value = shot.net;
            si.container_ver.Value = shot.ver;
            Restored++;
        }

        // The item still has a parent, but the parent is switched off or on its way out.
        internal static bool ParentLinkMissing(Item item)
        {
            if (item == null) return false;
            Transform parent = item.transform.parent;
            return parent != null && item.container == null && !parent.gameObject.activeInHierarchy;
        }
    }
}
