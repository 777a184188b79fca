using Together;

namespace DraraVan
{
    // A client that just put an item into a bag keeps it there until the host's link names the bag, so the
    // item does not hop back to the hand for the round trip.
    internal static class BagPlace
    {
        internal static long Kept;

        internal static bool BeforeApply(SyncInfo si)
        {
            if (si == null || Net.IsServer || si.item == null) return true;
            Item item = si.item;
            if (item.container == null || !ItemSync.ItemContainerChanged.Contains(si)) return true;
            if (si.container_data1.Value == 1) return true;
            Kept++;
            return false;
        }

        internal static void AfterApply(SyncInfo si)
        {
            if (si == null || si.item == null) return;
            if (si.container_data1.Value == 1 && si.item.container != null) ItemSync.ItemContainerChanged.Remove(si);
        }
    }
}
