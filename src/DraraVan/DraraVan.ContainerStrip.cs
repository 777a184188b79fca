/*
 * On a running client, never the server, this destroys the Item objects under a breaking container
 * that NetObjectRegistry does not know, before stock ContainerBroke runs. Strip collects the items
 * below the root that have a Container ancestor within the root. It sorts them deepest first, then
 * detaches each one and destroys it, deferred or immediate as the caller chooses. Registered items
 * and the root itself are left in place.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Together;

namespace DraraVan
{
    // Clients strip unregistered items under a broken container before stock Destroy.
    [HarmonyPatch(typeof(Container), "ContainerBroke")]
    internal static class FixContainerBroke
    {
        private static void Prefix(Container __instance)
        {
            if (__instance == null)
            {
                return;
            }
            Strip(__instance.gameObject, false);
        }

        internal static void Strip(GameObject root, bool immediate)
        {
            if (root == null || !Net.IsRunning || Net.IsServer)
            {
                return;
            }
            // A root with no Container, on itself or on any child including inactive ones, has
            // nothing to strip.
            if (root.GetComponent<Container>() == null && root.GetComponentInChildren<Container>(true) == null)
            {
                return;
            }

            Item[] all = root.GetComponentsInChildren<Item>(true);
            List<Item> ordered = new List<Item>(all.Length);
            for (int i = 0; i < all.Length; i++)
            {
                Item item = all[i];
                if (item == null || item.gameObject == root)
                {
                    continue;
                }
                if (NetObjectRegistry.IsRegistered(item.gameObject))
                {
                    continue;
                }
                // Items inside the root with no Container between them and the root are kept.
                if (!UnderContainer(item.transform, root.transform))
                {
                    continue;
                }
                ordered.Add(item);
            }

            // Deepest first so a child never destroys under its parent.
            ordered.Sort(delegate(Item a, Item b)
            {
                // b is compared before a, so the larger depth sorts first; for example, depths 1
                // and 3 order as 3 then 1.
                return Depth(b.transform, root.transform).CompareTo(Depth(a.transform, root.transform));
            });

            for (int i = 0; i < ordered.Count; i++)
            {
                if (ordered[i] == null)
                {
                    continue;
                }
                GameObject go = ordered[i].gameObject;
                if (go == null)
                {
                    continue;
                }
                if (go.transform.parent != null)
                {
                    // Detaching takes effect at once, so the object leaves the container's
                    // hierarchy even though plain Destroy only runs at the end of the frame.
                    go.transform.SetParent(null);
                }
                if (immediate)
                {
                    UnityEngine.Object.DestroyImmediate(go);
                }
                else
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
        }

        private static bool UnderContainer(Transform item, Transform root)
        {
            // The walk starts at the parent, so a Container on the item itself doesn't count. The
            // root's own Container is checked before the walk stops.
            for (Transform t = item.parent; t != null; t = t.parent)
            {
                if (t.GetComponent<Container>() != null)
                {
                    return true;
                }
                if (t == root)
                {
                    break;
                }
            }
            return false;
        }

        private static int Depth(Transform item, Transform root)
        {
            int depth = 0;
            // Counts steps up to the root; an item directly under the root has depth 1.
            for (Transform t = item; t != null && t != root; t = t.parent)
            {
                depth++;
            }
            return depth;
        }
    }
}
