using UnityEngine;

namespace DraraVan
{
    // A gravity bag that breaks bursts: the burst plays once where the bag was, on every machine.
    internal static class GravBagBoom
    {
        internal static long Played;

        internal static bool Armed(Item item, float condition)
        {
            return item != null && item.id == "gravitybag" && condition <= 0f;
        }

        internal static void Play(Item item, float condition)
        {
            if (!Armed(item, condition)) return;
            Sound.Play("gravityburst", item.transform.position, true);
            Played++;
        }
    }
}
