using System.Collections.Generic;
using Together;

namespace DraraVan
{
    // Inventory links name an entity id plus its version. The host notes each holder's current version so a
    // link to an id reused by a newer entity is seen as stale; the client keeps the item the local player is
    // dragging in hand until the drag ends instead of snapping it to the host's older link.
    internal static class FixInvSync
    {
        internal static readonly Dictionary<ushort, byte> Versions = new Dictionary<ushort, byte>();
        internal static long Held;

        internal static void NoteContainerVersion(ushort id, byte version)
        {
            Versions[id] = version;
        }

        // False skips the apply: the item is the one the local player drags right now.
        internal static bool KeepHeld(SyncInfo si)
        {
            if (si == null || Net.IsServer || PlayerCamera.main == null) return true;
            Item dragged = PlayerCamera.main.dragItem;
            if (dragged != null && dragged == si.item)
            {
                Held++;
                return false;
            }
            return true;
        }

        // After an apply the holder's version is the one the link named.
        internal static void AfterApply(SyncInfo si)
        {
            if (si == null) return;
            ushort id = si.container_netId.Value.id;
            if (id != 0) Versions[id] = si.container_ver.Value;
        }
    }
}
