using Together;

namespace DraraVan
{
    // The client keeps the item the local player is dragging in hand until the drag ends instead of snapping it
    // to the host's older link. A holder's version is read by nothing in the mod, so noting it keeps nothing.
    internal static class FixInvSync
    {
        internal static long Held;

        internal static void NoteContainerVersion(ushort id, byte version)
        {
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

        internal static void AfterApply(SyncInfo si)
        {
        }
    }
}
