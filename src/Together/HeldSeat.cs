using System;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together;

[HarmonyPatch]
internal static class HeldSeat
{
    /// <summary>
    /// Keeps an item held by another player's conscious body out of
    /// physics: a HeldQuiet gate switches its colliders off and the
    /// rigidbody stops simulating. When the item is no longer blocked the
    /// gate is removed, which puts the colliders back as they were.
    /// </summary>
    internal static void Quiet(Item item)
    {
        if (item == null) return;
        bool blocked = Blocked(item);
        var gate = item.GetComponent<HeldQuiet>();
        if (blocked)
        {
            // A released gate has already restored its colliders, so a fresh one is added to
            // record their states and switch them off again. Destroy is deferred to the end of the
            // frame. The old gate's OnDestroy then changes nothing, because Release cleared its
            // list.
            if (gate == null || gate.Released)
            {
                if (gate != null) UnityEngine.Object.Destroy(gate);
                item.gameObject.AddComponent<HeldQuiet>();
            }
            // Simulation is switched off again on every call while blocked.
            if (item.rb != null) item.rb.simulated = false;
        }
        else if (gate != null)
            UnityEngine.Object.Destroy(gate);
    }

    /// <summary>
    /// Takes a worn item off: unparents it, clears its worn sprites and
    /// hands it back to physics.
    /// </summary>
    internal static void Detach(Item item)
    {
        if (item == null || !Net.IsRunning) return;
        if (item.transform.parent != null)
        {
            item.transform.SetParent(null);
            // Seat gave the item an x scale of 1 over the limb's, which must not carry into the
            // world.
            item.transform.localScale = Vector3.one;
        }
        if (item.TryGetComponent<Wearable>(out var w)) w.ClearSprites();
        // Release does nothing while the item has a parent, so unparenting has to come first.
        Release(item);
    }

    /// <summary>
    /// Hands an unparented item back to physics: restores its colliders,
    /// clears its worn sprites, wakes its own colliders and makes its
    /// rigidbody dynamic and simulated again.
    /// </summary>
    internal static void Release(Item item)
    {
        if (item == null || !Net.IsRunning || item.transform.parent != null)
            return;
        var quiet = item.GetComponent<HeldQuiet>();
        if (quiet != null)
        {
            // The states recorded when the gate was added are restored before it is destroyed.
            // Wake then enables the item's own colliders, whatever their earlier state.
            quiet.Release();
            UnityEngine.Object.Destroy(quiet);
        }
        if (item.TryGetComponent<Wearable>(out var w)) w.ClearSprites();
        Wake(item);
        if (item.rb != null)
        {
            item.rb.bodyType = RigidbodyType2D.Dynamic;
            item.rb.simulated = true;
        }
    }

    /// <summary>
    /// Whether the item is held by another player's conscious body,
    /// either through its parent or through the container its sync info
    /// points at.
    /// </summary>
    internal static bool Blocked(Item item)
    {
        if (item == null || !Net.IsRunning || item.transform.parent == null)
            return false;
        Body body = BodyOf(item);
        if (body != null)
            return !body.IsBodyLocal() && body.conscious;
        if (!item.TryGetComponent(out SyncInfoGameObjectTracker tracker) ||
            tracker.syncInfo == null)
            return false;
        // Below 100 the container data names no body container.
        var sync = tracker.syncInfo;
        if (sync.container_data1.Value < 100) return false;
        // Data of 100 or more whose body cannot be resolved counts as blocked.
        if (!ContainerLink.TryBody(sync, out var refBody) || refBody.body == null)
            return true;
        return !refBody.body.IsBodyLocal() && refBody.body.conscious;
    }

    /// <summary>
    /// Writes the body slot an item sits in into its sync info, so the
    /// item keeps its place in that body's inventory. Nothing is written
    /// when the stored values already match.
    /// </summary>
    internal static void KeepSlot(SyncInfo info)
    {
        if (info == null || info.item == null) return;
        var parent = info.item.transform.parent;
        if (parent == null) return;
        var at = parent.GetComponent<InventorySlot>();
        if (at == null || at.body == null) return;
        if (!Util_MPExtensions.TryGetNetBody(at.body, out var nb) ||
            nb.syncBody == null) return;
        // data1 = 200 + slot; the netId names the body.
        byte data = (byte)(200 + at.slot);
        var netId = nb.netId;
        byte version = ContainerLink.VersionOf(nb);
        if (info.container_data1.Value == data &&
            (ushort)info.container_netId.Value == (ushort)netId &&
            info.container_ver.Value == version) return;
        info.container_data1.Value = data;
        info.container_netId.Value = netId;
        info.container_ver.Value = version;
    }

