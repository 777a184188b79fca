/*
 * Fills a teammate row's head icon from a species' character prefab: the species index picks a
 * resource path, and the prefab's sprite renderers named Head and Eyes supply Head and HeadDetail.
 */
using UnityEngine;

namespace Together.UI.TeammateList
{
    /// <summary>The head icon of a row: the head and eye sprites of the species' character prefab.</summary>
    internal static class SpeciesIcon
    {
        private static readonly string[] Prefabs =
        {
            "Special/Characters/Experiment", "Special/Characters/Milky", "Special/Characters/Dune",
        };

        public static void Assign(Slot slot, int species)
        {
            slot.Head = null;
            slot.HeadDetail = null;
            // Both sprites were cleared first, so a species such as -1 or 3 leaves the row without
            // an icon.
            if (species < 0 || species >= Prefabs.Length) return;
            GameObject prefab = Resources.Load<GameObject>(Prefabs[species]);
            if (prefab == null) return;
            foreach (SpriteRenderer renderer in prefab.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // The first renderer of each name wins.
                if (slot.Head == null && renderer.name == "Head") slot.Head = renderer.sprite;
                else if (slot.HeadDetail == null && renderer.name == "Eyes") slot.HeadDetail = renderer.sprite;
            }
        }
    }
}
