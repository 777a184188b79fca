/*
 * Puts items that sit directly inside a container to sleep and wakes them again. Note adds items
 * to a tracking list, and Tick walks that list each frame. Tick deactivates up to 32 items per
 * frame, while items in a worn belt or trauma rig stay active with their behaviours switched off.
 * An item is kept awake while its container is open on the main camera, is breaking, is being
 * moved, or holds a light on a body, and it is dropped from the list once it leaves the container.
 * The Harmony patches at the end wake contents when a container is opened or unloaded and put them
 * to sleep again on close. Rows, Ids, Holds, Paused and Lights are shared static state; WriteHost
 * runs on the server and pushes sync packets for tracked items that are asleep.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using DraraVan;
using UnityEngine;

namespace Together;

public static class BagSleep
{

    /// <summary>
    /// Tracks the direct child items of a container item, and the item itself when its parent is a
    /// container; items nested deeper are not reached here.
    /// </summary>
    internal static void Note(Item item)
    {
        if (item == null)
        {
            return;
        }

        if (item.TryGetComponent(out Container pack))
        {
            for (int count = pack.transform.childCount, i = 0; i < count; i++)
            {
                Item kept = pack.transform.GetChild(i).GetComponent<Item>();
                if (kept != null)
                {
                    Track(kept);
                }
            }
        }

        if (InBag(item, out _))
        {
            Track(item);
        }
    }

    /// <summary>
    /// The instance id is stored when the row is made, so DropAt can still clear the sets after the
    /// Unity object has been destroyed.
    /// </summary>
    private struct Row
    {
        public int Id;
        public Item Item;
    }

    private static readonly List<Row> Rows = new();
    /// <summary>
    /// Ids mirrors Rows and lets Track reject duplicates.
    /// </summary>
    private static readonly HashSet<int> Ids = new();
    /// <summary>
    /// Ids of items taken out of ChunkSleep by Hold; LeaveAsleep answers true for any of them.
    /// </summary>
    private static readonly HashSet<int> Holds = new();
    /// <summary>
    /// Cache for Emits, keyed by instance id.
    /// </summary>
    private static readonly Dictionary<int, bool> Lights = new();
    /// <summary>
    /// Behaviours that Pause switched off, keyed by the item's instance id, so Resume re-enables
    /// exactly those.
    /// </summary>
    private static readonly Dictionary<int, List<Behaviour>> Paused =
        new();

    /// <summary>
    /// Only items that are inactive or paused are handled; awake tracked items are skipped. A
    /// packet is written only when the sync info reports an inactive-state change.
    /// </summary>
    internal static void WriteHost()
    {
        if (!Net.IsServer || Rows.Count == 0)
        {
            return;
        }

        for (int i = 0; i < Rows.Count; i++)
        {
            Item it = Rows[i].Item;
            if (it == null)
            {
                continue;
            }

            if (it.gameObject.activeSelf && !Paused.ContainsKey(Rows[i].Id))
            {
                continue;
            }

            if (!it.TryGetComponent(out SyncInfoGameObjectTracker t) || t.syncInfo == null)
            {
                continue;
            }

            t.NoteCarry();
            if (t.syncInfo.InactiveChanged())
            {
                t.syncInfo.WriteObjectIntoPacket();
            }
        }
    }

    internal static void Tick()
    {
        if (!SharedMain.LocalWorldIsGenerated || WorldGeneration.world == null || !WorldGeneration.world.worldExists)
        {
            return;
        }

        _sleepLeft = SleepBudget;

        // The loop runs backwards because DropAt moves the last row into slot j, and that row has
        // already been visited in this pass.
        for (int j = Rows.Count - 1; j >= 0; j--)
        {
            Item it = Rows[j].Item;
            if (it == null)
            {
                DropAt(j);
                continue;
            }

            // On a client, an unregistered copy parented to a container is untracked and
            // destroyed.
            if (Ghost(it.gameObject))
            {
                DropAt(j);
                UnityEngine.Object.Destroy(it.gameObject);
                continue;
            }

            if (!InBag(it, out Container box))
            {
                Wake(it);
                DropAt(j);
                continue;
            }

            // These items stay tracked but awake, so they are checked again on the next tick.
            if (HeldOpen(box) || Breaking(box) || MoveCommit.Busy(it) || KeepLit(it, box))
            {
                Wake(it);
                continue;
            }

            // Hold runs first so ChunkSleep drops the object before it is paused or deactivated.
            Hold(it);
            GameObject go = it.gameObject;
            if (WornShow(box))
            {
                if (!go.activeSelf)
                {
                    go.SetActive(true);
                }

                Pause(it);
            }
            else if (go.activeSelf)
            {
                // Once 32 items have been deactivated this tick, the rest stay active and skip
                // decay and trade until a later tick.
                if (_sleepLeft <= 0)
                {
                    continue;
                }

                // Clears any paused-behaviour record first, so an item that moves from a worn
                // container to a plain one ends up deactivated with its behaviours restored.
                Resume(go.GetInstanceID());
                go.SetActive(false);
                _sleepLeft--;
            }

            // Inactive objects do not run their own Update, so decay and the trade timer are
            // advanced here for every sleeping or paused item.
            it.HandleDecay();
            TickTrade(it);
            if (Net.IsServer)
            {
                ItemSync.SpentDestroy(it);
            }
        }
    }

    /// <summary>
    /// Counts BoughtItem.time down by the frame delta and removes the component once it goes below
    /// zero. On a client, registered network objects are left unchanged.
    /// </summary>
    private static void TickTrade(Item item)
    {
        if (!item.TryGetComponent(out BoughtItem bought))
        {
            return;
        }

        if (Net.IsClient && NetObjectRegistry.IsRegistered(item.gameObject))
        {
            return;
        }

        bought.time -= Time.deltaTime;
        if (bought.time < 0f)
        {
            UnityEngine.Object.Destroy(bought);
        }
    }

    /// <summary>
    /// Wakes child items and reactivates non-item children. Ghost copies are skipped here and left
    /// for Tick to destroy.
    /// </summary>
    internal static void WakeContents(Container box)
    {
        if (box == null)
        {
            return;
        }

        FixContainerBroke.Strip(box.gameObject, true);
        int count = box.transform.childCount;
        for (int i = 0; i < count; i++)
        {
            Transform child = box.transform.GetChild(i);
            if (child == null || Ghost(child.gameObject))
            {
                continue;
            }

            Item item = child.GetComponent<Item>();
            if (item != null)
            {
                Wake(item);
            }
            else
            {
                child.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Does the same work as the sleep branch of Tick, but uses its own budget of 32 instead of
    /// _sleepLeft. Every child item is tracked, so Tick keeps managing the ones the budget left
    /// awake.
    /// </summary>
    internal static void SleepContents(Container box)
    {
        if (box == null || HeldOpen(box) || Breaking(box))
        {
            return;
        }

        int count = box.transform.childCount;
        int budget = SleepBudget;
        for (int i = 0; i < count; i++)
        {
            Item item = box.transform.GetChild(i).GetComponent<Item>();
            if (item == null)
            {
                continue;
            }

            Track(item);
            if (MoveCommit.Busy(item) || KeepLit(item, box))
            {
                Wake(item);
                continue;
            }

            Hold(item);
            if (WornShow(box))
            {
                if (!item.gameObject.activeSelf)
                {
                    item.gameObject.SetActive(true);
                }

                Pause(item);
            }
            else if (item.gameObject.activeSelf && budget > 0)
            {
                Resume(item.gameObject.GetInstanceID());
                item.gameObject.SetActive(false);
                budget--;
            }
        }
    }

    private static void Track(Item item)
    {
        int id = item.gameObject.GetInstanceID();
        if (!Ids.Add(id))
        {
            return;
        }

        Rows.Add(new Row {Id = id, Item = item});
    }

    /// <summary>
    /// Swap-remove in constant time, so row order is not kept. It does not wake the item, and the
    /// Lights entry is left for Emits to clear.
    /// </summary>
    private static void DropAt(int index)
    {
        int id = Rows[index].Id;
        Ids.Remove(id);
        Holds.Remove(id);
        Paused.Remove(id);
        int last = Rows.Count - 1;
        Rows[index] = Rows[last];
        Rows.RemoveAt(last);
    }

    private static void Hold(Item item)
    {
        int id = item.gameObject.GetInstanceID();
        Holds.Add(id);
        ChunkSleep.Drop(item.gameObject);
    }

    /// <summary>
    /// Re-enables paused behaviours, ends the hold and hands the object back to ChunkSleep.Watch.
    /// </summary>
    private static void Release(Item item)
    {
        int id = item.gameObject.GetInstanceID();
        Resume(id);
        Holds.Remove(id);
        ChunkSleep.Watch(item);
    }

    private const int SleepBudget = 32;
    private static int _sleepLeft;

    /// <summary>
    /// True only when the container is itself an Item whose id is "belt" or "traumarig".
    /// </summary>
    private static bool WornShow(Container box)
    {
        if (box == null || !box.TryGetComponent(out Item held) || held.id == null)
        {
            return false;
        }

        return held.id == "belt" || held.id == "traumarig";
    }

    /// <summary>
    /// Only behaviours that were enabled are switched off and recorded, so Resume never turns on
    /// one that was off before. The early return keeps a second call from replacing the list with
    /// an empty one.
    /// </summary>
    private static void Pause(Item item)
    {
        int id = item.gameObject.GetInstanceID();
        if (Paused.ContainsKey(id))
        {
            return;
        }

        MonoBehaviour[] all = item.GetComponentsInChildren<MonoBehaviour>(true);
        List<Behaviour> off = new(all.Length);
        for (int i = 0; i < all.Length; i++)
        {
            MonoBehaviour m = all[i];
            if (m == null || !m.enabled)
            {
                continue;
            }

            m.enabled = false;
            off.Add(m);
        }

        Paused[id] = off;
    }

    private static void Resume(int id)
    {
        if (!Paused.TryGetValue(id, out List<Behaviour> off))
        {
            return;
        }

        for (int i = 0; i < off.Count; i++)
        {
            if (off[i] != null)
            {
                off[i].enabled = true;
            }
        }

        Paused.Remove(id);
    }

    /// <summary>
    /// Returns true for held ids. Otherwise it repeats the checks from Tick for a direct child item
    /// of a container, so it can also return true for an item that is not yet tracked.
    /// </summary>
    internal static bool LeaveAsleep(GameObject go)
    {
        if (go == null)
        {
            return false;
        }

        if (Holds.Contains(go.GetInstanceID()))
        {
            return true;
        }

        Transform parent = go.transform.parent;
        if (parent == null || !parent.TryGetComponent(out Container box))
        {
            return false;
        }

        Item item = go.GetComponent<Item>();
        if (item == null)
        {
            return false;
        }

        if (HeldOpen(box) || Breaking(box) || MoveCommit.Busy(item) || KeepLit(item, box) || WornShow(box))
        {
            return false;
        }

        return true;
    }

    internal static void Wake(Item item)
    {
        if (item == null)
        {
            return;
        }

        Release(item);
        if (!item.gameObject.activeSelf)
        {
            item.gameObject.SetActive(true);
        }
    }

    internal static void Refresh(Container box)
    {
        PlayerCamera cam = PlayerCamera.main;
        if (cam == null || box == null || cam.currentContainer != box)
        {
            return;
        }

        cam.RepopulateContainer();
    }

    /// <summary>
    /// Runs only on a running client: an object that is not in NetObjectRegistry but is parented to
    /// a container counts as a ghost.
    /// </summary>
    private static bool Ghost(GameObject go)
    {
        if (go == null || !Net.IsRunning || Net.IsServer)
        {
            return false;
        }

        if (NetObjectRegistry.IsRegistered(go))
        {
            return false;
        }

        Transform parent = go.transform.parent;
        return parent != null && parent.GetComponent<Container>() != null;
    }

    private static bool InBag(Item item, out Container box)
    {
        box = null;
        Transform parent = item.transform.parent;
        if (parent == null)
        {
            return false;
        }

        return parent.TryGetComponent(out box);
    }

    private static bool HeldOpen(Container box)
    {
        PlayerCamera cam = PlayerCamera.main;
        return cam != null && cam.currentContainer == box;
    }

    /// <summary>
    /// True for a light-emitting item whose container sits anywhere under a Body.
    /// </summary>
    private static bool KeepLit(Item item, Container box)
    {
        if (item == null || box == null || !Emits(item))
        {
            return false;
        }

        return box.GetComponentInParent<Body>() != null;
    }

    /// <summary>
    /// The answer is cached for each id and never rechecked, so a light added later is not seen
    /// until the cache is cleared. The size check runs before the insert: at 4000 entries a new id
    /// raises the count to 4001, and the next new id clears the cache down to 1.
    /// </summary>
    private static bool Emits(Item item)
    {
        int id = item.gameObject.GetInstanceID();
        if (Lights.TryGetValue(id, out bool yes))
        {
            return yes;
        }

        yes = item.GetComponentInChildren<LightItem>(true) != null
            || item.GetComponentInChildren<UnityEngine.Rendering.Universal.Light2D>(true) != null;
        if (Lights.Count > 4000)
        {
            Lights.Clear();
        }

        Lights[id] = yes;
        return yes;
    }

    private static bool Breaking(Container box)
    {
        if (box == null || !box.TryGetComponent(out Item held))
        {
            return false;
        }

        if (ItemSync.DyingContainer(held))
        {
            return true;
        }

        return GravBagBoom.Armed(held, held.condition);
    }
}

/// <summary>
/// Runs after every LightItem.Update: a light whose container is carried by a body has inContainer
/// cleared and is switched back on if shouldEnable is set.
/// </summary>
[HarmonyPatch(typeof(LightItem), "Update")]
internal static class LightItem_Update_KeepWorn
{
    private static void Postfix(LightItem __instance)
    {
        if (__instance == null || !__instance.inContainer || __instance.light == null)
        {
            return;
        }

        Transform parent = __instance.transform.parent;
        if (parent == null || parent.GetComponentInParent<Body>() == null)
        {
            return;
        }

        __instance.inContainer = false;
        if (__instance.shouldEnable)
        {
            __instance.light.enabled = true;
        }
    }
}

[HarmonyPatch(typeof(Container), "UnloadAllItems")]
internal static class Container_UnloadAllItems_WakeBag
{
    private static void Prefix(Container __instance)
    {
        BagSleep.WakeContents(__instance);
    }
}

[HarmonyPatch(typeof(PlayerCamera), "OpenContainer")]
internal static class PlayerCamera_OpenContainer_WakeBag
{
    private static void Postfix(Container cont)
    {
        BagSleep.WakeContents(cont);
    }
}

/// <summary>
/// The prefix wakes the item before it leaves the container. The postfix refreshes the open view
/// only while MoveCommit.Applying is set.
/// </summary>
[HarmonyPatch(typeof(Container), "UnloadItem")]
internal static class Container_UnloadItem_RefreshOpen
{
    private static void Prefix(Item item)
    {
        BagSleep.Wake(item);
    }

    private static void Postfix(Container __instance)
    {
        if (!MoveCommit.Applying)
        {
            return;
        }

        BagSleep.Refresh(__instance);
    }
}

[HarmonyPatch(typeof(PlayerCamera), "CloseContainer")]
internal static class PlayerCamera_CloseContainer_SleepBag
{
    /// <summary>
    /// Captures currentContainer before the original method runs, so the postfix gets the container
    /// that was open when the call began.
    /// </summary>
    private static void Prefix(PlayerCamera __instance, out Container __state)
    {
        __state = null;
        if (__instance == null)
        {
            return;
        }

        __state = __instance.currentContainer;
    }

    private static void Postfix(Container __state)
    {
        BagSleep.SleepContents(__state);
    }
}