    /// <summary>
    /// Puts a remote item in the limb slot it comes through, on the
    /// host exactly as on a client.
    /// </summary>
    internal static void Seat(Body body, Item item, int slot)
    {
        if (body == null || item == null) return;
        if (body.slots == null || slot < 0 || slot >= body.slots.Length)
            return;
        var inv = body.slots[slot];
        if (inv == null) return;
        if (item.rb != null) item.rb.simulated = false;
        var rend = item.GetComponent<SpriteRenderer>();
        if (rend != null) rend.sortingOrder = inv.spriteSortOrder;
        item.transform.SetParent(inv.transform);
        item.transform.SetAsFirstSibling();
        // SeatBehind hides the sprite, so it is switched back on here.
        Show(item);
        item.transform.localPosition = Vector3.zero;
        float rot = item.Stats != null ? item.Stats.slotRotation : 0f;
        item.transform.localEulerAngles = new Vector3(0f, 0f, rot);
        // Undo the limb's own x scale, which may be negative when the
        // limb is mirrored.
        float scaleX = 1f;
        // Near-zero scales are skipped to avoid dividing by zero. A limb scale of -1 gives -1,
        // which undoes the mirror; 0.5 gives 2.
        if (inv.limb != null && Mathf.Abs(inv.limb.transform.localScale.x) > 0.0001f)
            scaleX = 1f / inv.limb.transform.localScale.x;
        item.transform.localScale = new Vector3(scaleX, 1f, 1f);
        // Only slots above 2 get this. Vector3.back adds -90 degrees on z, so a slot rotation of
        // 45 ends at -45.
        if (item.Stats != null && item.Stats.HasTag("backflip") && slot > 2)
            item.transform.localEulerAngles = item.transform.localEulerAngles + Vector3.back * 90f;
        // Quiet runs after parenting because Blocked reads the item's parent.
        Quiet(item);
    }

    /// <summary>
    /// Puts an item into a body slot as its last child with its sprite
    /// hidden.
    /// </summary>
    internal static void SeatBehind(Body body, Item item, int slot)
    {
        if (body == null || item == null) return;
        if (body.slots == null || slot < 0 || slot >= body.slots.Length)
            return;
        var inv = body.slots[slot];
        if (inv == null) return;
        if (item.rb != null) item.rb.simulated = false;
        item.transform.SetParent(inv.transform);
        item.transform.SetAsLastSibling();
        item.transform.localPosition = Vector3.zero;
        item.transform.localScale = Vector3.one;
        var rend = item.GetComponent<SpriteRenderer>();
        if (rend != null) rend.enabled = false;
        Quiet(item);
    }

    /// <summary>
    /// Switches the item's own sprite renderer back on.
    /// </summary>
    internal static void Show(Item item)
    {
        if (item == null) return;
        var rend = item.GetComponent<SpriteRenderer>();
        if (rend != null) rend.enabled = true;
    }

    /// <summary>
    /// Blocked returns false for a null dragItem, so an empty hand passes through.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCamera), "TryPickupFromWorld")]
    [HarmonyPostfix]
    static void AfterWorldPickup(PlayerCamera __instance)
    {
        // An item held by another player cannot be picked up.
        if (Blocked(__instance.dragItem)) __instance.dragItem = null;
    }

    /// <summary>
    /// Enables every collider that belongs to the item itself rather than
    /// to an item nested inside it.
    /// </summary>
    static void Wake(Item item)
    {
        foreach (var col in item.GetComponentsInChildren<Collider2D>(true))
        {
            if (col == null) continue;
            // GetComponentInParent starts on the collider's own object, so colliders on the item
            // itself find the item. Colliders under a nested item are left alone.
            var owner = col.GetComponentInParent<Item>();
            if (owner != null && owner != item) continue;
            col.enabled = true;
        }
    }

    /// <summary>
    /// The slot is checked first, then the limb, then any Body further up.
    /// </summary>
    static Body BodyOf(Item item)
    {
        var parent = item.transform.parent;
        if (parent == null) return null;
        var slot = parent.GetComponent<InventorySlot>();
        if (slot != null) return slot.body;
        var limb = parent.GetComponent<Limb>();
        if (limb != null) return limb.body;
        return parent.GetComponentInParent<Body>();
    }
}

/// <summary>
/// Switches an item's colliders off while it is held, and puts each one
/// back as it was on release or when the component is destroyed.
/// </summary>
internal sealed class HeldQuiet : MonoBehaviour
{
    Collider2D[] _cols;
    bool[] _on;

    internal bool Released { get; private set; }

    void Awake()
    {
        // This includes inactive children and the colliders of nested items, unlike Wake.
        _cols = GetComponentsInChildren<Collider2D>(true);
        _on = new bool[_cols.Length];
        for (int i = 0; i < _cols.Length; i++)
        {
            if (_cols[i] == null) continue;
            _on[i] = _cols[i].enabled;
            _cols[i].enabled = false;
        }
    }

    internal void Release()
    {
        Restore();
        Released = true;
    }

    void OnDestroy() => Restore();

    void Restore()
    {
        if (_cols == null) return;
        for (int i = 0; i < _cols.Length; i++)
            if (_cols[i] != null) _cols[i].enabled = _on[i];
        // Clearing the list makes any later Restore do nothing, so OnDestroy after Release leaves
        // the colliders as Wake set them.
        _cols = null;
    }
}
